/*
 * Loads tooth models from a named tooth library into a scene, places them on that library's tooth
 * bow, and moves loaded parts to replace teeth already in the scene. Static helpers load one model
 * file per tooth and record its starting matrix, box, extents, file name and file hash on the
 * part. They then place each part on a bow read from the library's upper or lower jaw file. An
 * instance holds the scene, a switch mode and option flags, and SwitchToothLibrary picks one
 * switching method from the mode. Private fitting methods either chain bow-to-bow transforms or
 * scale and turn a part between three pairs of control points.
 */
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using JawModelingToothReplacement;
using static DentalProcessors.LoadToothmodelProcessor;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Drawing;

namespace HelperToothLibrarySwitch
{
    public partial class HelperToothLibrarySwitch : IDisposable
	{
		/// <summary>
		/// Defaults set here are set again in the constructor, and the setter methods below
		/// overwrite them.
		/// </summary>
		public int m_PrototypeVersion_SingleToothSwitch = 4;
		public int m_PrototypeVersion_BridgeToothSwitch = 2;

		public bool m_debug_KeepAllLoadedTeeth = false;
		public int m_debug_IndividualToothSwitchVersion = 0; 
		/// <summary>
		/// Parts listed here are removed from the scene, and the list set to null, by
		/// Debug_ClearAllLoaddedTeeth.
		/// </summary>
		public List<ToothPart> m_debug_LoadedTeeth = null;
        /// <summary>
        /// Boxes listed here are taken out of the viewer and disposed when this helper is disposed.
        /// </summary>
        public List<BoxObject> m_debug_RefBBTeethInScene = null;

        public HelperToothLibrarySwitch( Scene scene )
			: base()
		{
			this.m_Scene = scene;
            // A new helper switches libraries through the custom tooth-model loading path unless
            // ToothLibrarySwitchMode is changed.
            this.m_ToothLibrarySwitchMode = HelperToothLibrarySwitch_Mode.AsLoadCustomToothmodelProcessor;
            this.m_UseInfluencingTeeth = false;
            this.m_UseFrontTwoIncisorsAsReference = false;
            this.m_debug_LoadedTeeth = null;
            this.m_debug_RefBBTeethInScene = null;
			this.m_debug_KeepAllLoadedTeeth = false;
			this.m_PrototypeVersion_SingleToothSwitch = 4;
			this.m_PrototypeVersion_BridgeToothSwitch = 2;

			// The generic bow info is created on first use by
			// FitEachIndividualToothInToothBowOld1; the current and new ones stay null until set
			// elsewhere.
			this.m_genericLibBowInfo = null;
			this.m_currentLibBowInfo = null;
			this.m_newLibBowInfo = null;
		}

		/// <summary>
		/// The scene is left out of field-based serialization.
		/// </summary>
		[NonSerialized]
		Scene m_Scene = null;

