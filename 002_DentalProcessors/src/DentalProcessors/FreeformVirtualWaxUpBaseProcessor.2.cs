/*
 * Configures the freeform of tooth bottoms and coronal parts. The constructor fixes the control
 * type, single-part and single-threaded operation, and jaw movement, while the getters define
 * which parts are read, modified, required and forbidden. GetApplicableTeeth filters the base
 * result by treatment-plan focus options and adjusts the priority it reports. Priority is raised
 * for thimble bottoms this processor type has not handled yet and dropped to zero in the wizard
 * while a gingiva design is pending.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DentalData;
using DentalHelperLib;
using System.Resources;
using System.Windows;
using DentalBaseDotNet;
using DentalBase;
using System.Xml.XPath;
using System.Linq;

namespace DentalProcessors
{
    public partial class FreeformVirtualWaxUpBaseProcessor : FreeformProcessor
    {
        public FreeformVirtualWaxUpBaseProcessor()
        {
            // Set only after every assignment below has succeeded. An exception from any of them
            // leaves it false, so the finally block disposes the half-built object while the
            // exception still propagates.
            bool checkInitFinnished = false;

            try
            {
                // this is normaly done at the PropertyControlName-field in the xml but I 
                // changed this to be sure not changeable
                this.ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";

                this.ModifiesOnlyOnePart = true;

                this.MultithreadAction = false;

                this.JawMovementAllowed = true;

                m_UndoRedoControlInformation = new UndoRedoControlInformation();

                m_DongleModuleID = 0;

                m_assureMinThickness = false;

                checkInitFinnished = true;
            }
            finally
            {
                //if the initialization failed the object has to be disposed again
                if (checkInitFinnished == false)
                {
                    base.Dispose(true);
                }
            }
        }
        
        /// <summary>
        /// VirtualWaxUp is defined for teeth and FreeformSubstructure for dentures etc.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Module1.gvj: a 0 is changed to 2 and falls through to the normal set, a 1 forbids
            // every part type, and any other value returns the normal set.
            if (Module1.gvj == 0)
            {
                Module1.gvj = 2;
            }
            else if (Module1.gvj == 1)
            {
                var x3 = ToothPartTypeCollection.All;
                System.GC.KeepAlive(this);
                return x3;
            }

            ToothPartTypeCollection ftpc = new ToothPartTypeCollection(ToothPartType.VirtualGingiva);
            ftpc.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.ProstheticTooth));
            System.GC.KeepAlive(this);
            return ftpc;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            var rtc = ReconstructionTypeCollection.None;
            System.GC.KeepAlive(this);
            return rtc;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Droop is read as input but, unlike Bottom and CoronalTooth, is not in the modified
            // set.
            var tpc = new ToothPartTypeCollection(ToothPartType.Bottom, ToothPartType.CoronalTooth, ToothPartType.Droop);
            System.GC.KeepAlive(this);
            return tpc;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            var tpc = new ToothPartTypeCollection(ToothPartType.Bottom, ToothPartType.CoronalTooth);
            System.GC.KeepAlive(this);
            return tpc;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {

            return new ToothPartTypeCollection(ToothPartType.CoronalTooth);
        }


        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Same gate as in GetForbiddenParts, but on Module1.gvf. A 1 returns an empty list
            // before the base is asked.
            if (Module1.gvf == 0)
            {
                Module1.gvf = 2;
            }
            else if (Module1.gvf == 1)
            {
                return new List<Tooth>(0);
            }

            var x = base.GetApplicableTeeth(tryTeeth, ref priority);
            if ((x != null) && (x.Count > 0))
            {
                // Treatment-plan options are read from the jaw of the first applicable tooth only.
                Jaw jaw = x[0].Jaw;
                if (DentalData.Config.ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode != false)
                {
                    var to = jaw.TreatmentPlanOptions;
                    if (to != null)
                    {
                        // With focus mode on, the teeth are refused when the session excludes
                        // virtual gingiva. They are also refused when the session excludes the
                        // initial situation, includes ortho plans, and at least one tooth has an
                        // OrthoPlan part.
                        if (to.InteractiveSessionIncludeVirtualGingiva == false)
                        {
                            System.GC.KeepAlive(this);
                            return new List<Tooth>(0);//don't allow
                        }
                        else if (to.InteractiveSessionIncludeInitialSituation == false)
                        {
                            if (to.InteractiveSessionIncludeOrthoPlans == true)
                            {
                                foreach (Tooth toothI in x)
                                {
                                    if (toothI[ToothPartType.OrthoPlan] != null)
                                    {
                                        System.GC.KeepAlive(this);
                                        return new List<Tooth>(0);
                                    }
                                }
                            }
                        }
                    }

                }
                // The first tooth whose ThimbleBottom has not yet been processed by this processor
                // type raises priority to HighPriority. Because the type comes from GetType, a
                // subclass checks its own type.
                if (DentalData.Config.ApplicationSettings.ThimbleCrownBottomTriggerFreeformVirtualGingivaAgain)
                {
                    foreach (Tooth toothI in x)
                    {
                        if (toothI[ToothPartType.ThimbleBottom] != null)
                        {
                            Type guessMyType = this.GetType();
                            if (!toothI[ToothPartType.ThimbleBottom].GetProcessorsUsed(guessMyType))
                            {
                                priority = HighPriority;
                                break;
                            }
                        }
                    }
                }

                //in the wizard the gingiva must be designed first
                if (priority > 0)
                {
                    // Example: in a wizard calculation with priority HighPriority and a pending
                    // gingiva design in tryTeeth, priority becomes 0 but the teeth are still
                    // returned. The pending check uses tryTeeth, not the filtered list.
                    bool wizardCalculation = this.CalculateApplicableTeethForWizard == true;

                    if (wizardCalculation == true)
                    {
                        bool pendingGingiva = VirtualWaxUpBaseProcessor.IsAtLeastOneVirtualGingivaDesignPendingForCurrentJaw(tryTeeth) == true;

                        if (pendingGingiva == true)
                        {
                            priority = 0;//freeform gingiva must first be designed!
                        }
                    }
                }
                System.GC.KeepAlive(this);
                return x;
            }
            // A null or empty base result is returned as is, and this method leaves priority
            // untouched.
            System.GC.KeepAlive(this);
            return x;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // Adds the two gingiva parameters to the collection object that the base returns,
            // changing it in place.
            var cpc = base.GetModifiedConstructionParameters();
            cpc.Add(ConstructionParam.VirtualGingivaDesignMethod);
            cpc.Add(ConstructionParam.XVirtualFreeformOfferedWithPercentageOfParentValue);
            System.GC.KeepAlive(this);
            return cpc;
        }

        /// <summary>
        /// Maps sliders the same way for every tooth, unlike FreeformMergedProcessor, which does so
        /// only when a VirtualVarDirectionalThimbleCrownBridge tooth applies.
        /// </summary>
        public override ConstructionParam GetConstructionParam(FreeformProcessor.SliderType type)
        {
            switch (type)
            {
                case (SliderType.Strength): return ConstructionParam.VirtualFreeformOfferedThicknessPercentage;
                case (SliderType.Size): return ConstructionParam.VirtualFreeformOfferedWithPercentage;
                default:  return ConstructionParam.ThicknessForAbutmentCrowns;
            }
        }

        private unsafe VirtualWaxUpVisualizeHelper* m_VisualizeHelper = null;
        private unsafe DentalBase.PointSearch* m_minThicknessPointSearchLower = null;
        private unsafe DentalBase.PointSearch* m_minThicknessPointSearchUpper = null;

        /// <summary>
        /// Whether the freeform of the gingiva continues with shrinking the gingiva.
        /// </summary>
        public bool? FreeformGingivaContinueWithShrinkGingiva
        {
            get
            {
                return this.m_freeformGingivaContinueWithShrinkGingiva;
            }
            set
            {
                this.m_freeformGingivaContinueWithShrinkGingiva = value;
            }
        }

        /// <summary>
        /// Recreate thickness visualizer
        /// </summary>
        public void UpdateThicknessVisualization()
        {
            // Does nothing until a thickness visualization exists. Otherwise it rebuilds the
            // visualization by reinitializing with both flags true.
            if (this.m_FreeformGingivaThicknessVisualization != null)
            {
                this.GingivaVisualizeThicknessInitialize(true, true);
            }
        }

        /// <summary>
        /// Update the bottom touch indication color of the modified part
        /// </summary>
        public void UpdateBottomProximity()
        {
            // Works per part rather than per tooth, so each modified part gets its own proximity
            // update.
            foreach (ToothPart tpI in GetAllPartsToModify(true))
            {
                UpdateBottomProximity(tpI);
            }
        }

        public static RetVal AdaptGingivaToAllowInsertionOfPossibleThimbleCrownParts(ToothPart tpGingiva, AsyncOperationWatchDog watchDog)
        {
            // Static pass-through to VirtualWaxUpBaseProcessor with the same arguments and result.
            return VirtualWaxUpBaseProcessor.AdaptGingivaToAllowInsertionOfPossibleThimbleCrownParts(tpGingiva, watchDog);
        }

        private void DisposeManagedResources()
        {
            DisposeUnmanagedResources();
        }

        /// <summary>
        /// Both paths release unmanaged resources and then call base.Dispose with the same flag in
        /// a finally block, so the base cleanup runs even if the release throws.
        /// </summary>
        protected override void Dispose(bool A_0)
        {
            if (A_0 == true)
            {
                // Cleanup managed objects
                try
                {
                    DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }

            // Cleanup unmanaged resources
            try
            {
                DisposeUnmanagedResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }


        /// <summary>
        /// Starts null, so FreeformGingivaContinueWithShrinkGingiva reports no choice until a
        /// caller sets true or false.
        /// </summary>
        System.Nullable<bool> m_freeformGingivaContinueWithShrinkGingiva = null;
    }
}
