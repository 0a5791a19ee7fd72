/*
 * Deletes planned implants after the user confirms. GetApplicableTeeth offers the action only for
 * teeth whose implant was placed by ImplantPositioningProcessor. PrepareAction turns off selection
 * visualisation and runs DeleteImplants, which colours and zooms to the implants and shows an
 * OK/Cancel dialog listing their tooth numbers. The implants are deleted only on OK and when
 * DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically returns true; otherwise their
 * colours are reset. The viewer setup is restored on every path, and FinalizeAction turns
 * selection visualisation back on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;

namespace DentalProcessors
{
    public class DeleteImplantProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Dialog result taken as confirmation; the OK option is built first in the options list,
        /// so the two must stay in step.
        /// </summary>
        private int OK = 0;

        public DeleteImplantProcessor() : base()
        {
            m_DongleModuleID = 11;
            MultithreadAction = false;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Nothing is applicable when the base class finds nothing. Priority is then left as
            // the base set it, and it is set to 0 only at the end of the full path.
            if(base.GetApplicableTeeth(tryTeeth, ref priority).Count == 0)
            {
                return new List<Tooth>();
            }
            var retTeeth = new List<Tooth>();
            // Only the first tooth's jaw is checked for planning data, and the whole list is
            // judged by it.
            if (tryTeeth.Count == 0 || tryTeeth[0].Jaw.ImplantPlanningData == null)
                return retTeeth;
            foreach (var t in tryTeeth)
            {
                if (t == null)
                    continue;
                if (ImplantPlanningHelper.HasImplant(t))
                {
                    // HasImplant alone is not enough; the implant part must also have been
                    // processed by ImplantPositioningProcessor.
                    if (t[ToothPartType.ImplantForImplantPlanning] != null)
                    {
                        var implant = t[ToothPartType.ImplantForImplantPlanning];
                        if (implant.GetProcessorsUsed(typeof(ImplantPositioningProcessor)))
                        {
                            retTeeth.Add(t);
                        }
                    }
                }
            }
            
            priority = 0;            
            return retTeeth;
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            // Switched off for the whole action and switched back on in ShutDownImplantProcessor.
            GetScene().VisualizeSelectedDisabled = true;
            DeleteImplants(ApplicableTeeth);
        }

        public override void FinalizeAction()
        {
            ShutDownImplantProcessor();
        }

        public override void ShutDownImplantProcessor()
        {
            base.ShutDownImplantProcessor();
            GetScene().VisualizeSelectedDisabled = false;
            DicomObject.NotifyParametersChanged();
            GC.KeepAlive(this);
        }

        public override bool? DicomDataIsInputPart
        {
            get { return true; }
        }

        protected override int DisabledDicomVisualizationTypes
        {
            get
            {
                return DicomVisualizationRestrictions.DeleteImplantProcessorRestrictions;
            }
        }

        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // A fresh collection is built on each read, so callers may change it without
                // affecting later reads.
                var ret = new ToothPartTypeCollection();
                ret.Add(ToothPartType.SURGICAL_GUIDE);
                ret.Add(ToothPartType.SURGICAL_GUIDE_PART_B);
                return ret;
            }
        }

        private void DeleteImplants(List<Tooth> teethWithImplants)
        {
            var implantsOfTeeth = new List<PlanningImplant>();
            foreach (var t in teethWithImplants)
            {
                if (ImplantPlanningHelper.HasImplant(t))
                {
                    implantsOfTeeth.Add((PlanningImplant)t.GetPartByType(ToothPartType.ImplantForImplantPlanning));
                }
            }

            // The viewer setup is saved before recolouring and zooming, so ResetViewerSetup at the
            // end undoes both whatever the dialog result.
            var manager = new DeleteImplantManager(GetJaw(), GetScene());
            manager.SaveViewerSetup();
            manager.ColorImplantsToBeDeletedAndZoomIn(implantsOfTeeth);
            GetScene().EnforceDrawNow();

            var options = new List<MultiMessageBoxItemData>()
            {
                { new MultiMessageBoxItemData(ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.OptionOK"],
                                              ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.DescriptionOK"],
                                              (System.Windows.Media.ImageSource)ConfigBase.Icon["Ok.Icon"]) },

                { new MultiMessageBoxItemData(ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.OptionCancel"],
                                              ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.DescriptionCancel"],
                                              (System.Windows.Media.ImageSource)ConfigBase.Icon["Cancel.Icon"]) },
            };

            // Builds the tooth list for the message: implants shown as 36 and 37 give " 36,
            // 37.\n\n". The last entry is found by reference, and with no implants the text stays
            // a single space.
            var message = " ";
            foreach (var impl in implantsOfTeeth)
            {
                if (impl != implantsOfTeeth[implantsOfTeeth.Count - 1])
                {
                    message += impl.ToothNumberForDisplay + ", ";
                }
                else
                {
                    message += impl.ToothNumberForDisplay + ".\n\n";
                }
            }

            var result = manager.ShowWarningMessageAndReturnResult(ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.Title"],
                                                                   string.Format(ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.Message"], message),
                                                                   options);
            if (result == OK)
            {
                // When this returns false nothing is deleted, and the implants only get their
                // colours back, as on Cancel.
                if (DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically())
                {
                    foreach (var implant in implantsOfTeeth)
                    {
                        // The teeth of each implant are deselected before the implants are
                        // deleted.
                        foreach (var tooth in implant.Teeth)
                        {
                            tooth.Selected = false;
                        }
                    }
                    manager.DeleteImplants(implantsOfTeeth);
                }
                else
                {
                    manager.ResetImplantColors(implantsOfTeeth);
                }
            }
            else
            {
                manager.ResetImplantColors(implantsOfTeeth);
            }
            manager.ResetViewerSetup();
            // Opacity is reset after the viewer setup, so every path ends with the scene restored.
            ImplantPlanningHelper.ResetOpacityOfSceneViewerObjects();
        }
    }
}
