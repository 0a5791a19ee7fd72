/*
 * Runs the model-alignment step of a dental processor chain and provides static helpers that later
 * steps use on the stored model-builder settings. PrepareAction checks the dongle, records the
 * jaw's antagonist type and may start a nested TiltProjectProcessor. It then collects the scan
 * parts, works out which jaws are present and builds a mirroring matrix for the upper-jaw-only
 * case before handing over to the base class. FinalizeAction bakes base-plate transforms and
 * resolves the antagonist type from the model type, then copies construction parameter values and
 * ranges onto the applicable teeth; UndoAction restores the recorded antagonist type. The static
 * helpers transform stored points, decide which parts may not move, and push auto-extending bottom
 * planes below or above the mesh extents of the jaw's parts.
 */
#pragma warning disable 108

namespace DentalProcessors
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Windows;
	using DentalBaseDotNet;
	using DentalConfig;
	using DentalData;
	using DentalGUIHelper;
	using DentalHelperLib;
	using DentalServices;

	/// <summary>
	/// Das ist der Processor zum Erstellen des Modells.
	/// </summary>
	public class ModelAlignmentProcessor : IProcessor
	{
		/// <summary>
		/// Created lazily by PrepareAction and kept only when it reports applicable teeth with a
		/// positive priority; otherwise it stays null, so every later call on it uses a
		/// null-conditional. ReleaseResources disposes it and clears the field.
		/// </summary>
		public TiltProjectProcessor m_TiltProjectProcessor;
		/// <summary>
		/// Gesicherte ModelBuilderSettings zum Zeitpunkt des ProcessorStarts
		/// </summary>
		ModelBuilderSettings[] _settingsBackup;
		bool _alignmentChangeWasForced;
		Nullable<DentalBaseDotNet.Matrix4> _lastAppliedJawTransformationForUndoInWizard;
		/// <summary>
		/// Filled only on the first PrepareAction while it has no value, so later preparations keep
		/// the earliest antagonist type; UndoAction writes it back onto the jaw.
		/// </summary>
		Nullable<AntagonistType> AntagonistTypeOld;

		/// <summary>
		/// Durch die Rückgaben von "IntersectionPlane" Methoden kann es vorkommen,
		/// dass die Bodenplatten über den Scan hinausragen,
		/// da wir die Ergebnisse der Rückgaben per MessageBox angeben wollen,
		/// haben wir diese Variable hier deklariert.
		/// </summary>
		bool alignementMightBeWrong;
		/// <summary>
		/// Both presence flags are set in PrepareAction from the collected scan parts;
		/// BothJawsPresent combines them.
		/// </summary>
		bool _lowerJawPresent;
		bool _upperJawPresent;
		DentalBaseDotNet.Vec3 _modelBoundsCenter;
		List<ToothPart> _jaw_scans;
		DentalBaseDotNet.Vec3 _upper_base_plate_mesh_center;
		RectangleObject _lowerBoundingPlane;
		RectangleObject _upperBoundingPlane;
		/// <summary>
		/// Display-only rectangle that DisplayOcclusalPlane creates and adds to the scene, and
		/// HideOcclusalPlane disposes and clears.
		/// </summary>
		RectangleObject _occlusalPlane;
		DentalBaseDotNet.Matrix4 _placement_estimate;
		/// <summary>
		/// Replaced by a new empty dictionary on each PrepareAction with scan data;
		/// BoundingPlanesCenter passes it to CalculateDisplacementVector.
		/// </summary>
		Dictionary<string, double> _parameterValueSlider;
		/// <summary>
		/// Identity unless only the upper jaw is present, when PrepareAction makes it a scaling by
		/// (-1, 1, -1), which is a half turn about the y axis: (2, 3, 4) maps to (-2, 3, -4).
		/// </summary>
		DentalBaseDotNet.Matrix4 _rotationForSpecialCaseOnlyUpperJaw;
		/// <summary>
		/// Set to true together with the mirroring matrix in PrepareAction, and also writable
		/// through SpecialCaseOnlyUpperJaw.
		/// </summary>
		bool _specialCaseOnlyUpperJaw;

		/// <summary>
		/// Sets the base-class behaviour flags and the dongle module id; 18 is the same value that
		/// GetForbiddenParts and PrepareAction pass to the dongle check.
		/// </summary>
		public ModelAlignmentProcessor()
			: base()
		{
			ProcessorBackupIgnoreTiltProjectMatrixChangesForToothPartTransformation = true;
			ControlTypeName = "DentalProcessorControls.ModelAlignmentProcessorControl";
			JawMovementAllowed = false;
			m_DongleModuleID = 18;
			_jaw_scans = new List<ToothPart>();
			_lowerJawPresent = false;
			_upperJawPresent = false;
			AlignmentChangeWasForced = false;
		}

		#region IProcessor Members

		/// <summary>
		/// Static, so the input part types can be queried without an instance: the model builder
		/// inputs joined with MisplacementPlane.
		/// </summary>
		public static ToothPartTypeCollection InputParts()
		{
			var result = ToothPartTypeCollection.ModelBuilderInputParts.Join(ToothPartType.MisplacementPlane);
			return result;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			var result = InputParts();
			// The GC.KeepAlive(this) calls throughout keep the instance reachable until that point
			// of the method and do not change the result.
			GC.KeepAlive(this);
			return result;
		}

		// Diese Methode gibt den ProzessorZustand nach außen wieder
		public override ToothPartTypeCollection GetModifiedParts()
		{
			// Every part type except AlignmentReference is reported as possibly changed by this
			// step.
			var result = ToothPartTypeCollection.All.Minus(ToothPartType.AlignmentReference);

			GC.KeepAlive(this);
			return result;
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			var result = ConstructionParamCollection.ModelBuilderParams;
			GC.KeepAlive(this);
			return result;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// DongleCheckState works as a small state machine: 0 means not yet checked, so it is
			// set to 1 before the check and to 2 after a successful one. A failed check calls exit
			// and forbids every part type, while state 1 (a check that started but never reached
			// 2) forbids everything on each call.
			if (NativeGlobals.DongleCheckState == 0)
			{
				NativeGlobals.DongleCheckState = 1;
				if (!NativeGlobals.DongleActivatorCheckSyncT(18, 0))
				{
					NativeGlobals.exit();
					var result = ToothPartTypeCollection.All;
					GC.KeepAlive(this);
					return result;
				}
				NativeGlobals.DongleCheckState = 2;
			}
			else if (NativeGlobals.DongleCheckState == 1)
			{
				var result = ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return result;
			}
			// When the module is disabled in the configuration, every part type is forbidden.
			if (Config.ApplicationSettings.ModelCreatorModuleDisabled)
			{
				var result = ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return result;
			}
			// In the normal case only the model builder results are forbidden; GetApplicableTeeth
			// returns no teeth once the jaw holds any of them.
			var result2 = ToothPartTypeCollection.ModelBuilderResults;
			GC.KeepAlive(this);
			return result2;
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.Bridge);
		}

		public override void PrepareAction()
		{
			// The dongle is checked again on every preparation; on failure exit is called and
			// nothing below runs.
			if (!NativeGlobals.DongleActivatorCheckSyncT(18,0))
			{
				NativeGlobals.exit();
				GC.KeepAlive(this);
				return;
			}
			if (!AntagonistTypeOld.HasValue)
			{
				var nullable = GetJaw().AntagonistType;
				AntagonistTypeOld = nullable;
			}
			// The nested tilt processor works on all teeth of the jaw; it is prepared and
			// triangulated only when its own applicability check yields both a non-empty list and
			// a positive priority. Otherwise it is disposed at once.
			if (null == m_TiltProjectProcessor)
			{
				var tiltProjectProcessor = new TiltProjectProcessor();
				m_TiltProjectProcessor = tiltProjectProcessor;
				tiltProjectProcessor.TiltProjectInsideModelAlignment = true;
				var tiltProjectProcessor2 = m_TiltProjectProcessor;
				var teeth = GetJaw().Teeth;
				tiltProjectProcessor2.Teeth = teeth ;
				var num = 0;
				var tiltProjectProcessor3 = m_TiltProjectProcessor;
				var teeth2 = tiltProjectProcessor3.Teeth;
				var applicableTeeth = tiltProjectProcessor3.GetApplicableTeeth(teeth2, ref num);
				if (applicableTeeth is {Count: > 0} && num > 0)
				{
					m_TiltProjectProcessor.PrepareAction();
					m_TiltProjectProcessor.TriangulateRequiredParts();
				}
				else
				{
					var tiltProjectProcessor4 = m_TiltProjectProcessor;
					tiltProjectProcessor4?.Dispose();
					m_TiltProjectProcessor = null;
				}
			}
			// The result is stored even when it is empty. In that case the exception below is
			// thrown, after AntagonistTypeOld and the tilt processor have already been set.
			var allPartsForInput = GetAllPartsForInput(false);
			_jaw_scans = allPartsForInput;
			if (allPartsForInput is {Count: > 0})
			{
				_parameterValueSlider = new Dictionary<string, double>();
				_lowerJawPresent = ModelBuilderHelper.JawPresent(false, _jaw_scans);
				_upperJawPresent = ModelBuilderHelper.JawPresent(true, _jaw_scans);
				var identity = Matrix4.Identity;
				_rotationForSpecialCaseOnlyUpperJaw = identity;
				// With an upper jaw and no lower jaw, the whole layout is turned by the mirroring
				// matrix so that the upper jaw can be treated like a lower one.
				if (_upperJawPresent && !_lowerJawPresent)
				{
					var vec = new Vec3(-1.0, 1.0, -1.0);
					var matrix = Matrix4.Scaling(vec);
					_rotationForSpecialCaseOnlyUpperJaw = matrix;
					_specialCaseOnlyUpperJaw = true;
				}

				// The base preparation runs last, after the scans, jaw flags and matrix are in
				// place.
				base.PrepareAction();
				return;
			}
			throw new Exception("No valid scan data found");
		}

		// Posttransformationen laden und ValueRanges auf CommonMinMaxValues ändern, die durch den AutoExtendProzess
		// erweitert (nach unten hin) werden sollen
		public override void FinalizeAction()
		{
			// Base-plate transforms are baked before render effects are cleared and the tilt
			// processor finalizes.
			FinalizeBasePlateTransFormations();
			DisableRenderEffekt();
			TiltProjectProcessor l_tp = m_TiltProjectProcessor;
			l_tp?.FinalizeAction();
			var modelBuilderSettings = GetJaw().ModelBuilderSettings;
			var antagonistType = GetJaw().AntagonistType;
			// Only None, Normal and StayUp are rewritten, first to Other. A model type antagonist
			// other than None or Normal then replaces it and raises the change event. For example,
			// a jaw with Normal and a model type with StayUp ends as StayUp; with a model type of
			// Normal the jaw ends as Other and no event is raised.
			switch (antagonistType)
			{
				case AntagonistType.None:
				case AntagonistType.Normal:
				case AntagonistType.StayUp:
					GetJaw().AntagonistType = AntagonistType.Other;
					if (modelBuilderSettings is {ModelType: { } modelType})
					{
						antagonistType = modelType.AntagonistType;
						switch (antagonistType)
						{
							case AntagonistType.None:
							case AntagonistType.Normal:
								break;
							default:
								GetJaw().AntagonistType = antagonistType;
								GetJaw().RaiseOnAntagonistTypeChanged();
								break;
						}
					}
					break;
			}
			// Clears every model builder parameter's minimum and maximum on each applicable tooth,
			// so that only ranges from the current model type remain.
			foreach (var parameter in ConstructionParamCollection.ModelBuilderParams)
			{
				foreach (var applicableTooth in ApplicableTeeth)
				{
					var min = null as double?;
					applicableTooth.SetConstructionParamMinimum(parameter, min);
					var max = null as double?;
					applicableTooth.SetConstructionParamMaximum(parameter, max);
				}
			}
			ConstructionParam param2;
			List<Tooth>? applicableTeeth;
			double num;
			List<Tooth>? applicableTeeth2;
			double num2;
			List<Tooth>? applicableTeeth3;
			ConstructionParam param4;
			ConstructionParam param5;
			// Each parameter with a value is written to all applicable teeth, followed by its
			// minimum and maximum when present. Items without a value are skipped, including their
			// ranges.
			if (modelBuilderSettings?.ModelType?.ConstructionParams != null)
			{
				foreach (var item in modelBuilderSettings.ModelType.ConstructionParams)
				{
					if (item?.Value != null)
					{
						param2 = item.Type;
						applicableTeeth = ApplicableTeeth;
						SetCommonParameterForTeeth(applicableTeeth, param2, item.Value);
						if (item.MinValue != null)
						{
							num = item.MinValue.Value;
							param4 = item.Type;
							applicableTeeth2 = ApplicableTeeth;
							SetCommonParameterMinimumForTeeth(applicableTeeth2, param4, num);
						}

						if (item.MaxValue != null)
						{
							num2 = item.MaxValue.Value;
							param5 = item.Type;
							applicableTeeth3 = ApplicableTeeth;
							SetCommonParameterMaximumForTeeth(applicableTeeth3, param5, num2);
						}
					}
				}
			}

			if (Config.ApplicationSettings.ModelAlignmentPrinterPresetVisible)
			{
				// Runs after the model type values have been written to the teeth.
				PrinterPresetLibrary.SingleInstance.UpdateConstructionParameterFromPreset();
			}
			if (null != modelBuilderSettings)
			{
				// Attachments on the settings are cleared as the last step of finalizing.
				modelBuilderSettings.attachments = null;
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Rendereffekte müssen beendet werden,
		/// weil sonst die Änderungen bleiben
		/// </summary>
		public virtual void DisableRenderEffekt()
		{
			// The null-conditional is needed because ReleaseResources sets the scan list to null.
			_jaw_scans?.ForEach(delegate (ToothPart scan ) { scan.SetRenderEffect(null) ; });
			GC.KeepAlive(this);
		}

		// UnDo
		public override void UndoAction()
		{
			// Render effects are cleared and the tilt processor is undone before the antagonist
			// type is restored; base.UndoAction runs last.
			DisableRenderEffekt();
			TiltProjectProcessor tiltProjectProcessor = m_TiltProjectProcessor;
			tiltProjectProcessor?.UndoAction();
			var antagonistTypeOld = AntagonistTypeOld;
			// The jaw is reset and the change event raised only when a type was recorded in
			// PrepareAction.
			if (antagonistTypeOld != null)
			{
				var value = antagonistTypeOld.Value;
				var jaw = GetJaw();
				jaw.AntagonistType = value;
				var jaw2 = GetJaw();
				jaw2.RaiseOnAntagonistTypeChanged();
			}

			base.UndoAction();
		}

		/// <summary>
		///  Diese Methode prüft ob ein Prozessor in der aktuellen Situation
		///  verwendet werden kann.
		///  Dabei gibt es drei Rückgabezustände:
		///   0  gar nicht verwendbar
		///   >0 prinzipiell verwendbar (höherer Wert drückt höhere Priorität aus
		///       könnte z.B. für eine Syntheseprioriät verwendet werden.)
		///   <0 prinzipiell verwendbar aber irgendetwas stimmt nicht
		///      (Negativen Wert zum Marker machen... (Starte mich nicht))
		/// Der Prozessor versucht diese Teethvorgaben abzuarbeiten. Falls
		/// der Prozessor nichts bearbeiten kann, darf eine leere Liste zurückgegeben werden
		/// </summary>
		/// <param name="tryTeeth"></param>
		/// <param name="priority"></param>
		/// <returns></returns>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth is { Count: > 0 } && !Config.ApplicationSettings.ModelCreatorModuleDisabled)
			{
				// The jaw is taken from the first tooth only; with no jaw, no teeth apply.
				var jaw = tryTeeth[0].Jaw;
				if (null == jaw)
				{
					return new List<Tooth>(0);
				}
				if (jaw.BiteRegistrationRequired)
				{

					GC.KeepAlive(this);
					return new List<Tooth>(0);
				}
				// Any part of a forbidden type on the jaw, for example existing model builder
				// results, makes the processor inapplicable.
				if (new List<ToothPart>(jaw.AllPartsOfTypes(GetForbiddenParts())).Count > 0)
				{
					GC.KeepAlive(this);
					return new List<Tooth>(0);
				}
				var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
				if (applicableTeeth is not { Count: > 0 })
				{
					GC.KeepAlive(this);
					return applicableTeeth;
				}
				// Valid existing settings (a missing invalid flag counts as valid) drop the
				// priority to 0. Otherwise a positive base priority rises to 1000001 in
				// digital-impression mode or either global model mode, and drops to 0 when model
				// building is not required. The returned list stays the same in every case.
				if (null != jaw.ModelBuilderSettings && !jaw.ModelBuilderSettings.alignment_is_invalid.GetValueOrDefault(false))
				{
					priority = 0;
				}
				else if (priority > 0 && ((jaw.DigitalImpressionScan && Config.ApplicationSettings.ModelAlignmentInDigitalImpressionScanMode) || Config.ApplicationSettings.ModelCreatorMode || Config.ApplicationSettings.ModelAlignmentForAnyScanType))
				{
					priority = 1000001;
				}
				else if (jaw.ModelBuildingRequired != true)
				{
					priority = 0;
				}
				// A jaw that needs model building but has no settings gets at least HighPriority.
				// For example, a base priority of 5 with no mode settings passes the other
				// branches unchanged and ends as Math.Max(HighPriority, 5).
				if (jaw.ModelBuildingRequired == true && null == jaw.ModelBuilderSettings)
				{
					priority = Math.Max(HighPriority, priority);
				}
				GC.KeepAlive(this);
				return applicableTeeth;
			}
			GC.KeepAlive(this);
			return new List<Tooth>(0);
		}

		/// <summary>
		/// Diese Methode wird von Processor.cs verwendet um (falls denn LicenseLimitations vorhanden sind) die Teeth
		/// zu finden die evtl. verarbeitet werden sollen.
		/// </summary>
		public void AddPossiblyApplicableTeeth()
		{
			var tryTeeth = (GetJaw()).Teeth;
			var priority = 0;
			// The priority starts at 0 and its resulting value is not used; only the returned
			// teeth are registered.
			var applicableTeeth = GetApplicableTeeth(tryTeeth, ref priority);
			foreach (var t in applicableTeeth)
			{
				AddPossiblyApplicableTooth(t);
			}
		}

		#endregion

		#region Associated Methods
		public DentalBaseDotNet.Vec3 BoundingPlanesCenter()
		{
			// Without settings the origin is returned as is, without the mirroring matrix.
			var result = new Vec3(0.0, 0.0, 0.0);
			var vec = result;
			var modelBuilderSettings = GetJaw().ModelBuilderSettings;
			if (null == modelBuilderSettings)
			{
				GC.KeepAlive(this);
				return result;
			}
			var modelType = modelBuilderSettings.ModelType;
			var occlusalPlane = modelType.OcclusalPlane;
			// Prefers the occlusal plane's translations. Otherwise it takes the midpoint of the
			// upper and lower bottom planes, but only when both have translations; if neither case
			// applies the center stays at the origin. For example, upper (0,0,10) and lower
			// (0,0,-10) give (0,0,0).
			if (occlusalPlane is {Translations: { } translations})
			{
				vec = ModelBuilderSettings.CalculateDisplacementVector(translations, _parameterValueSlider);
			}
			else if (modelType.BottomPlaneUpper is { Translations: { } translations2 })
			{
				if (null != modelType.BottomPlaneLower && null != modelType.BottomPlaneLower.Translations)
				{
					var x = ModelBuilderSettings.CalculateDisplacementVector(translations2, _parameterValueSlider);
					var y = ModelBuilderSettings.CalculateDisplacementVector(modelBuilderSettings.ModelType.BottomPlaneLower.Translations, _parameterValueSlider);
					vec = (x + y) / 2.0;
				}
			}
			// The center is turned by the mirroring matrix, so in the upper-jaw-only case (1,2,3)
			// becomes (-1,2,-3).
			vec = _rotationForSpecialCaseOnlyUpperJaw * vec;
			GC.KeepAlive(this);
			return vec;
		}

		public void DisplayOcclusalPlane()
		{
			// Removes any earlier rectangle first, so at most one occlusal plane is in the scene.
			HideOcclusalPlane();
			var modelBuilderSettings = GetJaw().ModelBuilderSettings;
			if (null == modelBuilderSettings)
			{
				GC.KeepAlive(this);
				return;
			}
			var occlusalPlane = modelBuilderSettings.ModelType.OcclusalPlane;
			if (null == occlusalPlane)
			{
				return;
			}
			var axis = BoundingPlanesCenter();
			var matrix = RotationForSpecialCaseOnlyUpperJaw;
			// Rows 0 and 1 of the mirroring matrix give the plane's axes, each scaled to half of
			// SizeX or SizeY. With SizeX 40 the x half-vector has length 20, and in the
			// upper-jaw-only case row 0 is (-1,0,0).
			var row = matrix.GetRow3(0);
			var value = RotationForSpecialCaseOnlyUpperJaw.GetRow3(1) * (occlusalPlane.SizeY * 0.5);
			var value2 = row * (occlusalPlane.SizeX * 0.5);
			_occlusalPlane = new RectangleObject(GetScene(), axis, value2, value)
				{
					ColorDiffuse = Config.ColorParams.GetColor("ModelAlignment.OcclusalPlane", Color.DarkRed)
				};
			_occlusalPlane.StippleTransparency = true;
			_occlusalPlane.NameShort = ConfigBase.Translation["ModelAlignmentProcessorControl.OcclusalPlane"];
			_occlusalPlane.DrawStyle3D = DrawStyle3D.SolidGouraud;
			// The rectangle never takes mouse hits and is left out of serialization, so it is not
			// picked and not saved.
			_occlusalPlane.IsMouseCollider = MouseColliderState.Never;
			_occlusalPlane.SerializationDisabled = true;
			GetScene().AddObject(_occlusalPlane);
			GC.KeepAlive(this);
		}

		public void HideOcclusalPlane()
		{
			_occlusalPlane?.Dispose();
			_occlusalPlane = null;
		}

		public ToothPartTypeCollection GetVisiblePartTypes()
		{
			// Scan data plus model builder helper parts and the misplacement plane, without
			// intraoral-only scan data.
			var result = ToothPartTypeCollection.ScanDataOfJaw.Join(ToothPartTypeCollection.ModelBuilderHelperParts).Join(ToothPartType.MisplacementPlane).Minus(ToothPartType.IntraoralScanDataOnly);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Null after ReleaseResources.
		/// </summary>
		public List<ToothPart>? JawScans =>
			_jaw_scans;

		public DentalBaseDotNet.Matrix4 PlacementEstimate =>
			_placement_estimate;

		public bool LowerJawPresent => _lowerJawPresent;
		public bool UpperJawPresent => _upperJawPresent;
		public bool BothJawsPresent => _lowerJawPresent && _upperJawPresent;

		public DentalBaseDotNet.Vec3 ModelBoundsCenter =>
			_modelBoundsCenter;

		/// <summary>
		/// Mittelpunkt des UnterkieferAntagonistStumpfes
		/// </summary>
		public DentalBaseDotNet.Vec3 UpperBasePlateCenter =>
			_upper_base_plate_mesh_center;

		/// <summary>
		/// Wird von Cad.exe aus Abfrage, ob man fortfahren möchte, gemacht.
		/// </summary>
		public bool AlignementMightBeWrong => alignementMightBeWrong;

		public RectangleObject LowerBoundingPlane
		{
			get => _lowerBoundingPlane;
            set => _lowerBoundingPlane = value;
        }

		public RectangleObject UpperBoundingPlane
		{
			get => _upperBoundingPlane;
            set => _upperBoundingPlane = value;
        }

		public bool SpecialCaseOnlyUpperJaw
		{
			get => _specialCaseOnlyUpperJaw;
            set => _specialCaseOnlyUpperJaw = value;
        }

		public DentalBaseDotNet.Matrix4 RotationForSpecialCaseOnlyUpperJaw
		{
			get => _rotationForSpecialCaseOnlyUpperJaw;
            set => _rotationForSpecialCaseOnlyUpperJaw = value;
        }

		public Dictionary<string, double> ParameterValueSlider
		{
			get => _parameterValueSlider;
            set => _parameterValueSlider = value;
        }

		void DisposeManagedResources()
		{
			ReleaseResources();
		}

		/// <summary>
		/// Shared by both disposal paths: disposes the tilt processor and drops the scan list.
		/// </summary>
		void ReleaseResources()
		{
			TiltProjectProcessor l_tpp = m_TiltProjectProcessor;
			l_tpp?.Dispose() ;
			m_TiltProjectProcessor = null;
			_jaw_scans = null;
		}

		/// <summary>
		/// Datei Backup ist da um den gesicherten Zustand (vor Model Creation noetig)
		/// </summary>
		/// <value></value>
		public ModelBuilderSettings[] SettingsBackup { get => _settingsBackup; set => _settingsBackup = value; }

		public bool AlignmentChangeWasForced { get => _alignmentChangeWasForced; set => _alignmentChangeWasForced = value; }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool intersect(DentalBaseDotNet.ViewerObject objectOne, DentalBaseDotNet.ViewerObject objectTwo)
		{
			// Calls the three-argument overload with true as the third argument.
			return intersect(objectOne, objectTwo, true);
		}

		public static ToothPartTypeCollection typesToCheckPlateCollision()
		{
			// Returns a new collection holding only ModelPreparationPlap on each call.
			var result = new ToothPartTypeCollection(ToothPartType.ModelPreparationPlap);
			return result;
		}

		/// <summary>
		/// Berechnet die mediale Richtung.
		/// </summary>
		/// <param name="t"></param>
		/// <param name="ignoreAxisCouldBeWrong"></param>
		/// <returns></returns>
		public static DentalBaseDotNet.Vec3 EstimateMesialAxis(Tooth t, bool ignoreAxisCouldBeWrong)
		{
			MesialAxisEstimator? mesialAxisEstimator = null as MesialAxisEstimator;
			// Returns Vec3.NaN when the tooth is null or has no parts. Otherwise the estimator is
			// initialized with the jaw of the tooth's first part and disposed when the using scope
			// ends, after the result is read.
			if (null != t && t.Parts.Count > 0)
			{
				using var mesialAxisEstimator2 = new MesialAxisEstimator();
				mesialAxisEstimator = mesialAxisEstimator2;
				mesialAxisEstimator.init(t.Parts[0].Jaw);
				var mesialEstimateForTooth = mesialAxisEstimator.getMesialEstimateForTooth(t, ignoreAxisCouldBeWrong);
				return mesialEstimateForTooth;
			}
			return Vec3.NaN;
		}
		public static DentalBaseDotNet.Vec3 EstimateMesialAxis(Tooth t)
		{
			return EstimateMesialAxis(t, false);
		}

		/// <summary>
		/// Diese Methode Transformiert alle für das Modelling interessanten Punkte, die in den ModelBuilder.Settings
		/// gespeichert sind
		/// </summary>
		/// <param name="transform">Die Transformation, die die Punkte verändern soll</param>
		/// <param name="jaw">IN und OUT Parameter, die ModelBuilderSettings der jaw werden im  Jaw modifiziert</param>
		public static void TransformModelData(DentalBaseDotNet.Matrix4 transform, Jaw jaw)
		{
			if (null != jaw)
			{
				var modelBuilderSettings = jaw.ModelBuilderSettings;
				if (null != modelBuilderSettings)
				{
					var preTransform = transform;
					var postAlignmentTransform = modelBuilderSettings.PostAlignmentTransform;
					var identity = Matrix4.Identity;
					// Appends the new transform to any earlier post-alignment transform, using
					// identity when there is none, so repeated calls accumulate.
					modelBuilderSettings.PostAlignmentTransform = (postAlignmentTransform ?? identity) * preTransform;

					var drillInfoList = modelBuilderSettings.DrillInfoList;
					if (drillInfoList != null)
					{
						foreach (var drillInfo in drillInfoList)
						{
							// Positions get the full transform while directions use MultDirMatrix
							// and ignore translation. A translation by (0,0,5) moves a drill start
							// at (1,1,1) to (1,1,6) but leaves the skew directions unchanged.
							var value = transform * drillInfo.Start;
							drillInfo.Start = value;
							var value2 = transform * drillInfo.End;
							drillInfo.End = value2;
						}
					}
					DentalBaseDotNet.Vec3? skewDirectionUpper = modelBuilderSettings.SkewDirectionUpper;
					if (skewDirectionUpper != null)
					{
						var valueOrDefault = skewDirectionUpper.GetValueOrDefault();
						modelBuilderSettings.SkewDirectionUpper = transform.MultDirMatrix(valueOrDefault);
					}
					var skewDirectionLower = modelBuilderSettings.SkewDirectionLower;
					if (skewDirectionLower != null)
					{
						var valueOrDefault2 = skewDirectionLower.GetValueOrDefault();
						modelBuilderSettings.SkewDirectionLower = transform.MultDirMatrix(valueOrDefault2);
					}
					// Lower and upper margins are gathered into one list so that both are
					// transformed the same way; null margins are skipped.
					var list = new List<ModelBuilderSettings.GingivaMargin>();
					var lowerGingivaMargins = modelBuilderSettings.lower_gingiva_margins;
					if (lowerGingivaMargins != null)
					{
						list.AddRange(lowerGingivaMargins);
					}
					var upperGingivaMargins = modelBuilderSettings.upper_gingiva_margins;
					if (upperGingivaMargins != null)
					{
						list.AddRange(upperGingivaMargins);
					}
					foreach (var gingivaMargin in list)
					{
						if (null != gingivaMargin)
						{
							for (var i = 0; i < gingivaMargin.margin.Count; i++)
							{
								// Each margin entry is read, its point and direction changed, and
								// the result stored back at the same index.
								var value3 = gingivaMargin.margin[i];
								var value4 = transform * value3.point;
								value3.point = value4;
								var value2 = transform.MultDirMatrix(value3.direction);
								value3.direction = value2;
								gingivaMargin.margin[i] = value3;
							}
						}
					}
				}
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool NotMovableInCorrectJaw(ToothPart tp)
		{
			if (null == tp)
			{
				return false;
			}
			var jaw = tp.Jaw;
			if (null == jaw)
			{
				return false;
			}
			var modelBuilderSettings = jaw.ModelBuilderSettings;
			// Returns true only when the model type is in articulator coordinates and the part is
			// either a helper part or a ConstructionVestibulum that carries the persistent
			// visualization mesh metadata. Every other case returns false.
			if (null != modelBuilderSettings && modelBuilderSettings.ModelType.ModelIsInArticulatorCoordinateSystem)
			{
				if (ToothPartTypeCollection.ModelBuilderHelperParts.Contains(tp.PartType))
				{
					return true;
				}
				if (tp.PartType == ToothPartType.ConstructionVestibulum)
				{
					int? meshData_Int = tp.GetMeshData_Int(PersistentVisualizationMeshMetaDataKey());
					return meshData_Int.HasValue;
				}
				return false;
			}
			return false;
		}

		public static ToothPartTypeCollection NotMovableInCorrectJawRelationAndCorrectAntagonistProcessor()
		{
			var toothPartTypeCollection = ToothPartTypeCollection.ModelBuilderResults;
			toothPartTypeCollection.AddRange(ToothPartTypeCollection.ModelBuilderHelperParts);
			return toothPartTypeCollection;
		}

		public static void ShowWarningAboutUnmovedParts(List<ToothPart> movedParts)
		{
			if (movedParts != null)
			{
				// A single flag collects the result, so at most one notification appears however
				// many parts match; the break leaves only the loop over teeth.
				var condition = false;
				foreach (var movedPart in movedParts)
				{
					foreach (var teeth in movedPart.Teeth)
					{
						if (teeth.GetPartByType(NotMovableInCorrectJawRelationAndCorrectAntagonistProcessor()) == null)
						{
							continue;
						}
						condition = true;
						break;
					}
				}
				if (condition)
				{
					ExoNotification.Show("ModelBuilder.CorrectJawMovementWarning", "Warning", MessageBoxImage.Exclamation, true);
				}
			}
		}

		public static string PersistentVisualizationMeshMetaDataKey()
		{
			// Metadata key looked up by NotMovableInCorrectJaw.
			return "PersistenModelVisualizationMesh";
		}

		/// <summary>
		/// Berechnet aktualisierte Koordinaten für Bodenplatten die im ModelType auf AutoExtend gesetzt wurden
		/// </summary>
		/// <param name="LowerCenter"></param>
		/// <param name="UpperCenter"></param>
		public static void AutoExtendedBoundingPlaneCenters(List<ToothPart> toothParts, DentalBaseDotNet.Matrix4 reverseTransformation, ModelType customModelType, Dictionary<string, double> customParameters, out Vec3? LowerCenter, out Vec3? UpperCenter)
		{
			// Both outputs start as null, and each stays null unless the model type, the
			// parameters and the corresponding bottom plane are present.
			UpperCenter= null;
			LowerCenter = null;

			if (customModelType is {} && customParameters is {})
			{
				var types = ToothPartTypeCollection.ScanDataOfJaw;
				var toothPartTypeCollection = ModelAlignmentProcessor.typesToCheckPlateCollision();
				var scanDataOfJaw = ToothPartTypeCollection.ScanDataOfJaw;
				var bottomPlaneLower = customModelType.BottomPlaneLower;
				if (null != bottomPlaneLower)
				{
					var vec = ModelBuilderSettings.CalculateDisplacementVector(bottomPlaneLower.Translations, customParameters);
					// Parts in ScanDataOfJaw use the scan spacing and parts of the collision types
					// use the implant spacing; every other part is skipped. The extent is measured
					// along -z in the reverse-transformed frame, and the plane only moves down.
					// For example, base z -5, extent 12 and spacing 2 give Math.Min(-5, -14) =
					// -14.
					if (toothParts.Count > 0 && customModelType.BottomPlaneLower.AutoExtend)
					{
						var z = vec.z;
						foreach (var toothPart in toothParts)
						{
							double autoExtendSpacing;
							if (types.Contains(toothPart.PartType))
							{
								autoExtendSpacing = customModelType.BottomPlaneLower.AutoExtendScanSpacing;
							}
							else if (toothPartTypeCollection.Contains(toothPart.PartType))
							{
								autoExtendSpacing = customModelType.BottomPlaneLower.AutoExtendImplantSpacing;
							}
							else
							{
								if (!scanDataOfJaw.Contains(toothPart.PartType))
								{
									continue;
								}
								autoExtendSpacing = customModelType.BottomPlaneLower.AutoExtendPreparationSpacing;
							}
							var dir = new Vec3(0.0, 0.0, -1.0);
							var meshExtent = MeshFactoryDotNet.GetMeshExtent(toothPart, dir, reverseTransformation);
							z = Math.Min(z, -meshExtent - autoExtendSpacing);
						}
						vec.z = z;
					}
					LowerCenter = vec;
				}
				var bottomPlaneUpper = customModelType.BottomPlaneUpper;
				if (null != bottomPlaneUpper)
				{
					var vec2 = ModelBuilderSettings.CalculateDisplacementVector(bottomPlaneUpper.Translations, customParameters);
					// Mirrors the lower case along +z, so the plane only moves up. For example,
					// base z 5, extent 3 and spacing 1 give Math.Max(5, 4) = 5, so it stays put;
					// with no parts z keeps its displacement value.
					if (toothParts.Count > 0 && customModelType.BottomPlaneUpper.AutoExtend)
					{
						var num = vec2.z;
						foreach (var toothPart2 in toothParts)
						{
							double autoExtendSpacing2;
							if (types.Contains(toothPart2.PartType))
							{
								autoExtendSpacing2 = customModelType.BottomPlaneUpper.AutoExtendScanSpacing;
							}
							else if (toothPartTypeCollection.Contains(toothPart2.PartType))
							{
								autoExtendSpacing2 = customModelType.BottomPlaneUpper.AutoExtendImplantSpacing;
							}
							else
							{
								if (!scanDataOfJaw.Contains(toothPart2.PartType))
								{
									continue;
								}
								autoExtendSpacing2 = customModelType.BottomPlaneUpper.AutoExtendPreparationSpacing;
							}
							var dir2 = new Vec3(0.0, 0.0, 1.0);
							var meshExtent2 = MeshFactoryDotNet.GetMeshExtent(toothPart2, dir2, reverseTransformation);
							num = Math.Max(num, meshExtent2 + autoExtendSpacing2);
						}
						vec2.z = num;
					}
					UpperCenter = vec2;
				}
			}
		}

		public static void AutoExtendedBoundingPlaneCenters(List<ToothPart> toothParts, ModelBuilderSettings mbs, out Vec3? LowerCenter, out Vec3? UpperCenter)
		{
			var customParameters = mbs.ParameterDictionary;
			var modelType = mbs.ModelType;
			var postAlignmentTransform = mbs.PostAlignmentTransform;
			var identity = Matrix4.Identity;
			// The reverse matrix combines the inverse of the post-alignment transform (identity
			// when absent) with the mirroring matrix from the settings, so extents are measured
			// without the alignment.
			var invert = postAlignmentTransform ?? identity;
			invert = invert.Inverse();
			var customMatrix = invert * mbs.RotationSpecialCaseOnlyUpperJaw;
			ModelAlignmentProcessor.AutoExtendedBoundingPlaneCenters(toothParts, customMatrix, modelType, customParameters, out LowerCenter, out UpperCenter);
		}

		/// <summary>
		/// Diese Methode nimmt jede Bodenplatte und erweitert sie, falls die AutoExtend Funktion gesetzt ist.
		/// </summary>
		/// <param name="jaw"></param>
		public static void AutoExtendBottomPlanes(Jaw jaw)
		{
			var modelBuilderSettings = jaw.ModelBuilderSettings;
			var modelType = modelBuilderSettings.ModelType;
			if (null == modelType)
			{
				return;
			}
			// Nothing changes unless at least one bottom plane is set to auto-extend.
			if (!modelType.BottomPlaneLower.AutoExtend && !modelType.BottomPlaneUpper.AutoExtend)
			{
				return;
			}
			var postAlignmentTransform = modelBuilderSettings.PostAlignmentTransform;
			var identity = Matrix4.Identity;
			var matrix4 = postAlignmentTransform ?? identity;
			var matrix5 = matrix4.Inverse();

			// Only parts of the types from typesToCheckPlateCollision are passed in, so only they
			// can push the planes outward.
			var toothParts = jaw.AllPartsOfType(ModelAlignmentProcessor.typesToCheckPlateCollision());
			ModelAlignmentProcessor.AutoExtendedBoundingPlaneCenters(toothParts, modelBuilderSettings, out var LowerCenter, out var UpperCenter);
			modelBuilderSettings.GetCurrentAlignmentPlanes(out CPlane? lowerPlane, out CPlane? upperPlane, out bool? specialCaseOnlyUpperJaw);
			// The new center is turned by the mirroring matrix. The plane is rebuilt through it
			// with the same normal only when it lies at a negative distance, so a plane never
			// moves along its own normal.
			if (UpperCenter.HasValue && upperPlane.HasValue)
			{
				var oldPoint = UpperCenter.Value;
				var point = modelBuilderSettings.RotationSpecialCaseOnlyUpperJaw * oldPoint;
				var value = upperPlane.Value;
				if (value.GetDistance(point) < 0.0)
				{
					var value2 = upperPlane.Value;
					var normal = value2.Normal;
					var cplane = new CPlane(normal, point);
					upperPlane = cplane;
				}
			}
			if (LowerCenter.HasValue && lowerPlane.HasValue)
			{
				var oldPoint2 = LowerCenter.Value;
				var point2 = modelBuilderSettings.RotationSpecialCaseOnlyUpperJaw * oldPoint2;
				var value3 = lowerPlane.Value;
				if (value3.GetDistance(point2) < 0.0)
				{
					var value4 = lowerPlane.Value;
					var normal2 = value4.Normal;
					var cplane2 = new CPlane(normal2, point2);
					lowerPlane = cplane2;
				}
			}
			modelBuilderSettings.SetCurrentAlignmentPlanes(lowerPlane, upperPlane, specialCaseOnlyUpperJaw);
			// A copy of the parameters taken before the update allows each mesh resource to be
			// shifted by the difference between the new and old displacement.
			var oldParamDic = new Dictionary<string, double>(modelBuilderSettings.ParameterDictionary);
			var bottomPlaneLower = modelBuilderSettings.ModelType.BottomPlaneLower;
			// Only the z coordinate of each new center is stored, under the bottom plane's Id.
			if ((null != bottomPlaneLower && bottomPlaneLower.Id != null) && LowerCenter.HasValue)
			{
				var dictionary = modelBuilderSettings.ParameterDictionary;
				var id = modelBuilderSettings.ModelType.BottomPlaneLower.Id;
				var num = LowerCenter.Value;
				dictionary[id] = num.z;
			}
			var bottomPlaneUpper = modelBuilderSettings.ModelType.BottomPlaneUpper;
			if ((null != bottomPlaneUpper && bottomPlaneUpper.Id != null) && UpperCenter.HasValue)
			{
				var dictionary2 = modelBuilderSettings.ParameterDictionary;
				var id2 = modelBuilderSettings.ModelType.BottomPlaneUpper.Id;
				var num2 = UpperCenter.Value;
				dictionary2[id2] = num2.z;
			}
			var meshResourceDictionary = modelBuilderSettings.MeshResourceDictionary;
			if (meshResourceDictionary != null)
			{
				foreach (var keyValuePair in meshResourceDictionary)
				{
					var translations = keyValuePair.Value.Translations;
					if (translations is {Length: > 0})
					{
						var vec = ModelBuilderSettings.CalculateDisplacementVector(translations, oldParamDic);
						var vec2 = ModelBuilderSettings.CalculateDisplacementVector(translations, modelBuilderSettings.ParameterDictionary) - vec;
						var value5 = keyValuePair.Key;
						var matrixToWorld = keyValuePair.Key.MatrixToWorld;
						var matrix6 = matrix4;
						// The shift is negated in the upper-jaw-only case and wrapped between the
						// inverse alignment and the alignment transform before being combined with
						// the resource's current MatrixToWorld. For example, a lower plane moving
						// from -5 to -14 with a resource depending on it gives a delta of
						// (0,0,-9).
						var translation = Matrix4.Translation(modelBuilderSettings.SpecialCaseOnlyUpperJaw ? (-vec2) : vec2);
						var matrix7 = matrix5 * translation * matrix6 * matrixToWorld;
						value5.MatrixToWorld = matrix7;
					}
				}
			}
		}

		public void SetAlignmentPlanesSettings(ModelBuilderSettings mbs)
		{
			var num = null as bool?;
			// The special-case flag is set to false only when a lower plane exists; otherwise null
			// is passed. Each plane is read only when it exists.
			if (LowerBoundingPlane != null)
			{
				num = false;
			}
			var plane = null as CPlane?;
			if (LowerBoundingPlane != null)
			{
				plane = LowerBoundingPlane.GetPlane();
			}
			var plane2 = null as CPlane?;
			if (UpperBoundingPlane != null)
			{
				plane2 = UpperBoundingPlane.GetPlane();
			}
			mbs.SetCurrentAlignmentPlanes(plane, plane2, num);
			GC.KeepAlive(this);
		}

		public Nullable<DentalBaseDotNet.Matrix4> LastAppliedJawTransformationForUndoInWizard { get => _lastAppliedJawTransformationForUndoInWizard; set => _lastAppliedJawTransformationForUndoInWizard = value; }

        void FinalizeBasePlateTransFormations()
		{
			var jaw = GetJaw();
			var parts = jaw.AllPartsOfTypes(ToothPartTypeCollection.ModelBuilderHelperParts);
			foreach (var part in parts)
			{
				// MatrixToWorld is read before ApplyTransformationToMesh bakes it into the mesh,
				// and that earlier matrix is kept on the part as metadata.
				var matrixToWorld = part.MatrixToWorld;
				part.ApplyTransformationToMesh();
				var value = matrixToWorld;
				part.SetMeshData_Matrix4("ModelBuilderBasePlateTransFormation", value);
			}
			GC.KeepAlive(this);
		}

		protected override void Dispose(bool disposing)
		{
			// Both paths release the same resources, and base.Dispose sits in finally so it runs
			// even when the release throws.
			if (disposing)
			{
				try
				{
					DisposeManagedResources();
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
			else
			{
				try
				{
					ReleaseResources();
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
		}

		#endregion
	}
}