		HelperToothLibrarySwitch_Mode m_ToothLibrarySwitchMode;
        bool m_UseInfluencingTeeth = false;
        bool m_UseFrontTwoIncisorsAsReference = false;

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Reference boxes are released only on an explicit Dispose, not from a finalizer path.
			if (disposing)
			{
				this.ReleaseDebugReferenceBoxes();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			// Cleanup is already done, so finalization is suppressed; GC.KeepAlive keeps this
			// instance reachable until the call finishes, a pattern repeated in the methods below.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		// Should be called at the deletion of the object
        private void ReleaseDebugReferenceBoxes()
		{
			// Walks the list by hand with an enumerator and returns as soon as MoveNext fails; the
			// list keeps its entries after the boxes are disposed.
			List<BoxObject> c = this.m_debug_RefBBTeethInScene;
			IEnumerator<BoxObject> enumerator;
			if (c != null)
			{
				enumerator = c.GetEnumerator();
				bool next;
				{
					do
					{
						next = enumerator.MoveNext();
						if (!next)
						{
							return;
						}
						BoxObject current = enumerator.Current;
						// A box is taken out of the viewer before it is disposed.
						if (((ViewerObject)current).IsAddedToViewer)
						{
							((ViewerObject)current).IsAddedToViewer = false;
						}
						if (current != null)
						{
							((IDisposable)current).Dispose();
						}
					}
					while (next);
					
				}
			}
		}

		/// <summary>
		/// MarshalAs U1 makes the bool cross interop as one byte, as on the other bool members
		/// here.
		/// </summary>
		[return : MarshalAs(UnmanagedType.U1)]
        public bool InitHelper(List<ToothPart> applicableToothParts)
		{
            // Returns true for any input, including null; the list is not read.
            bool ret = true;

            return ret;
		}

		public void SwitchToothLibrary( List<Tooth> applicableTeethToConsider, List<ToothPart> referenceTPsInScene, string switchToLibName )
		{
			HelperToothLibrarySwitch_Mode val0;
			val0 = this.m_ToothLibrarySwitchMode;
            // None, and any mode without a case, leaves the scene unchanged.
            switch ( val0 )
			{
			case HelperToothLibrarySwitch_Mode.None:
				break;
            case HelperToothLibrarySwitch_Mode.AsLoadCustomToothmodelProcessor:
				this.SwitchLibrary_LoadAsCustomToothmodelProcessor(applicableTeethToConsider, referenceTPsInScene, switchToLibName);
				break;
            case HelperToothLibrarySwitch_Mode.EachIndividualBridgeSeparately:
				this.SwitchLibrary_ForEachIndividualBridgeSeparately(applicableTeethToConsider, referenceTPsInScene, switchToLibName);
				break;
	        case HelperToothLibrarySwitch_Mode.FitEachIndividualToothSeparately:
				this.SwitchLibrary_FitEachIndividualToothSeparately(applicableTeethToConsider, referenceTPsInScene, switchToLibName);
				break;
			}
		}


		public HelperToothLibrarySwitch_Mode ToothLibrarySwitchMode
		{
			get
			{
				return this.m_ToothLibrarySwitchMode;
			}
			set
			{
				this.m_ToothLibrarySwitchMode = value;
			}
		}

		public void PrototypeVersion_SingleToothSwitch(int v)
		{
			this.m_PrototypeVersion_SingleToothSwitch = v;
		}
        public void PrototypeVersion_BridgeToothSwitch(int v)
        {
            this.m_PrototypeVersion_BridgeToothSwitch = v;
        }

        public bool UseInfluencingTeeth
        {
            [return : MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_UseInfluencingTeeth;
            }
            [param : MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_UseInfluencingTeeth = value;
            }
        }
        public bool UseFrontTwoIncisorsAsReference
        {
            [return : MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_UseFrontTwoIncisorsAsReference;
            }
            [param : MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_UseFrontTwoIncisorsAsReference = value;
            }
        }

		public void Debug_ClearAllLoaddedTeeth()
		{
			List<ToothPart> refLoadedTeeth = this.m_debug_LoadedTeeth;
			// Nothing is removed, and the list is kept, when either the list or the scene is null.
			if ((refLoadedTeeth != null) && (this.m_Scene != null))
			{
				int i = 0;
				while (i < refLoadedTeeth.Count)
				{
					ToothPart vo = refLoadedTeeth[i];
					// Parts are removed one by one in list order; the list is then dropped rather
					// than cleared.
					this.m_Scene.RemoveObject(vo, true);

					i++;
				}
				this.m_debug_LoadedTeeth = null;
			}
		}

		public void Debug_KeepAllLoadedTeeth([MarshalAs(UnmanagedType.U1)] bool keepItOrNot)
		{
			this.m_debug_KeepAllLoadedTeeth = keepItOrNot;
		}

		public void Debug_IndividualToothSwitchVersion(int v)
		{
			this.m_debug_IndividualToothSwitchVersion = v;
		}

		public void Debug_ShowReferencePoints(Viewer v, Vec3 refP00, Vec3 refP01, Vec3 refP10, Vec3 refP11, Vec3 refP20, Vec3 refP21)
		{
			// Draws six spheres of radius 0.3, one per point, coloured red, green, blue, aqua,
			// yellow and bisque. Each pair P00/P01, P10/P11, P20/P21 therefore shows as two
			// colours. The spheres are opaque, ignore the mouse and are not stored, so
			// ReleaseDebugReferenceBoxes does not dispose them.
			if (v != null)
			{
				SphereObject refSphereObject0 = new SphereObject(v, refP00, 0.3, false);
				((ViewerObject)refSphereObject0).ColorAmbient = Color.Red;
				((ViewerObject)refSphereObject0).SetColorDiffuseAndSpecular(Color.Red);
				((ViewerObject)refSphereObject0).ColorShininess = 1.0;
				((ViewerObject)refSphereObject0).Opacity = 1.0;
				((ViewerObject)refSphereObject0).IsMouseCollider = MouseColliderState.Inactive;
				((ViewerObject)refSphereObject0).IsAddedToViewer = true;
				((ViewerObject)refSphereObject0).Visible = true;

				SphereObject refSphereObject1 = new SphereObject(v, refP01, 0.3, false);
				((ViewerObject)refSphereObject1).ColorAmbient = Color.Green;
				((ViewerObject)refSphereObject1).SetColorDiffuseAndSpecular(Color.Green);
				((ViewerObject)refSphereObject1).ColorShininess = 1.0;
				((ViewerObject)refSphereObject1).Opacity = 1.0;
				((ViewerObject)refSphereObject1).IsMouseCollider = MouseColliderState.Inactive;
				((ViewerObject)refSphereObject1).IsAddedToViewer = true;
				((ViewerObject)refSphereObject1).Visible = true;

				SphereObject refSphereObject2 = new SphereObject(v, refP10, 0.3, false);
				((ViewerObject)refSphereObject2).ColorAmbient = Color.Blue;
				((ViewerObject)refSphereObject2).SetColorDiffuseAndSpecular(Color.Blue);
				((ViewerObject)refSphereObject2).ColorShininess = 1.0;
				((ViewerObject)refSphereObject2).Opacity = 1.0;
				((ViewerObject)refSphereObject2).IsMouseCollider = MouseColliderState.Inactive;
				((ViewerObject)refSphereObject2).IsAddedToViewer = true;
				((ViewerObject)refSphereObject2).Visible = true;

				SphereObject refSphereObject3 = new SphereObject(v, refP11, 0.3, false);
				((ViewerObject)refSphereObject3).ColorAmbient = Color.Aqua;
				((ViewerObject)refSphereObject3).SetColorDiffuseAndSpecular(Color.Aqua);
				((ViewerObject)refSphereObject3).ColorShininess = 1.0;
				((ViewerObject)refSphereObject3).Opacity = 1.0;
				((ViewerObject)refSphereObject3).IsMouseCollider = MouseColliderState.Inactive;
				((ViewerObject)refSphereObject3).IsAddedToViewer = true;
				((ViewerObject)refSphereObject3).Visible = true;

				SphereObject refSphereObject4 = new SphereObject(v, refP20, 0.3, false);
				((ViewerObject)refSphereObject4).ColorAmbient = Color.Yellow;
				((ViewerObject)refSphereObject4).SetColorDiffuseAndSpecular(Color.Yellow);
				((ViewerObject)refSphereObject4).ColorShininess = 1.0;
				((ViewerObject)refSphereObject4).Opacity = 1.0;
				((ViewerObject)refSphereObject4).IsMouseCollider = MouseColliderState.Inactive;
				((ViewerObject)refSphereObject4).IsAddedToViewer = true;
				((ViewerObject)refSphereObject4).Visible = true;

				SphereObject refSphereObject5 = new SphereObject(v, refP21, 0.3, false);
				((ViewerObject)refSphereObject5).ColorAmbient = Color.Bisque;
				((ViewerObject)refSphereObject5).SetColorDiffuseAndSpecular(Color.Bisque);
				((ViewerObject)refSphereObject5).ColorShininess = 1.0;
				((ViewerObject)refSphereObject5).Opacity = 1.0;
				((ViewerObject)refSphereObject5).IsMouseCollider = MouseColliderState.Inactive;
				((ViewerObject)refSphereObject5).IsAddedToViewer = true;
				((ViewerObject)refSphereObject5).Visible = true;

				GC.KeepAlive(this);
			}
		}

        [return : MarshalAs(UnmanagedType.U1)]
        public bool ConsiderAsRealPontic(ToothPart tp)
        {
            if ((tp != null) && (tp.Tooth != null))
            {
                Tooth refTooth0 = tp.Tooth;
                // The loader's own pontic test decides first; the reconstruction-type check below
                // can only turn a false into a true.
                bool bIsRealPontic = LoadToothmodelProcessor.IsPontic(refTooth0, false);
                if (!bIsRealPontic)
                {
                    if ((refTooth0.ReconstructionType == DentalData.ReconstructionType.Bridge) ||
                        (refTooth0.ReconstructionType == DentalData.ReconstructionType.FixPartialDenture) ||
                        (refTooth0.ReconstructionType == DentalData.ReconstructionType.RemovablePartialFramePontic) ||
                        (refTooth0.ReconstructionType == DentalData.ReconstructionType.RemovablePartialFrameRetainer)
                        )
                    {
                        // For Bridge, FixPartialDenture and both removable partial frame types,
                        // the tooth counts as a pontic only when it is not an implant or is a
                        // screw-retained crown. A Bridge tooth with any other implant type gives
                        // false, and so does a tooth of any other reconstruction type.
                        bIsRealPontic = (refTooth0.ImplantType == ImplantType.NotImplant) || (refTooth0.ImplantType == ImplantType.ScrewRetainedCrown);
                    }
                }
                GC.KeepAlive(this);
                return bIsRealPontic;
            }
            GC.KeepAlive(this);
            return false;
        }

        public static List<ToothPart> LoadAndPlace_WholeToothBow(ToothBow toothBow, string libName, Scene scene)
		{
			// Any null argument gives null.
			if ((toothBow != null) && (libName != null) && (scene != null))
			{
				List<Tooth> refTeethInJaw = new List<Tooth>();
				foreach (ModelTooth newModelTooth in toothBow.ModelTeeth)
				{
					// Each bow model tooth yields a new Tooth carrying only its number, in bow
					// order, so the whole bow is loaded as one list.
					Tooth newTooth = new Tooth ( newModelTooth.Number );
					refTeethInJaw.Add ( newTooth );
				}
				return LoadAndPlace_CorrespondingToothParts(refTeethInJaw, toothBow, libName, scene);
			}
			return null;
		}

		public static List<ToothPart> LoadAndPlace_CorrespondingToothParts ( List<Tooth> teethInJaw, ToothBow toothBow, string libName, Scene scene )
		{
			if ( (teethInJaw != null) && (toothBow != null) && (libName != null) && (scene != null) )
			{
				// Parts come back in the same order as the teeth, which the index pairing below
				// depends on.
				List<ToothPart> loadedTPs = LoadFromFileLibraryModelForTeeth(teethInJaw, libName, scene);
				if (loadedTPs == null)
					return null;
				// A failed load returns an empty list, so for a non-empty tooth list the counts
				// differ and null is returned. An empty tooth list gives an empty list back.
				if (teethInJaw.Count != loadedTPs.Count)
					return null;

				int i = 0;
				while ( i < teethInJaw.Count )
				{
					Tooth nFingerI = teethInJaw[i];
					// Tooth i is placed on the bow with part i.
					LoadToothmodelProcessor.PlaceBowModel(loadedTPs[i], nFingerI, toothBow, false);
					// The axes after placement are stored on the mesh under fixed keys so later
					// steps can read them back.
					loadedTPs[i].SetMeshData_Direction("OcclusalDirection", loadedTPs[i].AxisOcclusal, true, true);
					loadedTPs[i].SetMeshData_Direction("MesialDirection", loadedTPs[i].AxisMesial, true, true);
					i++;
				}
				return loadedTPs;
			}
			return null;
		}

		/// <summary>
		/// LoadFromFileLibraryModelForTeeth
		/// </summary>
		/// <param name="teeth">list of teeth to be loaded</param>
		/// <param name="libName">library where the teeth should be load from</param>
		/// <param name="scene">destination scene</param>
		/// <returns>
		/// list of correspoding loaded teeth
		/// if any file is missing.  none of the teeth will be loaded. (return empty list)
		/// </returns>
		public static List<ToothPart> LoadFromFileLibraryModelForTeeth(List<Tooth> teeth, string libName, Scene scene)
		{
			ToothPart toothPart = null;

			// Any null argument gives null; a missing, locked or invalid model file gives an empty
			// list.
			if ((teeth != null) && (scene != null) && (libName != null))
			{
				List<ToothPart> teethInLib = new List<ToothPart> ();

				foreach (Tooth currentTooth in teeth)
				{
					// get path and file to load the source part
					string filenameOfInit = LoadToothmodelProcessor.GetDefaultModelFilename(currentTooth, currentTooth.ToothNumber, libName);
					// On a missing file the user is told, every part loaded so far is removed from
					// the scene, and an empty list is returned. Loading is all or nothing, as on
					// the two other failure paths below.
					if ( !System.IO.File.Exists(filenameOfInit) )
					{
						SolverenMessageBox.Show(ConfigBase.Translation["MissingModelFile"] + " : " + filenameOfInit + "\n");
						foreach (ToothPart tp in teethInLib) scene.RemoveObject(tp, true);
						teethInLib.Clear();
						return teethInLib;
					}

					// Pontics load as crown material and every other tooth as natural crown.
					ToothPartType toothPartType = LoadToothmodelProcessor.IsPontic(currentTooth, true) ? ToothPartType.CrownMaterial : ToothPartType.NaturalCrown;
					toothPart = null;
					try
					{
						// Only ToothLibraryLockedException is caught here; other exceptions
						// propagate to the caller.
						toothPart = LoadToothmodelProcessor.LoadLibraryModelFromFile( toothPartType, scene, filenameOfInit, currentTooth.ToothNumber);
					}
					catch(ToothLibraryLockedException) 
					{
						SolverenMessageBox.Show(ConfigBase.Translation["LibraryLocked"] + ": " + filenameOfInit + "\n");
						foreach (ToothPart tp in teethInLib) scene.RemoveObject(tp, true);
						teethInLib.Clear();

                        return teethInLib;
                    }
					// A null result is reported as an invalid model file and handled like a
					// missing one.
					if (toothPart == null)
					{
						SolverenMessageBox.Show(ConfigBase.Translation["InvalidModelFile"] + " : " + filenameOfInit + "\n");
						foreach (ToothPart tp in teethInLib) scene.RemoveObject(tp, true);
						teethInLib.Clear();

						return teethInLib;
					}
					// The starting state is stored on the mesh: an identity matrix, the XY
					// oriented box, the three box extents, the file name and a SHA hash of the
					// source file.
					toothPart.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Identity);
					toothPart.SetMeshData_OBox3("ToothModelInitialOBox3", toothPart.BoundingBoxO_XY);
					toothPart.SetMeshData_Double("ToothModelInitialExtendsX", toothPart.BoundingBox.Extends.GetX());
					toothPart.SetMeshData_Double("ToothModelInitialExtendsY", toothPart.BoundingBox.Extends.GetY());
					toothPart.SetMeshData_Double("ToothModelInitialExtendsZ", toothPart.BoundingBox.Extends.GetZ());
					toothPart.SetMeshData_String("ToothModelFileName", toothPart.FileName);
					toothPart.SetMeshData_HashSHAFromFile ( filenameOfInit, "ToothModelFileHashSHA", false );
					// Loaded parts are drawn part-transparent at 0.6, and Ovate teeth fainter at
					// 0.2.
					toothPart.Opacity = 0.6f;
					if (currentTooth.ReconstructionType == ReconstructionType.Ovate)
					{
						toothPart.Opacity = 0.2f;
					}
					teethInLib.Add(toothPart);
				}

				return teethInLib;
			}
			return null;
		}

