/*
 * Configures a freeform processor that reshapes the virtual gingiva and bottom parts of a wax-up,
 * reading the anatomical part as extra input. GetApplicableTeeth starts from the base selection
 * and then, in a fixed order, may empty it or raise or lower the priority based on treatment plan
 * options and application settings. The other members map sliders to construction parameters,
 * refresh the thickness and bottom-proximity views, and hand gingiva adaptation to
 * VirtualWaxUpBaseProcessor. Disposal releases native resources on both the managed and the
 * finalizer path.
 */
#pragma warning disable 1591

namespace DentalProcessors
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.InteropServices;

    using DentalBase;
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalHelperLib;

    /// <summary>
    /// Summary description for FreeformVirtualWaxUpBaseProcessor.
    /// </summary>
    public partial class FreeformVirtualWaxUpBaseProcessor : FreeformProcessor
    {
        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        unsafe VirtualWaxUpVisualizeHelper* m_VisualizeHelper = null;

        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        unsafe PointSearch* m_minThicknessPointSearchLower = null;

        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        unsafe PointSearch* m_minThicknessPointSearchUpper = null;

        bool? m_freeformGingivaContinueWithShrinkGingiva = null;

        public unsafe FreeformVirtualWaxUpBaseProcessor()
        {
            // If any setup step throws, the base is disposed before the exception is rethrown.
            try
            {
                this.ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";
                this.ModifiesOnlyOnePart = true;
                this.MultithreadAction = false;
                this.JawMovementAllowed = true;
                this.m_UndoRedoControlInformation = new UndoRedoControlInformation();
                this.m_DongleModuleID = 0;
                this.m_assureMinThickness = false;
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        void DisposeManagedResources()
        {
            ReleaseNativeResources();
        }

        /// <inheritdoc />
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // This method always forbids RightPaws, then adds the merged bridge or wax-up types
            // combined with OthersImplantWithSurroundings.
            var list = new ToothPartTypeCollection(ToothPartType.RightPaws);

            // wenn merged auch gleiches gelten lassen!
            list.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.OthersImplantWithSurroundings));
            return list;
        }

        /// <inheritdoc />
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // No reconstruction type is excluded here.
            return ReconstructionTypeCollection.None;
        }


        /// <inheritdoc />
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.VirtualGingiva, ToothPartType.Bottom, ToothPartType.AnatomicalFunctonal);
        }

        /// <inheritdoc />
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.VirtualGingiva, ToothPartType.Bottom);
        }

        /// <inheritdoc />
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Bottom);
        }

        /// <inheritdoc />
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var ret = base.GetApplicableTeeth(tryTeeth, ref priority);
            // The refinements below apply only when the base found at least one tooth; the
            // treatment options come from the first tooth's jaw.
            if (ret is { Count: > 0 })
            {
                var op = ret[0].Jaw.TreatmentPlanOptions;
                // Unless the focus-mode setting is false, the selection is emptied when the
                // session excludes virtual gingiva. It is also emptied when the session excludes
                // the initial situation but includes ortho plans and any tooth has a
                // StaticTeethLowerJawOrig part.
                if (Config.ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode != false)
                {
                    if (op is not null)
                    {
                        if (op.InteractiveSessionIncludeVirtualGingiva == false)
                            return new List<Tooth>();
                        if (op.InteractiveSessionIncludeInitialSituation == false)
                        {
                            if (op.InteractiveSessionIncludeOrthoPlans == true)
                            {
                                foreach (var tooth in ret)
                                {
                                    if (tooth[ToothPartType.StaticTeethLowerJawOrig] is not null)
                                        return new List<Tooth>();
                                }
                            }
                        }
                    }
                }
                // A tooth with a VirtualThimbleCrown not yet marked as used by this processor type
                // raises the priority to HighPriority; the later checks can still lower it to 0.
                if (Config.ApplicationSettings.ThimbleCrownBottomTriggerFreeformVirtualGingivaAgain)
                {
                    foreach (var tooth in ret)
                    {
                        if (tooth[ToothPartType.VirtualThimbleCrown] != null && tooth[ToothPartType.VirtualThimbleCrown].GetProcessorsUsed(GetType()) == false)
                        {
                            priority = IProcessor.HighPriority;
                            break;
                        }
                    }
                }
                if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign == true)
                {
                    // When bar designs are allowed, a positive priority drops to 0 if any tooth
                    // has both Bar and BarVirtual parts.
                    if (priority > 0)
                    {
                        foreach (var tooth in ret)
                        {
                            if (tooth[ToothPartType.Bar] != null && tooth[ToothPartType.BarVirtual] != null)
                            {
                                priority = 0;
                                break;
                            }
                        }
                    }
                }
                // In wizard mode, a positive priority drops to 0 while any virtual gingiva design
                // is still pending for the jaw of tryTeeth.
                if (priority > 0 && this.CalculateApplicableTeethForWizard == true)
                {
                    if (VirtualWaxUpBaseProcessor.IsAtLeastOneVirtualGingivaDesignPendingForCurrentJaw(tryTeeth) == true)
                    {
                        priority = 0;
                    }
                }
            }
            return ret;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // Extends the base list with the two gingiva parameters.
            var ret = base.GetModifiedConstructionParameters();
            ret.Add(ConstructionParam.VirtualGingivaAngleRemodelling);
            ret.Add(ConstructionParam.GingivaMinThicknessAutomatic);
            return ret;
        }

        /// <inheritdoc />
        public override ConstructionParam GetConstructionParam(FreeformProcessor.SliderType type)
        {
            // Radius maps to WaxupThickness and Size to VDInsertionPath; every other slider maps
            // to GingivaHeight.
            switch (type)
            {
                case SliderType.Radius:
                    return ConstructionParam.WaxupThickness;
                case SliderType.Size:
                    return ConstructionParam.VDInsertionPath;
                default:
                    return ConstructionParam.GingivaHeight;
            }
        }

        public bool? FreeformGingivaContinueWithShrinkGingiva
        {
            get
            {
                return m_freeformGingivaContinueWithShrinkGingiva;
            }
            set
            {
                m_freeformGingivaContinueWithShrinkGingiva = value;
            }
        }

        public void UpdateThicknessVisualization()
        {
            // for update implant processor
            if (m_FreeformGingivaThicknessVisualization != null)
            {
                // Reinitializes only when a thickness visualization already exists, so none is
                // created here.
                GingivaVisualizeThicknessInitialize(true, true);
            }
        }

        public void UpdateBottomProximity()
        {
            // Runs the per-part overload on every part returned by GetAllPartsToModify(true).
            foreach (var part in GetAllPartsToModify(true))
            {
                UpdateBottomProximity(part);
            }
        }

        /// <summary>
        /// s. PlaceGingivaOnLowerBaseOrWaxup in WaxUpFingerPrintSurface
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public static unsafe RetVal AdaptGingivaToAllowInsertionOfPossibleThimbleCrownParts(ToothPart tpGingiva, AsyncOperationWatchDog watchDog)
        {
            // VirtualWaxUpBaseProcessor does all the work, using the same gingiva part and
            // watchdog.
            return VirtualWaxUpBaseProcessor.AdaptGingivaToAllowInsertionOfPossibleThimbleCrownParts(tpGingiva, watchDog);
        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing true, DisposeManagedResources runs and base.Dispose(true) follows in
            // the finally. Otherwise native resources are released and then base.Dispose(false) is
            // called.
            if (disposing)
            {
                try
                {
                    this.DisposeManagedResources();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                this.ReleaseNativeResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
