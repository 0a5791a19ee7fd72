/*
 * Works out which tooth parts of one jaw a registration moves ("from") and which it aligns to
 * ("to"). It bases this on the jaw's antagonist type, bite-registration CAD parts, jaw match data,
 * stored mesh-data markers and per-part registration flags. PrepareAction snapshots every part's
 * IsUnregistered value and then fills the two part lists through CalculateFromToParts, which
 * delegates the search to FillFromToParts. UndoAction puts back those snapshots and the antagonist
 * type captured on the first calculation, and clears any bite mesh-data marked for clearing.
 * Static helpers show or create bite decoration meshes, collect jaw match parts and re-export a
 * jaw's scan info file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using DentalData.JawMovementFileFormats.AD;
using DentalHelperLib;
using DentalHelperLib.Service;
using DentalHelperLib.UndoRedo;

namespace DentalProcessors
{
	/// <summary>
	/// Per-jaw registration processor; _CurrentFromParts and _CurrentToParts are the state shared
	/// by the selection logic, the public properties and undo.
	/// </summary>
	public class JawRegistrationProcessor : IProcessor
	{
		private IResaveScandataService _ResaveService;

		/// <summary>
		/// Captured only while it has no value, at the first CalculateFromToParts call, so later
		/// recalculations keep the original type even after the code switches the jaw to
		/// LowerIsBiteToModelScan; UndoIsUnregisteredBackup writes it back and raises the change
		/// event.
		/// </summary>
		public Nullable<AntagonistType> OldAntagonistType;

		public Matrix4 m_RegistrationMatrix;

		/// <summary>
		/// Snapshot of each part's IsUnregistered value, nulls included, taken by
		/// StoreIsUnregisteredBackup and replayed by UndoIsUnregisteredBackup; emptied on dispose.
		/// </summary>
		protected readonly Dictionary<ToothPart, bool?> IsUnregisteredBackup = new Dictionary<ToothPart, bool?>();

		/// <summary>
		/// Used as a set: only the keys matter and every stored value is true; UndoAction clears
		/// two mesh-data entries on each key and then empties it.
		/// </summary>
		protected readonly Dictionary<ToothPart, bool> _UndoBiteRegisterAskUserForReferenceResultForceClear =
			new Dictionary<ToothPart, bool>();

		/// <summary>
		/// Source side of the current registration pairing; CalculateFromToParts throws unless both
		/// this and _CurrentToParts end up non-empty.
		/// </summary>
		protected readonly List<ToothPart> _CurrentFromParts = new List<ToothPart>();

		/// <summary>
		/// Target side of the pairing; IsBiteToCADModel inspects it and the swap step in
		/// CalculateFromToParts may exchange it with _CurrentFromParts.
		/// </summary>
		protected readonly List<ToothPart> _CurrentToParts = new List<ToothPart>();

		/// <summary>
		/// Scan data plus implant decorators, parts attached to implants and the two bite-to-model
		/// scan types, deduplicated in the constructor.
		/// </summary>
		protected ToothPartTypeCollection m_TypesOfJawMoveIncludedData;

		/// <summary>
		/// Instance copy of the default match-data types, passed by the virtual GetJawMatchData
		/// overload.
		/// </summary>
		protected ToothPartTypeCollection m_TypesOfJawMatchData;

		/// <summary>
		/// Default set for the static GetJawMatchData when it is given null; it includes
		/// ToothPartType.Jaw, which that method filters separately.
		/// </summary>
		protected static ToothPartTypeCollection TypesOfJawMatchDataForJawScans_AllKnownTypes =
			new ToothPartTypeCollection(ToothPartType.JawMatch, ToothPartType.DuplicateJawForDentureRegistration,
				ToothPartType.DuplicateJawForDentureRegistrationTo, ToothPartType.JawMatchDataFrom,
				ToothPartType.JawMatchDataTo, ToothPartType.Jaw, ToothPartType.UpperIsBiterToThis);

		/// <summary>
		/// The flag turns true only after every field is set, so if any step throws, the finally
		/// block runs base.Dispose(true) before the exception leaves the constructor.
		/// </summary>
		public JawRegistrationProcessor()
		{
			bool flag = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.JawRegistrationProcessorControl";
				MultithreadAction = false;
				JawMovementAllowed = false;
				// Joining four collections can repeat types, hence the
				// CreateListWithDuplicatesRemoved call below.
				ToothPartTypeCollection typesOfJawMoveIncludedData = ToothPartTypeCollection.ScanData
					.Join(ToothPartTypeCollection.ImplantDecorators)
					.Join(ToothPartTypeCollection.AttachedToImplants)
					.Join(new ToothPartTypeCollection(
						ToothPartType.BiteToModelScan,
						ToothPartType.BiteToModelScanAntagonist));
				m_TypesOfJawMoveIncludedData = typesOfJawMoveIncludedData.CreateListWithDuplicatesRemoved();
				ResaveService = new ResaveScandataService();
				m_TypesOfJawMatchData = new ToothPartTypeCollection(TypesOfJawMatchDataForJawScans_AllKnownTypes);
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Dispose(true) path; the work is the same as the finalizer path.
		/// </summary>
		private void DestroyProcessor()
		{
			FinalizeProcessor();
		}

		/// <summary>
		/// Drops references held in the two undo dictionaries; the part lists are left as they are.
		/// </summary>
		private void FinalizeProcessor()
		{
			IsUnregisteredBackup.Clear();
			_UndoBiteRegisterAskUserForReferenceResultForceClear.Clear();
		}

		public IResaveScandataService ResaveService
		{
			get { return _ResaveService; }
			set { _ResaveService = value; }
		}

		/// <summary>
		/// The snapshot does not overwrite, so values taken at the first prepare survive repeated
		/// prepares; the from/to lists are only recalculated when one of them is empty.
		/// </summary>
		public override void PrepareAction()
		{
			LogPrepareActionCall();
			StoreIsUnregisteredBackup(false);
			if (_CurrentToParts.Count <= 0 || _CurrentFromParts.Count <= 0)
			{
				CalculateFromToParts(false);
			}
		}

		/// <summary>
		/// Every part type counts as modified, because the selection and undo paths can add parts,
		/// change flags and alter meshes anywhere on the jaw.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartTypeCollection.All;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ScanData);
		}

		/// <summary>
		/// Also used by IsDoneWithAllRegistration to decide which parts must carry this processor's
		/// used mark.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ScanData, ToothPartType.JawMatch,
				ToothPartType.BiteRegistrationCAD, ToothPartType.DuplicateJawForDentureRegistration,
				ToothPartType.DuplicateJawForDentureRegistrationTo, ToothPartType.JawMatchDataTo,
				ToothPartType.JawMatchDataFrom, ToothPartType.UpperIsBiterToThis);
		}

		/// <summary>
		/// Restores the flag and antagonist snapshots before the base undo. If a JawMatch part was
		/// among the sources, the source parts are put back into the viewer. Afterwards the marked
		/// mesh data is cleared once.
		/// </summary>
		public override void UndoAction()
		{
			UndoIsUnregisteredBackup();
			base.UndoAction();
			if (IsExtraBiteScanRegistration)
			{
				List<ToothPart>.Enumerator enumerator = _CurrentFromParts.GetEnumerator();
				if (enumerator.MoveNext())
				{
					do
					{
						enumerator.Current.IsAddedToViewer = true;
					} while (enumerator.MoveNext());
				}
			}

			// Nothing was marked through UndoBiteRegisterAskUserForReferenceResultForceClear, so
			// there is no mesh data to clear.
			if (_UndoBiteRegisterAskUserForReferenceResultForceClear.Count <= 0)
			{
				return;
			}

			Dictionary<ToothPart, bool>.KeyCollection.Enumerator enumerator2 =
				_UndoBiteRegisterAskUserForReferenceResultForceClear.Keys.GetEnumerator();
			if (enumerator2.MoveNext())
			{
				do
				{
					ToothPart current = enumerator2.Current;
					// Both mesh-data keys are removed for every marked part; the set is emptied
					// afterwards so a later undo does not repeat it.
					current.ClearMeshData("BiteRegisterAskUserForReferenceResult");
					current.ClearMeshData("AddRemoveMeshBiteRegisterFixedJaw");
				} while (enumerator2.MoveNext());
			}

			_UndoBiteRegisterAskUserForReferenceResultForceClear.Clear();
		}

		/// <summary>
		/// False for a null jaw or a jaw without BiteRegistrationCAD parts. True if a decoration
		/// part already exists, or if an upper or lower decoration file name is configured. Only
		/// null names count as missing here; the files' existence is not checked.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsBiteDecorationAvailable(Jaw jaw)
		{
			bool result;
			if (jaw == null)
			{
				result = false;
			}
			else
			{
				List<ToothPart> list = jaw.AllPartsOfTypes(ToothPartType.BiteRegistrationCAD);
				if (list == null || list.Count == 0)
				{
					result = false;
				}
				else if (jaw.AllPartsOfTypes(ToothPartType.BiteRegistrationCADDecoration).Count > 0)
				{
					result = true;
				}
				else if (Module1.GetBiteDecorationFileName(false) == null && Module1.GetBiteDecorationFileName(true) == null)
				{
					result = false;
				}
				else
				{
					result = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Enabling is forced off when the jaw has no BiteRegistrationCAD part or its first one has
		/// no triangles. Returns true only when a decoration part was shown or created; disabling
		/// always returns false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool SetBiteDecorationEnabled(Jaw jaw, [MarshalAs(UnmanagedType.U1)] bool onOff)
		{
			if (jaw == null)
			{
				return false;
			}

			List<ToothPart> list = jaw.AllPartsOfTypes(ToothPartType.BiteRegistrationCAD);
			if (list == null || list.Count == 0)
			{
				onOff = false;
			}

			// Only the first CAD part is used, both for the triangle check and as the scene and
			// placement source for new decoration parts.
			ToothPart toothPart = list != null && list.Count > 0 ? list[0] : null;
			if (toothPart == null || toothPart.TriangleCount == 0)
			{
				onOff = false;
			}

			if (toothPart != null)
			{
				// Flat shading is set on the CAD part whether enabling or disabling.
				toothPart.FlatShadingOnly = true;
			}

			bool result = false;
			// Disabling hides the generic decoration parts but deletes the upper and lower
			// decoration parts, so a later enable reloads those from file.
			if (!onOff)
			{
				List<ToothPart>.Enumerator enumerator =
					jaw.AllPartsOfTypes(ToothPartType.BiteRegistrationCADDecoration).GetEnumerator();
				if (enumerator.MoveNext())
				{
					do
					{
						enumerator.Current.IsAddedToViewer = false;
					} while (enumerator.MoveNext());
				}

				jaw.RemoveParts(ToothPartType.BiteRegistrationCADDecorationUpper);
				jaw.RemoveParts(ToothPartType.BiteRegistrationCADDecorationLower);
			}
			else
			{
				// Existing generic decoration parts are simply shown again and the method returns
				// at once, skipping the per-side file loading below.
				List<ToothPart>.Enumerator enumerator2 =
					jaw.AllPartsOfTypes(ToothPartType.BiteRegistrationCADDecoration).GetEnumerator();
				if (enumerator2.MoveNext())
				{
					do
					{
						ToothPart current = enumerator2.Current;
						current.IsAddedToViewer = true;
						current.Visible = true;
					} while (enumerator2.MoveNext());

					return true;
				}

				// Per-side decorations are only handled when no gingiva decoration exists; pass 0
				// handles the lower side and pass 1 the upper.
				if (jaw.AllPartsOfTypes(ToothPartType.BiteRegistrationCADDecorationGingiva).Count == 0)
				{
					int num = 0;
					do
					{
						ToothPartType toolPartType2;
						bool isUpper;
						if (num == 0)
						{
							toolPartType2 = ToothPartType.BiteRegistrationCADDecorationLower;
							isUpper = false;
						}
						else
						{
							toolPartType2 = ToothPartType.BiteRegistrationCADDecorationUpper;
							isUpper = true;
						}

						string biteDecorationFileName = Module1.GetBiteDecorationFileName(isUpper);
						// A side whose file name is null or whose file is missing is skipped
						// without error.
						if (biteDecorationFileName != null && File.Exists(biteDecorationFileName))
						{
							// A part of that side that already exists is made visible again
							// instead of being reloaded.
							if (jaw.AllPartsOfTypes(toolPartType2).Count > 0)
							{
								jaw
									.AllPartsOfTypes(toolPartType2)[0].Visible = true;
								result = true;
							}
							else
							{
								ToothPart toothPart2 = new ToothPart(toolPartType2, toothPart.Scene,
									biteDecorationFileName);
								// The stored on-load matrix is combined with the CAD part's world
								// matrix when it is present, finite and non-zero. Otherwise the
								// fixed AD bite coordinate system is used. CalculateFromToParts
								// stores Identity under this key, so such a CAD part yields
								// Identity * MatrixToWorld.
								Matrix4? meshData_Matrix = toothPart.GetMeshData_Matrix4("BiteRegisterCADMatrixOnLoad");
								Matrix4 matrix;
								if (meshData_Matrix.HasValue && !meshData_Matrix.Value.isNaN_Or_Infinity &&
								    !meshData_Matrix.Value.isZero)
								{
									matrix = meshData_Matrix.Value * toothPart.MatrixToWorld;
								}
								else
								{
									matrix = ADFile.ADCADBiteFileCoordinateSystem;
								}

								toothPart2.MatrixToWorld = matrix;
								toothPart2.ApplyTransformationToMesh();
								toothPart2.FlatShadingOnly = true;
								toothPart2.SetColorAndOpacityByType();
								toothPart2.IsAddedToViewer = true;
								// The upper-side decoration is added to every lower tooth and the
								// lower-side one to every upper tooth.
								List<Tooth>.Enumerator enumerator3 =
									(isUpper ? jaw.LowerTeeth : jaw.UpperTeeth).GetEnumerator();
								if (enumerator3.MoveNext())
								{
									do
									{
										enumerator3.Current.AddPart(toothPart2);
									} while (enumerator3.MoveNext());
								}

								result = true;
							}
						}

						num++;
					} while (num < 2);
				}
			}

			return result;
		}

		/// <summary>
		/// Returns the base selection only when the jaw has scan data and its applicable teeth
		/// include both upper and lower teeth; otherwise it returns an empty list. On success it
		/// also sets the priority.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> list = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (list == null || list.Count == 0)
			{
				return list;
			}

			Jaw jaw = list[0].Jaw;
			List<ToothPart> list2 = jaw.AllPartsOfType(ToothPartType.ScanData);
			if (list2 == null || list2.Count == 0)
			{
				return new List<Tooth>();
			}

			// Separate priority variable so the whole-jaw check does not overwrite the caller's
			// priority.
			int priorityzero = 0;
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(jaw.Teeth, ref priorityzero);
			if (applicableTeeth == null || applicableTeeth.Count == 0)
			{
				return applicableTeeth;
			}

			bool flag = false;
			bool flag2 = false;
			foreach (Tooth item in applicableTeeth)
			{
				bool? isUpper = item.IsUpper;
				// Teeth whose side is unknown (null) count for neither side.
				flag = flag || isUpper.GetValueOrDefault();
				isUpper = item.IsLower;
				flag2 = flag2 || isUpper.GetValueOrDefault();
			}

			if (!flag2 || !flag)
			{
				return new List<Tooth>();
			}

			// Bite-to-model scan jaws always get high priority, without looking at match data.
			AntagonistType antagonistType = jaw.AntagonistType;
			if (antagonistType == AntagonistType.LowerIsBiteToModelScan ||
			    antagonistType == AntagonistType.UpperIsBiteToModelScan)
			{
				priority = HighPriority;
				return list;
			}

			priority = 0;
			bool? isUpperOrLower = null;
			// Priority starts at 0; the loop looks at match data of both sides, and the first two
			// checks below end it at once.
			foreach (ToothPart item2 in GetJawMatchData(jaw, isUpperOrLower))
			{
				// An articulator match part that is unregistered, or whose state is unknown, makes
				// the processor not applicable at all.
				if (item2.PartType == ToothPartType.ArticulatorJawMatch &&
				    item2.IsUnregistered.GetValueOrDefault(true))
				{
					return new List<Tooth>();
				}

				// Unregistered match data that this processor type has not yet handled raises the
				// priority and ends the search.
				if (!item2.GetProcessorsUsed(GetType()) && item2.IsUnregistered.GetValueOrDefault())
				{
					priority = HighPriority;
					return list;
				}

				// Only for this exact type, not subclasses. A scan part with a positive pending
				// counter on the match part's side raises priority, but the loop continues, so a
				// later articulator part can still return an empty list.
				if (Config.ApplicationSettings.LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists &&
				    GetType() == typeof(JawRegistrationProcessor))
				{
					bool pending = false;
					foreach (ToothPart scanPart in list2)
					{
						if ((item2.IsUpper.GetValueOrDefault() &&
						     (scanPart.GetMeshData_Int(
							     "LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists_UpperPending") ?? 0) > 0) ||
						    (item2.IsLower.GetValueOrDefault() &&
						     (scanPart.GetMeshData_Int(
							     "LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists_LowerPending") ?? 0) > 0))
						{
							pending = true;
						}
					}

					if (pending)
					{
						priority = HighPriority;
					}
				}
			}

			return list;
		}

		/// <summary>
		/// With forceRefresh false and both lists filled, the existing pairing is kept. Otherwise
		/// the lists are rebuilt: a jaw with both JawMatch and scan data pairs one JawMatch part
		/// against all scan data. Any other jaw first picks which side to try first and then lets
		/// FillFromToParts search.
		/// </summary>
		public virtual void CalculateFromToParts([MarshalAs(UnmanagedType.U1)] bool forceRefresh)
		{
			if (!forceRefresh && _CurrentToParts.Count > 0 && _CurrentFromParts.Count > 0)
			{
				return;
			}

			_CurrentFromParts.Clear();
			_CurrentToParts.Clear();
			// Requires at least one applicable tooth; an empty list makes the indexer throw.
			Jaw jaw = ApplicableTeeth[0].Jaw;
			if (!OldAntagonistType.HasValue)
			{
				OldAntagonistType = jaw.AntagonistType;
			}

			List<ToothPart> list = jaw.AllPartsOfTypes(ToothPartType.ScanData);
			List<ToothPart> list2 = jaw.AllPartsOfTypes(ToothPartType.JawMatch);
			if (list2 != null && list2.Count > 0 && list != null && list.Count > 0)
			{
				_CurrentToParts.AddRange(list);
				// The source JawMatch part is chosen in this order: the part the action was
				// started on, then the first JawMatch part found on an applicable tooth, then the
				// jaw's first JawMatch part.
				if (StartLocationInfo != null && StartLocationInfo.ViewerObject != null &&
				    StartLocationInfo.ViewerObject is ToothPart toothPart &&
				    toothPart.PartType == ToothPartType.JawMatch)
				{
					_CurrentFromParts.Add(toothPart);
					return;
				}

				foreach (Tooth tooth in ApplicableTeeth)
				{
					ToothPart toothPart2 = tooth[ToothPartType.JawMatch];
					if (toothPart2 != null)
					{
						_CurrentFromParts.Add(toothPart2);
						return;
					}
				}

				_CurrentFromParts.Add(list2[0]);
				return;
			}

			// For UpperIsBiteToModelScan jaws without a CAD part, the configured CAD bite file is
			// loaded. If the file is missing, the error is reported and the jaw falls back to
			// LowerIsBiteToModelScan. A mesh with zero triangles is disposed and nothing is added.
			if (jaw.AntagonistType == AntagonistType.UpperIsBiteToModelScan)
			{
				string biteRegistrationCadFile = Config.ApplicationSettings.BiteRegistrationCADFile;
				if (jaw.AllPartsOfType(ToothPartType.BiteRegistrationCAD).Count == 0)
				{
					if (!File.Exists(biteRegistrationCadFile))
					{
						DentalConfig.ErrorReporting.HandleException(
							new Exception("Could not find bite file:" + biteRegistrationCadFile));
						jaw.AntagonistType = AntagonistType.LowerIsBiteToModelScan;
					}
					else
					{
						ToothPart toothPart3 = new ToothPart(ToothPartType.BiteRegistrationCAD, GetScene(),
							biteRegistrationCadFile);
						if (toothPart3.TriangleCount == 0)
						{
							if (toothPart3 != null)
								((IDisposable)toothPart3).Dispose();
						}
						else
						{
							// Identity is stored as the on-load matrix before the part is moved
							// into the AD bite coordinate system and the transform is baked into
							// the mesh; SetBiteDecorationEnabled reads this matrix back later.
							toothPart3.SetMeshData_Matrix4("BiteRegisterCADMatrixOnLoad", Matrix4.Identity);
							toothPart3.MatrixToWorld = toothPart3.MatrixToWorld * ADFile
								.ADCADBiteFileCoordinateSystem;
							toothPart3.ApplyTransformationToMesh();
							toothPart3.FlatShadingOnly = true;
							bool decorationLoaded = false;
							if (Config.ApplicationSettings.BiteRegistrationCADFileDecoration != null)
							{
								string biteRegistrationCadFile2 =
									Config.ApplicationSettings.BiteRegistrationCADFile;
								// The decoration is loaded only if its path differs from the CAD
								// file path and the file exists; it is attached to teeth whose
								// side is upper or unknown.
								if (Config.ApplicationSettings.BiteRegistrationCADFileDecoration !=
								    biteRegistrationCadFile2 &&
								    File.Exists(Config.ApplicationSettings.BiteRegistrationCADFileDecoration))
								{
									ToothPart toothPart4 = new ToothPart(
										ToothPartType.BiteRegistrationCADDecoration, GetScene(),
										Config.ApplicationSettings.BiteRegistrationCADFileDecoration);
									toothPart4.SetMeshData_Matrix4("BiteRegisterCADMatrixOnLoad",
										Matrix4.Identity);
									toothPart4.MatrixToWorld = toothPart4.MatrixToWorld * ADFile
										.ADCADBiteFileCoordinateSystem;
									toothPart4.ApplyTransformationToMesh();
									List<Tooth>.Enumerator enumerator2 = jaw.Teeth.GetEnumerator();
									if (enumerator2.MoveNext())
									{
										do
										{
											Tooth current = enumerator2.Current;
											if (current.IsUpper.GetValueOrDefault(true))
											{
												current.AddPart(toothPart4);
											}
										} while (enumerator2.MoveNext());
									}

									toothPart4.FlatShadingOnly = true;
									decorationLoaded = true;
								}
							}

							// Without a decoration, the CAD mesh is cut by a plane through its
							// Location with normal (0, 0, -1). The mesh is replaced only when the
							// cut keeps triangles, and the cut object is disposed in both cases.
							if (!decorationLoaded)
							{
								Vec3 location = toothPart3.Location;
								Vec3 vec = new Vec3(0.0, 0.0, -1.0);
								CPlane plane = new CPlane(vec, location);
								ViewerObject viewerObject =
									toothPart3.CutMeshByPlane(plane, 0, FeatureLabel.FEATURELABELINSIDE);
								if (viewerObject != null && viewerObject.TriangleCount > 0)
								{
									bool? triangleLabeling = true;
									toothPart3.SetMeshFrom(viewerObject, false, triangleLabeling);
									((IDisposable)viewerObject).Dispose();
								}
								else if (viewerObject != null)
								{
									((IDisposable)viewerObject).Dispose();
								}
							}

							List<Tooth>.Enumerator enumerator3 = jaw.Teeth.GetEnumerator();
							if (enumerator3.MoveNext())
							{
								do
								{
									Tooth current2 = enumerator3.Current;
									// Unknown-side teeth count as upper here, as for the
									// decoration part.
									if (current2.IsUpper.GetValueOrDefault(true))
									{
										current2.AddPart(toothPart3);
									}
								} while (enumerator3.MoveNext());
							}

							bool? isUpperOrLower = true;
							List<ToothPart>.Enumerator enumerator4 =
								jaw.AllPartsOfType(ToothPartType.ScanData, isUpperOrLower).GetEnumerator();
							if (enumerator4.MoveNext())
							{
								do
								{
									ToothPart current3 = enumerator4.Current;
									// The "BiteRegisterCADInverted" marker makes the inversion
									// happen at most once per upper scan part, even when this
									// method runs again.
									if ((current3.GetMeshData_Int("BiteRegisterCADInverted") ?? 0) == 0 &&
									    Config.ApplicationSettings.BiteRegistrationCADFileInversionRequired)
									{
										current3.InvertMeshOrientation();
										current3.SetMeshData_Int("BiteRegisterCADInverted", 1);
									}
								} while (enumerator4.MoveNext());
							}
						}
					}
				}
			}

			// doOppositeJawFixed picks the side FillFromToParts tries first: true means upper scan
			// data is tried first, false lower. The default is true.
			bool doOppositeJawFixed = true;
			List<ToothPart> list3 = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.BiteRegistrationCAD));
			List<ToothPart> list4 = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.ScanData));
			// A side stored on a scan part overrides the match-data heuristics below; the first
			// scan part carrying a value wins. It is read only for this exact type.
			int? pendingForceConstaintJawSide = null;
			Type type = typeof(JawRegistrationProcessor);
			if (GetType() == type)
			{
				foreach (ToothPart scanPart in list4)
				{
					pendingForceConstaintJawSide = scanPart.GetMeshData_Int("AddRemoveMeshBiteRegisterFixedJaw");
					if (pendingForceConstaintJawSide.HasValue)
					{
						break;
					}
				}
			}

			// For CAD parts already handled by the articulator processor, a lower or unknown side
			// gives false, an upper side gives true. If several such parts exist, the last one
			// wins.
			bool flag = false;
			bool? isUpperOrLower2 = null;
			List<ToothPart>.Enumerator enumerator6 = list3.GetEnumerator();
			if (enumerator6.MoveNext())
			{
				do
				{
					ToothPart current4 = enumerator6.Current;
					if (current4.GetProcessorsUsed(typeof(ArticulatorRegistrationProcessor)))
					{
						flag = true;
						bool? isLower = current4.IsLower;
						if (isLower.GetValueOrDefault(true))
						{
							isUpperOrLower2 = true;
							doOppositeJawFixed = false;
						}
						else
						{
							isUpperOrLower2 = false;
							doOppositeJawFixed = true;
						}
					}
				} while (enumerator6.MoveNext());
			}

			AntagonistType antagonistType = jaw.AntagonistType;
			// Every antagonist type except the two model types takes this path; without an
			// articulator-registered CAD part the default becomes false.
			bool isArticulatorData = antagonistType != AntagonistType.LowerIsModel &&
			                         antagonistType != AntagonistType.UpperIsModel;
			if (isArticulatorData && !isUpperOrLower2.HasValue)
			{
				doOppositeJawFixed = false;
			}

			bool? swapSidesIfUnregistered = null;
			bool decided = false;
			// For model antagonists, JawMatchDataTo on the upper side means false and on the lower
			// side true, unless a stored side is pending.
			if (!isArticulatorData)
			{
				bool? isUpperOrLower4 = true;
				bool? isUpperOrLower5 = false;
				if (jaw.AllPartsOfType(ToothPartType.JawMatchDataTo, isUpperOrLower4).Count > 0 &&
				    !pendingForceConstaintJawSide.HasValue)
				{
					doOppositeJawFixed = false;
					decided = true;
				}
				else if (jaw.AllPartsOfType(ToothPartType.JawMatchDataTo, isUpperOrLower5).Count > 0 &&
				         !pendingForceConstaintJawSide.HasValue)
				{
					doOppositeJawFixed = true;
					decided = true;
				}
			}

			if (!decided && !flag)
			{
				if (pendingForceConstaintJawSide.HasValue)
				{
					// Stored side -1 means false and 1 means true; any other value leaves the
					// choice open, asks for a swap and sets TiltProjectRequired.
					if (pendingForceConstaintJawSide.Value == -1)
					{
						doOppositeJawFixed = false;
					}
					else if (pendingForceConstaintJawSide.Value == 1)
					{
						doOppositeJawFixed = true;
					}
					else
					{
						swapSidesIfUnregistered = true;
						jaw.TiltProjectRequired = true;
					}
				}
				else
				{
					// Compares which sides have match data with unregistered file names. Example:
					// only the upper side has them (upper true, lower false), so the result is
					// false, lower first; only the lower side gives true.
					bool? isUpperOrLower6 = true;
					bool? isUpperOrLower7 = false;
					bool flag2 = GetJawMatchData(jaw, isUpperOrLower6).Any(p => p.IsUnregisteredFilename(true));
					bool flag3 = false;
					bool forceOppositeJawFixed = false;
					if (GetJawMatchData(jaw, isUpperOrLower7).Any(p => p.IsUnregisteredFilename(true)))
					{
						flag3 = true;
						if (flag2)
						{
							// When both sides are unregistered, registered parts break the tie.
							// Registered lower unsegmented-jaw or JawMatchDataTo parts clear the
							// lower flag, giving false. Registered upper ones force true.
							// Unsegmented-jaw parts are checked before JawMatchDataTo.
							if (jaw.AllPartsOfType(GetJawRegistrationUnsegmentedJawType(jaw, isUpperOrLower7),
								    isUpperOrLower7).Any(p => !p.IsUnregisteredFilename(true)))
							{
								flag3 = false;
							}
							else if (jaw.AllPartsOfType(GetJawRegistrationUnsegmentedJawType(jaw, isUpperOrLower6),
								         isUpperOrLower6).Any(p => !p.IsUnregisteredFilename(true)))
							{
								forceOppositeJawFixed = true;
							}
							else if (jaw.AllPartsOfType(ToothPartType.JawMatchDataTo, isUpperOrLower7)
							         .Any(p => !p.IsUnregisteredFilename(true)))
							{
								flag3 = false;
							}
							else if (jaw.AllPartsOfType(ToothPartType.JawMatchDataTo, isUpperOrLower6)
							         .Any(p => !p.IsUnregisteredFilename(true)))
							{
								forceOppositeJawFixed = true;
							}
						}
					}

					if (forceOppositeJawFixed)
					{
						doOppositeJawFixed = true;
					}
					else if (flag2 != flag3)
					{
						doOppositeJawFixed = flag3;
					}
					else if (flag2 && flag3)
					{
						jaw.TiltProjectRequired = true;
						// With both sides unregistered and no tie-break, a tilt projection is
						// requested. A swap is also requested when there are no CAD parts, the
						// antagonist is articulator or bite registration, and some scan part is
						// registered by both file name and flag.
						if (list3.Count == 0 &&
						    (jaw.AntagonistType.IsArticulatorType() ||
						     jaw.AntagonistType == AntagonistType.BiteRegistration) &&
						    list4.Any(p => !p.IsUnregisteredFilename(true) && !p.IsUnregistered.GetValueOrDefault()))
						{
							swapSidesIfUnregistered = true;
						}
					}
				}
			}

			// Starts FillFromToParts from empty lists, whatever the file-loading branch above did.
			_CurrentFromParts.Clear();
			_CurrentToParts.Clear();
			bool foundOnFirstScanDataSide = FillFromToParts(jaw, list3, flag, doOppositeJawFixed);
			// The swap happens only when it was requested, the pair was found in the first-side
			// scan-data search, and some target part is unregistered and not yet processed by this
			// processor; the temporary list keeps the old targets during the exchange.
			if (swapSidesIfUnregistered.GetValueOrDefault() && foundOnFirstScanDataSide &&
			    _CurrentToParts.Any(p =>
				    p.IsUnregistered.GetValueOrDefault() && !p.GetProcessorsUsed(typeof(JawRegistrationProcessor))))
			{
				List<ToothPart> list7 = new List<ToothPart>();
				list7.AddRange(_CurrentToParts);
				_CurrentToParts.Clear();
				_CurrentToParts.AddRange(_CurrentFromParts);
				_CurrentFromParts.Clear();
				_CurrentFromParts.AddRange(list7);
			}

			// Both sides must be non-empty, otherwise "NoRegistrationParts" is thrown.
			if (_CurrentFromParts.Count != 0 && _CurrentToParts.Count != 0)
			{
				return;
			}

			throw new ToothProcessorException("NoRegistrationParts");
		}

		/// <summary>
		/// Tries candidate pairings in a fixed order; each one appends to both lists and
		/// KeepFromToPartsIfComplete either keeps the result or clears it. If the first pass finds
		/// nothing, processor marks and true IsUnregistered flags are reset and a second pass runs.
		/// Returns true only for a match in the first-side scan-data loop.
		/// </summary>
		private bool FillFromToParts(Jaw jaw, List<ToothPart> biteRegistrationParts, bool isArticulatorRegistered,
			bool doOppositeJawFixed)
		{
			for (int pass = 0; pass < 2; pass++)
			{
				foreach (ToothPart tp in biteRegistrationParts)
				{
					// Parts this processor type already handled are skipped in every loop below,
					// which is why the reset at the end of a pass makes the second pass differ.
					if (tp.GetProcessorsUsed(GetType()))
					{
						continue;
					}

					// Every CAD part of the jaw is added as a target, not just the current one.
					_CurrentToParts.AddRange(jaw.AllPartsOfType(ToothPartType.BiteRegistrationCAD));
					if (tp.GetProcessorsUsed(typeof(ArticulatorRegistrationProcessor)))
					{
						// For articulator-registered CAD parts, sources are match data on the CAD
						// part's side; an unknown side counts as lower.
						bool? isUpper = tp.IsUpper.GetValueOrDefault();
						_CurrentFromParts.AddRange(GetJawMatchData(jaw, isUpper));
					}
					else
					{
						bool? isUpper = true;
						_CurrentFromParts.AddRange(jaw.AllPartsOfType(ToothPartType.ScanData, isUpper));
					}

					if (KeepFromToPartsIfComplete())
					{
						return false;
					}
				}

				if (biteRegistrationParts.Count > 0 && !isArticulatorRegistered)
				{
					// This overwrites the parameter for the rest of the call, second pass
					// included.
					doOppositeJawFixed = true;
					bool? isUpperOrLower = true;
					List<ToothPart> allParts = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.ScanData),
						isUpperOrLower);
					foreach (ToothPart tp in allParts)
					{
						if (tp.GetProcessorsUsed(GetType()))
						{
							continue;
						}

						_CurrentToParts.AddRange(allParts);
						_CurrentFromParts.AddRange(GetJawMatchData(jaw, isUpperOrLower));
						if (KeepFromToPartsIfComplete())
						{
							return false;
						}
					}

					bool? isUpperOrLower1 = false;
					List<ToothPart> allParts2 = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.ScanData),
						isUpperOrLower1);
					foreach (ToothPart tp in allParts2)
					{
						if (tp.GetProcessorsUsed(GetType()))
						{
							continue;
						}

						_CurrentFromParts.AddRange(allParts2);
						// Targets here use the same side value as the upper loop above.
						_CurrentToParts.AddRange(GetJawMatchData(jaw, isUpperOrLower));
						if (KeepFromToPartsIfComplete())
						{
							return false;
						}
					}
				}

				for (int num = 0; num < 2; num++)
				{
					// Pass 0 uses the side chosen by CalculateFromToParts and pass 1 the other;
					// scan data is the source and match data on that side the target.
					bool? upperOrLower = num == 0 ? doOppositeJawFixed : !doOppositeJawFixed;
					ToothPartTypeCollection requireSourceParts2 = new ToothPartTypeCollection(ToothPartType.ScanData);
					List<ToothPart> list6 = jaw.AllPartsOfType(requireSourceParts2, upperOrLower);
					foreach (ToothPart tp in list6)
					{
						if (tp.GetProcessorsUsed(GetType()))
						{
							continue;
						}

						_CurrentToParts.AddRange(GetJawMatchData(jaw, upperOrLower));
						_CurrentFromParts.AddRange(list6);
						if (KeepFromToPartsIfComplete())
						{
							return num == 0;
						}
					}
				}

				for (int num3 = 0; num3 < 2; num3++)
				{
					bool? upperOrLower2 = num3 == 0 ? doOppositeJawFixed : !doOppositeJawFixed;
					// Reverse direction: match data becomes the source and scan data on the same
					// side the target.
					List<ToothPart> jawMatchData = GetJawMatchData(jaw, upperOrLower2);
					foreach (ToothPart tp in jawMatchData)
					{
						if (tp.GetProcessorsUsed(GetType()))
						{
							continue;
						}

						_CurrentToParts.AddRange(jaw.AllPartsOfType(ToothPartType.ScanData, upperOrLower2));
						_CurrentFromParts.AddRange(jawMatchData);
						if (KeepFromToPartsIfComplete())
						{
							return false;
						}
					}
				}

				// Resets processor marks and clears true IsUnregistered flags on all scan, CAD and
				// match parts; the backup taken in PrepareAction lets undo restore these flags.
				List<ToothPart> toothPartsToRegisterFrom = jaw.AllPartsOfType(
					new ToothPartTypeCollection(ToothPartType.ScanData, ToothPartType.BiteRegistrationCAD));
				bool? isUpperOrLower18 = null;
				toothPartsToRegisterFrom.AddRange(GetJawMatchData(jaw, isUpperOrLower18));
				foreach (ToothPart tp in toothPartsToRegisterFrom)
				{
					tp.ClearProcessorsUsed(GetType());
					bool? isUnregistered = tp.IsUnregistered;
					if (isUnregistered.HasValue && isUnregistered.Value)
					{
						bool? isUnregistered2 = false;
						tp.IsUnregistered = isUnregistered2;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Both lists are kept only when both are non-empty; otherwise both are cleared so the next
		/// candidate starts from nothing.
		/// </summary>
		private bool KeepFromToPartsIfComplete()
		{
			if (_CurrentFromParts.Count != 0 && _CurrentToParts.Count != 0)
			{
				return true;
			}

			_CurrentToParts.Clear();
			_CurrentFromParts.Clear();
			return false;
		}

		/// <summary>
		/// Exposes the live list, so changes by callers affect the processor's state.
		/// </summary>
		public List<ToothPart> CurrentFromParts => _CurrentFromParts;

		public List<ToothPart> CurrentToParts => _CurrentToParts;

		/// <summary>
		/// True when any target part is a BiteRegistrationCAD part; false for an empty list.
		/// </summary>
		public bool IsBiteToCADModel
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				List<ToothPart>.Enumerator enumerator = CurrentToParts.GetEnumerator();
				if (enumerator.MoveNext())
				{
					while (enumerator.Current.PartType != ToothPartType.BiteRegistrationCAD)
					{
						if (enumerator.MoveNext())
						{
							continue;
						}

						return false;
					}

					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// True when any source part is a JawMatch part, as selected by the JawMatch branch of
		/// CalculateFromToParts.
		/// </summary>
		public bool IsExtraBiteScanRegistration
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				List<ToothPart>.Enumerator enumerator = CurrentFromParts.GetEnumerator();
				if (enumerator.MoveNext())
				{
					while (enumerator.Current.PartType != ToothPartType.JawMatch)
					{
						if (enumerator.MoveNext())
						{
							continue;
						}

						return false;
					}

					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// True for a null jaw, false for bite-to-model scan jaws. Otherwise true only when every
		/// input-type part carries this processor's used mark, or when no such part exists.
		/// </summary>
		public bool IsDoneWithAllRegistration
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				Jaw jaw = GetJaw();
				bool result;
				if (jaw == null)
				{
					result = true;
				}
				else if (jaw.AntagonistType == AntagonistType.LowerIsBiteToModelScan ||
				         jaw.AntagonistType == AntagonistType.UpperIsBiteToModelScan)
				{
					result = false;
				}
				else
				{
					List<ToothPart> list = jaw.AllPartsOfTypes(GetInputParts());
					List<ToothPart>.Enumerator enumerator = list.GetEnumerator();
					if (enumerator.MoveNext())
					{
						while (enumerator.Current.GetProcessorsUsed(GetType()))
						{
							if (enumerator.MoveNext())
							{
								continue;
							}

							return true;
						}

						result = false;
					}
					else
					{
						result = true;
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Re-exports the jaw's scan info only when the part's file and the scan info file both
		/// exist and sit in the same directory, compared without case. Any exception from the
		/// export is swallowed, and every path returns false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool ReSaveScanInfoFile(ToothPart lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered)
		{
			if (lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered != null &&
			    lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered.Jaw != null &&
			    !string.IsNullOrEmpty(lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered.FileName) &&
			    File.Exists(lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered.FileName))
			{
				string scanInfoFile = lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered.Jaw.ScanInfoFile;
				if (scanInfoFile != null && !string.IsNullOrEmpty(scanInfoFile))
				{
					try
					{
						string fileName = lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered.FileName;
						string directoryName = Path.GetDirectoryName(scanInfoFile);
						if (string.Equals(Path.GetDirectoryName(fileName), directoryName,
							    StringComparison.InvariantCultureIgnoreCase) && File.Exists(scanInfoFile))
						{
							ScanInfoWriter.ExportScanInfo(lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered.Jaw);
						}
					}
					catch (Exception)
					{
					}
				}

				return false;
			}

			return false;
		}

		/// <summary>
		/// The backup is replayed but not cleared, so a repeated undo writes the same values again;
		/// null snapshots are written back as null.
		/// </summary>
		public void UndoIsUnregisteredBackup()
		{
			base.UndoActionBackup.UndoProcessorAppliedFlags();
			if (ApplicableTeeth.Count > 0)
			{
				Jaw jaw = ApplicableTeeth[0].Jaw;
				if (OldAntagonistType.HasValue)
				{
					jaw.AntagonistType = OldAntagonistType.Value;
					jaw.RaiseOnAntagonistTypeChanged();
				}
			}

			Dictionary<ToothPart, bool?>.KeyCollection.Enumerator enumerator = IsUnregisteredBackup.Keys.GetEnumerator();
			if (enumerator.MoveNext())
			{
				do
				{
					ToothPart current = enumerator.Current;
					bool? isUnregistered = IsUnregisteredBackup[current];
					current.IsUnregistered = isUnregistered;
				} while (enumerator.MoveNext());
			}
		}

		/// <summary>
		/// True only for a complete pairing whose sources include a JawMatch part.
		/// </summary>
		public override bool? WouldReattachExistingProcessorCallUndoAction()
		{
			if (_CurrentFromParts.Count != 0 && _CurrentToParts.Count != 0)
			{
				if (IsExtraBiteScanRegistration)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Repeated calls for the same part just set the same entry again.
		/// </summary>
		public void UndoBiteRegisterAskUserForReferenceResultForceClear(ToothPart tp)
		{
			_UndoBiteRegisterAskUserForReferenceResultForceClear[tp] = true;
		}

		/// <summary>
		/// With overWriteExisting false, the first value seen per part is kept and only parts not
		/// yet backed up are added.
		/// </summary>
		protected void StoreIsUnregisteredBackup([MarshalAs(UnmanagedType.U1)] bool overWriteExisting)
		{
			ToothPart item;
			Jaw jaw = GetJaw();
			if (jaw != null)
			{
				List<ToothPart>.Enumerator enumerator = jaw.AllParts.GetEnumerator();
				if (enumerator.MoveNext())
				{
					do
					{
						item = enumerator.Current;
						if (overWriteExisting || !IsUnregisteredBackup.ContainsKey(item))
						{
							Dictionary<ToothPart, bool?> isUnregisteredBackup = IsUnregisteredBackup;
							bool? isUnregistered = item.IsUnregistered;
							isUnregisteredBackup[item] = isUnregistered;
						}
					} while (enumerator.MoveNext());
				}
			}
		}

		/// <summary>
		/// Returns DuplicateJawForDentureRegistration when some such part has no positive
		/// "DuplicateDentureJawCreated" counter. Otherwise it returns UpperIsBiterToThis if that
		/// type exists on the given side. Failing both, it returns
		/// DuplicateJawForDentureRegistration anyway.
		/// </summary>
		protected virtual ToothPartType GetJawRegistrationUnsegmentedJawType(Jaw jaw, bool? IsUpperOrLower)
		{
			foreach (ToothPart part in jaw.AllPartsOfTypes(ToothPartType.DuplicateJawForDentureRegistration,
				         IsUpperOrLower))
			{
				if ((part.GetMeshData_Int("DuplicateDentureJawCreated") ?? 0) <= 0)
				{
					return ToothPartType.DuplicateJawForDentureRegistration;
				}
			}

			if (jaw.AllPartsOfTypes(ToothPartType.UpperIsBiterToThis, IsUpperOrLower).Count > 0)
			{
				return ToothPartType.UpperIsBiterToThis;
			}

			return ToothPartType.DuplicateJawForDentureRegistration;
		}

		/// <summary>
		/// A null type collection means the static default set. Parts of type Jaw are kept only
		/// when the collection lacks DuplicateJawForDentureRegistration, or when at least one of
		/// their teeth has neither duplicate-jaw part. Each part is added at most once.
		/// </summary>
		public static List<ToothPart> GetJawMatchData(Jaw jaw, bool? upperOrLower,
			ToothPartTypeCollection in_TypesOfJawMatchDataOrNullptrForTypesOfJawMatchDataForJawScansAllKnown)
		{
			List<ToothPart> list = new List<ToothPart>();
			ToothPartTypeCollection toothPartTypeCollection =
				in_TypesOfJawMatchDataOrNullptrForTypesOfJawMatchDataForJawScansAllKnown;
			if (in_TypesOfJawMatchDataOrNullptrForTypesOfJawMatchDataForJawScansAllKnown == null)
			{
				toothPartTypeCollection = TypesOfJawMatchDataForJawScans_AllKnownTypes;
			}

			foreach (ToothPart toothPart in jaw.AllPartsOfType(toothPartTypeCollection, upperOrLower))
			{
				if (toothPart.PartType != ToothPartType.Jaw ||
				    !toothPartTypeCollection.Contains(ToothPartType.DuplicateJawForDentureRegistration))
				{
					list.Add(toothPart);
					continue;
				}

				foreach (Tooth current in toothPart.Teeth)
				{
					if (current[ToothPartType.DuplicateJawForDentureRegistration] == null &&
					    current[ToothPartType.DuplicateJawForDentureRegistrationTo] == null)
					{
						list.Add(toothPart);
						break;
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Uses the instance set, so the selection code in this class reads its match data through
		/// this overload.
		/// </summary>
		public virtual List<ToothPart> GetJawMatchData(Jaw jaw, bool? upperOrLower)
		{
			List<ToothPart> result = GetJawMatchData(jaw, upperOrLower, m_TypesOfJawMatchData);
			return result;
		}

		/// <summary>
		/// Both paths clear the undo dictionaries before the base dispose, which runs even if that
		/// clearing throws.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					DestroyProcessor();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
					FinalizeProcessor();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