		public static ToothBow GetToothBow(string newlibName, Tooth toothInJaw)
		{
				// The bow file name is appended directly, so the directory must already end with a
				// separator.
				string s = LoadToothmodelProcessor.GetBowDirectory(newlibName);
				if (s == null) return null;
				if (toothInJaw == null) return null;
				// Quadrants above 2 read lowerjaw.xml and all others upperjaw.xml; for example,
				// quadrant 3 gives lowerjaw.xml and quadrant 1 gives upperjaw.xml.
				if (toothInJaw.Quadrant > 2) s += "lowerjaw.xml";
				else s += "upperjaw.xml";

				ToothBow toothBow = ToothBow.LoadFromFile(s);
				// A bow file that does not load throws instead of returning null, unlike the
				// null-directory and null-tooth cases above.
				if (toothBow == null) throw new DentalHelperLib.ToothProcessorException("Load/missing bow error: " + s);
				return toothBow;
		}

		/// <summary>
		/// CheckAndMarkIfRequired_ToothBelowCervical
		/// </summary>
		/// <param name="TPsOfToMark">ToothParts each with an corresponding Tooth data attached </param>
		public static void CheckAndMarkIfRequired_ToothBelowCervical ( List<ToothPart> TPsOfToMark)
		{
			// A null list is ignored, and each part's own mesh data decides whether it is marked.
			if (TPsOfToMark != null)
			{
				foreach ( var tp in TPsOfToMark )
				{
					// A missing value counts as 0, so a part is marked unless it already stores a
					// non-zero value.
					int ToothMarkedBelowCervical = tp.GetMeshData_Int("ToothMarkedBelowCervical") ?? 0;
					if (ToothMarkedBelowCervical == 0)
						Mark_ToothBelowCervical ( tp, (int ) FeatureLabel.CervicalMargin, int.MinValue, true );
				}
			}
		}


