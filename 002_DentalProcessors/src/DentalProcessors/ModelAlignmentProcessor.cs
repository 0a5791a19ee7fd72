/*
 * Runs the model alignment step that places scanned jaw models before model building, and gives
 * static helpers for bottom planes and movable parts. PrepareAction checks the dongle, gathers the
 * jaw's input scans and notes which jaws are present. It can also start a nested tilt processor,
 * and it backs up the printer preset. FinalizeAction bakes the helper-part transforms, resolves
 * the antagonist type and reapplies the model type's construction parameters, while UndoAction
 * restores the preset and antagonist type. GetApplicableTeeth sets the step's priority from config
 * flags and jaw state. The static helpers push bottom planes past mesh extents and shift mesh
 * resources by the parameter change this causes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Ioc;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
using DentalProcessors.Models.Interface.ModelBuilder.Services;
using DentalProcessors.Models.Interface.Services;

namespace DentalProcessors;

public partial class ModelAlignmentProcessor : IProcessor
{
	/// <summary>
	/// Resolved from the dependency locator in the constructor; PrepareAction uses it to create the
	/// nested tilt processor.
	/// </summary>
	internal IDentalProcessorFactoryService _processorFactoryService;

	/// <summary>
	/// Null until PrepareAction creates a tilt processor that finds teeth to work on.
	/// FinalizeAction and UndoAction forward to it when present, and ReleaseTiltProjectProcessor
	/// disposes it and sets it back to null.
	/// </summary>
	public ITiltProjectProcessor m_TiltProjectProcessor;

	/// <summary>
	/// If any initialization throws, the finally block disposes the base before the exception
	/// leaves, because constructed is still false.
	/// </summary>
	public ModelAlignmentProcessor()
	{
		// This runs before the try, so if resolving the dependency throws, the finally below is
		// never entered and base.Dispose is not called from here.
		_processorFactoryService = DependencyLocator.GetDependency<IDentalProcessorFactoryService>();
		var constructed = false;
		try
		{
			// Sets a flag on the base class before any other state; the base class is what reads
			// it.
			base.ProcessorBackupIgnoreTiltProjectMatrixChangesForToothPartTransformation = true;
			ControlTypeName = "DentalProcessorControls.ModelAlignmentProcessorControl";
			JawMovementAllowed = false;
			// The same value is passed to NativeModule.DongleActivatorCheckSyncT in
			// GetForbiddenParts and PrepareAction.
			m_DongleModuleID = 18;
			_jaw_scans = new List<ToothPart>();
			_lowerJawPresent = false;
			_upperJawPresent = false;
			AlignmentChangeWasForced = false;
			// Set only after every assignment above succeeds, so the finally disposes the base
			// only when construction failed part way.
			constructed = true;
		}
		finally
		{
			if (!constructed)
				base.Dispose(true);
		}
	}

	/// <summary>
	/// Static, so the input set can be read without an instance: the model builder input parts plus
	/// MiddlePoints.
	/// </summary>
	public static ToothPartTypeCollection InputParts()
	{
		var toothPartTypeCollection = ToothPartTypeCollection.ModelBuilderInputParts
			.Join(ToothPartType.MiddlePoints);
		return toothPartTypeCollection;
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		var toothPartTypeCollection = InputParts();
		// Keeps this instance reachable until the result is returned; every method here that ends
		// with GC.KeepAlive(this) follows the same pattern.
		GC.KeepAlive(this);
		return toothPartTypeCollection;
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		// Marks every part type as modified except XLSnapPointGingivaUpperJaw.
		var toothPartTypeCollection = ToothPartTypeCollection
			.All
			.Minus(ToothPartType.XLSnapPointGingivaUpperJaw);
		GC.KeepAlive(this);
		return toothPartTypeCollection;
	}

	public override ConstructionParamCollection GetModifiedConstructionParameters()
	{
		var constructionParamCollection = ConstructionParamCollection.ModelBuilderParams;
		GC.KeepAlive(this);
		return constructionParamCollection;
	}

	/// <summary>
	/// Uses NativeModule.DongleCheckState as shared state. At 0 it runs the check once and moves to
	/// 2 on success, or stays at 1 on failure. At 1 every part type is forbidden, and
	/// GetApplicableTeeth then rejects any jaw that has parts. Once the check has passed,
	/// ModelBuilderResults are forbidden, so a jaw that already holds model builder results is not
	/// offered this step again.
	/// </summary>
	public override ToothPartTypeCollection GetForbiddenParts()
	{
		var result = default(ToothPartTypeCollection);
		if (NativeModule.DongleCheckState == 0)
		{
			// Set to 1 before the check so that a failed check leaves the state at 1, and later
			// calls return All without checking again.
			NativeModule.DongleCheckState = 1;
			if (NativeModule.DongleActivatorCheckSyncT(18, 0))
			{
				NativeModule.DongleCheckState = 2;
			}
			else
			{
				NativeModule.HandleMissingDongle();
				var toothPartTypeCollection = ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return toothPartTypeCollection;
			}
		}
		else if (NativeModule.DongleCheckState == 1)
		{
			var toothPartTypeCollection2 = ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return toothPartTypeCollection2;
		}
		// A disabled model creator module forbids all part types even when the dongle check has
		// passed.
		if (Config.ApplicationSettings.ModelCreatorModuleDisabled)
		{
			var toothPartTypeCollection3 = ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return toothPartTypeCollection3;
		}
		result = ToothPartTypeCollection.ModelBuilderResults;
		GC.KeepAlive(this);
		return result;
	}

	public override ReconstructionTypeCollection GetForbiddenReconstructionType()
	{
		// Base plate reconstructions are never handled by this step.
		return new ReconstructionTypeCollection(ReconstructionType.BasePlate);
	}

	public override void PrepareAction()
	{
		// Unlike GetForbiddenParts, this checks the dongle on every call instead of reading the
		// cached state.
		if (NativeModule.DongleActivatorCheckSyncT(18, 0))
		{
			List<ToothPart> list;
			// Captured only on the first call, so running PrepareAction again keeps the antagonist
			// type from before the first run for UndoAction to restore.
			if (AntagonistTypeOld == null)
				AntagonistTypeOld = GetJaw().AntagonistType;
			if (m_TiltProjectProcessor == null)
			{
				// Created at most once per instance. The processor is kept only if it reports
				// applicable teeth and a positive priority; otherwise it is disposed and the field
				// is cleared, so a later PrepareAction tries again.
				var iprocessor = _processorFactoryService.CreateProcessor<ITiltProjectProcessor>(true);
				m_TiltProjectProcessor = iprocessor;
				iprocessor.TiltProjectInsideModelAlignment = true;
				var param = 0;
				var iprocessor2 = m_TiltProjectProcessor;
				iprocessor2.Teeth = GetJaw().Teeth;
				var teeth = iprocessor2.Teeth;
				var applicableTeeth = iprocessor2.GetApplicableTeeth(teeth, ref param);
				if (applicableTeeth != null && applicableTeeth.Count > 0 && param > 0)
				{
					iprocessor2.PrepareAction();
					iprocessor2.TriangulateRequiredParts();
				}
				else
				{
					var processorAsDispose = iprocessor2 as IDisposable;
					if (null != processorAsDispose)
						processorAsDispose.Dispose();
					m_TiltProjectProcessor = null;
				}
			}
			// The scans stored here are also the set DisableRenderEffekt walks later. An empty or
			// null result throws below before base.PrepareAction runs.
			list = GetAllPartsForInput(false);
			_jaw_scans = list;
			if (list != null && list.Count != 0)
			{
				// A fresh, empty slider dictionary on each prepare; BoundingPlanesCenter feeds it
				// to CalculateDisplacementVector.
				_parameterValueSlider = new Dictionary<string, double>();
				_lowerJawPresent = ModelBuilderHelper.JawPresent(false, _jaw_scans);
				_upperJawPresent = ModelBuilderHelper.JawPresent(true, _jaw_scans);
				// Identity unless only the upper jaw is present. In that case the scaling (-1, 1,
				// -1) flips x and z, a half turn about y: (1, 2, 3) becomes (-1, 2, -3).
				var matrix = Matrix4.Identity;
				_rotationForSpecialCaseOnlyUpperJaw = matrix;
				if (_upperJawPresent && !_lowerJawPresent)
				{
					var obj2 = new Vec3(-1.0, 1.0, -1.0);
					var matrix2 = Matrix4.Scaling(obj2);
					_rotationForSpecialCaseOnlyUpperJaw = matrix2;
					_specialCaseOnlyUpperJaw = true;
				}
				// The preset is backed up before base.PrepareAction so that UndoAction can restore
				// it with RestoreSelectedPrinterPreset.
				BackupSelectedPrinterPreset();
				base.PrepareAction();
			}
			else
			{
				throw new Exception("No valid scan data found");
			}
		}
		else
		{
			// Without a dongle nothing is prepared and the method returns normally, without
			// throwing.
			NativeModule.HandleMissingDongle();
			GC.KeepAlive(this);
		}
	}

	public override void FinalizeAction()
	{
		// Helper-part transforms are baked before anything else, so later steps see the final
		// meshes.
		FinalizeBasePlateTransFormations();
		DisableRenderEffekt();
		var tiltProjectProcessor = m_TiltProjectProcessor;
		if (null != tiltProjectProcessor)
			tiltProjectProcessor.FinalizeAction();
		var modelBuilderSettings = GetJaw().ModelBuilderSettings;
		// Only NoAntagonist, VirtualAntagonist and RealAntagonist are reset, first to Undefined
		// and then to the model type's antagonist type, unless that is NoAntagonist or
		// VirtualAntagonist. For example, a RealAntagonist jaw whose model type says NoAntagonist
		// ends as Undefined, and no change event is raised. Any other jaw value is left untouched.
		switch (GetJaw().AntagonistType)
		{
			case AntagonistType.NoAntagonist:
			case AntagonistType.VirtualAntagonist:
			case AntagonistType.RealAntagonist:
			{
				GetJaw().AntagonistType = AntagonistType.Undefined;
				if (modelBuilderSettings != null)
				{
					var modelType = modelBuilderSettings.ModelType;
					if (modelType != null)
					{
						var antagonistType = modelType.AntagonistType;
						switch (antagonistType)
						{
							case AntagonistType.NoAntagonist:
							case AntagonistType.VirtualAntagonist:
							{
								break;
							}
							default:
							{
								GetJaw().AntagonistType = antagonistType;
								GetJaw().RaiseOnAntagonistTypeChanged();
								break;
							}
						}
					}
				}

				break;
			}
		}

		// Clears the minimum and maximum of every model builder parameter on every applicable
		// tooth, so limits from an earlier run do not survive into the values applied below.
		using (var enumerator = ConstructionParamCollection.ModelBuilderParams.GetEnumerator())
		{
			if (enumerator.MoveNext())
			{
				do
				{
					var constructionParam = enumerator.Current;
					using var enumerator2 = ApplicableTeeth.GetEnumerator();
					if (!enumerator2.MoveNext()) continue;
					do
					{
						var tooth = enumerator2.Current;
						double? nullable = null;
						tooth.SetConstructionParamMinimum(constructionParam, nullable);
						nullable = null;
						tooth.SetConstructionParamMaximum(constructionParam, nullable);
					} while (enumerator2.MoveNext());
				} while (enumerator.MoveNext());
			}
		}

		// Each model type definition with a non-null Value sets that value on all applicable
		// teeth; its MinValue and MaxValue are applied only when present. Definitions without a
		// Value are skipped, limits included.
		if (modelBuilderSettings != null)
		{
			var modelType2 = modelBuilderSettings.ModelType;
			if (modelType2 != null)
			{
				var constructionParams = modelType2.ConstructionParams;
				if (constructionParams != null)
				{
					var array = constructionParams;
					var i = 0;
					if (0 < array.Length)
					{
						do
						{
							var constructionParamDefinition = array[i];
							if (constructionParamDefinition is
							    { Value: not null })
							{
								SetCommonParameterForTeeth(ApplicableTeeth,
									constructionParamDefinition.Type,
									constructionParamDefinition.Value);
								if (constructionParamDefinition.MinValue != null)
									SetCommonParameterMinimumForTeeth(ApplicableTeeth,
										constructionParamDefinition.Type,
										constructionParamDefinition.MinValue.Value);
								if (constructionParamDefinition.MaxValue != null)
									SetCommonParameterMaximumForTeeth(ApplicableTeeth,
										constructionParamDefinition.Type,
										constructionParamDefinition.MaxValue.Value);
							}

							i++;
						} while (i < array.Length);
					}
				}
			}
		}

		// Runs after the model type values, so whatever the preset update sets is applied last.
		if (Config.ApplicationSettings.ModelAlignmentPrinterPresetVisible)
			PrinterPresetLibrary.SingleInstance.UpdateConstructionParameterFromPreset(true, null);
		if (modelBuilderSettings != null)
		{
			// Attachment data is cleared from the settings once alignment is finalized.
			modelBuilderSettings.attachments = null;
			modelBuilderSettings.attachment_settings = null;
		}

		GC.KeepAlive(this);
	}

	/// <summary>
	/// Restores the preset and render state first, undoes the nested tilt processor, and puts back
	/// the antagonist type captured in PrepareAction with a change event. base.UndoAction runs
	/// last.
	/// </summary>
	public override void UndoAction()
	{
		RestoreSelectedPrinterPreset();
		DisableRenderEffekt();
		var tiltProjectProcessor = m_TiltProjectProcessor;
		if (null != tiltProjectProcessor)
			tiltProjectProcessor.UndoAction();
		if (AntagonistTypeOld != null)
		{
			var value = AntagonistTypeOld.Value;
			GetJaw().AntagonistType = value;
			GetJaw().RaiseOnAntagonistTypeChanged();
		}

		base.UndoAction();
	}

	/// <summary>
	/// Clears the render effect on each scan collected by PrepareAction. Does nothing once
	/// ReleaseTiltProjectProcessor has set _jaw_scans to null.
	/// </summary>
	public virtual void DisableRenderEffekt()
	{
		var jawScans = _jaw_scans;
		if (jawScans != null)
		{
			using var enumerator = jawScans.GetEnumerator();
			if (enumerator.MoveNext())
			{
				do
				{
					enumerator.Current.SetRenderEffect(null);
				} while (enumerator.MoveNext());
			}
		}

		GC.KeepAlive(this);
	}

	/// <summary>
	/// Returns an empty list when the input is null or empty, when the model creator module is
	/// disabled, when the jaw needs a bite registration, or when the jaw holds any part of a type
	/// GetForbiddenParts returns.
	/// </summary>
	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		if (tryTeeth != null && tryTeeth.Count != 0 && !Config.ApplicationSettings.ModelCreatorModuleDisabled)
		{
			var jaw = tryTeeth[0].Jaw;
			if (jaw != null)
			{
				if (jaw.BiteRegistrationRequired)
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}

				if (new List<ToothPart>(jaw
						.AllPartsOfTypes(GetForbiddenParts()))
					.Count != 0)
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}

				var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
				if (applicableTeeth != null && applicableTeeth.Count != 0)
				{
					// Valid existing alignment settings set priority to 0, which also stops the
					// forced-priority branch below because it requires priority > 0.
					if (jaw.ModelBuilderSettings != null && !jaw.ModelBuilderSettings
						    .alignment_is_invalid.GetValueOrDefault(false))
						priority = 0;
					var hasBiteSplint = false;
					using (var enumerator = applicableTeeth.GetEnumerator())
					{
						if (enumerator.MoveNext())
						{
							// Stops at the first tooth whose reconstruction type is a bite splint;
							// hasBiteSplint stays false if none is found.
							while (true)
							{
								var tooth = enumerator.Current;
								if (!ReconstructionTypeCollection.BiteSplints.Contains(tooth.ReconstructionType))
								{
									if (enumerator.MoveNext())
									{
										continue;
									}

									break;
								}

								hasBiteSplint = true;
								break;
							}
						}
					}

					// Operator precedence groups this as priority > 0 && ((DigitalImpressionScan
					// && (scan mode || bite-splint mode && hasBiteSplint)) || ModelCreatorMode ||
					// ModelAlignmentForAnyScanType). One above TiltProjectForcedHighPriority makes
					// this step outrank the forced tilt priority.
					if (priority > 0 &&
					    (jaw.DigitalImpressionScan &&
					     (Config.ApplicationSettings.ModelAlignmentInDigitalImpressionScanMode ||
					      Config.ApplicationSettings.ModelAlignmentInDigitalImpressionScanModeForBiteSplints &&
					      hasBiteSplint) || Config.ApplicationSettings.ModelCreatorMode ||
					     Config.ApplicationSettings.ModelAlignmentForAnyScanType))
					{
						priority = Config.ApplicationSettings.TiltProjectForcedHighPriority + 1;
					}
					else
					{
						// Outside the forced branch, the step keeps its priority only when model
						// building is required.
						if (jaw.ModelBuildingRequired != true)
							priority = 0;
					}

					// A jaw that needs model building but has no settings yet gets at least
					// HighPriority. For example, a priority of 0 from the settings check above
					// would be raised to HighPriority.
					if (jaw.ModelBuildingRequired == true &&
					    jaw.ModelBuilderSettings == null)
						priority = Math.Max(HighPriority, priority);
					GC.KeepAlive(this);
					return applicableTeeth;
				}

				GC.KeepAlive(this);
				return applicableTeeth;
			}

			return new List<Tooth>();
		}

		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	/// <summary>
	/// Offers every tooth that passes GetApplicableTeeth for the current jaw; the computed priority
	/// is discarded.
	/// </summary>
	public void AddPossiblyApplicableTeeth()
	{
		int priority = 0;
		using var enumerator =
			GetApplicableTeeth(GetJaw().Teeth,
					ref priority)
				.GetEnumerator();
		if (enumerator.MoveNext())
		{
			do
			{
				var tooth = enumerator.Current;
				AddPossiblyApplicableTooth(tooth);
			} while (enumerator.MoveNext());
		}
	}

	/// <summary>
	/// Prefers the occlusal plane's displacement. Otherwise it uses the midpoint of the upper and
	/// lower bottom planes when both have translations, and otherwise zero. For example, upper (0,
	/// 0, 10) and lower (2, 0, -10) give (1, 0, 0), which becomes (-1, 0, 0) in the upper-only case
	/// after the rotation.
	/// </summary>
	public Vec3 BoundingPlanesCenter()
	{
		var vec = new Vec3(0.0, 0.0, 0.0);
		var result = vec;
		var modelBuilderSettings = GetJaw().ModelBuilderSettings;
		if (modelBuilderSettings == null)
		{
			GC.KeepAlive(this);
			// Returns zero without the rotation; a zero vector would be unchanged by it anyway.
			return vec;
		}

		var modelType = modelBuilderSettings.ModelType;
		var occlusalPlane = modelType.OcclusalPlane;
		if (occlusalPlane is { Translations: not null })
		{
			result = ModelBuilderSettings.CalculateDisplacementVector(occlusalPlane.Translations,
				_parameterValueSlider);
		}
		else
		{
			var bottomPlaneUpper = modelType.BottomPlaneUpper;
			if (bottomPlaneUpper is { Translations: not null })
			{
				var planeDefinition = modelType.BottomPlaneLower;
				if (planeDefinition is { Translations: not null })
				{
					var upperPlaneCenter =
						ModelBuilderSettings.CalculateDisplacementVector(
							bottomPlaneUpper.Translations,
							_parameterValueSlider);
					var lowerPlaneCenter =
						ModelBuilderSettings.CalculateDisplacementVector(
							modelBuilderSettings.ModelType.BottomPlaneLower.Translations,
							_parameterValueSlider);
					result = (upperPlaneCenter + lowerPlaneCenter) / 2.0;
				}
			}
		}

		result = _rotationForSpecialCaseOnlyUpperJaw * result;
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// Removes any previous rectangle first, so at most one occlusal plane object is in the scene.
	/// </summary>
	public void DisplayOcclusalPlane()
	{
		HideOcclusalPlane();
		var modelBuilderSettings = GetJaw().ModelBuilderSettings;
		if (modelBuilderSettings == null)
		{
			GC.KeepAlive(this);
			return;
		}

		var occlusalPlane = modelBuilderSettings.ModelType.OcclusalPlane;
		if (occlusalPlane != null)
		{
			var paramId = "ModelAlignmentProcessorControl.OcclusalPlane";
			var origin = BoundingPlanesCenter();
			var rotationForSpecialCaseOnlyUpperJaw = RotationForSpecialCaseOnlyUpperJaw;
			// The edge directions are the rotation's first two rows, scaled by half of SizeX and
			// SizeY. In the upper-only case row 0 is (-1, 0, 0), so the x edge is mirrored.
			var row = rotationForSpecialCaseOnlyUpperJaw.GetRow3(0);
			rotationForSpecialCaseOnlyUpperJaw = RotationForSpecialCaseOnlyUpperJaw;
			var yEdge = rotationForSpecialCaseOnlyUpperJaw.GetRow3(1) *
			          (occlusalPlane.SizeY * 0.5);
			var xEdge = row * (occlusalPlane.SizeX * 0.5);
			_occlusalPlane = new RectangleObject(GetScene(), origin, xEdge, yEdge);
			_occlusalPlane.ColorDiffuse = Config.ColorParams.GetColor(
				"ModelAlignment.OcclusalPlane",
				Color.DarkRed);
			_occlusalPlane.StippleTransparency = true;
			_occlusalPlane.NameShort = ConfigBase.Translation[paramId];
			_occlusalPlane.DrawStyle3D = DrawStyle3D.NotLit;
			// Built as display only: it ignores the mouse and is left out of serialization.
			_occlusalPlane.IsMouseCollider = MouseColliderState.MouseNoCollider;
			_occlusalPlane.SerializationDisabled = true;
			GetScene().AddObject(_occlusalPlane);
		}

		GC.KeepAlive(this);
	}

	/// <summary>
	/// Disposes and forgets the rectangle; a second call finds null and does nothing.
	/// </summary>
	public void HideOcclusalPlane()
	{
		var occlusalPlane = _occlusalPlane;
		if (occlusalPlane != null)
		{
			occlusalPlane.Dispose();
			_occlusalPlane = null;
		}
	}

	/// <summary>
	/// Shows the jaw scans, model builder helper parts and middle points, but hides delegation scan
	/// data.
	/// </summary>
	public ToothPartTypeCollection GetVisiblePartTypes()
	{
		var toothPartTypeCollection = ToothPartTypeCollection.ScanDataOfJaw
			.Join(ToothPartTypeCollection.ModelBuilderHelperParts)
			.Join(ToothPartType.MiddlePoints)
			.Minus(ToothPartType.DelegationScanData);
		GC.KeepAlive(this);
		return toothPartTypeCollection;
	}

	private void DisposeManaged()
	{
		ReleaseTiltProjectProcessor();
	}

	private void ReleaseTiltProjectProcessor()
	{
		var processor = m_TiltProjectProcessor;
		if (null != processor)
		{
			var processorAsDispose = processor as IDisposable;
			if (null != processorAsDispose)
				processorAsDispose.Dispose();
			m_TiltProjectProcessor = null;
		}

		_jaw_scans = null;
	}

	/// <summary>
	/// Both branches release the tilt processor and clear _jaw_scans. The finally makes
	/// base.Dispose run with the matching flag even if the release throws.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			try
			{
				DisposeManaged();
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
				ReleaseTiltProjectProcessor();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}

	/// <summary>
	/// Returns the list stored by PrepareAction itself, not a copy; it is null after disposal.
	/// </summary>
	public List<ToothPart> JawScans => _jaw_scans;

	public Matrix4 PlacementEstimate => _placement_estimate;

	public ModelBuilderSettings[] SettingsBackup
	{
		get => _settingsBackup;
		set => _settingsBackup = value;
	}

	public bool LowerJawPresent => _lowerJawPresent;

	public bool UpperJawPresent => _upperJawPresent;

	public bool AlignmentChangeWasForced
	{
		get => _alignmentChangeWasForced;
		set => _alignmentChangeWasForced = value;
	}

	/// <summary>
	/// True only when PrepareAction found scans of both jaws.
	/// </summary>
	public bool BothJawsPresent => _lowerJawPresent && _upperJawPresent;

	public Vec3 ModelBoundsCenter => _modelBoundsCenter;

	public Vec3 UpperBasePlateCenter => _upper_base_plate_mesh_center;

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

	public Matrix4 RotationForSpecialCaseOnlyUpperJaw
	{
		get => _rotationForSpecialCaseOnlyUpperJaw;
		set => _rotationForSpecialCaseOnlyUpperJaw = value;
	}

	public Dictionary<string, double> ParameterValueSlider
	{
		get => _parameterValueSlider;
		set => _parameterValueSlider = value;
	}

	public static bool intersect(ViewerObject objectOne,
		ViewerObject objectTwo)
	{
		// Forwards to the three-argument overload with true as its last argument.
		return intersect(objectOne, objectTwo, true);
	}

	/// <summary>
	/// AutoExtendBottomPlanes passes only jaw parts of this collection, the implant library parts,
	/// to the plane-center calculation.
	/// </summary>
	public static ToothPartTypeCollection typesToCheckPlateCollision()
	{
		return new ToothPartTypeCollection(
			ToothPartType.ImplantLibraryTeethPart);
	}

	/// <summary>
	/// Returns Vec3.NaN for a null tooth or one without parts. The estimator is initialized from
	/// the first part's jaw and is disposed before a successful return, or in the finally if init
	/// or the estimate throws.
	/// </summary>
	public static Vec3 EstimateMesialAxis(Tooth t, bool ignoreAxisCouldBeWrong)
	{
		MesialAxisEstimator mesialAxisEstimator = null;
		if (t != null && t.Parts.Count > 0)
		{
			var determineAxis = new MesialAxisEstimator();
			var val = false;
			try
			{
				mesialAxisEstimator = determineAxis;
				mesialAxisEstimator.init(t.Parts[0].Jaw);
				var mesialEstimateForTooth =
					mesialAxisEstimator.getMesialEstimateForTooth(t,
						ignoreAxisCouldBeWrong);
				val = true;
				((IDisposable)mesialAxisEstimator).Dispose();
				return mesialEstimateForTooth;
			}
			finally
			{
				if (!val)
					((IDisposable)mesialAxisEstimator).Dispose();
			}
		}

		return Vec3.NaN;
	}

	public static Vec3 EstimateMesialAxis(Tooth t)
	{
		return EstimateMesialAxis(t, false);
	}

	/// <summary>
	/// Does nothing for a null jaw; otherwise passes the jaw's model builder settings to the
	/// transformation service.
	/// </summary>
	public static void TransformModelData(Matrix4 transform, Jaw jaw)
	{
		if (jaw != null)
			DependencyLocator.GetDependency<IModelBuilderTransformationService>()
				.TransformModelData(transform, jaw.ModelBuilderSettings);
	}

	/// <summary>
	/// True only when the jaw has settings whose model type is in the articulator coordinate
	/// system, and the part is a helper part or a ModelBuilderModel carrying the persistent
	/// visualization mesh metadata. &amp;&amp; binds tighter than ||, so the metadata test applies
	/// only to ModelBuilderModel.
	/// </summary>
	public static bool NotMovableInCorrectJaw(ToothPart tp)
	{
		if (tp == null) return false;
		var jaw = tp.Jaw;
		if (jaw == null) return false;
		var modelBuilderSettings = jaw.ModelBuilderSettings;
		if (modelBuilderSettings == null || !modelBuilderSettings.ModelType.ModelIsInArticulatorCoordinateSystem)
			return false;
		if (ToothPartTypeCollection.ModelBuilderHelperParts.Contains(tp.PartType) ||
		    tp.PartType == ToothPartType.ModelBuilderModel &&
		    tp.GetMeshData_Int(PersistentVisualizationMeshMetaDataKey()) != null)
			return true;
		return false;
	}

	/// <summary>
	/// Combines the model builder results with the helper parts; ShowWarningAboutUnmovedParts looks
	/// for teeth holding these types.
	/// </summary>
	public static ToothPartTypeCollection
		NotMovableInCorrectJawRelationAndCorrectAntagonistProcessor()
	{
		var types = ToothPartTypeCollection.ModelBuilderResults;
		types.AddRange(ToothPartTypeCollection.ModelBuilderHelperParts);
		return types;
	}

	/// <summary>
	/// Shows at most one warning, and only if some tooth of a moved part holds a part of the types
	/// above. A null list shows nothing.
	/// </summary>
	public static void ShowWarningAboutUnmovedParts(List<ToothPart> movedParts)
	{
		if (movedParts == null) return;
		var warningAppears = false;
		using (var enumerator = movedParts.GetEnumerator())
		{
			if (enumerator.MoveNext())
				do
				{
					using var enumerator2 = enumerator.Current.Teeth.GetEnumerator();
					if (!enumerator2.MoveNext()) continue;
					while (true)
						if (enumerator2.Current.GetPartByType(
							    NotMovableInCorrectJawRelationAndCorrectAntagonistProcessor()) ==
						    null)
						{
							if (enumerator2.MoveNext()) continue;
							break;
						}
						else
						{
							warningAppears = true;
							break;
						}
				} while (enumerator.MoveNext());
		}

		if (warningAppears)
		{
			SolverenNotification.Show("ModelBuilder.CorrectJawMovementWarning", "Warning",
				System.Windows.MessageBoxImage.Warning, true);
		}
	}

	/// <summary>
	/// Metadata key that NotMovableInCorrectJaw looks for on ModelBuilderModel meshes.
	/// </summary>
	public static string PersistentVisualizationMeshMetaDataKey()
	{
		return "PersistenModelVisualizationMesh";
	}

	/// <summary>
	/// Both outputs stay null when the model type or parameters are null, and each stays null when
	/// its plane definition is missing. With AutoExtend off or no parts, the configured center is
	/// returned unchanged.
	/// </summary>
	public static void AutoExtendedBoundingPlaneCenters(List<ToothPart> toothParts,
		Matrix4 reverseTransformation, ModelType customModelType,
		Dictionary<string, double> customParameters, out Vec3? LowerCenter,
		out Vec3? UpperCenter)
	{
		LowerCenter = null;
		UpperCenter = null;
		if (customModelType != null && customParameters != null)
		{
			var scanDataOfJaw = ToothPartTypeCollection.ScanDataOfJaw;
			var toothPartTypeCollection = typesToCheckPlateCollision();
			var preparations = ToothPartTypeCollection.Preparations;
			var planeDefinition = customModelType.BottomPlaneLower;
			if (planeDefinition != null)
			{
				var lowerPlaneCenter = ModelBuilderSettings.CalculateDisplacementVector(
					planeDefinition.Translations, customParameters);
				if (toothParts.Count > 0 && customModelType.BottomPlaneLower.AutoExtend)
				{
					var z = lowerPlaneCenter.z;
					using (var enumerator = toothParts.GetEnumerator())
					{
						if (enumerator.MoveNext())
							do
							{
								var toothPart = enumerator.Current;
								bool? isLower = toothPart.IsLower;
								// A part with unknown IsLower counts as lower and is included.
								if (isLower.GetValueOrDefault(true))
								{
									double autoExtendScanSpacing;
									// Picks the spacing by category in this order: scan data, then
									// implant library parts, then preparations. Parts of any other
									// type are skipped by the continue.
									if (scanDataOfJaw.Contains(toothPart.PartType))
									{
										autoExtendScanSpacing = customModelType
											.BottomPlaneLower
											.AutoExtendScanSpacing;
									}
									else
									{
										if (toothPartTypeCollection.Contains(toothPart.PartType))
										{
											autoExtendScanSpacing = customModelType
												.BottomPlaneLower
												.AutoExtendImplantSpacing;
										}
										else
										{
											if (!preparations.Contains(
												    toothPart.PartType)) continue;
											autoExtendScanSpacing = customModelType.BottomPlaneLower
												.AutoExtendPreparationSpacing;
										}
									}

									var direction =
										new Vec3(0.0, 0.0, -1.0);
									// Moves the lower center down past the part. For example, z =
									// -5, a part extending 8 along -z and a spacing of 2 give
									// min(-5, -8 - 2) = -10.
									z = Math.Min(z,
										-MeshFactoryDotNet.GetMeshExtent(toothPart, direction,
											reverseTransformation) -
										autoExtendScanSpacing);
								}
							} while (enumerator.MoveNext());
					}

					lowerPlaneCenter.z = z;
				}

				LowerCenter = lowerPlaneCenter;
			}

			var bottomPlaneUpper = customModelType.BottomPlaneUpper;
			if (bottomPlaneUpper != null)
			{
				var upperPlaneCenter = ModelBuilderSettings.CalculateDisplacementVector(
					bottomPlaneUpper.Translations, customParameters);
				if (toothParts.Count > 0 && customModelType.BottomPlaneUpper.AutoExtend)
				{
					var z2 = upperPlaneCenter.z;
					using var enumerator2 = toothParts.GetEnumerator();
					if (enumerator2.MoveNext())
						do
						{
							var toothPart2 = enumerator2.Current;
							bool? isUpper = toothPart2.IsUpper;
							// A part with unknown IsUpper counts as upper, as on the lower side.
							if (isUpper.GetValueOrDefault(true))
							{
								double autoExtendScanSpacing2;
								if (scanDataOfJaw.Contains(toothPart2.PartType))
								{
									autoExtendScanSpacing2 = customModelType.BottomPlaneUpper
										.AutoExtendScanSpacing;
								}
								else
								{
									if (toothPartTypeCollection.Contains(toothPart2.PartType))
									{
										autoExtendScanSpacing2 = customModelType
											.BottomPlaneUpper
											.AutoExtendImplantSpacing;
									}
									else
									{
										if (!preparations.Contains(toothPart2
											    .PartType)) continue;
										autoExtendScanSpacing2 = customModelType
											.BottomPlaneUpper
											.AutoExtendPreparationSpacing;
									}
								}

								var direction2 = new Vec3(0.0, 0.0, 1.0);
								// Mirrors the lower case upward: z = 5, an extent of 8 along +z
								// and a spacing of 2 give max(5, 10) = 10.
								z2 = Math.Max(z2,
									MeshFactoryDotNet.GetMeshExtent(toothPart2, direction2,
										reverseTransformation) +
									autoExtendScanSpacing2);
							}
						} while (enumerator2.MoveNext());

					upperPlaneCenter.z = z2;
				}

				UpperCenter = upperPlaneCenter;
			}
		}
	}

	public static void AutoExtendedBoundingPlaneCenters(List<ToothPart> toothParts,
		ModelBuilderSettings mbs, out Vec3? LowerCenter, out Vec3? UpperCenter)
	{
		// The mesh extents are measured through the inverse of the post-alignment transform
		// (identity when absent) combined with the upper-only rotation.
		AutoExtendedBoundingPlaneCenters(toothParts,
			(mbs.PostAlignmentTransform ?? Matrix4.Identity).Inverse() *
			mbs.RotationSpecialCaseOnlyUpperJaw, mbs.ModelType,
			mbs.ParameterDictionary, out LowerCenter, out UpperCenter);
	}

	/// <summary>
	/// Expects non-null settings. The condition reads BottomPlaneLower and, when the lower plane
	/// does not auto-extend, BottomPlaneUpper as well.
	/// </summary>
	public static void AutoExtendBottomPlanes(Jaw jaw)
	{
		var modelBuilderSettings = jaw.ModelBuilderSettings;
		var modelType = modelBuilderSettings.ModelType;
		if (modelType != null && (modelType.BottomPlaneLower.AutoExtend ||
		                          modelType.BottomPlaneUpper.AutoExtend))
		{
			var postAlignmentTransform = modelBuilderSettings.PostAlignmentTransform ?? Matrix4.Identity;
			var inverse = postAlignmentTransform.Inverse();
			var partsToCheck = jaw.AllPartsOfType(typesToCheckPlateCollision());
			Vec3? LowerCenter = null;
			Vec3? UpperCenter = null;
			AutoExtendedBoundingPlaneCenters(partsToCheck, modelBuilderSettings, out LowerCenter,
				out UpperCenter);
			CPlane? lowerPlane = null;
			CPlane? upperPlane = null;
			bool? halfJawTracking = null;
			modelBuilderSettings.GetCurrentAlignmentPlanes(out lowerPlane, out upperPlane, out halfJawTracking);
			if (LowerCenter != null && lowerPlane != null)
			{
				var rotatedLowerCenter = modelBuilderSettings.RotationSpecialCaseOnlyUpperJaw *
				          LowerCenter.Value;
				// A plane moves only when the rotated extended center lies on its negative side.
				// It is then rebuilt through that center with the same normal; otherwise the
				// current plane is kept.
				if (lowerPlane.Value.GetDistance(rotatedLowerCenter) < 0.0)
				{
					var normal = lowerPlane.Value.Normal;
					lowerPlane = new CPlane(normal, rotatedLowerCenter);
				}
			}

			if (UpperCenter != null && upperPlane != null)
			{
				var rotatedUpperCenter = modelBuilderSettings.RotationSpecialCaseOnlyUpperJaw *
				           UpperCenter.Value;
				if (upperPlane.Value.GetDistance(rotatedUpperCenter) < 0.0)
				{
					var normal2 = upperPlane.Value.Normal;
					upperPlane = new CPlane(normal2, rotatedUpperCenter);
				}
			}

			modelBuilderSettings.SetCurrentAlignmentPlanes(lowerPlane, upperPlane, halfJawTracking);
			// The old parameters are copied before the bottom plane ids are overwritten with the
			// new z values, so the difference below measures only this extension.
			var currentParameterDict =
				new Dictionary<string, double>(modelBuilderSettings.ParameterDictionary);
			var planeDefinition = modelType.BottomPlaneLower;
			if (planeDefinition != null && planeDefinition.Id != null && LowerCenter != null)
			{
				modelBuilderSettings.ParameterDictionary[
						modelBuilderSettings.ModelType.BottomPlaneLower.Id] =
					LowerCenter.Value.z;
			}

			var bottomPlaneUpper = modelType.BottomPlaneUpper;
			if (bottomPlaneUpper != null && bottomPlaneUpper.Id != null &&
			    UpperCenter != null)
			{
				modelBuilderSettings.ParameterDictionary[
						modelBuilderSettings.ModelType.BottomPlaneUpper.Id] =
					UpperCenter.Value.z;
			}

			var meshResourceDictionary = modelBuilderSettings.MeshResourceDictionary;
			if (meshResourceDictionary != null)
			{
				using var enumerator = meshResourceDictionary.GetEnumerator();
				if (enumerator.MoveNext())
					do
					{
						var keyValuePair = enumerator.Current;
						var translations = keyValuePair.Value.Translations;
						if (translations != null && translations.Length != 0)
						{
							// The shift is the new displacement minus the old one, negated in the
							// upper-only case; for example, (0, 0, -5) is applied as (0, 0, 5). It
							// is placed between the post-alignment transform and its inverse when
							// updating each resource's MatrixToWorld.
							var oldDisplacement =
								ModelBuilderSettings.CalculateDisplacementVector(
									translations, currentParameterDict);
							var shift = ModelBuilderSettings.CalculateDisplacementVector(
								          translations,
								          modelBuilderSettings.ParameterDictionary) -
							          oldDisplacement;
							var key = keyValuePair.Key;
							var matrixToWorld = keyValuePair.Key.MatrixToWorld;
							var obj2 = postAlignmentTransform;
							Matrix4 shiftMatrix;
							if (modelBuilderSettings.SpecialCaseOnlyUpperJaw)
							{
								shiftMatrix = Matrix4.Translation(-shift);
							}
							else
							{
								shiftMatrix = Matrix4.Translation(shift);
							}

							key.MatrixToWorld = inverse * shiftMatrix * obj2 * matrixToWorld;
						}
					} while (enumerator.MoveNext());
			}
		}
	}

	/// <summary>
	/// halfJawTracking is false whenever a lower plane object exists, even a disposed one, and null
	/// otherwise. A plane is read only from a rectangle that has not been disposed, and is passed
	/// as null otherwise.
	/// </summary>
	public void SetAlignmentPlanesSettings(ModelBuilderSettings mbs)
	{
		bool? halfJawTracking = null;
		if (LowerBoundingPlane != null)
			halfJawTracking = false;
		CPlane? lowerPlane = null;
		if (LowerBoundingPlane != null && !LowerBoundingPlane
			    .IsDisposedViewerObject)
			lowerPlane = LowerBoundingPlane.GetPlane();
		CPlane? upperPlane = null;
		if (UpperBoundingPlane != null && !UpperBoundingPlane
			    .IsDisposedViewerObject)
			upperPlane = UpperBoundingPlane.GetPlane();
		mbs.SetCurrentAlignmentPlanes(lowerPlane, upperPlane, halfJawTracking);
		GC.KeepAlive(this);
	}

	private ModelBuilderSettings[] _settingsBackup;

	private bool _alignmentChangeWasForced;

	private Matrix4? _lastAppliedJawTransformationForUndoInWizard;

	public Matrix4? LastAppliedJawTransformationForUndoInWizard
	{
		get => _lastAppliedJawTransformationForUndoInWizard;
		set => _lastAppliedJawTransformationForUndoInWizard = value;
	}

	/// <summary>
	/// MatrixToWorld is read before ApplyTransformationToMesh, so the metadata stores the transform
	/// in effect before baking.
	/// </summary>
	private void FinalizeBasePlateTransFormations()
	{
		var jaw = GetJaw();
		using var enumerator = jaw.AllPartsOfTypes(ToothPartTypeCollection.ModelBuilderHelperParts).GetEnumerator();
		if (enumerator.MoveNext())
		{
			do
			{
				var toothPart = enumerator.Current;
				var matrixToWorld = toothPart.MatrixToWorld;
				toothPart.ApplyTransformationToMesh();
				Matrix4? value = matrixToWorld;
				toothPart.SetMeshData_Matrix4("ModelBuilderBasePlateTransFormation", value);
			} while (enumerator.MoveNext());
		}

		GC.KeepAlive(this);
	}

	/// <summary>
	/// Null until the first PrepareAction captures it; UndoAction restores it only when it is set.
	/// </summary>
	private AntagonistType? AntagonistTypeOld;

	private bool alignementMightBeWrong;

	private Vec3 _modelBoundsCenter;

	private bool _lowerJawPresent;

	private bool _upperJawPresent;

	private List<ToothPart> _jaw_scans;

	private Vec3 _upper_base_plate_mesh_center;

	private RectangleObject _lowerBoundingPlane;

	private RectangleObject _upperBoundingPlane;

	private RectangleObject _occlusalPlane;

	private Matrix4 _placement_estimate;

	private RectangleObject ro;

	/// <summary>
	/// Recreated empty on each PrepareAction and passed to CalculateDisplacementVector in
	/// BoundingPlanesCenter.
	/// </summary>
	private Dictionary<string, double> _parameterValueSlider;

	/// <summary>
	/// PrepareAction sets this to identity, or to the (-1, 1, -1) scaling when only the upper jaw
	/// is present.
	/// </summary>
	private Matrix4 _rotationForSpecialCaseOnlyUpperJaw;

	private bool _specialCaseOnlyUpperJaw;
}
