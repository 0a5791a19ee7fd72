/*
 * Loads dental library tooth models onto teeth, decides which teeth the load step applies to, and
 * resolves model files, jaw bow files and pre-reduced library variants. GetApplicableTeeth filters
 * the candidate teeth and sets the priority. FinalizeActionForTooth then resolves a file through
 * GetSelectedModelFilename and the override fields set by SetOverrideFilename and
 * SetOverrideFilenameForToothNumber. It loads the model, or reuses a copied or existing part, and
 * replaces the tooth's old reconstruction parts. PlaceBowModel loads the upper or lower bow on
 * first use and keeps it in a field for later calls. The static helpers read metadata stored on
 * loaded parts, mainly "ToothModelInitialMatrix" and "ToothModelFileName", to move dependent parts
 * and to find "-reduced" sibling files, which are filtered through regexes compiled on first use
 * from application settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;
using System.Text.RegularExpressions;
using System.IO;
using AlphaFS = Alphaleonis.Win32.Filesystem;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalServices;
using DentalNesting;
using DentalProcessors;


namespace DentalProcessors
{
	public partial class LoadToothmodelProcessor : IProcessor
	{
		/// <summary>
		/// Viewer objects grouped by an integer index; a list for an index is created the first
		/// time AddObject is called with it.
		/// </summary>
		private Dictionary<int, List<ViewerObject>> viewerObjects = new Dictionary<int, List<ViewerObject>>();

		/// <summary>
		/// Stays null until the first AddD3dInterop call creates it.
		/// </summary>
		private List<IntPtr> interops;

		private unsafe DentalBase.D3dInterop* stageBuffer;

		[NonSerialized]
		public static FindUnlockCertificateFileNameDelegate certDel;

		protected static LoadToothmodelProcessor m_loadToothmodelProcessor;

		/// <summary>
		/// Null means FinalizeActionForTooth never takes the direct-import branch; true lets
		/// imported models keep their scan-data placement, flags them to skip bow placement, and
		/// makes LoadBow report false.
		/// </summary>
		public bool? DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem;

		public bool? IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem;

		public Matrix4? ToothBowMatrixUpperAfterRegistration;

		public Matrix4? ToothBowMatrixLowerAfterRegistration;

		/// <summary>
		/// When true, GetForbiddenParts adds extra reconstruction-related part types to the
		/// forbidden set.
		/// </summary>
		protected bool m_ForbiddenWithReconstructions;

		protected readonly Dictionary<Tooth, Vec3> centerOfInlaySegmentationCache;

		/// <summary>
		/// Per-tooth-number model paths; GetSelectedModelFilename uses them only when several teeth
		/// apply and the map has exactly one entry per applicable tooth.
		/// </summary>
		protected Dictionary<int, string> m_OverrideFilenames;

		/// <summary>
		/// Holds either a complete model path (single tooth) or a library name (several teeth or
		/// forceBowLibraryLoading), depending on how GetSelectedModelFilename and GetBowDirectory
		/// read it.
		/// </summary>
		protected string m_overrideFilename;

		protected bool m_ShowWarningOnLoadExisting;

		/// <summary>
		/// Copy of a part the user picked; when set, FinalizeActionForTooth uses it instead of
		/// loading a file, GetValidScaleFactor(double) returns 1.0 and PlaceBowModel passes true as
		/// its last argument.
		/// </summary>
		protected ToothPart m_selectedToothPart;

		/// <summary>
		/// Updated by CopyToothPart from the copied part's tooth.
		/// </summary>
		protected int m_quadrant;

		/// <summary>
		/// Bow loaded from "upperjaw.xml" on the first PlaceBowModel call for quadrants 1 and 2,
		/// then reused by later calls.
		/// </summary>
		protected ToothBow m_UpperToothBow;

		/// <summary>
		/// Bow loaded from "lowerjaw.xml" on the first PlaceBowModel call for quadrants above 2,
		/// then reused by later calls.
		/// </summary>
		protected ToothBow m_LowerToothBow;

		/// <summary>
		/// Backing field for DisableBowPlacementRequired.
		/// </summary>
		protected bool _disableBowPlacementRequired;

		/// <summary>
		/// When true, m_overrideFilename is read as a library name even when only one tooth
		/// applies.
		/// </summary>
		protected bool forceBowLibraryLoading;

		/// <summary>
		/// Disposed in the last finally block of Dispose(true).
		/// </summary>
		protected readonly MesialAxisEstimator estimator;

		/// <summary>
		/// Created once and shared by every caller of
		/// NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation.
		/// </summary>
		protected static VirtualWaxUpBottomProcessor _VirtualWaxUpBottomProcessor;

		/// <summary>
		/// Cache for the PreReducedToothLibraryIsRetentionRegex property; stays null while the
		/// setting fails to compile.
		/// </summary>
		protected static Regex _PreReducedToothLibraryIsRetentionRegex;

		/// <summary>
		/// Cache for the PreReducedToothLibraryIsThimbleRegex property; stays null while the
		/// setting fails to compile.
		/// </summary>
		protected static Regex _PreReducedToothLibraryIsThimbleRegex;

		/// <summary>
		/// Appends to the list for the index, creating the list first if needed; the same object
		/// can be added more than once.
		/// </summary>
		public void AddObject(int index, ViewerObject obj)
		{
			if (!viewerObjects.ContainsKey(index))
			{
				viewerObjects.Add(index, new List<ViewerObject>());
			}
			viewerObjects[index].Add(obj);
			GC.KeepAlive(this);
		}

		public void AddD3dInterop(IntPtr interop)
		{
			if (interops == null)
			{
				interops = new List<IntPtr>();
			}
			interops.Add(interop);
			GC.KeepAlive(this);
		}

		public void EnforceDrawSecondaryViewers(Viewer viewer)
		{
			OnViewerDrawingViewChanged(viewer);
		}

		/// <summary>
		/// Refuses auto-accept as soon as any applicable tooth has no part to modify; with no
		/// applicable teeth, or when every tooth has one, the base class decides.
		/// </summary>
		public override bool? GetAutoAcceptOnWizardClose()
		{
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				if (GetPartToModify(applicableTooth) == null)
				{
					GC.KeepAlive(this);
					return false;
				}
			}
			return base.GetAutoAcceptOnWizardClose();
		}

		/// <summary>
		/// Returns null when either argument is null. Otherwise it builds a new part of the same
		/// type in the given scene and copies mesh, mesh data, confidentiality, file name and both
		/// axes. As a side effect it records the source tooth's quadrant in m_quadrant.
		/// </summary>
		public ToothPart CopyToothPart(ToothPart toothPartToCopy, Scene scene)
		{
			if (toothPartToCopy != null && scene != null)
			{
				if (toothPartToCopy.Tooth != null)
				{
					m_quadrant = toothPartToCopy.Tooth.Quadrant;
				}
				ToothPart toothPart = new ToothPart(toothPartToCopy.PartType, scene);
				toothPart.CopyMeshFrom(toothPartToCopy);
				toothPart.SetMeshData_FromMesh(toothPartToCopy, false);
				if (toothPartToCopy.IsConfidential)
				{
					toothPart.IsConfidentialActivateNow();
				}
				toothPart.FileName = toothPartToCopy.FileName;
				Vec3 axisMesial = (toothPart.AxisMesial = toothPartToCopy.AxisMesial);
				Vec3 axisOcclusal = (toothPart.AxisOcclusal = toothPartToCopy.AxisOcclusal);
				GC.KeepAlive(this);
				return toothPart;
			}
			return null;
		}

		public void SetSelectedToothPart(ToothPart toothPartToCopy)
		{
			// Passing null clears the selection, because CopyToothPart returns null for a null
			// part.
			m_selectedToothPart = CopyToothPart(toothPartToCopy, GetScene());
		}

		/// <summary>
		/// Also used by addTestArrowsAccordingAnatomicalDirections to choose which parts get
		/// arrows.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection((ToothPartType)12, (ToothPartType)24, (ToothPartType)11, (ToothPartType)14, (ToothPartType)58);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
		}

		/// <summary>
		/// For every modified part of each applicable tooth, draws three arrows 6 units long from
		/// the part centre: red along the occlusal axis, green along the mesial axis, and blue
		/// along the buccal axis that the tooth computes from those two.
		/// </summary>
		public void addTestArrowsAccordingAnatomicalDirections()
		{
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				foreach (ToothPart item in applicableTooth.GetAllPartsByType(GetModifiedParts()))
				{
					Scene scene = GetScene();
					System.Drawing.Color red = System.Drawing.Color.Red;
					Vec3 axisOcclusal = item.AxisOcclusal;
					double num = 6.0;
					Vec3 vec = axisOcclusal * num;
					Vec3 center = item.GetCenter();
					Vec3 p = center + vec;
					Vec3 p2 = item.GetCenter();
					scene.AddArrowMarker(p2, p, red, true);
					Scene scene2 = GetScene();
					System.Drawing.Color green = System.Drawing.Color.Green;
					Vec3 axisMesial = item.AxisMesial;
					double num2 = 6.0;
					Vec3 vec2 = axisMesial * num2;
					Vec3 center2 = item.GetCenter();
					Vec3 p3 = center2 + vec2;
					Vec3 p4 = item.GetCenter();
					scene2.AddArrowMarker(p4, p3, green, true);
					Scene scene3 = GetScene();
					System.Drawing.Color blue = System.Drawing.Color.Blue;
					Vec3 axisOcclusal2 = item.AxisOcclusal;
					Vec3 axisMesial2 = item.AxisMesial;
					Vec3 vec3 = applicableTooth.CalculateAxisBuccal(axisMesial2, axisOcclusal2);
					double num3 = 6.0;
					Vec3 vec4 = vec3 * num3;
					Vec3 center3 = item.GetCenter();
					Vec3 p5 = center3 + vec4;
					Vec3 p6 = item.GetCenter();
					scene3.AddArrowMarker(p6, p5, blue, true);
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// The fixed list is always forbidden; when the dongle check with arguments 7 and 0 fails,
		/// all pre-manufactured reconstruction types are forbidden as well, matching
		/// PremanufacturedSupported.
		/// </summary>
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			bool flag = Module1.DongleActivatorCheckSyncT(7, 0);
			ReconstructionTypeCollection reconstructionTypeCollection = new ReconstructionTypeCollection((ReconstructionType)1, (ReconstructionType)5, (ReconstructionType)0, (ReconstructionType)11, (ReconstructionType)24, (ReconstructionType)46, (ReconstructionType)48, (ReconstructionType)2);
			if (!flag)
			{
				reconstructionTypeCollection.AddRange(ReconstructionTypeCollection.PreManufactured);
			}
			GC.KeepAlive(this);
			return reconstructionTypeCollection;
		}

		/// <summary>
		/// Type 27 and every merged part type except 36 are always forbidden; the six listed types
		/// plus all pontic types are added only when m_ForbiddenWithReconstructions is set.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection();
			if (m_ForbiddenWithReconstructions)
			{
				toothPartTypeCollection.Add((ToothPartType)12);
				toothPartTypeCollection.Add((ToothPartType)16);
				toothPartTypeCollection.Add((ToothPartType)28);
				toothPartTypeCollection.AddRange(ToothPartTypeCollection.Pontics);
				toothPartTypeCollection.Add((ToothPartType)24);
				toothPartTypeCollection.Add((ToothPartType)25);
			}
			toothPartTypeCollection.Add((ToothPartType)27);
			ToothPartTypeCollection mergedParts = ToothPartTypeCollection.MergedParts;
			toothPartTypeCollection.AddRange(mergedParts.Minus((ToothPartType)36));
			GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			// Default input part types in preference order.
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection((ToothPartType)4, (ToothPartType)5, (ToothPartType)2, (ToothPartType)37, (ToothPartType)7, (ToothPartType)6, (ToothPartType)9, (ToothPartType)114, (ToothPartType)149, (ToothPartType)150);
			// Extra inputs are inserted just before type 9 so they are preferred over it. If type
			// 9 sits at index 6, the inserts place 287, 286, 279 and 155 at indices 6 to 9, and 9
			// moves to index 10.
			if (Config.ApplicationSettings.VirtualPreparationAllowLoadToothModel && (DentalProcessorDLL.PreoperativeRestorativePlanningSupported || Config.ApplicationSettings.OrthoModeAllowForRestorative || Config.ApplicationSettings.SolverenOrthoMode))
			{
				int num = toothPartTypeCollection.IndexOf((ToothPartType)9);
				toothPartTypeCollection.Insert(num++, (ToothPartType)287);
				toothPartTypeCollection.Insert(num++, (ToothPartType)286);
				toothPartTypeCollection.Insert(num, (ToothPartType)279);
				toothPartTypeCollection.Insert(num + 1, (ToothPartType)155);
			}
			GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		/// <summary>
		/// Quadrants up to 2 use the upper bow and all others the lower one; each bow file is read
		/// only when its field is still null. The last argument tells the four-argument overload
		/// whether a user-selected part is being placed.
		/// </summary>
		public virtual void PlaceBowModel(ToothPart p, Tooth t)
		{
			ToothBow toothBow;
			if (t.Quadrant <= 2)
			{
				if (m_UpperToothBow == null)
				{
					string text = "upperjaw.xml";
					m_UpperToothBow = ToothBow.LoadFromFile(GetBowDirectory(t) + text);
				}
				Console.WriteLine("Load bow: " + GetBowDirectory(t) + "\\upperjaw.xml");
				toothBow = m_UpperToothBow;
			}
			else
			{
				if (m_LowerToothBow == null)
				{
					string text2 = "lowerjaw.xml";
					m_LowerToothBow = ToothBow.LoadFromFile(GetBowDirectory(t) + text2);
				}
				Console.WriteLine("Load bow: " + GetBowDirectory(t) + "\\lowerjaw.xml");
				toothBow = m_LowerToothBow;
			}
			PlaceBowModel(p, t, toothBow, m_selectedToothPart != null);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Moves the library model (first of types 12, 14, 11) so it follows the pre-manufactured
		/// part (type 58). Its new world matrix is the inverse of its own initial matrix, times the
		/// pre-manufactured part's initial matrix, times that part's world matrix.
		/// </summary>
		public static void UpdatePreManufacturedToothToLibraryTooth(Tooth t, bool applyTransformationToMesh)
		{
			if (t == null)
			{
				return;
			}
			ToothPart toothPart = t[(ToothPartType)58];
			if (toothPart == null)
			{
				return;
			}
			ToothPart toothPart2 = t[(ToothPartType)12];
			if (toothPart2 == null)
			{
				toothPart2 = t[(ToothPartType)14];
				if (toothPart2 == null)
				{
					toothPart2 = t[(ToothPartType)11];
					if (toothPart2 == null)
					{
						return;
					}
				}
			}
			// A missing initial matrix on the library part defaults to zero, so the zero and NaN
			// checks skip the update rather than invert an unusable matrix.
			Matrix4 valueOrDefault = toothPart2.GetMeshData_Matrix4("ToothModelInitialMatrix").GetValueOrDefault(Matrix4.Zero);
			if (!valueOrDefault.isZero && !valueOrDefault.isNaN_Or_Infinity)
			{
				// The pre-manufactured part defaults to identity, so only its world matrix counts
				// when it has no stored initial matrix.
				Matrix4 valueOrDefault2 = toothPart.GetMeshData_Matrix4("ToothModelInitialMatrix").GetValueOrDefault(Matrix4.Identity);
				Matrix4 matrixToWorld = toothPart.MatrixToWorld;
				Matrix4 matrixToWorld2 = valueOrDefault.Inverse() * valueOrDefault2 * matrixToWorld;
				toothPart2.MatrixToWorld = matrixToWorld2;
				if (applyTransformationToMesh)
				{
					toothPart2.ApplyTransformationToMeshUsingJawMatrix();
				}
			}
		}

		/// <summary>
		/// Repositions the part of type 63 relative to the anchor library model (first of 11, 12,
		/// 14). It returns that part in a one-item list, or null whenever nothing was updated.
		/// </summary>
		public static List<ToothPart> UpdateLibraryModelRelativeParts(Tooth t, bool applyTransformationToMesh, ToothPart currentFreeformPartsOrNullptrForDefault)
		{
			Matrix4 matrix;
			if (t == null)
			{
				return null;
			}
			if (!Module1.HasLibraryModel(t))
			{
				return null;
			}
			ToothPart toothPart = t[(ToothPartType)11];
			if (toothPart == null)
			{
				toothPart = t[(ToothPartType)12];
				if (toothPart == null)
				{
					toothPart = t[(ToothPartType)14];
				}
			}
			// With no live anchor model the freeform parts have no reference, so they are removed.
			if (toothPart == null || toothPart.IsDisposedViewerObject)
			{
				t.RemovePartByType((ToothPartTypeCollection)ToothPartType.FreeformParts);
				return null;
			}
			ToothPart toothPart2 = t[(ToothPartType)63];
			if (toothPart2 == null)
			{
				return null;
			}
			// Skips the update when the caller is already working on this same instance.
			if (currentFreeformPartsOrNullptrForDefault != null && object.ReferenceEquals(toothPart2, currentFreeformPartsOrNullptrForDefault))
			{
				return null;
			}
			List<ToothPart> list = new List<ToothPart>();
			list.Add(toothPart2);
			Matrix4 valueOrDefault = toothPart.GetMeshData_Matrix4("ToothModelInitialMatrix").GetValueOrDefault(Matrix4.Zero);
			// Anchor placement is its initial matrix times its world matrix; a missing initial
			// matrix gives zero and skips the loop.
			Matrix4 matrix2 = valueOrDefault * toothPart.MatrixToWorld;
			if (!matrix2.isZero && !matrix2.isNaN_Or_Infinity)
			{
				foreach (ToothPart item in list)
				{
					// Each dependent part gets the inverse of its own initial matrix (identity if
					// absent) times the anchor placement.
					Matrix4 valueOrDefault2 = item.GetMeshData_Matrix4("ToothModelInitialMatrix").GetValueOrDefault(Matrix4.Identity);
					Matrix4 matrix3 = valueOrDefault2.Inverse();
					item.MatrixToWorld = matrix3;
					matrix = matrix2;
					item.MatrixToWorld = item.MatrixToWorld * matrix;
					if (applyTransformationToMesh)
					{
						item.ApplyTransformationToMeshUsingJawMatrix();
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Returns an empty list, never null, when no pre-reduced part could be loaded.
		/// </summary>
		public static List<ToothPart> LoadLibraryModelRelativeParts(Tooth t)
		{
			List<ToothPart> list = new List<ToothPart>();
			ToothPart toothPart = LoadPreReducedToothLibraryPartForTooth(t, null);
			if (toothPart != null)
			{
				list.Add(toothPart);
			}
			return list;
		}

		/// <summary>
		/// Reads the pre-reduced file name stored on the first part found among types 63, 15, 16,
		/// 12 and 14. It returns the text after the last "-reduced", without one leading dash and
		/// trimmed. For example "x\11-reduced-thimble.stl" gives "thimble", while "11-reduced"
		/// gives an empty string.
		/// </summary>
		public static string FindPreReducedToothLibraryNameCurrent(Tooth t)
		{
			ToothPart toothPart = t[(ToothPartType)63];
			if (toothPart == null)
			{
				toothPart = t[(ToothPartType)15];
				if (toothPart == null)
				{
					toothPart = t[(ToothPartType)16];
					if (toothPart == null)
					{
						toothPart = t[(ToothPartType)12];
						if (toothPart == null)
						{
							toothPart = t[(ToothPartType)14];
							if (toothPart == null)
							{
								return null;
							}
						}
					}
				}
			}
			string text = toothPart.GetMeshData_String("PreReducedToothFileName");
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			try
			{
				text = Path.GetFileNameWithoutExtension(text);
				int num = text.ToLowerInvariant().LastIndexOf("-reduced");
				if (num < 0)
				{
					return null;
				}
				// 8 is the length of "-reduced".
				text = text.Substring(num + 8);
				if (text.StartsWith("-"))
				{
					text = text.Substring(1);
				}
				return text.Trim();
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Collects the distinct variant suffixes for all given teeth. It uses the first "-reduced"
		/// in each name, and files without that marker are skipped. A file ending exactly in
		/// "-reduced" adds an empty string.
		/// </summary>
		public static List<string> FindPreReducedToothLibraryNamesPossible(List<Tooth> ApplicableTeeth)
		{
			List<string> list = new List<string>();
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				List<string> list2 = FindPreReducedToothLibraryNamesPossible(applicableTooth);
				if (list2 == null)
				{
					continue;
				}
				foreach (string item in list2)
				{
					if (string.IsNullOrEmpty(item))
					{
						continue;
					}
					string text = Path.GetFileNameWithoutExtension(item);
					int num = text.ToLowerInvariant().IndexOf("-reduced");
					if (num >= 0)
					{
						text = text.Substring(num + 8);
						if (text.StartsWith("-"))
						{
							text = text.Substring(1);
						}
						if (string.IsNullOrEmpty(text))
						{
							text = "";
						}
						if (!list.Contains(text))
						{
							list.Add(text);
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Returns null when there is no anatomic library part, no valid placement, no matching
		/// library folder, or on error. It returns an empty list when the library is locked for
		/// reduced models. Otherwise it returns the sorted sibling files named
		/// "&lt;model&gt;-reduced.*" and "&lt;model&gt;-reduced-*.*" that the tooth's allow rules
		/// accept.
		/// </summary>
		public static List<string> FindPreReducedToothLibraryNamesPossible(Tooth t, bool? AssumeIsPontic)
		{
			string text = null;
			ToothPart toothPart = FindAnatomicPartAsNextInputForPreReducedToothLibrary(t);
			if (toothPart == null)
			{
				return null;
			}
			// For shrink setups on reconstruction type 13 with no pontic assumption, both the
			// tooth and the pontic variants are searched. Tooth results come first, pontic results
			// are added without duplicates, and the pontic result alone (possibly null) is
			// returned when the tooth search finds nothing.
			if (Config.ApplicationSettings.ShrinkAllowForToothLibrarySetup && t.ReconstructionType == (ReconstructionType)13 && !AssumeIsPontic.HasValue)
			{
				List<string> list = FindPreReducedToothLibraryNamesPossible(t, false);
				List<string> list2 = FindPreReducedToothLibraryNamesPossible(t, true);
				if (list != null && list.Count != 0)
				{
					if (list2 != null && list2.Count != 0)
					{
						foreach (string item in list2)
						{
							if (!list.Contains(item))
							{
								list.Add(item);
							}
						}
						return list;
					}
					return list;
				}
				return list2;
			}
			List<string> list3 = new List<string>();
			try
			{
				Matrix4 matrixToWorld = toothPart.MatrixToWorld;
				Matrix4 valueOrDefault = toothPart.GetMeshData_Matrix4("ToothModelInitialMatrix").GetValueOrDefault(Matrix4.Zero);
				Matrix4 matrix = valueOrDefault * matrixToWorld;
				// Only parts placed from a library file carry a usable initial matrix; anything
				// else is not treated as a library model.
				if (!matrix.isZero && !matrix.isNaN_Or_Infinity)
				{
					// The original library path is preferred; the part's current file name is the
					// fallback.
					text = toothPart.GetMeshData_String("ToothModelFileName");
					if (text == null || text == "")
					{
						text = toothPart.FileName;
					}
					bool flag = false;
					try
					{
						if (text != null && text != "")
						{
							string text4 = "";
							string text2 = Config.ApplicationSettings.LibDir.ToLowerInvariant();
							int num = -1;
							bool flag2 = false;
							bool found = false;
							string text3 = text;
							// First tries to map a path saved by another installation into the
							// current library folder, checking the teeth folder before the pontics
							// folder.
							if (Config.ApplicationSettings.LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref text3, t.Jaw, true))
							{
								text4 = text2 + "\\teeth";
								num = text3.ToLowerInvariant().LastIndexOf(text4);
								if (num < 0)
								{
									text4 = text2 + "\\pontics";
									num = text3.ToLowerInvariant().LastIndexOf(text4);
									if (num >= 0)
									{
										flag2 = true;
									}
								}
								if (num >= 0)
								{
									text = text3;
									found = true;
								}
							}
							// Without a translation, the raw path is matched against the current
							// LibDir teeth folder and then against any "library\teeth\" segment.
							if (!found)
							{
								text4 = text2 + "\\teeth";
								num = text.ToLowerInvariant().LastIndexOf(text4);
								if (num < 0)
								{
									text4 = "library\\teeth\\";
									num = text.ToLowerInvariant().LastIndexOf(text4);
								}
								found = num >= 0;
							}
							if (found)
							{
								// A teeth-folder model still counts as a pontic when it was found
								// under pontics or was converted by
								// ConvertLibraryModelToPonticProcessor.
								flag2 = flag2 || toothPart.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor));
							}
							else
							{
								// Models not under a teeth folder must be under a pontics folder;
								// otherwise there is no library to search.
								text4 = text2 + "\\pontics";
								num = text.ToLowerInvariant().LastIndexOf(text4);
								if (num < 0)
								{
									text4 = "library\\pontics\\";
									num = text.ToLowerInvariant().LastIndexOf(text4);
									if (num < 0)
									{
										return null;
									}
								}
								flag2 = true;
							}
							// An explicit assumption overrides the folder-based pontic decision,
							// so the same model can be searched in both base folders.
							if (AssumeIsPontic.HasValue)
							{
								flag2 = AssumeIsPontic.Value;
							}
							// The part of the path after the matched library prefix is re-rooted
							// under the current teeth or pontics base folder; the match is found
							// in lowercase but the substring keeps the original case.
							string value = text.Substring(text4.Length + num);
							string value2 = "\\";
							string value3 = (flag2 ? ToothLibrary.BasePonticDir : ToothLibrary.BaseTeethDir);
							text = value3 + value2 + value;
						}
						// Relative paths are resolved against the process current directory.
						if (!Path.IsPathRooted(text))
						{
							text = Path.GetFullPath(text);
						}
						flag = !string.IsNullOrEmpty(text) && File.Exists(text);
					}
					catch (Exception)
					{
					}
					if (flag)
					{
						ToothLibrary toothLibrary = ToothLibrary.FindToothLibraryByMeshFileName(text);
						if (toothLibrary != null)
						{
							// Only a definite "not unlocked" blocks the search; an unknown unlock
							// state is treated as allowed.
							bool? isUnlocked_Reduced = toothLibrary.IsUnlocked_Reduced;
							if (isUnlocked_Reduced.HasValue && !toothLibrary.IsUnlocked_Reduced.Value)
							{
								return list3;
							}
						}
						string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(text);
						string basePath = Path.GetDirectoryName(text) + "\\" + fileNameWithoutExtension;
						// For a model "16.eoff" the patterns are "16-reduced.*" and
						// "16-reduced-*.*", both searched in the model's own folder.
						string text6 = Path.GetFileNameWithoutExtension(basePath) + "-reduced.*";
						string[] files = Directory.GetFiles(Path.GetDirectoryName(text), text6);
						for (int i = 0; i < files.Length; i++)
						{
							string text7 = files[i];
							if (IsPrereducedLibraryNameAllowedForTooth(t, text7))
							{
								list3.Add(text7);
							}
						}
						string text8 = Path.GetFileNameWithoutExtension(basePath) + "-reduced-*.*";
						string[] files2 = Directory.GetFiles(Path.GetDirectoryName(text), text8);
						for (int j = 0; j < files2.Length; j++)
						{
							string text9 = files2[j];
							if (IsPrereducedLibraryNameAllowedForTooth(t, text9))
							{
								list3.Add(text9);
							}
						}
						// Sorts with the default string comparison so the candidate order is
						// stable.
						list3.Sort();
						return list3;
					}
				}
			}
			catch (Exception ex)
			{
				ErrorReporting.HandleException(new Exception("GetPossiblePreReducedToothLibraryFilenamePrefix crash", ex), false);
			}
			return null;
		}

		public static List<string> FindPreReducedToothLibraryNamesPossible(Tooth t)
		{
			return FindPreReducedToothLibraryNamesPossible(t, null);
		}

		/// <summary>
		/// Returns the anatomic part that pre-reduced variants are derived from, trying types 11,
		/// 12 and 14. Type 24 is used only for inlay reconstructions when the matching setting
		/// allows it: the veneer setting for type 45, the inlay setting for the others.
		/// </summary>
		public static ToothPart FindAnatomicPartAsNextInputForPreReducedToothLibrary(Tooth t)
		{
			if (t == null)
			{
				return null;
			}
			if (!Module1.HasLibraryModel(t))
			{
				return null;
			}
			ToothPart toothPart = t[(ToothPartType)11];
			if (toothPart == null)
			{
				toothPart = t[(ToothPartType)12];
				if (toothPart == null)
				{
					toothPart = t[(ToothPartType)14];
					if (toothPart == null && ReconstructionTypeCollection.Inlays.Contains(t.ReconstructionType) && (t.ReconstructionType == (ReconstructionType)45 ? Config.ApplicationSettings.PreReducedToothLibraryAllowForVeneers : Config.ApplicationSettings.PreReducedToothLibraryAllowForInlays))
					{
						toothPart = t[(ToothPartType)24];
					}
					if (toothPart == null)
					{
						return null;
					}
				}
			}
			return toothPart;
		}

		/// <summary>
		/// A negative construction parameter forbids names matching the regex, a positive one
		/// allows them, and zero or NaN defers to the application setting. Names that do not match
		/// the regex are always allowed, and a regex error is reported and also allows the name.
		/// </summary>
		protected static bool IsPrereducedLibraryNameAllowedForTooth(Tooth t, string filename, ConstructionParam allowParam, bool allowApplicationSetting, Regex regEx)
		{
			double allowValue = t.GetConstructionParam(allowParam, false);
			if ((allowValue < 0.0 || (!(allowValue > 0.0) && !allowApplicationSetting)) && regEx != null)
			{
				try
				{
					if (regEx.IsMatch(Path.GetFileName(filename)))
					{
						return false;
					}
				}
				catch (Exception ex)
				{
					ErrorReporting.HandleException(new Exception($"Invalid regex for {allowParam}", ex));
				}
			}
			return true;
		}

		/// <summary>
		/// A file must pass both the retention check and the thimble check.
		/// </summary>
		public static bool IsPrereducedLibraryNameAllowedForTooth(Tooth t, string filename)
		{
			Regex preReducedToothLibraryIsRetentionRegex = PreReducedToothLibraryIsRetentionRegex;
			if (!IsPrereducedLibraryNameAllowedForTooth(t, filename, ConstructionParam.ALLOWED_PREREDUCED_RETENTIONS, Config.ApplicationSettings.PreReducedToothLibraryAllowRetention, preReducedToothLibraryIsRetentionRegex))
			{
				return false;
			}
			Regex preReducedToothLibraryIsThimbleRegex = PreReducedToothLibraryIsThimbleRegex;
			return IsPrereducedLibraryNameAllowedForTooth(t, filename, ConstructionParam.ALLOWED_PREREDUCED_THIMBLES, Config.ApplicationSettings.PreReducedToothLibraryAllowThimble, preReducedToothLibraryIsThimbleRegex);
		}

		/// <summary>
		/// Matches only the file name. On a regex error the setting text is cleared and the name
		/// counts as not a thimble.
		/// </summary>
		public static bool IsPrereducedThimbleCrownLibraryName(string filename)
		{
			if (PreReducedToothLibraryIsThimbleRegex == null)
			{
				return false;
			}
			try
			{
				if (PreReducedToothLibraryIsThimbleRegex.IsMatch(Path.GetFileName(filename)))
				{
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				ErrorReporting.HandleException(new Exception("Invalid regex for PreReducedToothLibraryIsThimbleRegex", ex));
				Config.ApplicationSettings.PreReducedToothLibraryIsThimbleRegex = null;
				return false;
			}
		}

		public static bool IsPrereducedRetentionLibraryName(string filename)
		{
			if (PreReducedToothLibraryIsRetentionRegex == null)
			{
				return false;
			}
			try
			{
				if (PreReducedToothLibraryIsRetentionRegex.IsMatch(Path.GetFileName(filename)))
				{
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				ErrorReporting.HandleException(new Exception("Invalid regex for PreReducedToothLibraryIsRetentionRegex ", ex));
				Config.ApplicationSettings.PreReducedToothLibraryIsRetentionRegex = null;
				return false;
			}
		}

		/// <summary>
		/// Returns null for a null part and when no thimble regex is available. It returns true for
		/// part type 247 or when the mesh flag equals 1, and false for part types that cannot hold
		/// a thimble crown or that have a blank file name; otherwise the file-name regex decides.
		/// </summary>
		public static bool? IsPrereducedThimbleCrown(ToothPart tp)
		{
			if (tp == null)
			{
				return null;
			}
			if (tp.PartType == (ToothPartType)247)
			{
				return true;
			}
			if (tp.PartType != ToothPartType.Retention && tp.PartType != ToothPartType.Crown_WithLoadedLibraryModel && tp.PartType != ToothPartType.FreeformParts)
			{
				return false;
			}
			if (tp.GetMeshData_Int("PrereducedToothIsPrereducedThimbleCrown").GetValueOrDefault() == 1)
			{
				return true;
			}
			if (PreReducedToothLibraryIsThimbleRegex == null)
			{
				return null;
			}
			try
			{
				string fileName = tp.FileName;
				if (string.IsNullOrWhiteSpace(fileName))
				{
					return false;
				}
				return IsPrereducedThimbleCrownLibraryName(Path.GetFileNameWithoutExtension(fileName));
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same tri-state as IsPrereducedThimbleCrown, except that type 247 is only a candidate,
		/// not automatically true, and any error yields false.
		/// </summary>
		public static bool? IsPrereducedRetention(ToothPart tp)
		{
			if (tp == null)
			{
				return null;
			}
			if (tp.PartType != ToothPartType.Retention && tp.PartType != ToothPartType.Crown_WithLoadedLibraryModel && tp.PartType != (ToothPartType)247 && tp.PartType != ToothPartType.FreeformParts)
			{
				return false;
			}
			if (PreReducedToothLibraryIsRetentionRegex == null)
			{
				return null;
			}
			try
			{
				string fileName = tp.FileName;
				if (string.IsNullOrWhiteSpace(fileName))
				{
					return false;
				}
				string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
				try
				{
					if (PreReducedToothLibraryIsRetentionRegex.IsMatch(Path.GetFileName(fileNameWithoutExtension)))
					{
						return true;
					}
					return false;
				}
				catch (Exception ex)
				{
					ErrorReporting.HandleException(new Exception("Invalid regex for PreReducedToothLibraryIsRetentionRegex", ex));
					// Clearing the setting only affects later compilations; execution then falls
					// through and the method returns false.
					Config.ApplicationSettings.PreReducedToothLibraryIsRetentionRegex = null;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Only the first part found among types 247, 16 and 15 is tested; a later type is not
		/// tried if the first fails.
		/// </summary>
		public static ToothPart GetPrereducedThimbleCrownIfLoaded(Tooth t)
		{
			if (t == null)
			{
				return null;
			}
			ToothPart toothPart = t[(ToothPartType)247];
			if (toothPart == null)
			{
				toothPart = t[(ToothPartType)16];
				if (toothPart == null)
				{
					toothPart = t[(ToothPartType)15];
					if (toothPart == null)
					{
						return null;
					}
				}
			}
			if (IsPrereducedThimbleCrown(toothPart) == true)
			{
				return toothPart;
			}
			return null;
		}

		/// <summary>
		/// A type 247 part is kept only if it is a retention; otherwise types 16 then 15 are tried,
		/// and the final check is repeated on whichever part was chosen.
		/// </summary>
		public static ToothPart GetPrereducedRetentionIfLoaded(Tooth t)
		{
			if (t == null)
			{
				return null;
			}
			ToothPart toothPart = t[(ToothPartType)247];
			if (toothPart == null || IsPrereducedRetention(toothPart) != true)
			{
				toothPart = t[(ToothPartType)16];
				if (toothPart == null)
				{
					toothPart = t[(ToothPartType)15];
					if (toothPart == null)
					{
						return null;
					}
				}
			}
			if (IsPrereducedRetention(toothPart) == true)
			{
				return toothPart;
			}
			return null;
		}

		/// <summary>
		/// Applies only to pre-manufactured reconstructions that have a part of type 58. It first
		/// refreshes that part from the library tooth and aborts with a trace line if the refresh
		/// gives no value or the part was disposed or detached.
		/// </summary>
		public static void EnlargePreManufacturedModelToContainMinThicknessParts(Tooth t, bool applyTransformationToMesh)
		{
			if (t != null && ReconstructionTypeCollection.PreManufactured.Contains(t.ReconstructionType))
			{
				ToothPart toothPart = t[(ToothPartType)58];
				if (toothPart == null)
				{
					return;
				}
				if (!UpdatePreManufacturedToothFromLibraryTooth(t, false).HasValue || toothPart.IsDisposedViewerObject || !t.IsPart(toothPart))
				{
					Trace.WriteLine("PreManufactured update error for tooth: " + t.ToothNumber);
					return;
				}
				Vec3 location = toothPart.Location;
				Vec3 vec = new Vec3(0.0, 0.0, 0.0);
				// Reference part whose volume should fit inside the model: type 18, else 2, else
				// 114; it may still be null when passed on.
				ToothPart toothPart2 = t[(ToothPartType)18];
				if (toothPart2 == null)
				{
					toothPart2 = t[(ToothPartType)2];
					if (toothPart2 == null)
					{
						toothPart2 = t[(ToothPartType)114];
					}
				}
				double num = GetScaleFactorToContainModel(toothPart, toothPart2, location, ref vec);
				// Only enlargement is applied. The factor is limited by GetValidScaleFactor and
				// used only if it is still at least 1, so the model is never shrunk here.
				if (num > 1.0)
				{
					num = GetValidScaleFactor(0, toothPart, num);
					if (num >= 1.0)
					{
						Vec3 vec2 = location + vec;
						Matrix4 mat = Matrix4.Scaling(num, vec2);
						Matrix4 mat2 = Matrix4.Translation(vec);
						// The current placement is followed by a translation by vec and then
						// scaling about the shifted location, so the model grows around its
						// corrected position.
						Matrix4 matrixToWorld = toothPart.MatrixToWorld * mat2 * mat;
						toothPart.MatrixToWorld = matrixToWorld;
					}
				}
				// The mesh transform is applied even when no scaling happened.
				if (applyTransformationToMesh)
				{
					toothPart.ApplyTransformationToMeshUsingJawMatrix();
				}
			}
		}

		/// <summary>
		/// Covers model parts of types 11, 14, 12 and 24. Before an action it stores a backup for
		/// parts without one and drops redo steps after the current one. After the action it
		/// synchronises fresh backups across all collected parts. The result is false on every
		/// path.
		/// </summary>
		public static bool StoreMeshBackupAndSynchronizePossiblyReplacedToothModelParts(List<Tooth> teeth, bool beforeAction)
		{
			if (teeth != null && teeth.Count != 0)
			{
				ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection((ToothPartType)11, (ToothPartType)14, (ToothPartType)12, (ToothPartType)24);
				List<ToothPart> list = new List<ToothPart>();
				foreach (Tooth tooth in teeth)
				{
					foreach (ToothPart item in tooth.GetAllPartsByType(toothPartTypeCollection))
					{
						if (Config.ApplicationSettings.LoadCustomToothModelPreserveToothPartInstance)
						{
							item.Backup_RestoreMeshFileNameInUndoRedo = true;
						}
						list.Add(item);
						if (beforeAction)
						{
							if (item.Backup_FindBackupID() < 0)
							{
								item.Backup_StoreData(true);
							}
							item.Backup_RemoveAllAfterCurrent(true);
						}
					}
				}
				if (list.Count == 0)
				{
					return false;
				}
				if (!beforeAction)
				{
					ToothPart.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(list);
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Used by GetApplicableTeeth; if every applicable tooth already has one of these parts,
		/// the priority drops to 0. Both virtual retention types are left out of the set.
		/// </summary>
		public virtual ToothPartTypeCollection ReconstructionTypesToConsiderAsExisting(Tooth t)
		{
			ToothPartTypeCollection reconstructions = ToothPartTypeCollection.Reconstructions;
			reconstructions.Remove(ToothPartType.VirtualRetentionWithPartialFramework);
			reconstructions.Remove(ToothPartType.VirtualRetention);
			GC.KeepAlive(this);
			return reconstructions;
		}

		/// <summary>
		/// Finishes one tooth: it checks that the file exists, then removes old parts. It then uses
		/// the selected copy or loads the file, writes placement metadata, and either adds the new
		/// part or copies it into a preserved instance.
		/// </summary>
		public override void FinalizeActionForTooth(Tooth t)
		{
			ToothPart toothPart = null;
			ToothPart toothPart2 = null;
			string selectedModelFilename = GetSelectedModelFilename(t);
			// The missing-file check runs before any part is removed, so a failure leaves the
			// tooth unchanged.
			if (!File.Exists(selectedModelFilename))
			{
				ToothProcessorException toothProcessorException = ProcessorException;
				string error = "ModelFileNotFound";
				toothProcessorException.AddError(error, t);
				throw new ToothLibraryFileNotFoundException(t, selectedModelFilename);
			}
			t.RemoveConnectors();
			bool flag = IsPontic(t, true);
			// The final part type is a pontic model (14) or a crown model (11), judged with waxup
			// teeth counted as pontics.
			ToothPartType toothPartType = (flag ? ((ToothPartType)14) : ((ToothPartType)11));
			// An existing non-empty part is chosen for reuse so its identity survives across undo.
			// Pontics prefer the pontic part, others prefer type 12 or 24; parts with zero
			// triangles are ignored.
			if (Config.ApplicationSettings.LoadCustomToothModelPreserveToothPartInstance)
			{
				ToothPart ponticPart = t[(ToothPartType)14];
				ToothPart crownPart = t[(ToothPartType)11];
				ToothPart otherPart = t[(ToothPartType)12];
				if (otherPart == null)
				{
					otherPart = t[(ToothPartType)24];
				}
				if (ponticPart != null && ponticPart.TriangleCount == 0)
				{
					ponticPart = null;
				}
				if (crownPart != null && crownPart.TriangleCount == 0)
				{
					crownPart = null;
				}
				if (otherPart != null && otherPart.TriangleCount == 0)
				{
					otherPart = null;
				}
				if (flag)
				{
					toothPart2 = ponticPart ?? otherPart ?? crownPart;
				}
				else
				{
					toothPart2 = otherPart ?? crownPart ?? ponticPart;
				}
			}
			// For every reconstruction type except 5 and 24, all reconstruction parts are removed
			// except the listed types and the part chosen for reuse.
			if (t.ReconstructionType != (ReconstructionType)5 && t.ReconstructionType != (ReconstructionType)24)
			{
				ToothPartTypeCollection partsToRemove = new ToothPartTypeCollection(ToothPartTypeCollection.Reconstructions.CreateListWithDuplicatesRemoved());
				partsToRemove.Remove((ToothPartType)35);
				partsToRemove.Remove((ToothPartType)34);
				partsToRemove.Remove((ToothPartType)36);
				partsToRemove.Remove((ToothPartType)113);
				partsToRemove.Remove((ToothPartType)114);
				partsToRemove.Remove((ToothPartType)26);
				partsToRemove.Remove((ToothPartType)43);
				partsToRemove.Remove(ToothPartType.VirtualRetention);
				partsToRemove.Remove(ToothPartType.VirtualRetentionWithPartialFramework);
				partsToRemove.Remove((ToothPartType)192);
				partsToRemove.Remove((ToothPartType)193);
				partsToRemove.Remove((ToothPartType)194);
				partsToRemove.Remove((ToothPartType)208);
				partsToRemove.Remove((ToothPartType)221);
				partsToRemove.Remove((ToothPartType)230);
				if (toothPart2 != null)
				{
					partsToRemove.Remove(toothPart2.PartType);
				}
				t.RemoveParts(partsToRemove);
			}
			// Types 58, 59, 60 and the freeform parts are removed in every case, since they depend
			// on the model being replaced.
			t.RemovePartByType((ToothPartTypeCollection)(ToothPartType)58);
			t.RemovePartByType((ToothPartTypeCollection)(ToothPartType)59);
			t.RemovePartByType((ToothPartTypeCollection)(ToothPartType)60);
			t.RemovePartByType((ToothPartTypeCollection)ToothPartType.FreeformParts);
			// A user-selected copy skips file loading, smoothing and metadata reset; it is only
			// mirrored for this tooth and given an open or closed bottom.
			if (m_selectedToothPart != null)
			{
				toothPart = m_selectedToothPart;
				MirrorToothPart(toothPart, t);
				ProcessToothPartAndOpenOrClosePonticBottomDependentOnCurrentPartType(toothPart, t);
			}
			else
			{
				try
				{
					toothPart = LoadLibraryModelForToothFromFile(t, GetScene(), selectedModelFilename);
					if (toothPart == null)
					{
						// A null load result is turned into an exception so the general handler
						// below reports "ModelFileLoadFailed".
						throw new Exception();
					}
					double toothModelSmoothing = Config.ApplicationSettings.ToothModelSmoothing;
					double toothModelSmoothingChewingSurfaceFactor = Config.ApplicationSettings.ToothModelSmoothingChewingSurfaceFactor;
					double toothModelSmoothingRadius = Config.ApplicationSettings.ToothModelSmoothingRadius;
					// Smoothing runs only when both strength and radius are positive;
					// chewing-surface regions use the extra factor.
					if (toothModelSmoothing > 0.0 && toothModelSmoothingRadius > 0.0)
					{
						toothPart.SmoothVM(toothModelSmoothing, toothModelSmoothingRadius, FeatureLabel.FreeFormRegion, toothModelSmoothingChewingSurfaceFactor, FeatureLabel.ChewingSurface);
					}
					bool flag2 = false;
					// Direct import keeps a model's earlier scan placement. It needs a non-trivial
					// stored initial matrix, a stored file name and finite non-zero stored axes;
					// if any is missing, the normal reset below runs.
					if (Config.ApplicationSettings.LoadCustomToothModelProcessorAllowToothModelImport && DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem.HasValue)
					{
						Matrix4? meshData_Matrix = toothPart.GetMeshData_Matrix4("ToothModelInitialMatrix");
						Matrix4 valueOrDefault = meshData_Matrix.GetValueOrDefault(Matrix4.Zero);
						string text = null;
						if (!valueOrDefault.isNaN_Or_Infinity && !valueOrDefault.isZero && !valueOrDefault.isIdentity)
						{
							text = toothPart.GetMeshData_String("ToothModelFileName");
							if (!string.IsNullOrWhiteSpace(text))
							{
								Vec3? meshData_Direction = toothPart.GetMeshData_Direction("ToothModelAxisOcclusal", true);
								Vec3 valueOrDefault2 = meshData_Direction.GetValueOrDefault(Vec3.NaN);
								meshData_Direction = toothPart.GetMeshData_Direction("ToothModelAxisMesial", true);
								Vec3 valueOrDefault3 = meshData_Direction.GetValueOrDefault(Vec3.NaN);
								if (!string.IsNullOrWhiteSpace(text) && !valueOrDefault2.isNaN_Or_Infinity && !valueOrDefault2.isZeroVector && !valueOrDefault3.isNaN_Or_Infinity && !valueOrDefault3.isZeroVector)
								{
									toothPart.AxisOcclusal = valueOrDefault2;
									toothPart.AxisMesial = valueOrDefault3;
									toothPart.SetMeshData_Int("ToothModelReimportedFromOldFile", 1);
									toothPart.SetMeshData_Int("LoadToothPartByDentalProjectFileReader", 0);
									toothPart.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
									ProcessToothPartAndOpenOrClosePonticBottomDependentOnCurrentPartType(toothPart, t);
									flag2 = true;
									ToothPart toothPart3 = t[(ToothPartType)9];
									if (toothPart3 == null)
									{
										toothPart3 = t[(ToothPartType)10];
									}
									// The jaw's tilt matrix is the default target frame; a
									// preparation part (type 9, else 10) with a valid loaded
									// matrix replaces it.
									Matrix4 matrix = t.Jaw.TiltProjectMatrix;
									if (toothPart3 != null)
									{
										Matrix4 matrixToWorld = toothPart3.MatrixToWorld;
										meshData_Matrix = toothPart3.GetMeshData_Matrix4("LoadToothpartMatrix");
										Matrix4 valueOrDefault4 = meshData_Matrix.GetValueOrDefault(Matrix4.Zero);
										Matrix4 matrix2 = valueOrDefault4 * matrixToWorld;
										if (!matrix2.isNaN_Or_Infinity && !matrix2.isZero)
										{
											matrix = matrix2;
										}
									}
									Matrix4 matrixToWorld2 = toothPart.MatrixToWorld;
									Matrix4 right = matrixToWorld2 * matrix;
									toothPart.MatrixToWorld = right;
									// The stored axes are mapped with the same matrix as the mesh
									// so they stay consistent with the moved model.
									Vec3 axisOcclusal = matrix.MultDirMatrix(valueOrDefault2);
									toothPart.AxisOcclusal = axisOcclusal;
									Vec3 axisMesial = matrix.MultDirMatrix(valueOrDefault3);
									toothPart.AxisMesial = axisMesial;
									if (DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem.GetValueOrDefault())
									{
										ErrorReporting.AddSessionEvent("LoadToothModelImportDirectSkipBowPlacement(ToothNumber=" + t.ToothNumber + ", FileName=\"" + selectedModelFilename + "\"");
										// These flags tell later placement steps to leave the
										// imported position alone.
										toothPart.SetMeshData_Int("LoadToothModelSkipNextPlacementIntoBow", 1);
										toothPart.SetMeshData_Int("LoadToothModelSkipNextBowToScanRegistration", 1);
									}
									else
									{
										throw new NotImplementedException("DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem=false is not implemented");
									}
								}
							}
						}
						// Missing metadata is logged and the model is then initialised as a fresh
						// library load.
						if (!flag2)
						{
							ErrorReporting.AddSessionEvent("LoadToothModelImportDirectSkipBowPlacementWarningMissingMetaData(ToothNumber=" + t.ToothNumber + ", FileName=\"" + selectedModelFilename + "\"");
						}
					}
					// Records the metadata that the static helpers in this class later read:
					// identity initial matrix, oriented box, extents, source file name and the
					// file's SHA hash. Old import flags are cleared first.
					if (!flag2)
					{
						toothPart.ClearMeshData("ToothModelReimportedFromOldFile");
						toothPart.ClearMeshData("LoadToothModelSkipNextPlacementIntoBow");
						toothPart.ClearMeshData("LoadToothModelSkipNextBowToScanRegistration");
						toothPart.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Identity);
						toothPart.SetMeshData_OBox3("ToothModelInitialOBox3", toothPart.BoundingBoxO_XY);
						Vec3 extends = toothPart.BoundingBox.Extends;
						toothPart.SetMeshData_Double("ToothModelInitialExtendsX", extends.GetX());
						extends = toothPart.BoundingBox.Extends;
						toothPart.SetMeshData_Double("ToothModelInitialExtendsY", extends.GetY());
						extends = toothPart.BoundingBox.Extends;
						toothPart.SetMeshData_Double("ToothModelInitialExtendsZ", extends.GetZ());
						string fileName = toothPart.FileName;
						string text10 = "ToothModelFileName";
						toothPart.SetMeshData_String(text10, fileName);
						toothPart.SetMeshData_HashSHAFromFile(selectedModelFilename, "ToothModelFileHashSHA", false);
					}
					if (t.ReconstructionType == (ReconstructionType)18)
					{
						// Models for reconstruction type 18 are drawn at 20% opacity.
						toothPart.Opacity = 0.20000000298023224;
					}
				}
				catch (UserBreakException)
				{
					throw;
				}
				catch (ToothLibraryLockedException)
				{
					ToothProcessorException toothProcessorException2 = ProcessorException;
					string error2 = "ModelFileLoadFailedToothLibraryLocked";
					toothProcessorException2.AddError(error2, t);
					throw ProcessorException;
				}
				catch (IOException ex4)
				{
					ToothProcessorException toothProcessorException3 = ProcessorException;
					string error3 = "ModelFileLoadFailed";
					toothProcessorException3.AddError(error3, t, ex4);
					throw ProcessorException;
				}
				catch (UnauthorizedAccessException ex5)
				{
					ToothProcessorException toothProcessorException4 = ProcessorException;
					string error4 = "ModelFileLoadFailed";
					toothProcessorException4.AddError(error4, t, ex5);
					throw ProcessorException;
				}
				catch (Exception ex)
				{
					ErrorReporting.HandleException(ex, true);
					ToothProcessorException toothProcessorException5 = ProcessorException;
					string error5 = "ModelFileLoadFailed";
					toothProcessorException5.AddError(error5, t, ex);
					throw ProcessorException;
				}
			}
			// With nothing to reuse, the new part is simply added to the tooth.
			if (toothPart2 == null)
			{
				t.AddPart(toothPart);
			}
			else if (!object.ReferenceEquals(toothPart2, toothPart))
			{
				// The new model is copied into the preserved instance: redo steps are dropped,
				// axes and matrix copied, old mesh data cleared before the new data is copied, and
				// processor history reset. The temporary part is then disposed.
				toothPart2.Backup_RemoveAllAfterCurrent(true);
				Vec3 axisOcclusal2 = toothPart.AxisOcclusal;
				toothPart2.AxisOcclusal = axisOcclusal2;
				Vec3 axisMesial2 = toothPart.AxisMesial;
				toothPart2.AxisMesial = axisMesial2;
				toothPart2.ClearMeshData();
				Matrix4 matrixToWorld3 = toothPart.MatrixToWorld;
				toothPart2.MatrixToWorld = matrixToWorld3;
				toothPart2.CopyMeshFrom(toothPart);
				toothPart2.SetMeshData_FromMesh(toothPart, true);
				toothPart2.ClearProcessorsUsed();
				toothPart2.FileName = toothPart.FileName;
				toothPart2.Backup_RestoreMeshFileNameInUndoRedo = true;
				if (toothPart != null)
				{
					toothPart.Dispose();
				}
				toothPart = toothPart2;
				ToothChangedReason reason = ToothChangedReason.NewModelPart;
				// The change reason is PartType when the reused part also changed type, otherwise
				// NewModelPart.
				if (toothPart2.PartType != toothPartType)
				{
					toothPart2.PartType = toothPartType;
					reason = ToothChangedReason.PartType;
				}
				t.RaiseOnChanged(toothPart2, true, reason);
			}
			else if (toothPart.PartType != toothPartType)
			{
				toothPart.PartType = toothPartType;
				t.RaiseOnChanged(toothPart, true, (ToothChangedReason)4);
			}
			// Runs on every path: it clears the pending minimum-thickness flag, records this
			// processor and forces a redraw. The mesh-modified event is queued only when an
			// earlier instance was reused.
			toothPart.ClearMeshData("FreeformProcessorRequiresMinThicknessUpdate");
			toothPart.SetProcessorsUsed(GetType());
			toothPart.ReapplyRenderEffectOnNextDraw();
			if (toothPart2 != null)
			{
				EnqueueToothPartMeshModifiedEvent(toothPart, new OnToothPartChangedEventArgs(GetType()));
			}
		}

		/// <summary>
		/// Rejects null arguments with an exception before delegating to PlaceBowModel.
		/// </summary>
		public void PlaceModel(ToothPart p, Tooth tooth)
		{
			if (tooth == null)
			{
				throw new Exception("tooth=null");
			}
			if (p == null)
			{
				throw new Exception("Model=null");
			}
			PlaceBowModel(p, tooth);
		}

		/// <summary>
		/// False outside implant planning mode; null inside it.
		/// </summary>
		public override bool? DicomDataIsInputPart
		{
			get
			{
				if (!Config.ApplicationSettings.ImplantPlanningMode)
				{
					GC.KeepAlive(this);
					return false;
				}
				return null;
			}
		}

		/// <summary>
		/// Immediate implants without a crown model are not applicable unless custom-abutment
		/// workflows load tooth models. For this exact class, a part already loaded by a
		/// single-tooth loader or by the project file reader sets the priority to 0 before the base
		/// class evaluates.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (t != null && t[(ToothPartType)11] == null && t.ReconstructionType == ReconstructionType.ImmediateImplant && !Config.ApplicationSettings.CustomAbutmentOnlyWorkflowLoadsToothModels)
			{
				bool? num = false;
				bool? result = num;
				GC.KeepAlive(this);
				return result;
			}
			Type type = typeof(LoadToothmodelProcessor);
			if (GetType() == type)
			{
				ToothPart partToModify = GetPartToModify(t);
				if (partToModify != null)
				{
					if (partToModify.GetProcessorsUsed(typeof(LoadSingleToothmodelProcessorNew)) || partToModify.GetProcessorsUsed(typeof(LoadSingleToothmodelProcessor)) || partToModify.GetMeshData_Int("ToothModelLoadedByDentalProjectFileReader").GetValueOrDefault() > 0)
					{
						toothPriority = 0;
					}
				}
			}
			GC.KeepAlive(this);
			return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
		}

		/// <summary>
		/// Builds a throwaway processor, disposed by the using declaration, and reports whether its
		/// applicability check gives a positive priority.
		/// </summary>
		public static bool NeedToLoadLibraryTeeth(List<Tooth> tryTeeth)
		{
			using LoadToothmodelProcessor loadToothmodelProcessor = new LoadToothmodelProcessor();
			int priority = 0;
			loadToothmodelProcessor.GetApplicableTeeth(tryTeeth, ref priority);
			return priority > 0;
		}

		public virtual bool? NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinished(List<Tooth> tryTeeth)
		{
			return NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation(tryTeeth);
		}

		/// <summary>
		/// Returns null for no input or when the waxup-bottom processor finds no teeth; otherwise
		/// whether its priority is positive. The shared processor is created once with wizard
		/// calculation forced on.
		/// </summary>
		public static bool? NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation(List<Tooth> tryTeeth)
		{
			if (tryTeeth == null || tryTeeth.Count == 0)
			{
				return null;
			}
			if (_VirtualWaxUpBottomProcessor == null)
			{
				_VirtualWaxUpBottomProcessor = new VirtualWaxUpBottomProcessor();
				_VirtualWaxUpBottomProcessor.SetCalculateApplicableTeethForWizardForceEnabled();
			}
			int priority = 0;
			List<Tooth> applicableTeeth = _VirtualWaxUpBottomProcessor.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth != null && applicableTeeth.Count > 0)
			{
				return priority > 0;
			}
			return null;
		}

		/// <summary>
		/// A segmented tooth (part 279 or 155) is required. Preoperative-planning and ortho modes
		/// always allow it. Otherwise a separate setting applies to non-pontics and to pontics.
		/// Bite-splint and mockup teeth can also be allowed by their own settings.
		/// </summary>
		public virtual bool CanUseSegmentedTooth(Tooth t)
		{
			bool result = false;
			bool flag = IsPontic(t, false);
			bool hasSegmentedTooth = t[(ToothPartType)279] != null || t[(ToothPartType)155] != null;
			if (hasSegmentedTooth)
			{
				if (!Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && !Config.ApplicationSettings.SolverenOrthoMode)
				{
					if (!flag)
					{
						if (Config.ApplicationSettings.LoadToothmodelUseSegmentedTooth)
						{
							result = true;
						}
					}
					else if (Config.ApplicationSettings.LoadToothmodelUseSegmentedToothForPontics)
					{
						result = true;
					}
				}
				else
				{
					result = true;
				}
				if (Config.ApplicationSettings.BiteSplintToothSegmentationUseForToothPlacement && ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType))
				{
					result = true;
				}
				else if (t.ReconstructionType == ReconstructionType.MockupOrWaxup && (Config.ApplicationSettings.MockupToothToothSegmentationUseForToothPlacement || Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || Config.ApplicationSettings.SolverenOrthoMode))
				{
					result = true;
				}
			}
			GC.KeepAlive(this);
			return hasSegmentedTooth && result;
		}

		/// <summary>
		/// Mutates the caller's collection; the segmented types are added once each, only when this
		/// tooth may use segmentation.
		/// </summary>
		public virtual void AdjustBottomPartTypesUsedForPlacementForTooth(ToothPartTypeCollection bottomPartTypesUsedForPlacement, Tooth t)
		{
			if (CanUseSegmentedTooth(t))
			{
				if (!bottomPartTypesUsedForPlacement.Contains((ToothPartType)279))
				{
					bottomPartTypesUsedForPlacement.Add((ToothPartType)279);
				}
				if (!bottomPartTypesUsedForPlacement.Contains((ToothPartType)155))
				{
					bottomPartTypesUsedForPlacement.Add((ToothPartType)155);
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Starts from the base selection and collects teeth to exclude. It then drops bridges that
		/// have nothing to place on and adds neighbouring pontics. Finally it adjusts the priority
		/// for postponement, partly loaded teeth, existing reconstructions and model-creator mode.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			List<Tooth> list = new List<Tooth>();
			// True when this instance is a LoadCustomToothmodelProcessor; several rules below are
			// relaxed or changed for it.
			bool obj2 = GetType() == typeof(LoadCustomToothmodelProcessor);
			bool flag = false;
			bool flag2 = false;
			// Part types that give a placement base (bottom) for a model, extended by segmented
			// and virtual-preparation types when those settings are active.
			ToothPartTypeCollection obj = new ToothPartTypeCollection((ToothPartType)2, (ToothPartType)5, (ToothPartType)37, (ToothPartType)113, (ToothPartType)114, (ToothPartType)150);
			if (Config.ApplicationSettings.VirtualPreparationAllowLoadToothModel && (Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || Config.ApplicationSettings.OrthoModeAllowForRestorative || Config.ApplicationSettings.SolverenOrthoMode))
			{
				obj.Add((ToothPartType)287);
				obj.Add((ToothPartType)286);
				obj.Add((ToothPartType)279);
				obj.Add((ToothPartType)155);
			}
			List<List<Tooth>> list2 = null;
			foreach (Tooth applicableTooth in applicableTeeth)
			{
				ToothPartTypeCollection list3 = new ToothPartTypeCollection(obj);
				AdjustBottomPartTypesUsedForPlacementForTooth(list3, applicableTooth);
				// A bite-splint gap tooth of type 47 without a crown model forces high priority
				// and disables bridge pruning below.
				if (ReconstructionTypeCollection.BiteSplints.Contains(applicableTooth.ReconstructionType) && applicableTooth.ReconstructionType == (ReconstructionType)47 && applicableTooth[(ToothPartType)11] == null)
				{
					priority = base.HighPriority;
					flag2 = true;
				}
				else if (applicableTooth.ImplantType != ImplantType.physiological && applicableTooth.ImplantType != 0 && applicableTooth[(ToothPartType)37] == null && applicableTooth[(ToothPartType)170] == null && applicableTooth.ImplantType != ImplantType.Abutment && applicableTooth.ImplantType != ImplantType.Pontic)
				{
					list.Add(applicableTooth);
				}
				else
				{
					if (applicableTooth.ReconstructionType == (ReconstructionType)13)
					{
						flag = true;
					}
					bool flag3 = IsPontic(applicableTooth, true);
					ToothPart partForInput = GetPartForInput(applicableTooth);
					ToothPartType toothPartType = ((partForInput == null) ? ((ToothPartType)0) : partForInput.PartType);
					// A tooth whose input is a segmented tooth is excluded unless its
					// reconstruction type is one that has a reconstruction.
					if ((toothPartType == (ToothPartType)279 || toothPartType == (ToothPartType)155) && !ReconstructionTypeCollection.TeethWithReconstructions.Contains(applicableTooth.ReconstructionType))
					{
						list.Add(applicableTooth);
						continue;
					}
					// A pontic is a candidate for exclusion when it is type 50 or, for the base
					// class, when no tooth on its jaw side has a placement bottom.
					bool flag5 = flag3 && (applicableTooth.ReconstructionType == (ReconstructionType)50 || (!obj2 && applicableTooth.Jaw.AllPartsOfType(list3, applicableTooth.IsUpper).Count == 0));
					// A bridge neighbour that is segmented or already has a model with a bottom
					// can still anchor the pontic, cancelling the exclusion.
					if (flag5 && flag3 && (Config.ApplicationSettings.LoadToothmodelUseSegmentedToothForPontics || Config.ApplicationSettings.LoadToothmodelUseSegmentedTooth) && Config.ApplicationSettings.LoadToothmodelUseSegmentedToothForPonticsIfNeighborsSegmented)
					{
						if (list2 == null)
						{
							list2 = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(applicableTeeth, false);
						}
						if (list2 != null)
						{
							bool neighborUsable = false;
							foreach (List<Tooth> item in list2)
							{
								int num2 = item.IndexOf(applicableTooth);
								if (num2 < 0)
								{
									continue;
								}
								// Walks left (-1) then right (+1) from the tooth. For bridge [A,
								// B, C] with tooth B at index 1, it checks A and then C. It
								// continues past further pontics and stops at the first non-pontic
								// or tooth without a reconstruction.
								for (int num3 = -1; num3 <= 1 && !neighborUsable; num3 += 2)
								{
									for (int num4 = num2 + num3; num4 >= 0 && num4 < item.Count; num4 += num3)
									{
										Tooth tooth = item[num4];
										if (CanUseSegmentedTooth(tooth) || (tooth.GetPartByType(list3) != null && GetLibraryModel(tooth, true) != null))
										{
											neighborUsable = true;
											break;
										}
										if (ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(tooth.ReconstructionType) || !IsPontic(tooth, true))
										{
											break;
										}
									}
								}
								// Only the first bridge containing the tooth is examined.
								break;
							}
							if (neighborUsable)
							{
								flag5 = false;
							}
						}
					}
					// Teeth with preparation input type 9 (not type 13, not pontics) and flagged
					// pontics are excluded. Subclasses keep implant pontics, and type 48 and
					// abutments skip this rule.
					if (applicableTooth.ReconstructionType != (ReconstructionType)48 && applicableTooth.ImplantType != ImplantType.Abutment)
					{
						Type type = typeof(LoadToothmodelProcessor);
						if ((GetType() == type || applicableTooth.ImplantType != ImplantType.Pontic) && ((toothPartType == (ToothPartType)9 && applicableTooth.ReconstructionType != (ReconstructionType)13 && !flag3) || flag5))
						{
							list.Add(applicableTooth);
						}
					}
					// Abutments with neither part 149 nor 150 are excluded.
					if (applicableTooth.ImplantType == ImplantType.Abutment && applicableTooth[(ToothPartType)149] == null && applicableTooth[(ToothPartType)150] == null)
					{
						list.Add(applicableTooth);
					}
					if (toothPartType == (ToothPartType)6 && !flag3)
					{
						list.Add(applicableTooth);
					}
				}
			}
			// Exclusions are removed only after the loop so the iteration above is not disturbed.
			foreach (Tooth item2 in list)
			{
				applicableTeeth.Remove(item2);
			}
			// Whole bridge groups are dropped when no tooth in them has a placement bottom; the
			// custom loader also keeps groups containing an existing model part.
			if (applicableTeeth.Count > 0 && !flag && !flag2)
			{
				Type type2 = typeof(LoadToothmodelProcessor);
				if (GetType() == type2 || obj2)
				{
					foreach (List<Tooth> item3 in ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(applicableTeeth, false))
					{
						bool keepBridge = false;
						foreach (Tooth item4 in item3)
						{
							ToothPartTypeCollection obj3 = new ToothPartTypeCollection(obj);
							AdjustBottomPartTypesUsedForPlacementForTooth(obj3, item4);
							if ((obj2 && (item4[(ToothPartType)14] != null || item4[(ToothPartType)11] != null || item4[(ToothPartType)12] != null)) || item4.GetPartByType(obj3) != null)
							{
								keepBridge = true;
								break;
							}
						}
						if (!keepBridge)
						{
							foreach (Tooth item5 in item3)
							{
								applicableTeeth.Remove(item5);
							}
						}
					}
				}
			}
			applicableTeeth = GetApplicableTeeth_AddPonticsIfRequired(tryTeeth, applicableTeeth, ref priority);
			// In wizard calculation, this exact class yields priority 0 while virtual waxup
			// bottoms still need to be made first.
			if (Config.ApplicationSettings.VirtualWaxupBottomPostponeToothModelLoadingInWholeSceneIfHighPriority && applicableTeeth.Count > 0 && priority > 0 && base.CalculateApplicableTeethForWizard == true)
			{
				Type type3 = typeof(LoadToothmodelProcessor);
				if (GetType() == type3 && NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinished(tryTeeth) == true)
				{
					priority = 0;
				}
			}
			// When some, but not all, teeth already have a crown or pontic model, those teeth are
			// removed and the rest are evaluated again. A positive priority from that pass is
			// raised by 10000. The second pass sees only teeth without those parts, so this branch
			// cannot trigger again.
			if (applicableTeeth.Count > 0 && priority > 0 && base.CalculateApplicableTeethForWizard == true)
			{
				Type type4 = typeof(LoadToothmodelProcessor);
				if (GetType() == type4)
				{
					list.Clear();
					List<Tooth> list4 = new List<Tooth>();
					foreach (Tooth item6 in applicableTeeth)
					{
						ToothPart toothPart = item6[(ToothPartType)11];
						if (toothPart == null)
						{
							toothPart = item6[(ToothPartType)14];
							if (toothPart == null)
							{
								continue;
							}
						}
						list4.Add(item6);
					}
					if (list4.Count > 0 && applicableTeeth.Count > list4.Count)
					{
						for (int num5 = applicableTeeth.Count - 1; num5 >= 0; num5--)
						{
							if (list4.Contains(applicableTeeth[num5]))
							{
								applicableTeeth.RemoveAt(num5);
							}
						}
						priority = 0;
						List<Tooth> list5 = GetApplicableTeeth(applicableTeeth, ref priority);
						if (list5 != null && list5.Count > 0)
						{
							int num6 = priority;
							if (num6 > 0)
							{
								priority = num6 + 10000;
							}
						}
						GC.KeepAlive(this);
						return list5;
					}
				}
			}
			// An empty list leaves allHaveExisting true, so the priority also drops to 0.
			bool allHaveExisting = true;
			foreach (Tooth item7 in applicableTeeth)
			{
				ToothPartTypeCollection reconstructionTypeCollection = ReconstructionTypesToConsiderAsExisting(item7);
				if (item7.GetPartsOfTypes(reconstructionTypeCollection).Count == 0)
				{
					allHaveExisting = false;
					break;
				}
			}
			if (allHaveExisting)
			{
				priority = 0;
			}
			bool flag6 = true;
			foreach (Tooth item8 in applicableTeeth)
			{
				if (item8.GetPartsOfTypes((ToothPartTypeCollection)(ToothPartType)37).Count != 0 && !item8.PreconditionedGingiva)
				{
					flag6 = false;
					break;
				}
			}
			// In model-creator mode, when some tooth has part 37 without preconditioned gingiva
			// and the model builder step was not used, a non-zero priority is raised by 400000.
			if (applicableTeeth.Count > 0 && Config.ApplicationSettings.ModelCreatorMode && !ModelFinishedBeforeDesignProcessor.ModelBuilderFinishedBeforeDesignWasUsed(applicableTeeth) && !flag6)
			{
				int num7 = priority;
				if (num7 != 0)
				{
					priority = num7 + 400000;
				}
			}
			GC.KeepAlive(this);
			return applicableTeeth;
		}

		/// <summary>
		/// Only for this exact class: pontics (not type 50) that were offered in tryTeeth and sit
		/// next to a bridge neighbour with a model are appended to processList in place. The
		/// priority rises by 10000 once if any of them still lacks a model.
		/// </summary>
		public List<Tooth> GetApplicableTeeth_AddPonticsIfRequired(List<Tooth> tryTeeth, List<Tooth> processList, ref int priority)
		{
			Type type = typeof(LoadToothmodelProcessor);
			if (GetType() == type)
			{
				bool flag = false;
				foreach (List<Tooth> item in ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(processList, false))
				{
					foreach (Tooth item2 in item)
					{
						if (IsPontic(item2, false) && item2.ReconstructionType != (ReconstructionType)50 && tryTeeth.Contains(item2) && ((item2.LeftNeighbor != null && GetLibraryModel(item2.LeftNeighbor) != null && item.Contains(item2.LeftNeighbor)) || (item2.RightNeighbor != null && GetLibraryModel(item2.RightNeighbor) != null && item.Contains(item2.RightNeighbor))))
						{
							if (!processList.Contains(item2))
							{
								processList.Add(item2);
							}
							flag = flag || GetLibraryModel(item2) == null;
						}
					}
				}
				if (flag)
				{
					priority += 10000;
				}
			}
			return processList;
		}

		public void SetOverrideFilename(string s)
		{
			m_overrideFilename = s;
		}

		/// <summary>
		/// Also sets the single override when this tooth is the only applicable one. A blank value
		/// removes the tooth's entry, and the dictionary is created only when a non-blank value
		/// arrives.
		/// </summary>
		public void SetOverrideFilenameForToothNumber(int ToothNumber, string s)
		{
			if (ApplicableTeeth != null && ApplicableTeeth.Count == 1 && ApplicableTeeth[0].ToothNumber == ToothNumber)
			{
				SetOverrideFilename(s);
			}
			if (m_OverrideFilenames == null)
			{
				if (string.IsNullOrWhiteSpace(s))
				{
					GC.KeepAlive(this);
					return;
				}
				m_OverrideFilenames = new Dictionary<int, string>();
			}
			if (string.IsNullOrWhiteSpace(s))
			{
				m_OverrideFilenames.Remove(ToothNumber);
			}
			else
			{
				m_OverrideFilenames[ToothNumber] = s;
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Uses the tooth's jaw library.
		/// </summary>
		public string GetDefaultModelFilename(Tooth t)
		{
			string text = t.Jaw.ToothLibrary;
			int toothNumber = t.ToothNumber;
			string text2 = GetDefaultModelFilename(t, toothNumber, text);
			GC.KeepAlive(this);
			return text2;
		}

		public static string GetDefaultModelFilename(Tooth t, int toothNo, string lib)
		{
			string text = Config.ApplicationSettings.LibDir;
			text = text + "\\" + (IsPontic(t, true) ? "pontics" : "teeth");
			text = text + "\\" + lib;
			text = ((Tooth.GetQuadrant(toothNo) >= 3) ? (text + "\\lowerjaw\\") : (text + "\\upperjaw\\"));
			text += Tooth.GetPositionInQuadrant(toothNo);
			text += ".eoff";
			if (!File.Exists(text))
			{
				text = Path.ChangeExtension(text, ".sdfa");
			}
			if (!File.Exists(text))
			{
				text = Path.ChangeExtension(text, ".drmsdfa");
			}
			if (!File.Exists(text))
			{
				text = Path.ChangeExtension(text, ".csdfa");
			}
			if (!File.Exists(text))
			{
				text = Path.ChangeExtension(text, ".eoff");
			}
			if (!File.Exists(text))
			{
				string text2 = text;
				string text3 = ".eoff";
				ValueType valueType = toothNo;
				text = Path.GetDirectoryName(text) + "\\" + valueType + text3;
				if (!File.Exists(text))
				{
					text = Path.ChangeExtension(text, ".sdfa");
				}
				if (!File.Exists(text))
				{
					text = Path.ChangeExtension(text, ".drmsdfa");
				}
				if (!File.Exists(text))
				{
					text = Path.ChangeExtension(text, ".csdfa");
				}
				if (!File.Exists(text))
				{
					text = text2;
				}
			}
			return text;
		}

		/// <summary>
		/// Priority: the per-tooth map when several teeth apply and it covers all of them, then the
		/// single override, then the jaw's default library file.
		/// </summary>
		public virtual string GetSelectedModelFilename(Tooth t)
		{
			if (!forceBowLibraryLoading && ApplicableTeeth != null && ApplicableTeeth.Count > 1 && m_OverrideFilenames != null && m_OverrideFilenames.Count == ApplicableTeeth.Count && m_OverrideFilenames.ContainsKey(t.ToothNumber) && !string.IsNullOrWhiteSpace(m_OverrideFilenames[t.ToothNumber]))
			{
				string result = m_OverrideFilenames[t.ToothNumber];
				GC.KeepAlive(this);
				return result;
			}
			if (m_overrideFilename != null && m_overrideFilename.Length > 0)
			{
				// With several teeth or forced bow loading, the single override is used as a
				// library name rather than a path.
				if ((ApplicableTeeth != null && ApplicableTeeth.Count > 1) || forceBowLibraryLoading)
				{
					string lib = m_overrideFilename;
					int toothNumber = t.ToothNumber;
					string defaultModelFilename = GetDefaultModelFilename(t, toothNumber, lib);
					GC.KeepAlive(this);
					return defaultModelFilename;
				}
				return m_overrideFilename;
			}
			GC.KeepAlive(this);
			return GetDefaultModelFilename(t);
		}

		/// <summary>
		/// Falls back to the default library's metadata folder when the named one does not exist;
		/// the result always ends with a backslash.
		/// </summary>
		public static string GetBowDirectory(string libraryName)
		{
			string text = Config.ApplicationSettings.LibDir + "\\metadata\\" + libraryName;
			if (Directory.Exists(text))
			{
				return text + "\\";
			}
			return Config.ApplicationSettings.LibDir + "\\metadata\\" + Config.ApplicationSettings.DefaultToothLibrary + "\\";
		}

		/// <summary>
		/// Uses the override library with several teeth or forced loading, else the jaw's library;
		/// the jaw path is not checked for existence.
		/// </summary>
		public string GetBowDirectory(Tooth t)
		{
			if ((ApplicableTeeth.Count > 1 && m_overrideFilename != null && m_overrideFilename.Length > 0) || forceBowLibraryLoading)
			{
				string bowDirectory = GetBowDirectory(m_overrideFilename);
				GC.KeepAlive(this);
				return bowDirectory;
			}
			string text = t.Jaw.ToothLibrary;
			string text2 = Config.ApplicationSettings.LibDir + "\\metadata\\" + text + "\\";
			GC.KeepAlive(this);
			return text2;
		}

		/// <summary>
		/// Forwards with true as the last argument.
		/// </summary>
		public Matrix4 PlaceBetweenContactPoints(ToothPart p, Vec3 left, Vec3 right, double maxScale)
		{
			return PlaceBetweenContactPoints(p, left, right, maxScale, true);
		}

		/// <summary>
		/// The maximum scale comes from ToothMaxRelativeScaleFactor.
		/// </summary>
		public Matrix4 PlaceBetweenContactPoints(ToothPart p, Vec3 left, Vec3 right)
		{
			Matrix4 result = PlaceBetweenContactPoints(p, left, right, Config.ApplicationSettings.ToothMaxRelativeScaleFactor);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Pontic teeth, with waxup teeth counted as pontics, load as Model_Pontic, all others as
		/// Model_Crown.
		/// </summary>
		public static ToothPart LoadLibraryModelForToothFromFile(Tooth tooth, Scene scene, string fileName)
		{
			ToothPartType toothPartType = (IsPontic(tooth, true) ? ToothPartType.Model_Pontic : ToothPartType.Model_Crown);
			return LoadLibraryModelFromFile(toothPartType, scene, fileName, tooth.ToothNumber);
		}

		/// <summary>
		/// Same dongle check as GetForbiddenReconstructionType.
		/// </summary>
		public static bool PremanufacturedSupported
		{
			get
			{
				if (Module1.DongleActivatorCheckSyncT(7, 0))
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Implant pontics are always pontics. Without extended rules, membership in the Pontics
		/// collection decides. Otherwise the rules below run in order, and later assignments can
		/// override earlier ones.
		/// </summary>
		public static bool IsPontic(Tooth t, bool considerWaxupTeethAsPontics)
		{
			if (t.ImplantType == ImplantType.Pontic)
			{
				return true;
			}
			ReconstructionTypeCollection pontics = ReconstructionTypeCollection.Pontics;
			bool flag = pontics.Contains(t.ReconstructionType);
			// For bite-splint gaps of type 47, a setting can make them pontics outright, or only
			// when some tooth on the same arch has type 56.
			if (t.ReconstructionType == (ReconstructionType)47)
			{
				if (Config.ApplicationSettings.BiteSplintGapIsPonticModel)
				{
					return true;
				}
				if (Config.ApplicationSettings.BiteSplintGapIsPonticModelForBiteSplintToothCases && t.Jaw != null && Config.ApplicationSettings.BiteSplintGapIsPonticModelForBiteSplintToothCases)
				{
					List<Tooth> list = ((!t.IsUpper.GetValueOrDefault(true)) ? t.Jaw.LowerTeeth : t.Jaw.UpperTeeth);
					foreach (Tooth item in list)
					{
						if (item.ReconstructionType == (ReconstructionType)56)
						{
							return true;
						}
					}
				}
			}
			if (!Module1.ExtendedPonticRulesEnabled)
			{
				return flag;
			}
			// Multi-die teeth that are not in the pontic types are never pontics under extended
			// rules.
			if (!flag && t.IsMultidie)
			{
				return false;
			}
			bool flag2 = false;
			if (considerWaxupTeethAsPontics)
			{
				// A positive waxup height with a defined design mode (not -1) marks a waxup pontic
				// when waxup teeth are considered.
				double constructionParam = t.GetConstructionParam(ConstructionParam.VIRTUAL_PREPARATION_WAXUP_HEIGHT, false);
				if (!double.IsNaN(constructionParam) && constructionParam > 0.0 && (int)VirtualGingivaDesignHelper.GetDesignMode(t) != -1)
				{
					flag = true;
					flag2 = true;
				}
			}
			if (flag)
			{
				// On implants, pontic status needs waxup consideration. A non-screw-retained
				// implant needs it to come from the waxup rule plus a setting, and a
				// screw-retained one needs a design mode of at least 1.
				if (t.ImplantType != ImplantType.physiological && t.ImplantType != 0 && t.ImplantType != ImplantType.Pontic)
				{
					if (!considerWaxupTeethAsPontics)
					{
						flag = false;
					}
					else if (!t.ImplantTypeIsScrewRetained)
					{
						if (!flag2 || !Config.ApplicationSettings.VirtualWaxupAllowLoadToothModelForceUsingPonticModeForAbutments)
						{
							flag = false;
						}
					}
					else
					{
						VirtualGingivaDesignMode designMode = VirtualGingivaDesignHelper.GetDesignMode(t);
						flag = (int)designMode >= 1 && flag;
					}
				}
			}
			if (Config.ApplicationSettings.ThimbleCrownModeWizardPreferPonticToothModels && (ReconstructionTypeCollection.Overpress.Contains(t.ReconstructionType) || ReconstructionTypeCollection.Reduced.Contains(t.ReconstructionType) || (Config.ApplicationSettings.ThimbleCrownDesignModeWizardAllowShrinkForAnatomicRecoTypes && (t.ReconstructionType == (ReconstructionType)14 || t.ReconstructionType == (ReconstructionType)6 || t.ReconstructionType == (ReconstructionType)3))) && considerWaxupTeethAsPontics)
			{
				flag = flag || t.GetConstructionParamAsInteger(ConstructionParam.VIRTUAL_PREPARATION_WAXUP_MODE, 0) >= 2;
			}
			if (t.ReconstructionType == (ReconstructionType)55)
			{
				flag = flag || Config.ApplicationSettings.PartialFrameworkReconstructionTypeLoadPontics;
			}
			if (t.ReconstructionType == (ReconstructionType)57)
			{
				// Type 57 replaces the earlier decision: pontic only for physiological, zero or
				// pontic implant types.
				flag = t.ImplantType == ImplantType.physiological || t.ImplantType == 0 || t.ImplantType == ImplantType.Pontic;
			}
			flag = flag || t.ReconstructionType == (ReconstructionType)18;
			if (considerWaxupTeethAsPontics && (t.ReconstructionType == (ReconstructionType)14 || t.ReconstructionType == (ReconstructionType)15 || t.ReconstructionType == (ReconstructionType)44 || t.ReconstructionType == ReconstructionType.MockupOrWaxup || (Config.ApplicationSettings.VirtualWaxupLoadScrewRetainedCrownsAsPontics && t.ImplantTypeIsScrewRetained && VirtualGingivaDesignHelper.GetDesignModeIsInWizard(t))))
			{
				flag = true;
			}
			// Types 25, 43, 19 and 20 are decided last when waxup teeth are considered:
			// screw-retained implants become pontics, and others are pontics only when
			// physiological or zero.
			if (t.ReconstructionType == (ReconstructionType)25 || t.ReconstructionType == (ReconstructionType)43 || t.ReconstructionType == (ReconstructionType)19 || t.ReconstructionType == (ReconstructionType)20)
			{
				if (t.ImplantTypeIsScrewRetained)
				{
					if (considerWaxupTeethAsPontics)
					{
						flag = true;
					}
				}
				else if (considerWaxupTeethAsPontics)
				{
					flag = t.ImplantType == ImplantType.physiological || t.ImplantType == 0;
				}
			}
			return flag;
		}

		/// <summary>
		/// Library models of the pontic teeth in the tooth's bridge, optionally leaving out the
		/// tooth itself.
		/// </summary>
		public List<ToothPart> GetBridgePontics(Tooth tooth, bool considerWaxupTeethAsPontics, bool excludeToothFromResult)
		{
			List<ToothPart> list = new List<ToothPart>();
			foreach (Tooth item in ToothSorter.FindBridge(tooth))
			{
				if (excludeToothFromResult && item == tooth)
				{
					continue;
				}
				ToothPart libraryModel = GetLibraryModel(item);
				if (libraryModel != null && IsPontic(item, considerWaxupTeethAsPontics))
				{
					list.Add(libraryModel);
				}
			}
			GC.KeepAlive(this);
			return list;
		}

		/// <summary>
		/// Never returns false. It returns true for a type 12 or retention part that was converted
		/// to a pontic, or that is pre-reduced from a library file not recognised as a tooth file
		/// and whose hole analysis shows a closed bottom. It returns null in every other case.
		/// </summary>
		public static bool? IsPonticLikeMeshWithClosedBottom(ToothPart tp)
		{
			if (tp != null && tp.TriangleCount != 0)
			{
				if (tp.PartType == (ToothPartType)12 || tp.PartType == ToothPartType.Retention)
				{
					if (tp.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
					{
						return true;
					}
					string text = tp.GetMeshData_String("ToothModelFileName");
					if (!string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(tp.GetMeshData_String("PreReducedToothFileName")) && IsPonticOrToothLibraryFileNameGuesswork(text, tp.Jaw) != false)
					{
						int numHoleInside = 0;
						int minimalNumPointsInHole = int.MaxValue;
						int maximalNumPointsInHole = 0;
						int minimalBorderOfHole = 0;
						int numCurvesInsideHole = 0;
						tp.AnalyzeMeshAndFindHoles(ref numHoleInside, ref minimalNumPointsInHole, ref maximalNumPointsInHole, ref minimalBorderOfHole, ref numCurvesInsideHole, null);
						// A closed bottom is assumed when the smallest hole border is at least 2,
						// the largest hole has fewer than 20 points, or the smallest has at most
						// 20.
						if (minimalBorderOfHole >= 2 || maximalNumPointsInHole < 20 || minimalNumPointsInHole <= 20)
						{
							return true;
						}
					}
				}
				return null;
			}
			return null;
		}

		public static bool? IsPonticOrToothLibraryFileNameGuesswork(string fullLibraryFileName, Jaw jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw)
		{
			return ToothLibrary.IsPonticOrToothLibraryFileNameGuesswork(fullLibraryFileName, jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw);
		}

		/// <summary>
		/// The primary model is types 11, 14, 12, then 24. The alternative is 113, then 112, then
		/// type 16 for single-tooth non-pontic teeth of reconstruction type 5, then 25 for type 24,
		/// and finally segmented parts when there is no primary model and segmentation is enabled.
		/// The alternative is returned only when allowed and found.
		/// </summary>
		public ToothPart GetLibraryModel(Tooth t, bool allowProvisionalAndCopingOrSegmentedTeeth)
		{
			ToothPart toothPart = t[(ToothPartType)11];
			if (toothPart == null)
			{
				toothPart = t[(ToothPartType)14];
				if (toothPart == null)
				{
					toothPart = t[(ToothPartType)12];
					if (toothPart == null)
					{
						toothPart = t[(ToothPartType)24];
					}
				}
			}
			ToothPart toothPart2 = t[(ToothPartType)113];
			if (toothPart2 == null)
			{
				toothPart2 = t[(ToothPartType)112];
				if (toothPart2 == null)
				{
					if (t.ReconstructionType == (ReconstructionType)5)
					{
						toothPart2 = t[(ToothPartType)16];
						if (toothPart2 != null && (toothPart2.Teeth.Count > 1 || t.ImplantType == ImplantType.Pontic))
						{
							toothPart2 = null;
						}
					}
					if (toothPart2 == null)
					{
						if (t.ReconstructionType == (ReconstructionType)24)
						{
							toothPart2 = t[(ToothPartType)25];
						}
						if (toothPart2 == null && allowProvisionalAndCopingOrSegmentedTeeth && toothPart == null && (Config.ApplicationSettings.LoadToothmodelUseSegmentedTooth || Config.ApplicationSettings.LoadToothmodelUseSegmentedToothForPontics))
						{
							toothPart2 = t[(ToothPartType)279];
							if (toothPart2 == null)
							{
								toothPart2 = t[(ToothPartType)155];
							}
						}
					}
				}
			}
			GC.KeepAlive(this);
			return (allowProvisionalAndCopingOrSegmentedTeeth && toothPart2 != null) ? toothPart2 : toothPart;
		}

		public ToothPart GetLibraryModel(Tooth t)
		{
			return GetLibraryModel(t, false);
		}

		/// <summary>
		/// Clamps to the range from 1/1.8 to 1.8, so 2.0 becomes 1.8 and 0.4 becomes 0.5556. A
		/// user-selected part is never scaled.
		/// </summary>
		protected double GetValidScaleFactor(double desiredScaleFactor)
		{
			if (m_selectedToothPart != null)
			{
				return 1.0;
			}
			if (desiredScaleFactor > 1.8)
			{
				return 1.8;
			}
			if (desiredScaleFactor < 0.5555555555555556)
			{
				return 0.5555555555555556;
			}
			return desiredScaleFactor;
		}

		public static double GetValidScaleFactor(int placementStep, ToothPart p, double desiredScaleFactor)
		{
			bool scaleLimited = false;
			return GetValidScaleFactor(placementStep, p, desiredScaleFactor, ref scaleLimited, Config.ApplicationSettings.ToothMaxRelativeScaleFactor);
		}

		/// <summary>
		/// Returns 0 when there is no model or mesh; otherwise the native result.
		/// </summary>
		public static unsafe int DefineCHEWING_SURFACE_BORDER(ViewerObject toothModel, bool forceDoItAgain)
		{
			if (toothModel != null && toothModel.GetMesh() != null)
			{
				return Module1.DefineChewingSurfaceBorder((DentalBase.IMesh*)toothModel.GetMesh(), forceDoItAgain);
			}
			return 0;
		}

		/// <summary>
		/// Only for a Full anterior neighbour: the point snaps to the nearest surface point within
		/// 3.0 on its first part among types 7, 10 and 9, and is otherwise returned unchanged.
		/// </summary>
		protected Vec3 CorrectContactpointUsingAnterior(Vec3 contactPoint, Tooth anterior)
		{
			if (anterior != null && anterior.ReconstructionType == ReconstructionType.Full)
			{
				ToothPart toothPart = anterior[(ToothPartType)7];
				if (toothPart == null)
				{
					toothPart = anterior[(ToothPartType)10];
					if (toothPart == null)
					{
						toothPart = anterior[(ToothPartType)9];
						if (toothPart == null)
						{
							GC.KeepAlive(this);
							return contactPoint;
						}
					}
				}
				ObjectPartInfo objectPartInfo = toothPart.findNearestPoint(contactPoint, 3.0);
				if (objectPartInfo == null)
				{
					GC.KeepAlive(this);
					return contactPoint;
				}
				Vec3 locationGlobal = objectPartInfo.LocationGlobal;
				GC.KeepAlive(this);
				return locationGlobal;
			}
			GC.KeepAlive(this);
			return contactPoint;
		}

		/// <summary>
		/// Places the library model of every tooth that has one. It reports true when any tooth is
		/// not type 13, even without a model, and reports false whenever bow placement is disabled.
		/// </summary>
		protected bool LoadBow(List<Tooth> teeth)
		{
			bool result = false;
			foreach (Tooth tooth3 in teeth)
			{
				ToothPart libraryModel = GetLibraryModel(tooth3);
				if (tooth3.ReconstructionType != (ReconstructionType)13)
				{
					result = true;
				}
				if (libraryModel != null)
				{
					PlaceBowModel(libraryModel, tooth3);
				}
			}
			if (DisableBowPlacementRequired || DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem.GetValueOrDefault())
			{
				result = false;
			}
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Sets the model's type to crown or pontic from the tooth's reconstruction type and opens
		/// or closes the bottom hole to match. Parts of types 12 and 24 become pontics with closed
		/// bottoms only for pontic types other than 44, 14 and 15, and otherwise only become
		/// crowns.
		/// </summary>
		protected void ProcessToothPartAndOpenOrClosePonticBottomDependentOnCurrentPartType(ToothPart tp, Tooth t)
		{
			if (tp == null || t == null)
			{
				return;
			}
			if (tp.PartType != (ToothPartType)12 && tp.PartType != (ToothPartType)24)
			{
				if (tp.PartType == ToothPartType.Model_Pontic)
				{
					if (!ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) || t.ReconstructionType == (ReconstructionType)44 || t.ReconstructionType == (ReconstructionType)14 || t.ReconstructionType == (ReconstructionType)15)
					{
						tp.PartType = ToothPartType.Model_Crown;
						ConvertLibraryModelToPonticProcessor.OpenHoleForPonticToAnatomicCrown(tp);
					}
				}
				else if (tp.PartType == ToothPartType.Model_Crown && (ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) || t.ReconstructionType == (ReconstructionType)44 || t.ReconstructionType == (ReconstructionType)14 || t.ReconstructionType == (ReconstructionType)15))
				{
					tp.PartType = ToothPartType.Model_Pontic;
					ConvertLibraryModelToPonticProcessor.CloseHoleForPonticBottom(tp);
				}
			}
			else if (ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ReconstructionType != (ReconstructionType)44 && t.ReconstructionType != (ReconstructionType)14 && t.ReconstructionType != (ReconstructionType)15)
			{
				tp.PartType = ToothPartType.Model_Pontic;
				ConvertLibraryModelToPonticProcessor.CloseHoleForPonticBottom(tp);
			}
			else
			{
				tp.PartType = ToothPartType.Model_Crown;
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Direction +1 is used on odd quadrants and -1 on even ones, so quadrant 2 looks up
		/// direction -1; GetLeftContactPoint uses the opposite signs.
		/// </summary>
		protected Vec3 GetRightContactPoint(ToothPart p)
		{
			int num = 1;
			if (p.Tooth.Quadrant % 2 == 0)
			{
				num = -num;
			}
			ToothDir dir = (ToothDir)num;
			Vec3 contactPoint = GetContactPoint(dir, p);
			GC.KeepAlive(this);
			return contactPoint;
		}

		protected Vec3 GetLeftContactPoint(ToothPart p)
		{
			int num = -1;
			if (p.Tooth.Quadrant % 2 == 0)
			{
				num = -num;
			}
			ToothDir dir = (ToothDir)num;
			Vec3 contactPoint = GetContactPoint(dir, p);
			GC.KeepAlive(this);
			return contactPoint;
		}

		/// <summary>
		/// Read together with DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem by
		/// LoadBow; overridable by subclasses.
		/// </summary>
		protected virtual bool DisableBowPlacementRequired
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return _disableBowPlacementRequired;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				_disableBowPlacementRequired = value;
			}
		}

		public virtual bool ForceBowLibraryLoading
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return forceBowLibraryLoading;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				forceBowLibraryLoading = value;
			}
		}

		/// <summary>
		/// Returns false and leaves centerOfBottom unchanged without a tooth or library model.
		/// Otherwise it shifts centerOfBottom by the model centre minus a point 1.0 below the
		/// centre of the model's oriented box along the occlusal axis.
		/// </summary>
		protected bool CorrectCenterOfBottom(Tooth t, Vec3 axis, ref Vec3 centerOfBottom)
		{
			if (t == null)
			{
				return false;
			}
			ToothPart libraryModel = GetLibraryModel(t);
			if (libraryModel == null)
			{
				return false;
			}
			Vec3 axisMesial = libraryModel.AxisMesial;
			Vec3 axisOcclusal = libraryModel.AxisOcclusal;
			OBox3 boundingBoxO_XY = libraryModel.GetBoundingBoxO_XY(axisOcclusal, axisMesial, unchecked((FeatureLabel)int.MinValue), (FeatureLabel)0);
			Vec3 vec = boundingBoxO_XY.Center;
			Vec3 axisOcclusal2 = libraryModel.AxisOcclusal;
			double num = 1.0;
			Vec3 vec2 = axisOcclusal2 * num;
			vec = vec - vec2;
			Vec3 vec3 = libraryModel.GetCenter() - vec;
			centerOfBottom = centerOfBottom + vec3;
			GC.KeepAlive(this);
			return true;
		}

		/// <summary>
		/// Compiled case-insensitively on first access. On failure the error is reported, the
		/// setting is cleared and null is returned; the field stays null, so a later access tries
		/// again.
		/// </summary>
		protected static Regex PreReducedToothLibraryIsRetentionRegex
		{
			get
			{
				Exception ex = null;
				if (_PreReducedToothLibraryIsRetentionRegex != null)
				{
					return _PreReducedToothLibraryIsRetentionRegex;
				}
				try
				{
					_PreReducedToothLibraryIsRetentionRegex = new Regex(Config.ApplicationSettings.PreReducedToothLibraryIsRetentionRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
				}
				catch (Exception ex2)
				{
					ex = ex2;
					ErrorReporting.HandleException(new Exception("Invalid regex for PreReducedToothLibraryAllowRetention", ex));
					Config.ApplicationSettings.PreReducedToothLibraryIsRetentionRegex = null;
				}
				return _PreReducedToothLibraryIsRetentionRegex;
			}
		}

		protected static Regex PreReducedToothLibraryIsThimbleRegex
		{
			get
			{
				Exception ex = null;
				if (_PreReducedToothLibraryIsThimbleRegex != null)
				{
					return _PreReducedToothLibraryIsThimbleRegex;
				}
				try
				{
					_PreReducedToothLibraryIsThimbleRegex = new Regex(Config.ApplicationSettings.PreReducedToothLibraryIsThimbleRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
				}
				catch (Exception ex2)
				{
					ex = ex2;
					ErrorReporting.HandleException(new Exception("Invalid regex for PreReducedToothLibraryIsThimbleRegex", ex));
					Config.ApplicationSettings.PreReducedToothLibraryIsThimbleRegex = null;
				}
				return _PreReducedToothLibraryIsThimbleRegex;
			}
		}

		/// <summary>
		/// For disposing, managed state, the base class and the estimator are released in nested
		/// finally blocks so each runs even if an earlier one throws. Otherwise only the static
		/// instance reference is cleared before base disposal.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					DisposeManagedState();
				}
				finally
				{
					try
					{
						base.Dispose(true);
					}
					finally
					{
						((IDisposable)estimator).Dispose();
					}
				}
			}
			else
			{
				try
				{
					ClearStaticProcessorInstance();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}

}