		/// <summary>
		/// The generic bow info is built once, for the jaw of the first tooth fitted, and reused by
		/// later calls.
		/// </summary>
		ToothLibraryBowInfo m_genericLibBowInfo = null;		
		ToothLibraryBowInfo m_currentLibBowInfo = null;		
		ToothLibraryBowInfo m_newLibBowInfo = null;		
		[return : MarshalAs(UnmanagedType.U1)]
		bool FitEachIndividualToothInToothBowOld1(ToothPart tpInScene, ToothLibraryBowInfo tpInSceneLibBowInfo, ToothPart newLibTP, ToothLibraryBowInfo newLibTPBowInfo)
		{
		  // All four arguments must be non-null, or false is returned with nothing changed. The
		  // two bow-info arguments are only checked for null; the transforms use the
		  // m_currentLibBowInfo and m_newLibBowInfo fields.
		  if ((tpInScene != null) && (tpInSceneLibBowInfo != null) && (newLibTP != null) && (newLibTPBowInfo != null))
		  {
			// The first two factors undo the scene tooth's world placement and its stored bow
			// matrix, which counts as identity when absent.
			Matrix4 refMat_World_TP_Scene = tpInScene.MatrixToWorld.Inverse();
			Matrix4 refMat_TP_Scene_BowToWorld = (tpInScene.GetMeshData_Matrix4("ToothModelBowMatrix") ?? Matrix4.Identity).Inverse();

			Tooth tooth = tpInScene.Tooth;
			// check whether we should initialize the default libary bow info

			if ( this.m_genericLibBowInfo == null ) 
			{ 
				// Quadrants 3 and 4 set the lower-jaw flag.
				byte b = (byte)((tooth.Quadrant > 2) ? 1 : 0);
				ToothLibraryBowInfo info = new ToothLibraryBowInfo ( this.m_Scene, "generic", b != 0 );
				this.m_genericLibBowInfo = info;
				info.Init(false);
			}


			ToothLibraryBowInfo CurrentLibBowInfo = this.m_currentLibBowInfo;
			ToothLibraryBowInfo genericLibBowInfo = this.m_genericLibBowInfo;
			// Both bow steps use the ID of the scene tooth, so the new part is mapped through the
			// same bow position.
			Matrix4 refMat_TP_Scene_ToGeneric_Bow = ToothLibraryBowInfo.ComputeTransformationForFromTo ( ToothLibraryBowInfo.GetIDForTooth(tpInScene.Tooth), genericLibBowInfo, CurrentLibBowInfo );

			ToothLibraryBowInfo newLibBowInfo = this.m_newLibBowInfo;
			ToothLibraryBowInfo genericLibBowInfo2 = this.m_genericLibBowInfo;
			Matrix4 refMat_NewLibTP_Generic_ToBow =  ToothLibraryBowInfo.ComputeTransformationForFromTo ( ToothLibraryBowInfo.GetIDForTooth(tpInScene.Tooth), newLibBowInfo, genericLibBowInfo2);
            
			// Composes new-to-generic, generic-to-current, inverse bow and inverse world in the
			// order written, and applies the result to the new part's current matrix.
			Matrix4 refMat_NewLibTP_World_ToScene = (newLibTP.MatrixToWorld  * (refMat_NewLibTP_Generic_ToBow  *  refMat_TP_Scene_ToGeneric_Bow  *  refMat_TP_Scene_BowToWorld  *  refMat_World_TP_Scene));

			newLibTP.MatrixToWorld = refMat_NewLibTP_World_ToScene;

			GC.KeepAlive(this);
			// Returns true whenever the inputs are non-null; the transforms themselves are not
			// checked.
			return true;
		  }
		  return false;
		}

