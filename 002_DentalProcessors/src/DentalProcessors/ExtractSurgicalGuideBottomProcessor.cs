/*
 * Configures an extraction processor that builds the base part for a surgical guide bottom from
 * ExtractionBaseMesh, PrecisionBaseMesh or BaseMesh parts, for single-jaw stencil-and-bite
 * designs. GetApplicableTeeth gates it: after the base filter and a one-time check whose state
 * lives in a static field, it reads the static-jaw guide design information of the first
 * applicable tooth's jaw. It declines when the design part is already extracted, when forbidden
 * parts exist, or when planning is only being observed. GetOutputToothPartType then chooses
 * between an extracted gingiva surface and an extracted base mesh. Setting EmbeddedProcessor
 * bypasses all of this filtering.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
namespace DentalProcessors
{
	public partial class ExtractSurgicalGuideBottomProcessor : ExtractViewerObjectFromOtherViewerObjectProcessor
	{
		/// <summary>
		/// When true, GetApplicableTeeth returns the candidate teeth unchanged, skipping the base
		/// filter, the check and all guide design conditions. It is set only through the write-only
		/// EmbeddedProcessor property.
		/// </summary>
		private bool m_embeddedProcessor;
		public override ToothPartTypeCollection GetInputParts()
		{
			// The input parts are the same three base mesh types that are reported as indirectly
			// modified.
			return GetModifiedPartsIndirectly();
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection extractSurgicalGuideBottomOutputTypes = ToothPartTypeCollection.ExtractSurgicalGuideBottomOutputTypes;
			System.GC.KeepAlive(this);
			return extractSurgicalGuideBottomOutputTypes;
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.ExtractionBaseMesh, ToothPartType.PrecisionBaseMesh, ToothPartType.BaseMesh);
			System.GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public ExtractSurgicalGuideBottomProcessor()
		{
			m_embeddedProcessor = false;
			// If a setup step throws, the finally block disposes the base object before the
			// exception propagates.
			bool constructed = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.ExtractViewerObjectFromOtherViewerObjectProcessorControl";
				m_DongleModuleID = 34;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		public override ToothPartType GetOutputToothPartType()
		{
			// Without a jaw the result is ExtractedBaseMesh. If the static-jaw guide design
			// already has an extracted gingiva surface, that part's type is used. If there is no
			// precise registration and the planning data exists but is not approved, the result is
			// ExtractedGingivaSurface. Otherwise it is ExtractedBaseMesh.
			if (GetJaw() == null)
			{
				return ToothPartType.ExtractedBaseMesh;
			}
			SurgicalGuideDesignInformation guideDesignInformationForCurrentProcessor = GetGuideDesignInformationForCurrentProcessor(GetJaw());
			if (guideDesignInformationForCurrentProcessor != null)
			{
				ToothPart extractedGingivaSurfaceFromGuideDesignBasePartIfExisting = guideDesignInformationForCurrentProcessor.GetExtractedGingivaSurfaceFromGuideDesignBasePartIfExisting();
				if (extractedGingivaSurfaceFromGuideDesignBasePartIfExisting != null)
				{
					ToothPartType partType = extractedGingivaSurfaceFromGuideDesignBasePartIfExisting.PartType;
					System.GC.KeepAlive(this);
					return partType;
				}
			}
			// A null registration flag counts as false, so an unknown registration combined with
			// unapproved planning yields ExtractedGingivaSurface.
			bool? hasPreciseRegistration = GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration;
			if (!hasPreciseRegistration.GetValueOrDefault(defaultValue: false) && GetJaw().ImplantPlanningData != null && !GetJaw().ImplantPlanningData.PlanningIsApproved)
			{
				System.GC.KeepAlive(this);
				return ToothPartType.ExtractedGingivaSurface;
			}
			return ToothPartType.ExtractedBaseMesh;
		}

		public override ExtractionModes GetSupportedExtractionModes()
		{
			return ExtractionModes.SurgicalGuideDesign;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool GetProcessorIsOptional()
		{
			return false;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.SurgicalGuide, ToothPartType.RemovedBoneAndGingivaPart);
			System.GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
			bool? applicapleTeethAreLowerOrUpper = base.ApplicapleTeethAreLowerOrUpper;
			ImplantPlanningHelper.SanityCheckIfProcessorIsRunningForOneJawOtherwiseExceptionWithAttachedDebugger(GetType().ToString(), applicapleTeethAreLowerOrUpper);
			// Disposes the jaw ridge spline controller held statically by ImplantPlanningHelper
			// and clears that reference, so later code finds no controller.
			if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
			{
				ImplantJawRidgeSplineCurveController implantJawRidgeSplineCurveController = ImplantPlanningHelper.ImplantJawRidgeSplineCurveController;
				if (implantJawRidgeSplineCurveController != null)
				{
					((System.IDisposable)implantJawRidgeSplineCurveController).Dispose();
				}
				ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
			}
			System.GC.KeepAlive(this);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (m_embeddedProcessor)
			{
				return tryTeeth;
			}
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			// Module1.aals caches the DongleActivatorCheckSyncT result: 0 means unchecked, 2
			// passed, 1 failed. A failure calls Module1.auog once, and because the state stays 1,
			// every later call returns an empty list.
			if (Module1.aals == 0)
			{
				Module1.aals = 1;
				if (!Module1.DongleActivatorCheckSyncT(11, 0))
				{
					Module1.auog();
					System.GC.KeepAlive(this);
					return new List<Tooth>();
				}
				Module1.aals = 2;
			}
			else if (Module1.aals == 1)
			{
				return new List<Tooth>();
			}
			// All gating uses the first applicable tooth's jaw. The list is emptied when there are
			// no teeth, no jaw, no planning or guide data, or when the inspection state is
			// ObservingInspection.
			if (applicableTeeth.Count != 0 && applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.ImplantPlanningData != null && applicableTeeth[0].Jaw.SurgicalGuideData != null && applicableTeeth[0].Jaw.ImplantPlanningData.CurrentInspectionModeState != InspectionModeState.ObservingInspection)
			{
				Jaw jaw = applicableTeeth[0].Jaw;
				SurgicalGuideDesignInformation guideDesignInformationForCurrentProcessor = GetGuideDesignInformationForCurrentProcessor(jaw);
				if (guideDesignInformationForCurrentProcessor != null)
				{
					// Only stencil-and-bite designs are served; any other guide type gets no
					// teeth.
					if (guideDesignInformationForCurrentProcessor.SelectedGuideType != SurgicalGuideData.GuideTypes.StencilAndBite)
					{
						System.GC.KeepAlive(this);
						return new List<Tooth>();
					}
					// The processor declines when the design part already is an extracted gingiva
					// surface or an extracted base mesh.
					if (guideDesignInformationForCurrentProcessor.PartUsedForGuideDesign.PartType != ToothPartType.ExtractedGingivaSurface && guideDesignInformationForCurrentProcessor.PartUsedForGuideDesign.PartType != ToothPartType.ExtractedBaseMesh)
					{
						ToothPartTypeCollection unsegmented = ToothPartTypeCollection.Unsegmented;
						ToothPartType partType = guideDesignInformationForCurrentProcessor.PartUsedForGuideDesign.PartType;
						// It also declines for an unsegmented design part whose
						// ModifiedByVirtualToothExtractionProcessor mesh value is above zero; a
						// missing value counts as zero.
						if (unsegmented.Contains(partType) && guideDesignInformationForCurrentProcessor.PartUsedForGuideDesign.GetMeshData_Int("ModifiedByVirtualToothExtractionProcessor").GetValueOrDefault() > 0)
						{
							System.GC.KeepAlive(this);
							return new List<Tooth>();
						}
						// Priority is 0 when an extracted gingiva surface already exists for the
						// design base part, otherwise HighPriority.
						priority = ((guideDesignInformationForCurrentProcessor.GetExtractedGingivaSurfaceFromGuideDesignBasePartIfExisting() != null) ? 0 : HighPriority);
					}
					else
					{
						System.GC.KeepAlive(this);
						return new List<Tooth>();
					}
				}
				else
				{
					// Without static-jaw design information the teeth stay applicable at priority
					// 0.
					priority = 0;
				}
				// Any SurgicalGuide or RemovedBoneAndGingivaPart on the jaw rules out all teeth.
				if (jaw.AllPartsOfTypes(GetForbiddenParts()).Count > 0)
				{
					System.GC.KeepAlive(this);
					return new List<Tooth>();
				}
			}
			else
			{
				System.GC.KeepAlive(this);
				applicableTeeth = new List<Tooth>();
			}
			return applicableTeeth;
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			bool? baseApplicable = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			// A definite false from the base is final; true or null can still be turned into false
			// below.
			if (baseApplicable.HasValue && !baseApplicable.Value)
			{
				System.GC.KeepAlive(this);
				return baseApplicable;
			}
			// Planning the upper and lower jaw together makes every tooth inapplicable.
			if (t.Jaw != null && t.Jaw.ImplantPlanningData != null && t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.UpperAndLower)
			{
				System.GC.KeepAlive(this);
				return false;
			}
			return baseApplicable;
		}

		public override bool IsAvailableInSurgicalGuideStandaloneMode
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return true;
			}
		}

		public bool EmbeddedProcessor
		{
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				m_embeddedProcessor = value;
			}
		}

		protected virtual SurgicalGuideDesignInformation GetGuideDesignInformationForCurrentProcessor(Jaw jaw)
		{
			if (jaw == null)
			{
				return null;
			}
			// Uses the static-jaw entry of the guide design information; subclasses may override
			// this to pick another entry.
			SurgicalGuideDesignInformation forStaticJaw = GetGuideDesignInformation(jaw).GetForStaticJaw();
			System.GC.KeepAlive(this);
			return forStaticJaw;
		}
	}
}
