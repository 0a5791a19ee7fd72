/*
 * Estimates and applies a rotation (the tilt project matrix) for jaws with unregistered scans,
 * working as a wizard processor. PrepareAction snapshots the jaw's tilt matrix and
 * TiltProjectRequired flag, and UndoAction and FinalizeAction both rely on that snapshot, so
 * PrepareAction must run first. UndoAction carries the change in the tilt matrix over to dependent
 * objects. FinalizeAction sets the occlusal axis, may mark scans as registered, bakes the tilt
 * delta into the model and part meshes, and resaves files. GetApplicableTeeth decides whether the
 * step is offered and at what priority, and static helpers check the scan orientation against an
 * estimated occlusal axis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using DentalData;
using DentalHelperLib;
using ErrorReporting = DentalConfig.ErrorReporting;

namespace DentalProcessors
{
	/// <summary>Processor for rotation estimations of unregistered scans.
	/// </summary>

	public partial class TiltProjectProcessor : IProcessor
	{
		/// <summary>
		/// Sets the control type and default flags. The resave service can be replaced through the
		/// ResaveService property. If any assignment throws, the base object is disposed before the
		/// exception propagates.
		/// </summary>
		public TiltProjectProcessor()
		{
			bool constructionSucceeded = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.TiltProjectProcessorControl";
				JawMovementAllowed = false;
				TiltProjectInsideModelAlignment = false;
				AllowTiltProjectWithOrtho = false;
				ProcessorBackupIgnoreTiltProjectMatrixChangesForToothPartTransformation = true;
				ResaveService = new DentalHelperLib.Service.ResaveScandataService();
				NeedsToBeSecretlyAddedToWizard = true;
				constructionSucceeded = true;
			}
			finally
			{
				if (!constructionSucceeded)
				{
					base.Dispose(true);
				}
			}
		}

		private DentalHelperLib.Service.IResaveScandataService m_ResaveService;
		public DentalHelperLib.Service.IResaveScandataService ResaveService { get => m_ResaveService; set => m_ResaveService = value; }

		/// <summary>Is the tilt project inside of a model align?
		/// </summary>
		public bool TiltProjectInsideModelAlignment { get; set; }

		public bool AllowTiltProjectWithOrtho { get; set; }

		/// <summary>
		/// Snapshot of the jaw's TiltProjectRequired, taken once by PrepareAction, where null means
		/// no snapshot yet. GetApplicableTeeth treats a non-null value as "processor already
		/// started" and also reads its value.
		/// </summary>
		public bool? TiltProjectRequiredBeforeStart;
		/// <summary>
		/// Jaw tilt matrix at processor start. A zero or NaN/infinite value counts as not yet
		/// captured, so PrepareAction fills it only once.
		/// </summary>
		public DentalBaseDotNet.Matrix4 _jawTiltProjectMatrixBeforeProcessorStart;
		/// <summary>
		/// When set, FinalizeAction's duplicate-denture step picks the upper teeth for true and the
		/// lower teeth for false. While it stays null, that step is skipped.
		/// </summary>
		public bool? TiltProjectDidStartOnUpperJaw = null;

		/// <summary>
		/// Both snapshots are taken only if they are still unset, so repeated PrepareAction calls
		/// keep the state from the first start. The base preparation runs afterwards.
		/// </summary>
		public override void PrepareAction()
		{
			if (_jawTiltProjectMatrixBeforeProcessorStart.isNaN_Or_Infinity || _jawTiltProjectMatrixBeforeProcessorStart.isZero)
			{
				_jawTiltProjectMatrixBeforeProcessorStart = GetJaw().TiltProjectMatrix;
			}

			if (TiltProjectRequiredBeforeStart == null)
			{
				TiltProjectRequiredBeforeStart = GetJaw().TiltProjectRequired;
			}

			base.PrepareAction();
		}

		public override void UndoAction()
		{
			// The matrix is read before the start matrix is written back, so the delta below
			// reflects what base.UndoAction changed.
			var jawTiltProjectMatrixBeforePartTrafo = GetJaw().TiltProjectMatrix;
			GetJaw().TiltProjectMatrix = _jawTiltProjectMatrixBeforeProcessorStart; //otherwise it isn't possible to undo the tilt project if parts were destroyed
																					//this undo function restores the TiltProjectMatrix automatically
			base.UndoAction();

			var jawTiltProjectMatrixAfterPartTrafo = GetJaw().TiltProjectMatrix;
			// When the matrix changed, the relative transform is applied to markups, DICOM head
			// scans, the nasal axis, the cut view, custom views and smile design helpers, so they
			// move with the jaw.
			if (!jawTiltProjectMatrixBeforePartTrafo.isAlmostEqual(jawTiltProjectMatrixAfterPartTrafo))
			{
				// Relative transform between the pre-undo and post-undo matrices. When the
				// pre-undo matrix is the identity, the delta equals the post-undo matrix.
				var transformationMatrix = jawTiltProjectMatrixBeforePartTrafo.Inverse() * jawTiltProjectMatrixAfterPartTrafo;

				// A NaN/infinite or zero delta is not applied to any dependent object.
				if (!transformationMatrix.isNaN_Or_Infinity && !transformationMatrix.isZero)
				{
					GetJaw().MarkupObjectsTransformAllToothRelated(transformationMatrix, null);
					GetJaw().TransformDicomHeadScans(transformationMatrix);
					GetJaw().TransformAxisNasalIfStored(transformationMatrix);

					if (GetJaw().CutViewController != null)
					{
						GetJaw().CutViewController.TransformCut(transformationMatrix);
					}
					//transform custom views
					if (GetScene() != null)
					{
						GetScene().CustomViewsTransformByMatrix(transformationMatrix);
					}
					GetJaw().SmileDesignHelpersTransformAllToothRelated(transformationMatrix, false);
				}
			}
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			// Every part type is reported as modified.
			return ToothPartTypeCollection.All;
		}

		/// <summary>
		/// Parts that make GetApplicableTeeth reject the processor when the jaw no longer needs
		/// tilt projection and did not need it at start. It is virtual, so subclasses can change
		/// the list.
		/// </summary>
		public virtual ToothPartTypeCollection GetForbiddenPartsIfTiltProjectNotRequired()
		{
			var result = new ToothPartTypeCollection
			{
                ToothPartType.ReconstructionMargin,                                      //<- Forbidden
				ToothPartType.TreatmentMargins, ToothPartType.TreatmentMargins2, ToothPartType.TreatmentMargins3,   //<- Forbidden
				ToothPartType.TiltObjectJaw, ToothPartType.TiltObjectOuter, ToothPartType.TiltObjectPalate, ToothPartType.ToothBorder, //<- Forbidden
                ToothPartType.TissueMargin, //<- Forbidden
                ToothPartType.TissueMarginOfRemovedTooth, //<- Forbidden
				ToothPartType.ImportedMarginExtra1_Inner, ToothPartType.ImportedMarginExtra2_Middle, ToothPartType.ImportedMarginExtra3_Outer, //<- Forbidden
				ToothPartType.OcclusionRimRotatedMarginRefined, //<- Forbidden
		};

			return result;
		}

		/// <summary>
		/// Returns an empty collection, which GetApplicableTeeth passes to its per-tooth
		/// forbidden-part check.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			var result = new ToothPartTypeCollection
			{

			};

			return result;
		}

		/// <summary>
		/// Finalize Action.
		/// </summary>
		public override void FinalizeAction()
		{
			// The occlusal axis is set first, before later steps read part occlusal axes to decide
			// registration.
			GetJaw().SetAxisOcclusalAfterTiltProject();

			// Only a non-null flag is switched to false; a null flag stays null.
			if (ApplicableTeeth[0].Jaw.TiltProjectRequired != null)
			{//not really sure if this is a good idea here
				ApplicableTeeth[0].Jaw.TiltProjectRequired = false;
			}

			TriangulateRequiredParts();

			var antagonist = ApplicableTeeth[0].Jaw.AntagonistType;
			// In a model-to-model setup where both jaws still need bite registration, lower-jaw
			// parts of the single lower object type with a valid occlusal axis are marked
			// registered. Only if no such lower part exists are upper ones with a valid axis
			// marked instead.
			if (Config.ApplicationSettings.DentalProjectDoNotSetOcclusalAxesToUnregisteredJawsIfBothAreUnregistered)
			{
				if (antagonist == AntagonistType.ModelToModelManual || antagonist == AntagonistType.ModelToModel)
				{
					if (ApplicableTeeth[0].Jaw.BiteRegistrationRequiredBothOfLowerJawAndOfUpperJaw)
					{
						bool lowerJawAxisOcclusalAfterTiltProjectNotNaNAndNotZeroVector = false;

						foreach (ToothPart part in ApplicableTeeth[0].Jaw.AllParts)
						{
							if (part.PartType == ToothPartType.LowerObjectSingle || part.PartType == ToothPartType.LowerObjectSingleBackground)
							{
								if (part.IsLower == true && part.IsUnregistered == true && !part.AxisOcclusal.isNaN_Or_Infinity && !part.AxisOcclusal.isZeroVector)
								{
									lowerJawAxisOcclusalAfterTiltProjectNotNaNAndNotZeroVector = true;

									part.IsUnregistered = false;
								}
							}
						}

						if (lowerJawAxisOcclusalAfterTiltProjectNotNaNAndNotZeroVector == false)
						{
							foreach (ToothPart part in ApplicableTeeth[0].Jaw.AllParts)
							{
								if (part.PartType == ToothPartType.LowerObjectSingle || part.PartType == ToothPartType.LowerObjectSingleBackground)
								{
									if (part.IsUpper == true && part.IsUnregistered == true && !part.AxisOcclusal.isNaN_Or_Infinity && !part.AxisOcclusal.isZeroVector)
									{
										part.IsUnregistered = false;
									}
								}
							}
						}
					}
				}
			}

			// Uses the same scan as GetApplicableTeeth. A tooth with an unregistered denture scan
			// and no scan data requests the reset. Any tooth showing the jaw no longer requires
			// tilt projection stops the loop and vetoes the reset: either a registered denture
			// scan, or registered scan data beside an unregistered denture scan.
			if (Config.ApplicationSettings.DuplicateDentureTiltProjectUseHighestPriorityIfNoJawScanAndAllDentureScansAreUnregistered)
			{
				if (TiltProjectDidStartOnUpperJaw != null)
				{
					bool resetIsUnregistered = false;
					bool tiltProjectRequiredWasAlreadyReset = false;
					foreach (var tooth in ApplicableTeeth[0].Jaw.Teeth)
					{
						var toothPartDuplicateDenture = tooth[ToothPartType.DuplicateDentureScan];
						if (toothPartDuplicateDenture != null)
						{
							if (toothPartDuplicateDenture.IsUnregistered.GetValueOrDefault(false))
							{
								if (tooth[ToothPartType.ScanData] == null)
								{
									resetIsUnregistered = true;
								}
								else if (!tooth[ToothPartType.ScanData].IsUnregistered.GetValueOrDefault(false))
								{
									if (!tooth.Jaw.TiltProjectRequired.GetValueOrDefault(false))
									{
										tiltProjectRequiredWasAlreadyReset = true;
										break;
									}
								}
							}
							else if (!tooth.Jaw.TiltProjectRequired.GetValueOrDefault(false))
							{
								tiltProjectRequiredWasAlreadyReset = true;
								break;
							}
						}
					}

					// Only the denture scans on the side where the tilt project started are marked
					// registered, and each change is logged.
					if (resetIsUnregistered && !tiltProjectRequiredWasAlreadyReset)
					{
						List<Tooth> teethByJaw;

						if (TiltProjectDidStartOnUpperJaw.Value == true)
						{
							teethByJaw = ApplicableTeeth[0].Jaw.UpperTeeth;
						}
						else
						{
							teethByJaw = ApplicableTeeth[0].Jaw.LowerTeeth;
						}

						foreach (var tooth in teethByJaw)
						{
							ToothPart duplicateDentureScanPart = tooth[ToothPartType.DuplicateDentureScan];
							if (duplicateDentureScanPart != null && duplicateDentureScanPart.IsUnregistered.GetValueOrDefault(false))
							{
								string nameClosingBracket = ")";
								string name = duplicateDentureScanPart.Name;
								// The event text is the fixed tag followed by the part name in
								// parentheses, for example a part named Upper gives the tag
								// followed by (Upper).
								string sessionEvent = "DuplicateDentureTiltProjectSetIsUnregisteredToFalseForDentureScan" + "(" + name + nameClosingBracket;
								ErrorReporting.AddSessionEvent(sessionEvent);
								duplicateDentureScanPart.IsUnregistered = false;
							}
						}
					}
				}
			}

			//prepare the result such that toothpart.reset(true) also works - otherwise toothpart.reset does some strange things
			if (TiltProjectInsideModelAlignment == false)
			{
				// The change of the jaw tilt matrix since PrepareAction is handed to
				// ModelAlignmentProcessor.TransformModelData as a relative matrix. It is skipped
				// for a zero, NaN/infinite or unchanged delta.
				var jawTiltProjectMatrixAfterProcessorStop = GetJaw().TiltProjectMatrix;
				if (!_jawTiltProjectMatrixBeforeProcessorStart.isAlmostEqual(jawTiltProjectMatrixAfterProcessorStop))
				{
					var transformationMatrix = _jawTiltProjectMatrixBeforeProcessorStart.Inverse() * jawTiltProjectMatrixAfterProcessorStop;

					if (!transformationMatrix.isNaN_Or_Infinity && !transformationMatrix.isZero)
					{
						var jaw = GetJaw();
						ModelAlignmentProcessor.TransformModelData(transformationMatrix, jaw);
					}
				}
			}

			// Every part except moveable objects and model-builder helpers gets its transform
			// applied to its mesh. Parts with a set unregistered flag, or all such parts when the
			// force setting is on, are resaved. If a lower object part was resaved, the jaw matrix
			// is reset to identity and the scan info of the last such part in AllParts order is
			// rewritten.
			ToothPart toothPartToBeStored = null;
			bool transformationWasAdded = false;
			foreach (var part in ApplicableTeeth[0].Jaw.AllParts)
			{
				if (!ToothPartTypeCollection.MoveableObjects.Contains(part.PartType) && !ToothPartTypeCollection.ModelBuilderHelperParts.Contains(part.PartType))
				{
					part.ApplyTransformationToMesh();

					if (part.IsUnregistered != null || Config.ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles_ForceAll)
					{
						if (ResaveService.ReSaveFileIfUnregisteredToRegistered(part, true))
						{
							if (part.PartType == ToothPartType.LowerObjectSingle || part.PartType == ToothPartType.LowerObjectSingleBackground)
							{
								toothPartToBeStored = part;
								transformationWasAdded = true;
							}
						}
					}
				}
			}

			if (transformationWasAdded)
			{
				ApplicableTeeth[0].Jaw.TiltProjectMatrix = DentalBaseDotNet.Matrix4.Identity;
			}

			if (toothPartToBeStored != null)
			{
				JawRegistrationProcessor.ReSaveScanInfoFile(toothPartToBeStored);
			}
		}

		/// <summary>
		/// Triangulates parts without triangle mesh which are required for rendering of the 3D view.
		/// </summary>
		public void TriangulateRequiredParts()
		{
			// Triangulation happens only when either DongleActivatorCheckSyncT check returns true;
			// otherwise the method returns without touching any part.
			var usePointCloudTransformationEstimationInTiltProjectDeveloperOption = Module1.DongleActivatorCheckSyncT(6, 0);
			var useTiltProjectWithPointCloudTransformationEstimation = Module1.DongleActivatorCheckSyncT(21, 0);

			if (!usePointCloudTransformationEstimationInTiltProjectDeveloperOption
				&&
				!useTiltProjectWithPointCloudTransformationEstimation
				)
			{
				//there is no need to Triangulate in this case
				return;
			}

			foreach (var part in ApplicableTeeth[0].Jaw.AllParts)
			{
				// Targets parts that have vertices but no triangles, skipping transformation
				// parts, imported margins, intersection margins and cutting lines. Each
				// triangulation runs under an hourglass holder that is disposed afterwards.
				if (part.VertexCount > 0 && part.TriangleCount == 0 && part.PartType != ToothPartType.TransformationPartWithData
					&& !DentalData.ToothPartTypeCollection.ImportedMarginsOfAllTypes.Contains(part.PartType)
					&& part.PartType != ToothPartType.TreatmentMargins4_Intersection && part.PartType != ToothPartType.CuttingLine)
				{
					using (var h = new DentalGUIHelper.HourGlassHolder())
					{
						PointCloudProcessor.Triangulate(part);
					}
				}
			}
		}

		/// <summary>
		/// Expects the occlusal axis nearest +Z when any lower scan is present, and nearest -Z when
		/// only upper scans are present; lower scans win when both are present. On a mismatch it
		/// returns true with FindReorientation's matrix, otherwise false with the identity. With no
		/// lower or upper scans it always returns false.
		/// </summary>
		public static Tuple<bool, DentalBaseDotNet.Matrix4> VerifyScanOrientation(List<ToothPart> jawScans, DentalBaseDotNet.Vec3 axisOcclusalEst)
		{
			bool containsLower = false;
			bool containsUpper = false;

			foreach (var part in jawScans)
			{
				if (containsLower == false && part.IsLower == true) { containsLower = true; }
				if (containsUpper == false && part.IsUpper == true) { containsUpper = true; }
			}

			if (containsLower && !IsDirectionClosestToGivenAxis(Axes.Z, axisOcclusalEst))
			{
				DentalBaseDotNet.Matrix4 reorientation = TiltProjectProcessor.FindReorientation(axisOcclusalEst, true);
				return Tuple.Create(true, reorientation);
			}
			else if (containsUpper && !containsLower && !IsDirectionClosestToGivenAxis(Axes.MinusZ, axisOcclusalEst))
			{
				DentalBaseDotNet.Matrix4 reorientation = TiltProjectProcessor.FindReorientation(axisOcclusalEst, false);
				return Tuple.Create(true, reorientation);
			}
			else
			{
				return Tuple.Create(false, DentalBaseDotNet.Matrix4.Identity);
			}
		}

		/// <summary>
		/// Estimates the occlusal axis as the mean insertion axis of teeth that have one, negating
		/// it for non-lower teeth. Example: lower (0,0,1) plus upper (0,0,-1) negated gives
		/// (0,0,2), divided by 2 is (0,0,1). The mean is not normalized. With no defined axes it
		/// returns false and a default-constructed matrix rather than the identity.
		/// </summary>
		public static Tuple<bool, DentalBaseDotNet.Matrix4> VerifyScanOrientation(List<ToothPart> jawScans, List<Tooth> teethForOcclusalAxisEstimation)
		{
			int numTeeth = 0;
			DentalBaseDotNet.Vec3 axisOcclusal_Est = new DentalBaseDotNet.Vec3();
			foreach (var tooth in teethForOcclusalAxisEstimation)
			{
				if (tooth.AxisInsertionDefined)
				{
					var axisInsertion = tooth.AxisInsertion;
					if (!tooth.IsLower.Value) axisInsertion = -axisInsertion;

					axisOcclusal_Est += axisInsertion;
					++numTeeth;
				}
			}

			if (numTeeth != 0)
			{
				axisOcclusal_Est /= numTeeth;
				return VerifyScanOrientation(jawScans, axisOcclusal_Est);
			}
			else
			{
				return new Tuple<bool, DentalBaseDotNet.Matrix4>(false, new DentalBaseDotNet.Matrix4());
			}
		}

		/// <summary>
		/// Tests X, Y, Z, -X, -Y and -Z in that order and uses the first direction reported as
		/// closest. That direction, the target +Z or -Z, and a helper axis (X when the direction is
		/// ±Y, Y otherwise) go to RotationWithPreferredAxis. If no direction matches, the identity
		/// is returned.
		/// </summary>
		public static DentalBaseDotNet.Matrix4 FindReorientation(DentalBaseDotNet.Vec3 occlusal, bool axisSignPositive)
		{
			DentalBaseDotNet.Vec3 axisZ;
			if (axisSignPositive)
			{
				axisZ = DentalBaseDotNet.Vec3.AxisZ;
			} 
			else
			{
				axisZ = -DentalBaseDotNet.Vec3.AxisZ;
			}

			if (IsDirectionClosestToGivenAxis(Axes.X, occlusal))
				return DentalBaseDotNet.Matrix4.RotationWithPreferredAxis(DentalBaseDotNet.Vec3.AxisX, axisZ, DentalBaseDotNet.Vec3.AxisY);
			if (IsDirectionClosestToGivenAxis(Axes.Y, occlusal))
				return DentalBaseDotNet.Matrix4.RotationWithPreferredAxis(DentalBaseDotNet.Vec3.AxisY, axisZ, DentalBaseDotNet.Vec3.AxisX);
			if (IsDirectionClosestToGivenAxis(Axes.Z, occlusal))
				return DentalBaseDotNet.Matrix4.RotationWithPreferredAxis(DentalBaseDotNet.Vec3.AxisZ, axisZ, DentalBaseDotNet.Vec3.AxisY);
			if (IsDirectionClosestToGivenAxis(Axes.MinusX, occlusal))
				return DentalBaseDotNet.Matrix4.RotationWithPreferredAxis(-DentalBaseDotNet.Vec3.AxisX, axisZ, DentalBaseDotNet.Vec3.AxisY);
			if (IsDirectionClosestToGivenAxis(Axes.MinusY, occlusal))
				return DentalBaseDotNet.Matrix4.RotationWithPreferredAxis(-DentalBaseDotNet.Vec3.AxisY, axisZ, DentalBaseDotNet.Vec3.AxisX);
			if (IsDirectionClosestToGivenAxis(Axes.MinusZ, occlusal))
				return DentalBaseDotNet.Matrix4.RotationWithPreferredAxis(-DentalBaseDotNet.Vec3.AxisZ, axisZ, DentalBaseDotNet.Vec3.AxisY);
			return DentalBaseDotNet.Matrix4.Identity;
		}

		/// <summary>
		/// Asks a lazily created shared instance for its applicable teeth. The result is true only
		/// for a positive priority and at least one tooth, and it is marshalled as a one-byte bool.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool TiltProjectRequiredInWizward(List<Tooth> tryTeeth)
		{
			if (_cachedInstance == null)
				_cachedInstance = new TiltProjectProcessor();
			int priority = 0;
			var applicableTeeth = _cachedInstance.GetApplicableTeeth(tryTeeth, ref priority);
			return priority > 0 && applicableTeeth?.Count > 0;
		}

		/// <summary>
		/// Created on the first TiltProjectRequiredInWizward call and reused afterwards.
		/// </summary>
		private static IProcessor _cachedInstance = null;

		/// <summary>
		/// An empty list means the processor is not offered. When wizard back navigation is allowed
		/// and the processor has already started, the base result is returned unchanged.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (this.WizardBackAllowedEvenWithoutApplicableTeeth && this.TiltProjectRequiredBeforeStart != null)
			{
				GC.KeepAlive(this);
				return applicableTeeth;
			}
			bool forbiddenPartsPresent = false;
			bool articulatorDataAlignmentAssumed = false;
			if (applicableTeeth != null && applicableTeeth.Count > 0)
			{
				if (Config.ApplicationSettings.DuplicateDentureTiltProjectUseHighestPriorityIfNoJawScanAndAllDentureScansAreUnregistered)
				{
					bool resetIsUnregistered = false;
					bool tiltProjectRequiredWasAlreadyReset = false;

					foreach (var tooth in applicableTeeth[0].Jaw.Teeth)
					{
						var toothPartDuplicateDenture = tooth[ToothPartType.DuplicateDentureScan];
						if (toothPartDuplicateDenture != null)
						{
							if (toothPartDuplicateDenture.IsUnregistered.GetValueOrDefault(false))
							{
								if (tooth[ToothPartType.ScanData] == null)
								{
									resetIsUnregistered = true;
								}
								else if (!tooth[ToothPartType.ScanData].IsUnregistered.GetValueOrDefault(false))
								{
									if (!tooth.Jaw.TiltProjectRequired.GetValueOrDefault(false))
									{
										tiltProjectRequiredWasAlreadyReset = true;
										break;
									}
								}
							}
							else if (!tooth.Jaw.TiltProjectRequired.GetValueOrDefault(false))
							{
								tiltProjectRequiredWasAlreadyReset = true;
								break;
							}
						}
					}

					// Returns priority 10000102 immediately, skipping every later check.
					if (resetIsUnregistered && !tiltProjectRequiredWasAlreadyReset)
					{
						priority = 10000102;
						GC.KeepAlive(this);
						return applicableTeeth;
					}
				}

				// Forbidden parts block the processor when the jaw neither requires tilt
				// projection now nor did at start. If the setting allows tilt projection later,
				// the teeth are kept but the final priority is forced to 0.
				if (!applicableTeeth[0].Jaw.TiltProjectRequired.GetValueOrDefault(false) && TiltProjectRequiredBeforeStart.GetValueOrDefault(false) == false)
				{
					if (applicableTeeth[0].Jaw.AllPartsOfTypes(GetForbiddenPartsIfTiltProjectNotRequired()).Count > 0)
					{
						forbiddenPartsPresent = true;

						if (Config.ApplicationSettings.TiltProjectIsAllowedLaterDuringProjectDesign)
						{
							priority = 0;
						}
						else
						{
							GC.KeepAlive(this);
							return new List<Tooth>();
						}
					}
				}

				foreach (var current in applicableTeeth)
				{
					// && binds tighter than ||, so a tooth is rejected if it has neither a valid
					// number nor the multidie flag, or if it has both a forbidden part and scan
					// data.
					if (!current.HasValidToothNumber && !current.IsMultidie || current.GetPartByType(GetForbiddenParts()) != null && current.GetPartByType(ToothPartTypeCollection.ScanData) != null)
					{
						GC.KeepAlive(this);
						return new List<Tooth>();
					}
				}
			}

			if (applicableTeeth != null && applicableTeeth.Count != 0)
			{
				if (applicableTeeth[0].Jaw.ModelBuilderSettings != null)
				{
					var modelType = applicableTeeth[0].Jaw.ModelBuilderSettings.ModelType;
					// A model already in articulator coordinates is never offered. An assumed
					// articulator data alignment, with a positive base priority, later forces
					// priority 0.
					if (modelType != null && modelType.ModelIsInArticulatorCoordinateSystem)
					{
						GC.KeepAlive(this);
						return new List<Tooth>();
					}
					if (priority > 0 && applicableTeeth[0].Jaw.HasArticulatorDataAlignmentAssumed)
					{
						priority = 0;
						articulatorDataAlignmentAssumed = true;
					}
				}

				if (Config.ApplicationSettings.OrthoMode || Config.ApplicationSettings.StudyModelMode)
				{
					if (!AllowTiltProjectWithOrtho)
					{
						return new List<Tooth>();
					}
				}

				// From here priority is 0, so the priority > 0 test below is false. A missing
				// occlusal axis alone yields the high values, and otherwise TiltProjectRequired
				// yields HighPriority.
				priority = 0;

				// The applicable teeth must cover every tooth of the jaw; otherwise the list is
				// empty.
				if (applicableTeeth.Count != 0 && applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.Teeth.Count == applicableTeeth.Count)
				{
					var jawType = AntagonistType.Unspecified;
					bool bothModelsAreUnregisteredsetAxisOcclusalFinal_HighPriority_TiltProject = false;
					// When bite registration is required, the teeth stay applicable only with the
					// setting on, a model-to-model antagonist and both jaws needing registration.
					// Every other case returns empty.
					if (applicableTeeth[0].Jaw.BiteRegistrationRequired)
					{
						jawType = applicableTeeth[0].Jaw.AntagonistType;

						if (Config.ApplicationSettings.DentalProjectDoNotSetOcclusalAxesToUnregisteredJawsIfBothAreUnregistered)
						{
							if (jawType == AntagonistType.ModelToModelManual || jawType == AntagonistType.ModelToModel)
							{
								if (applicableTeeth[0].Jaw.BiteRegistrationRequiredBothOfLowerJawAndOfUpperJaw)
								{
									bothModelsAreUnregisteredsetAxisOcclusalFinal_HighPriority_TiltProject = true;
								}
								else
								{
									return new List<Tooth>();
								}
							}
							else
							{
								return new List<Tooth>();
							}
						}
						else
						{
							return new List<Tooth>();
						}
					}

					// Only non-pontic, non-preoperative-implant teeth with scan data and no
					// reconstruction are checked. One such tooth with a NaN/infinite or zero
					// occlusal axis sets the flag.
					bool axisOcclusalMissing = false;
					foreach (var tooth in applicableTeeth[0].Jaw.Teeth)
					{
						//cannot use Tooth.AxisOcclusal here
						if (tooth.ReconstructionType != ReconstructionType.Pontic
							&& tooth.GetPartByType(ToothPartTypeCollection.ScanData) != null
							&& tooth.GetPartByType(ToothPartTypeCollection.Reconstructions) == null
							&& tooth.ReconstructionType != ReconstructionType.PreoperativeImplant)
						{
							if (tooth.AxisOcclusal.isNaN_Or_Infinity || tooth.AxisOcclusal.isZeroVector)
							{
								axisOcclusalMissing = true;
							}
						}
					}

					int result;
					if (axisOcclusalMissing || priority > 0 && applicableTeeth[0].Jaw.TiltProjectRequired.GetValueOrDefault(false))
					{
						if (bothModelsAreUnregisteredsetAxisOcclusalFinal_HighPriority_TiltProject)
						{ 
							// The both-jaws-unregistered case gets 10000102 instead of 1000000.
							result = 10000102;
						}
						else
						{
							result = 1000000;
						}
						priority = result;
					}
					else if (priority == 0 && applicableTeeth[0].Jaw.TiltProjectRequired.GetValueOrDefault(false))
					{
						priority = HighPriority;
					}

					// Forbidden parts or an assumed articulator alignment keep the teeth but drop
					// the priority to 0, so TiltProjectRequiredInWizward reports false.
					if (forbiddenPartsPresent || articulatorDataAlignmentAssumed)
					{
						priority = 0;
					}

					return applicableTeeth;
				}
				else
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
			}
			GC.KeepAlive(this);
			return applicableTeeth;
		}

		public enum Axes
		{
			/// <summary>
			/// NumAxes follows the six directions, so its value, 6, equals their count.
			/// </summary>
			X, Y, Z, MinusX, MinusY, MinusZ, NumAxes
		}
	}
}