		[return : MarshalAs(UnmanagedType.U1)]
		bool SwitchLibrary_PerTooth ( ReplaceToothInfo existingRTI, ReplaceToothInfo newLoadedRTI )
		{
			if ((existingRTI != null) && (newLoadedRTI != null))
			{
				// The existing info is both the receiver and the first argument of the fit.
				existingRTI.FitTeethUsingReplaceToothInfo(existingRTI, newLoadedRTI);

				GC.KeepAlive(this);
				return true;
			}

			return false;
		}

		[return : MarshalAs(UnmanagedType.U1)]
		bool SwitchLibrary_PerBridgeOld ( List<ReplaceToothInfo> existingRTIs, List<ReplaceToothInfo> newLoadedRTIs,
			List<Tooth> teethInBridge )
		{
			
			// Both lists need at least two entries and must have the same length; otherwise false
			// is returned and nothing is called.
			if ((existingRTIs != null) && (existingRTIs.Count >= 2))
			{
				if ((newLoadedRTIs != null) && (newLoadedRTIs.Count >= 2))
				{
					if ( existingRTIs.Count != newLoadedRTIs.Count )
					{
						GC.KeepAlive(this);
						return false;
					}

					// The tooth list is passed on without a check.
					Module1.PerBridgeSequence( existingRTIs, newLoadedRTIs, teethInBridge );
				

				GC.KeepAlive(this);
				return true;
				}
				GC.KeepAlive(this);
				return false;
			}

			GC.KeepAlive(this);
			return false;
		}

