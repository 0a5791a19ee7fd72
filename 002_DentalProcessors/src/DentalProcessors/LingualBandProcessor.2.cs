/*
 * Lets the user shape a lingual band on one crown restoration at a time. Left and right control
 * points call UpdateSpline whenever they are set, and the band height and angle are exposed for
 * the control. GetApplicableTeeth narrows the base result to the single tooth that
 * IsApplicableTooth ranks highest, or to the cached CurrentTooth once one exists. FinalizeAction
 * marks the restoration as processed, records in mesh data whether a band was formed, enforces
 * minimum thickness against the abutment in that case, and hides the curve.
 */
using System.Collections.Generic;
using DentalBase;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public partial class LingualBandProcessor : IProcessor
    {
        private ViewerObject curveViewerObject;
        unsafe private MeshCurveObject* curveObjectb;
        private Tooth currentTooth;
        private ToothPart currentToothPart;

        /// <summary>
        /// NaN marks an unset control point; FinalizeAction reads that state.
        /// </summary>
        private Vec3 leftCP, rightCP;
        private float lingualBandheight;
        private float lingualBandAngleRelativeToInsertionAxis;

        public Tooth CurrentTooth
        {
            // The resolved tooth is cached, so later reads return it without rescanning. Otherwise
            // the first tooth whose restoration this processor has not yet marked as used wins,
            // falling back to the first applicable tooth when all are marked. ApplicableTeeth must
            // be non-empty while the cache is empty.
            get
            {
                var ret = this.currentTooth;
                if (ret != null)
                    return ret;

                currentTooth = this.ApplicableTeeth[0];

                if (this.ApplicableTeeth.Count == 1)
                    return currentTooth;

                foreach (var tooth in this.ApplicableTeeth)
                {
                    var part = this.GetPartToModify(tooth);
                    if (part != null && !part.GetProcessorsUsed(this.GetType()))
                    {
                        currentTooth = tooth;
                        return currentTooth;
                    }
                }
                return currentTooth;
            }
        }

        public ToothPart CurrentInputPart
        {
            get
            {
                if (this.CurrentTooth != null)
                    return this.CurrentTooth[ToothPartType.Restoration];
                return null;
            }
        }
        public Vec3 LeftControlPoint
        {
            get { return this.leftCP; }
            // Each assignment calls UpdateSpline at once, so setting both points triggers two
            // updates.
            set
            {
                this.leftCP = value;
                this.UpdateSpline();
            }
        }

        public Vec3 RightControlPoint
        {
            get { return this.rightCP; }
            set
            {
                this.rightCP = value;
                this.UpdateSpline();
            }
        }

        public float LingualBandHeight
        {
            get { return this.lingualBandheight; }
            set { this.lingualBandheight = value; }
        }
        public float LingualBandAngleRelativeToInsertionAxis
        {
            get { return this.lingualBandAngleRelativeToInsertionAxis; }
            set { this.lingualBandAngleRelativeToInsertionAxis = value; }
        }
        public ViewerObject CurveViewerObject
        {
            get
            {
                return this.curveViewerObject;
            }
        }

        public LingualBandProcessor()
            : base()
        {
            this.currentTooth = null;
            this.currentToothPart = null;
            this.leftCP = Vec3.NaN;
            this.rightCP = Vec3.NaN;
            this.lingualBandheight = 0f;
            this.lingualBandAngleRelativeToInsertionAxis = 0f;


            try
            {
                this.InteractivityRequired = true;
                this.ModifiesOnlyOnePart = true;
                this.MultithreadAction = false;
                this.JawMovementAllowed = false;
                this.ControlTypeName = "DentalProcessorControls.LingualBandProcessorControl";
            }

            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Restoration);
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Restoration);
        }
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Crown);
        }
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.LingualBandOffset, ConstructionParam.LingualBandHeight, ConstructionParam.LingualBandAngleRelativeToInsertionAxis);
        }
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                var tVRet = new List<Tooth>();

                // Once a tooth is cached, only it is returned, the base filter is skipped and
                // priority is left unchanged.
                if (this.currentTooth != null)
                {
                    tVRet.Add(this.currentTooth);
                    return tVRet;
                }

                List<Tooth> availableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                Tooth bestTooth = null;
                // Any priority beats this start value, so the first tooth always becomes
                // bestTooth, and the strict comparison keeps the earliest tooth on ties. Example:
                // priorities 0, 5, 5 select the second tooth.
                int bestPrio = -int.MaxValue;
                foreach( var t in availableTeeth)
                {
                    var p=0;
                    IsApplicableTooth(t, tryTeeth, ref p);
                    if( p>bestPrio)
                    {
                        bestPrio = p;
                        bestTooth = t;
                    }
                }

                // With no available teeth, bestTooth stays null and the empty list is returned.
                if(bestTooth!=null)
                {
                    availableTeeth.Clear();
                    availableTeeth.Add(bestTooth);
                }

                return availableTeeth;
            }

            // Null or empty input is returned as given.
            return tryTeeth;
        }
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            var p = GetPartToModify(t);

            // Teeth carrying NiTi edge or wire crimp parts, and abutment implants, are refused
            // outright.
            if (t.GetPartsOfTypes(ToothPartType.NiTiEdge | ToothPartType.WireCrimps).Count > 0) return false;

            if (t.ImplantType == DentalData.ImplantType.Abutment)
                return false;

            // When a part exists the result is null rather than true, and the preference travels
            // in toothPriority. It is 0 once this processor has marked the part, HighPriority
            // otherwise, and 0 when the wizard setting hides the step.
            if (p != null)
            {
                if (p.GetProcessorsUsed(this.GetType()))
                {
                    toothPriority = 0;
                }
                else
                {
                    toothPriority = this.HighPriority;

                    if (this.HighPriority > 0 && Config.ApplicationSettings.ShowLingualBandProcessorInWizard == false)
                        toothPriority = 0;
                }

                return null;
            }

            return false;
        }
        public override void FinalizeAction()
        {
            base.FinalizeAction();

            if (this.CurrentInputPart != null)
            {
                this.CurrentInputPart.SetProcessorsUsed(this.GetType());
                // A positive common angle parameter counts as the band forming the shape.
                var formingByLingualBand = this.GetCommonParameterForApplicableTeeth(ConstructionParam.LingualBandAngleRelativeToInsertionAxis) > 0;
                // The flag is false only when a control point is NaN or infinite and the angle is
                // not positive. Example: both points set gives true, left point NaN with angle 0
                // gives false, and left point NaN with angle 15 gives true.
                var wasLingualBandIfEmpty = !((this.leftCP.isNaN_Or_Infinity || this.rightCP.isNaN_Or_Infinity) && !formingByLingualBand);

                this.CurrentInputPart.SetMeshData_Int("LingualBandProcessor_ChangedSomething", wasLingualBandIfEmpty ? 1 : 0);
                
                if (wasLingualBandIfEmpty)
                {
                    // Thickness is checked against the first applicable tooth's abutment, and only
                    // when the band changed something.
                    var abmt = this.ApplicableTeeth[0].GetPartByType(ToothPartType.Abutment);
                    MinThicknessMarkerMaker.AssureThickness(this.CurrentInputPart, abmt);
                }
            }

            if (this.curveViewerObject != null)
                this.curveViewerObject.IsAddedToViewer = false;

        }
        public override void UndoAction()
        {
            base.UndoAction();
            // UpdateSpline runs after the base undo, as the control-point setters do after each
            // change.
            this.UpdateSpline();

        }

        public void ResetBoundaryCurve()
        {
            // Returning both points to NaN restores the unset state, which FinalizeAction reads as
            // no band unless the angle parameter is positive.
            this.leftCP = Vec3.NaN;
            this.rightCP = Vec3.NaN;
            this.UpdateSpline();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The curve is hidden inside try so that base disposal still runs if hiding
                // throws. The non-disposing path leaves the viewer untouched.
                try
                {
                    this.RemoveCurveFromViewer();
                }

                finally
                {
                    base.Dispose(true);
                }
            }

            else
                base.Dispose(false);
        }
        private void RemoveCurveFromViewer()
        {
            if (this.curveViewerObject != null)
                this.curveViewerObject.IsAddedToViewer = false;
        }
    }
}
