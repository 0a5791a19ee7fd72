/*
 * Lets the surgical guide top processor pick one jaw's teeth and lets the user draw closed spline
 * margins on that jaw's scan data. PrepareAction adds the implant teeth of the chosen jaw, fixes
 * m_RunOnLowerJaw, rebuilds the margins with RemoveMargins then RestoreMargins, makes sure an open
 * margin exists and hooks the scene's click events. FinalizeAction and Dispose unhook those events
 * and dispose the margins. Adding or moving any margin control point clears the shared constraint
 * visualization splines. Dongle states kept in Module1 gate both the applicable teeth and the
 * forbidden parts.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DentalProcessors
{
    public partial class SurgicalGuideTopProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Prefix for a meta data item with a simple identifier for the margin.
        /// </summary>
        public static string MetaDataKeyPrefixForMargins = "SurgicalGuideMargin";

        /// <summary>
        /// Prefix for the number of margins
        /// </summary>
        public static string MetaDataKeyForMarginCount = "SurgicalGuideMarginCount";

        /// <summary>
        /// Null lets GetApplicableTeeth choose the jaw by priority. True or false forces the lower
        /// or upper jaw. PrepareAction sets it once the applicable teeth are known.
        /// </summary>
        protected bool? m_RunOnLowerJaw;

        /// <summary>
        /// Null after construction and again after RemoveMargins, so every reader checks for null.
        /// CreateNewMargin creates the list when needed.
        /// </summary>
        protected List<SplineCurveDrawingInterface> m_Margins;

        /// <summary>
        /// While true, the click handlers do not start new margins.
        /// </summary>
        protected bool m_Running;

        /// <summary>
        /// Compared by HasAnyMarginChangedSinceLastUpdate. It is null after construction, so the
        /// first comparison differs unless the computed hash is also null.
        /// </summary>
        protected string m_HashOfAllMarginChangeTIMEVALUES;

        /// <summary>
        /// Disposed and emptied by ClearConstraintSpheres whenever a margin control point is added
        /// or changed, and whenever margins are removed.
        /// </summary>
        protected readonly List<SplineCurveDrawingInterface> m_ConstrainVisualizationSplines;

        /// <summary>
        /// The success flag together with finally disposes the base if any setup step throws, so a
        /// partly built processor does not keep its resources.
        /// </summary>
        public SurgicalGuideTopProcessor()
        {
            m_ConstrainVisualizationSplines = new List<SplineCurveDrawingInterface>();
            bool success = false;
            try
            {
                m_DongleModuleID = 34;
                base.ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideTopProcessorControl";
                base.JawMovementAllowed = false;
                base.MultithreadAction = false;
                m_RunOnLowerJaw = null;
                m_Margins = null;
                m_Running = false;
                UndoRedoControlInformation = new UndoRedoControlInformation();
                m_HashOfAllMarginChangeTIMEVALUES = null;
                base.AsyncSettings.EnableCancel = true;
                base.AsyncSettings.ShowBusyControlWhileRunning = false;
                base.AsyncSettings.RenderCopiesForModifiedParts = false;
                success = true;
            }
            finally
            {
                if (!success)
                {
                    base.Dispose(true);
                }
            }
        }

        public UndoRedoControlInformation UndoRedoControlInformation { get; set; }

        /// <summary>
        /// Is this processor available in implant planning app mode?
        /// </summary>
        public override bool IsAvailableInImplantPlanning
        {
            get { return true; }
        }

        /// <summary>
        /// Is this processor available in surgical guide standalone mode?
        /// </summary>
        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get { return true; }
        }

        /// <summary>
        /// Is it nevertheless required that a DICOM object exists in the active implant planning, for this processor to work properly?
        /// This function only has to be implemented if this processor is IsAvailableInImplantPlanning. The default return
        /// value is false.
        /// </summary>
        public override bool DicomObjectRequiredForProcessor
        {
            get { return false; }
        }

        /// <summary>
        /// Exposes the list of margins
        /// </summary>
        public List<SplineCurveDrawingInterface> Margins
        {
            get { return m_Margins; }
            set { m_Margins = value; }
        }


        /// <summary>
        /// If this processor is available in implant planning app mode, a list of required implant types 
        /// can be specified in this function in the case this processor is restricted to specific implant
        /// types (like a collimator etc.). If the user doesn't have a license for at least one of the implant types 
        /// in the list, the entire processor is disabled.
        /// The default return value is empty implant type collection ImplantTypeCollection.Empty.
        /// </summary>
        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(ImplantType.Collimator, ImplantType.CollimatorLab, ImplantType.Spider, ImplantType.SpiderRedAndWhite, ImplantType.SpiderPDF, ImplantType.FrameSetPlusGuideV2, ImplantType.FrameSetPlusGuide);
        }


        /// <summary>
        /// Only margins with at least 3 render points are closed. A margin with 0 to 2 points stays
        /// open, and IsAnyMarginOpen keeps reporting it.
        /// </summary>
        protected void TryToCloseOpenMargins()
        {
            if (m_Margins != null)
            {
                foreach (SplineCurveDrawingInterface margin in m_Margins)
                {
                    if (!margin.ClosedSpline && margin.RenderPointCount >= 3)
                    {
                        margin.ClosedSpline = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gives a margin its sizes and configured colors, turns serialization off, and limits
        /// click targets to the jaw's scan data plus the merged and bone reduction parts. Each
        /// handler is removed before it is added, so calling this again on the same margin does not
        /// subscribe it twice.
        /// </summary>
        protected void SetupMarginDrawingInterface(SplineCurveDrawingInterface margin)
        {
            if (margin != null)
            {
                margin.ControlPointRadius = 0.2f;
                margin.ControlPointRadiusNearMouse = 0.25f;


                Color colorOfMargin = ((ColorProvider)DentalData.Config.ColorParams).GetColor("SurgicalGuideMargin");

                margin.ColorOfLine = colorOfMargin;
                // Errors are drawn in the line color, so they look the same as the line.
                margin.ColorOfErrors = margin.ColorOfLine;

                Color colorOfControlPoints = ((ColorProvider)DentalData.Config.ColorParams).GetColor("SurgicalGuideMarginControlPoints");

                margin.ColorOfControlPoints = colorOfControlPoints;
                margin.IgnoreMouseEventsOnHiddenControlPoints = true;
                margin.DisallowRemovingPointsByClickingBothButtonsWithoutHoveringOverAControlPoint = true;
                margin.SerializationDisabled = true;
                margin.IsMouseCollider = MouseColliderState.OnlyInternalRenderer;
                List<ViewerObject> allPossibleClickTargetButTeeth = new List<ViewerObject>();
                ToothPartType[] types = { ToothPartType.MergedLaserRefinedRC, ToothPartType.MergedLaserRefinedReductions, ToothPartType.MergedLaserRefined, ToothPartType.BoneReductions };
                ToothPartTypeCollection allScanDataTypes = new ToothPartTypeCollection(types);
                // The four explicit types are merged with the standard scan data collection.
                allScanDataTypes.AddRange(ToothPartTypeCollection.ScanData);
                foreach(DentalData.ToothPart sd in GetJaw().AllPartsOfTypes(allScanDataTypes))
                {
                    allPossibleClickTargetButTeeth.Add(sd);
                }

                margin.RecomputeRenderPoints();
                margin.SetCurrentClickTargetObjects(allPossibleClickTargetButTeeth);
                margin.CurrentClickTargetObjectDoNotProjectRenderPoints = true;
                margin.OnSplineCurveDrawingInterfaceAddControlPoint -= OnOnSplineCurveDrawingInterfaceAddControlPoint;
                margin.OnSplineCurveDrawingInterfaceAddControlPoint += OnOnSplineCurveDrawingInterfaceAddControlPoint;
                margin.OnSplineCurveDrawingInterfaceChangedControlPoint -= OnOnSplineCurveDrawingInterfaceChangedControlPoint;
                margin.OnSplineCurveDrawingInterfaceChangedControlPoint += OnOnSplineCurveDrawingInterfaceChangedControlPoint;
                // Needs UndoRedoControlInformation to be non-null. It is set in the constructor
                // and set to null on dispose.
                UndoRedoControlInformation.AddPart(margin, false);
            }
        }


        protected void SetMarginActivity(bool trueForActiveOrFalseForInactive)
        {
            if (Margins != null)
            {
                foreach (SplineCurveDrawingInterface margin in Margins)
                {
                    margin.IsActive = trueForActiveOrFalseForInactive;
                }
            }
        }

        /// <summary>
        /// A null list counts as nothing open. Otherwise the method returns true at the first
        /// margin that is not closed.
        /// </summary>
        protected bool IsAnyMarginOpen()
        {
            if (Margins == null)
            {
                return false;
            }
            foreach (SplineCurveDrawingInterface margin in Margins)
            {
                if (!margin.ClosedSpline)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null entries are skipped for Dispose but still removed by Clear.
        /// </summary>
        public void ClearConstraintSpheres()
        {
            foreach (SplineCurveDrawingInterface sp in m_ConstrainVisualizationSplines)
            {
                if (sp != null)
                {
                    sp.Dispose();
                }
            }
            m_ConstrainVisualizationSplines.Clear();
        }

        /// <summary>
        /// Constraint splines are cleared first. Each margin is then disposed and the list set to
        /// null, so it must be recreated before use, as CreateNewMargin does.
        /// </summary>
        public void RemoveMargins()
        {
            ClearConstraintSpheres();
            if (m_Margins != null)
            {
                foreach (SplineCurveDrawingInterface margin in m_Margins)
                {
                    if (margin != null)
                    {
                        margin.Dispose();
                    }
                }
                m_Margins.Clear();
                m_Margins = null;
            }
        }

        /// <summary>
        /// Closes open margins that have 3 or more render points first, so normally only the new
        /// margin is being drawn. The changed-point handler is added here and again in
        /// SetupMarginDrawingInterface, which removes it first, so it ends up subscribed once.
        /// </summary>
        public SplineCurveDrawingInterface CreateNewMargin()
        {
            if (m_Margins == null)
            {
                m_Margins = new List<SplineCurveDrawingInterface>();
            }
            TryToCloseOpenMargins();

            SplineCurveDrawingInterface margin = new SplineCurveDrawingInterface(GetScene(), true, false, 4);
            margin.OnSplineCurveDrawingInterfaceChangedControlPoint += OnOnSplineCurveDrawingInterfaceChangedControlPoint;

            SetupMarginDrawingInterface(margin);


            m_Margins.Add(margin);

            return margin;
        }

        /// <summary>
        /// On a left double click, closes whatever margins can be closed and starts a new margin if
        /// none remains open. Nothing happens after disposal, when there are no margins, or while
        /// m_Running is set.
        /// </summary>
        protected void OnMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (!WasDisposed && e.Button == MouseButtons.Left)
            {
                if (m_Margins != null && m_Margins.Count > 0 && !m_Running)
                {
                    TryToCloseOpenMargins();

                    if (!IsAnyMarginOpen())
                    {
                        CreateNewMargin();
                    }
                }
            }
        }

        /// <summary>
        /// A single left click never closes margins. It only starts a new margin when every
        /// existing one is closed.
        /// </summary>
        protected void OnMouseClick(object sender, MouseEventArgs e)
        {
            if (!WasDisposed && e.Button == MouseButtons.Left)
            {
                if (m_Margins != null && m_Margins.Count > 0 && !m_Running)
                {
                    if (!IsAnyMarginOpen())
                    {
                        CreateNewMargin();
                    }
                }
            }
        }

        /// <summary>
        /// An added or moved control point makes the constraint visualization stale, so it is
        /// cleared.
        /// </summary>
        protected void OnOnSplineCurveDrawingInterfaceAddControlPoint(SplineCurveDrawingInterface drawInterface, int controlPointID, Vec3 position, bool beforePointWasSet,
            ref bool doNotSetThisPoint)
        {
            ClearConstraintSpheres();
        }

        protected void OnOnSplineCurveDrawingInterfaceChangedControlPoint(SplineCurveDrawingInterface drawInterface, int controlPointID, ControlPointEventType eventType)
        {
            ClearConstraintSpheres();
        }

        /// <summary>
        /// Returns which toothparts have to exist currently for the action to work. If one or more required parts are missing,
        /// the action will not work.
        /// </summary>
        /// <returns>ToothPartTypeCollection containing the required parts</returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.MergedLaserRefined);
        }

        /// <summary>
        /// Returns which toothparts this action reads. If a toothpart is modified by another action, the action might be required to update itself.
        /// </summary>
        /// <returns>ToothPartTypeCollection containing the read parts</returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection parts = new ToothPartTypeCollection(ToothPartType.MergedLaserRefined, ToothPartType.SurgicalGuideTop);
            return parts;
        }

        /// <summary>
        /// Returns which toothparts this action modifies. Modified toothparts are saved, so if an action doesn't modify a toothpart but read only access is intended,
        /// it can improve the safety to use other action types, like SingleToothContextNoModifyAction or GlobalContextNoTeethNoModifyAction
        /// </summary>
        /// <returns>ToothPartTypeCollection containing the modified parts</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection parts = new ToothPartTypeCollection(ToothPartType.SurgicalGuideTop, ToothPartType.MergedLaserRefined);
            return parts;
        }

        /// <summary>
        /// Returns which toothparts this action is not allowed to modify or create.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Uses the same one-time state machine as GetApplicableTeeth. Once the check has
            // failed, every part type is reported as forbidden.
            if (Module1.DongleStateSurgicalGuideTopForbiddenParts == 0)
            {
                Module1.DongleStateSurgicalGuideTopForbiddenParts = 1;
                if (!Module1.DongleActivatorCheckSyncT(34, 0))
                {
                    Module1.DongleCheckFailed();
                    return ToothPartTypeCollection.All;
                }
                Module1.DongleStateSurgicalGuideTopForbiddenParts = 2;
            }
            else if (Module1.DongleStateSurgicalGuideTopForbiddenParts == 1)
            {
                return ToothPartTypeCollection.All;
            }

            // After a passed check, only these two part types are forbidden.
            return new ToothPartTypeCollection(ToothPartType.SimulatedSurgicalSupport, ToothPartType.NotAssigned);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Teeth are returned only in implant planning mode and when the first tooth's jaw has
            // planning data. Otherwise the list is empty.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                if (tryTeeth.Count != 0 && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.ImplantPlanningData != null)
                {
                    if (Module1.DongleStateSurgicalGuideTopApplicableTeeth == 0)
                    {
                        Module1.DongleStateSurgicalGuideTopApplicableTeeth = 1;
                        if (!Module1.DongleActivatorCheckSyncT(34, 0))
                        {
                            Module1.DongleCheckFailed();
                            return new List<Tooth>();
                        }
                        Module1.DongleStateSurgicalGuideTopApplicableTeeth = 2;
                    }
                    else if (Module1.DongleStateSurgicalGuideTopApplicableTeeth == 1)
                    {
                        return new List<Tooth>();
                    }

                    if (DentalData.Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                    {
                        return new List<Tooth>();
                    }

                    // must have at least precise registration
                    if (!tryTeeth[0].Jaw.ImplantPlanningData.HasPreciseRegistration)
                    {
                        return new List<Tooth>();
                    }

                    // When both the workflow and the moving-jaw workflow are separate processing
                    // for the moving jaw, this processor yields no teeth.
                    if (tryTeeth[0].Jaw.SurgicalGuideData != null && tryTeeth[0].Jaw.SurgicalGuideData.SurgicalGuideWorkflow != null && tryTeeth[0].Jaw.SurgicalGuideData.SurgicalGuideWorkflow.Value == SurgicalGuideData.SurgicalGuideWorkflows.SeparateProcessingForMovingJaw)
                    {
                        if (tryTeeth[0].Jaw.SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw != null && tryTeeth[0].Jaw.SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw.Value == SurgicalGuideData.SurgicalGuideWorkflows.SeparateProcessingForMovingJaw)
                        {
                            return new List<Tooth>();
                        }
                    }

                    // Teeth are split by jaw. A tooth with neither flag set is dropped.
                    List<Tooth> teethUpper = new List<Tooth>();
                    List<Tooth> teethLower = new List<Tooth>();

                    foreach (DentalData.Tooth t in tryTeeth)
                    {
                        if (t.IsUpper != null && t.IsUpper.Value)
                        {
                            teethUpper.Add(t);
                        }
                        else if (t.IsLower != null && t.IsLower.Value)
                        {
                            teethLower.Add(t);
                        }
                    }

                    // Each jaw gets its own copy of the incoming priority so each base call can
                    // raise it on its own.
                    int prioUpper = priority;
                    int prioLower = priority;

                    List<Tooth> upperTeethApplicable = base.GetApplicableTeeth(teethUpper, ref prioUpper);
                    List<Tooth> lowerTeethApplicable = base.GetApplicableTeeth(teethLower, ref prioLower);

                    bool thereIsAtLeastOneLowerApplicableTooth = lowerTeethApplicable.Count > 0;
                    bool thereIsAtLeastOneUpperApplicableTooth = upperTeethApplicable.Count > 0;
                    bool priorityForHighGivenByUpper = prioUpper == HighPriority;
                    bool priorityForHighGivenByLower = prioLower == HighPriority;

                    // If the base gave HighPriority to neither jaw, a jaw is promoted to
                    // HighPriority when its first applicable tooth has no SurgicalGuideTop part
                    // yet. Both jaws can be promoted.
                    if (!priorityForHighGivenByLower && !priorityForHighGivenByUpper)
                    {
                        if (thereIsAtLeastOneLowerApplicableTooth)
                        {
                            Tooth one = lowerTeethApplicable[0];
                            if (one != null && one[ToothPartType.SurgicalGuideTop] == null)
                            {
                                priorityForHighGivenByLower = true;
                                prioLower = HighPriority;
                            }
                        }
                        if (thereIsAtLeastOneUpperApplicableTooth)
                        {
                            Tooth one = upperTeethApplicable[0];
                            if (one != null && one[ToothPartType.SurgicalGuideTop] == null)
                            {
                                priorityForHighGivenByUpper = true;
                                prioUpper = HighPriority;
                            }
                        }
                    }

                    // A set m_RunOnLowerJaw always wins. Otherwise the lower jaw is chosen when it
                    // has applicable teeth and either the upper has none, or the upper is not high
                    // while the lower is. Example: both jaws have teeth, the upper has a guide top
                    // and the lower does not, so only the lower is promoted and the lower is
                    // chosen. If both jaws are high, or neither is, the upper wins. With no teeth
                    // at all, the upper's empty list is returned.
                    bool chooseLowerTeethOrNoopIfNoTeethAreApplicable = m_RunOnLowerJaw ?? thereIsAtLeastOneLowerApplicableTooth && (!thereIsAtLeastOneUpperApplicableTooth || (!priorityForHighGivenByUpper && priorityForHighGivenByLower));

                    // The reported priority is that of the chosen jaw.
                    priority = chooseLowerTeethOrNoopIfNoTeethAreApplicable ? prioLower : prioUpper;

                    return chooseLowerTeethOrNoopIfNoTeethAreApplicable ? lowerTeethApplicable : upperTeethApplicable;
                }
            }

            return new List<Tooth>();
        }

        /// <summary>
        /// Function to test if a tooth has to be handled by this processor. Teeth are not applicable if both jaws are selected for planning.
        /// </summary>
        /// <param name="t">The tooth to test</param>
        /// <param name="tryTeeth">List of teeth where t is element; all teeth that are still going to be checked</param>
        /// <param name="toothPriority">Priority of the tooth</param>
        /// <returns>true if the tooth is applicable for the processor</returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // A definite false from the base is kept. Otherwise teeth are rejected when both jaws
            // are selected for planning. The moving-jaw subclass replaces this method without
            // calling it.
            bool? b = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            if (b != null && b == false)
            {
                return b;
            }
            if (t.Jaw != null && t.Jaw.ImplantPlanningData != null && t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Both)
            {
                return false;
            }
            return b;
        }


        public override void PrepareAction()
        {
            // True when lower teeth are applicable. It selects which jaw's implant teeth are added
            // below.
            bool teeth = ApplicableTeethLower.Count > 0;


            foreach (Tooth t in GetJaw().Teeth)
            {
                if (t.ContainsPartType(ToothPartType.Implant))
                {
                    if (!ApplicableTeeth.Contains(t))
                    {
                        // Adds only implant teeth of the same jaw that are not yet applicable.
                        // Teeth whose IsLower is unknown are skipped.
                        if (t.IsLower != null && t.IsLower.Value == teeth)
                        {
                            AddPossiblyApplicableTooth(t);
                        }
                    }
                }
            }



            // Fixes the jaw, so later GetApplicableTeeth calls no longer choose by priority.
            m_RunOnLowerJaw = (ApplicableTeethLower.Count > 0);

            base.PrepareAction();


            // Existing margin objects are disposed before restoring, so none from an earlier run
            // remain alongside the restored ones.
            RemoveMargins();

            RestoreMargins();

            // Makes sure the user always has an open margin to draw. This needs RestoreMargins to
            // leave m_Margins non-null, because RemoveMargins has just set it to null.
            if (m_Margins.Count == 0 || !IsAnyMarginOpen())
            {
                CreateNewMargin();
            }

            // Removing each handler before adding it keeps a single subscription if PrepareAction
            // runs again.
            GetScene().MouseDoubleClick -= OnMouseDoubleClick;
            GetScene().MouseDoubleClick += OnMouseDoubleClick;
            GetScene().MouseClick -= OnMouseClick;
            GetScene().MouseClick += OnMouseClick;



            // Only merged laser refined parts stay physical mouse colliders. Every other part of
            // the jaw is made non-colliding.
            ToothPartTypeCollection allowedTypes = new ToothPartTypeCollection(ToothPartType.MergedLaserRefined, ToothPartType.MergedLaserRefinedRC);
            foreach (DentalData.ToothPart curr in GetJaw().AllParts)
            {
                if (allowedTypes.Contains(curr.PartType))
                {
                    curr.IsMouseCollider = MouseColliderState.PhysicalCollider;
                }
                else
                {
                    curr.IsMouseCollider = MouseColliderState.NoCollider;
                }
            }
        }


        public override void FinalizeAction()
        {
            // Undoes what PrepareAction set up: the click hooks, the margins and the constraint
            // splines.
            GetScene().MouseDoubleClick -= OnMouseDoubleClick;
            GetScene().MouseClick -= OnMouseClick;

            RemoveMargins();
            ClearConstraintSpheres();

            base.FinalizeAction();
        }



        /// <summary>
        /// Returns the construction params
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.SurgicalGuideTopBlur, ConstructionParam.SurgicalGuideTopBlurStrength);
        }

        /// <summary>
        /// The guide top is removed from the views before the base undo, and whichever guide top
        /// exists afterwards is added back. Each pass handles only the first applicable tooth that
        /// holds one.
        /// </summary>
        public override void UndoAction()
        {
            foreach (DentalData.Tooth currTooth in ApplicableTeeth)
            {
                if (currTooth[ToothPartType.SurgicalGuideTop] != null)
                {
                    ImplantPlanningHelper.RemoveObjectFromViews(currTooth[ToothPartType.SurgicalGuideTop], ImplantPlanningViewTypeCollection.AllExceptPanoramics);
                    break;
                }
            }

            base.UndoAction();

            foreach (DentalData.Tooth currTooth in ApplicableTeeth)
            {
                if (currTooth[ToothPartType.SurgicalGuideTop] != null)
                {
                    ImplantPlanningHelper.AddObjectToSecondaryViews(currTooth[ToothPartType.SurgicalGuideTop], ImplantPlanningViewTypeCollection.AllExceptPanoramics);
                    break;
                }
            }

        }

        /// <summary>
        /// Returns whether the hash of the last change times of all margins differs from the stored one.
        /// </summary>
        public bool HasAnyMarginChangedSinceLastUpdate()
        {
            // The stored hash is not updated here, so repeated calls give the same answer until it
            // is changed.
            string before = m_HashOfAllMarginChangeTIMEVALUES;

            string after = ComputeHashOfAllMarginLastChangeTIMEVALUES();
            return after != before;
        }


        /// <summary>
        /// Dispose ressources managed by the caller.
        /// </summary>
        protected override void Dispose(bool A_0)
        {
            // Both branches run the same cleanup through MyManagedDisposingCodeImpl. base.Dispose
            // runs in finally, so it still runs when the cleanup throws.
            if (A_0)
            {
                try
                {
                    MyManagedDisposingCode();
                }
                finally
                {
                    base.Dispose(A_0);
                }
            } // End of 'if(A_0)'
            else
            {
                try
                {
                    MyManagedDisposingCodeImpl();
                }
                finally
                {
                    base.Dispose(A_0);
                }
            }
        } // End of 'Dispose(bool A_0)'

        /// <summary>
        /// Disposer: Dispose managed ressources managed by the caller. 
        /// This method can only be called by
        /// the Dispose() method, since it is private.
        /// </summary>
        private void MyManagedDisposingCode()
        {
            MyManagedDisposingCodeImpl();
        } // End of 'MyManagedDisposingCode()'

        /// <summary>
        /// Disposer: Dispose managed ressources managed by current class.
        /// </summary>
        private void MyManagedDisposingCodeImpl()
        {
            // Set to null after disposing, so a second dispose skips it.
            // SetupMarginDrawingInterface must not run after this.
            if (UndoRedoControlInformation != null)
            {
                UndoRedoControlInformation?.Dispose();
                UndoRedoControlInformation = null;
            }

            // Unhooks the scene events, then RemoveMargins disposes the margins and the constraint
            // splines.
            if (GetScene() != null)
            {
                GetScene().MouseDoubleClick -= OnMouseDoubleClick;
                GetScene().MouseClick -= OnMouseClick;
            }

            RemoveMargins();
        } // Enf of 'MyManagedDisposingCodeImpl()'
    }
}