		void PlaceToothBetweenControls_V3( ToothPart tp, Vec3 refP00, Vec3 refP01, Vec3 refP10, Vec3 refP11, Vec3 refP20, Vec3 refP21 )
		{
			if (tp != null)
			{
				// Directions stored on the mesh by the library switch win, and the part's own axes
				// are the fallback.
				Vec3 refVec60 = ( tp.GetMeshData_Direction("LibSwitchNewOcclusal", true) ?? tp.AxisOcclusal);
				Vec3 refVec61 = ( tp.GetMeshData_Direction("LibSwitchNewMesial", true) ?? tp.AxisMesial);
				Vec3 refVec62 = ( tp.GetMeshData_Direction("LibSwitchNewBuccal", true) ?? refVec61.Cross ( refVec60 ));

				// The oriented box is built from the occlusal and mesial directions; the buccal
				// direction is not used for it.
				OBox3 refOBox34 = tp.GetBoundingBoxO_XY ( refVec60, refVec61, FeatureLabel.AllFeatures, default(FeatureLabel) );

				Vec3 refVec63 = refOBox34.GetAxis(0);
				Vec3 refVec64 = refOBox34.GetAxis(1);
				Vec3 refVec65 = refOBox34.GetAxis(2);

                Vec3 refCenter0 = refOBox34.Center;
                // Scaling happens in the box frame, so each control distance scales one box axis.
                Matrix4 refMat00 = Matrix4.TransformationToCoordinateSystem( refVec63, refVec64, refVec65, refCenter0);

                Vec3 refVec0 = refP01 - refP00;
                Vec3 refVec1 = refP11 - refP10;
                Vec3 refVec2 = refP21 - refP20;
                // The target origin is the mean of all six control points.
                Vec3 refVec3 = (refP01 + refP00 + refP11 + refP10 + refP21 + refP20) / 6d;

                Vec3 refVec7 = -refVec63 * 2;
                Vec3 refVec6 = -refVec64 * 2;
                Vec3 refVec5 = -refVec65 * 2;

                // Each scale factor is a control distance over twice the matching box axis length;
                // the minus sign does not change the length. For example, |P01-P00| = 10 with a
                // box axis 0 of length 4 gives 10 / 8 = 1.25 along that axis.
                Vec3 refVec223 = new Vec3(refVec0.GetLength() / refVec7.GetLength(), refVec1.GetLength() / refVec6.GetLength(), refVec2.GetLength() / refVec5.GetLength());

				Matrix4 refMatS = Matrix4.Scaling(refVec223);

				Matrix4 refMat10 = refMat00;
				// Moving into the box frame, scaling and moving back scales the part about the box
				// centre without shifting it.
				Matrix4 refMat_NewToWorld = tp.MatrixToWorld * ( (refMat00.Inverse () * refMatS * refMat10 ) );
 
				tp.MatrixToWorld = refMat_NewToWorld;

				// The box is rebuilt after scaling, because its axes and centre have changed.
				refVec60 = ( tp.GetMeshData_Direction("LibSwitchNewOcclusal", true) ?? tp.AxisOcclusal);
				refVec61 = ( tp.GetMeshData_Direction("LibSwitchNewMesial", true) ?? tp.AxisMesial);
				refVec62 = ( tp.GetMeshData_Direction("LibSwitchNewBuccal", true) ?? refVec62);
				OBox3 refOBox35 = tp.GetBoundingBoxO_XY ( refVec60, refVec61, FeatureLabel.AllFeatures, default(FeatureLabel) );

				Vec3 refVec66 = refOBox35.GetAxis(0);
				Vec3 refVec67 = refOBox35.GetAxis(1);
				Vec3 refVec68 = refOBox35.GetAxis(2);
				Vec3 refCenter1 = refOBox35.Center;

				// Both frames are orthonormalized, so the second step only turns and moves the
				// part and does not undo the scaling.
				Matrix4 refMat01 = Matrix4.TransformationFromCoordinateSystem( refVec66.GetNormalized(), refVec67.GetNormalized(), 
					refVec68.GetNormalized(), refCenter1 );
				Matrix4 matT0 = refMat01.GetOrthonormalized3(false);

				Vec3 refVec8 = refVec1.GetNormalized();
				Vec3 refVec9 = refVec2.GetNormalized();
				Matrix4 refMat02 = Matrix4.TransformationToCoordinateSystem( refVec0.GetNormalized(), refVec8, refVec9, refVec3);
				Matrix4 matT1 = refMat02.GetOrthonormalized3(false);

				// Composing leaves the fitted box frame and enters the frame built from the three
				// control directions at the centroid.
				Matrix4 newMat = matT0 * matT1;

				Matrix4 m52 = tp.MatrixToWorld * newMat;
				tp.MatrixToWorld = m52;

				GC.KeepAlive(this);
			}
		}

		void PlaceToothBetweenControls ( ToothPart tp, Vec3 refP00, Vec3 refP01, Vec3 refP10, Vec3 refP11, Vec3 refP20, Vec3 refP21 )
		{
			if (tp != null)
			{
				Vec3 vOcclusal = (tp.GetMeshData_Direction("LibSwitchNewOcclusal", true) ?? tp.AxisOcclusal).GetNormalized();
				Vec3 vMesial = (tp.GetMeshData_Direction("LibSwitchNewMesial", true) ?? tp.AxisMesial).GetNormalized();
				// A non-zero LibSwitchFlipMesial flag reverses the mesial direction before the box
				// is built.
				if ( (tp.GetMeshData_Int("LibSwitchFlipMesial") ?? 0) != 0 ) vMesial *= -1;
				Vec3 vBuccal = (tp.GetMeshData_Direction("LibSwitchNewBuccal", true) ?? (vMesial.Cross ( vOcclusal )).GetNormalized());

				OBox3 refOBox34 = tp.GetBoundingBoxO_XY ( vOcclusal, vMesial, FeatureLabel.AllFeatures, default(FeatureLabel) );

				Vec3 vX = refOBox34.GetAxis(0);
				Vec3 vY = refOBox34.GetAxis(1);
				Vec3 vZ = refOBox34.GetAxis(2);

				Vec3 refBoundingBoxOCenter =  refOBox34.Center;
				Matrix4 refMat00 = Matrix4.TransformationToCoordinateSystem( vX, vY, vZ, refBoundingBoxOCenter);

				Vec3 refVec0 = refP01 - refP00;
				Vec3 refVec1 = refP11 - refP10;
				// Unlike V3, the third control direction runs from P21 to P20.
				Vec3 refVec2 = refP20 - refP21;
				// The target origin is the midpoint of P00 and P01 only.
				Vec3 refVec3 = (refP01 + refP00) * 0.5;

				Vec3 refVec7 = vX * 2; // mesial

				// One uniform factor comes from the first control pair against twice box axis 0.
				// For example, |P01-P00| = 9 with a box axis 0 of length 3 gives 9 / 6 = 1.5 on
				// all three axes, keeping the tooth's proportions.
				double sz = refVec0.GetLength() / refVec7.GetLength();
				Vec3 scaleVec = new Vec3(sz, sz, sz);

				Matrix4 refMatS = Matrix4.Scaling(scaleVec);

				Matrix4 refMat10 = refMat00;
				// Scales about the box centre as in V3.
				Matrix4 refMat_NewToWorld = tp.MatrixToWorld * ( (refMat00.Inverse () * refMatS * refMat10 ) );
 
				tp.MatrixToWorld = refMat_NewToWorld;

				// Directions and the box are read again after scaling, with the same flip rule.
				vOcclusal = (tp.GetMeshData_Direction("LibSwitchNewOcclusal", true) ?? tp.AxisOcclusal).GetNormalized();
				vMesial = (tp.GetMeshData_Direction("LibSwitchNewMesial", true) ?? tp.AxisMesial).GetNormalized();
				if ( (tp.GetMeshData_Int("LibSwitchFlipMesial") ?? 0) != 0 ) vMesial *= -1;
				vBuccal = (tp.GetMeshData_Direction("LibSwitchNewBuccal", true) ?? (vMesial.Cross ( vOcclusal )).GetNormalized());

				OBox3 refOBox35 = tp.GetBoundingBoxO_XY ( vOcclusal, vMesial, FeatureLabel.AllFeatures, default(FeatureLabel) );

				Vec3 refVec66 = refOBox35.GetAxis(0);
				Vec3 refVec67 = refOBox35.GetAxis(1);
				Vec3 refVec68 = refOBox35.GetAxis(2);

				Vec3 refFittingCenter =  refOBox35.Center;

				Matrix4 refMat01 = Matrix4.TransformationFromCoordinateSystem( refVec66.GetNormalized(), refVec67.GetNormalized(), 
					refVec68.GetNormalized(), refFittingCenter );
				Matrix4 matT0 = refMat01.GetOrthonormalized3 (false);

				Vec3 vmesial3 = refVec2.GetNormalized();
				Vec3 vbuccal3 = refVec1.GetNormalized();
				// The target frame uses the P00-P01 direction first, then the P10-P11 direction,
				// then the P21-P20 direction, at the P00/P01 midpoint.
				Matrix4 refMat02 = Matrix4.TransformationToCoordinateSystem( refVec0.GetNormalized(),vbuccal3, vmesial3, refVec3);
				Matrix4 matT1 = refMat02.GetOrthonormalized3(false);

				Matrix4 newMat = matT0 * matT1;

				// The rigid turn and move is applied on top of the scaled matrix.
				Matrix4 m52 = tp.MatrixToWorld * newMat;
				tp.MatrixToWorld = m52;

				GC.KeepAlive(this);
			}
		}
	}
}
