/*
 * Lets a technician place a lingual band on the die abutment of an anatomic crown and then finish
 * the step for one tooth. The left and right control points start as NaN, meaning "not set", and
 * each setter rebuilds the spline. GetApplicableTeeth narrows the candidates to the single tooth
 * with the highest priority from IsApplicableTooth. Once currentTooth is cached, only that tooth
 * is returned. FinalizeAction marks the die abutment as processed and stores a changed flag,
 * running the minimum thickness check only when something changed. FinalizeAction and Dispose both
 * take the curve out of the viewer.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalNesting;
using DentalServices;

namespace DentalProcessors
{
    public partial class LingualBandProcessor : IProcessor
    {        
        #region Private data members
        //ViewerObject holding the calculated boundary curve.
		private ViewerObject curveViewerObject;
        private unsafe MeshCurveObject* curveObjectb;

        private Tooth currentTooth;
        private ToothPart currentToothPart;

		/// <summary>
		/// NaN or infinite control points are read by FinalizeAction as "no manual curve".
		/// </summary>
		private Vec3 leftCP;
		private Vec3 rightCP;
		private float lingualBandheight;
		private float lingualBandAngleRelativeToInsertionAxis;
		#endregion

		#region Properties
		public Tooth CurrentTooth
        {
            // The first tooth found is cached and returned on every later call.
            get
            {
                if (currentTooth != null)
                    return currentTooth;

                // With several teeth, the first one whose part is not yet marked as used by this
                // processor wins. If all are marked, the first applicable tooth stays selected.
                currentTooth = ApplicableTeeth[0];
                if (ApplicableTeeth.Count == 1)
                    return currentTooth;
                    

				foreach (Tooth tooth in ApplicableTeeth)
				{
					ToothPart partToModify = GetPartToModify(tooth);
					if (partToModify != null && partToModify.GetProcessorsUsed(GetType()) == false)
					{
						currentTooth = tooth;
						return currentTooth;
					}
				}
				return currentTooth;
            }
        }

        /// <summary>
        /// This is the die abutment of the selected tooth, and it is the part that FinalizeAction
        /// marks and checks.
        /// </summary>
        public ToothPart CurrentInputPart
        {
            get
            {
                if( CurrentTooth!=null)
                    return CurrentTooth[ToothPartType.DieAbutment];
                return null;
            }
        }

		/// <summary>
		/// Gets and sets the control point of the left lingual band curve.
		/// </summary>
		public Vec3 LeftControlPoint
		{
			get { return leftCP; }
			// Every assignment rebuilds the spline, so setting both points in turn rebuilds it
			// twice.
			set 
			{ 
				leftCP = value;			
				UpdateSpline();
			}
		}

		/// <summary>
		/// Gets and sets the control point of the right lingual band curve.
		/// </summary>
		public Vec3 RightControlPoint
		{
			get { return rightCP; }
			set 
			{ 
				rightCP = value;
				UpdateSpline();
			}
		}

		/// <summary>
		/// Gets and sets the height of the lingual band above the margin line.
		/// </summary>
		public float LingualBandHeight
		{
			get { return lingualBandheight; }
			set {lingualBandheight = value; }
		}

		/// <summary>
		/// Gets and sets the angles of the lingual band relative to the insertion axis.
		/// </summary>
		public float LingualBandAngleRelativeToInsertionAxis
		{
			get { return lingualBandAngleRelativeToInsertionAxis; }
			set {lingualBandAngleRelativeToInsertionAxis = value; }
		}

		/// <summary>
		/// Gets the ViewerObject of the calculated lingual band curve.
		/// </summary>
		public ViewerObject CurveViewerObject
		{ 
			get {return curveViewerObject;}
		}
		#endregion

		#region Constructor and destructor
		/// <summary>
		/// Both control points start unset, so a finalize without any editing records no change
		/// unless auto band is on.
		/// </summary>
		public LingualBandProcessor()
            : base()
        {			
            currentTooth = null;
            currentToothPart = null;

			leftCP = Vec3.NaN;
			rightCP = Vec3.NaN;
			lingualBandheight = 0;
			lingualBandAngleRelativeToInsertionAxis = 0;
							
            InteractivityRequired = true;
            ModifiesOnlyOnePart = true;
            MultithreadAction = false;
            JawMovementAllowed = false;
            ControlTypeName = "DentalProcessorControls.LingualBandProcessorControl";
        }

        /// <summary>
        /// Takes the curve out of the viewer without releasing it. Dispose calls this.
        /// </summary>
        private void azul()
        {
			if (curveViewerObject != null)
				curveViewerObject.IsAddedToViewer = false;
        }
        #endregion
      
        #region Virtual methods
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.DieAbutment);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
			return new ToothPartTypeCollection(ToothPartType.DieAbutment);
		}

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.AnatomicCrown);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.LingualBandProcessorRelief, ConstructionParam.LingualBandProcessorOn, ConstructionParam.AutoBandEnabled);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
			if (tryTeeth != null && tryTeeth.Count > 0)
			{
				List<Tooth> applicableTeeth = new List<Tooth>();
				// Once a tooth is cached, it is the only result, whatever teeth are tried.
				if (currentTooth != null)
				{
					applicableTeeth.Add(currentTooth);
					return applicableTeeth;
				}
				List<Tooth> t = base.GetApplicableTeeth(tryTeeth, ref priority);
				   
				Tooth tooth = null;
				// The strict comparison below keeps the earlier tooth on ties. For example, with
				// priorities 0, HighPriority and HighPriority, the second tooth is chosen. Any
				// priority, including 0, beats the start value.
				int toothPriority = int.MinValue + 1;
				foreach(Tooth currenttooth in t)
				{
					int currentPriority = 0;
					// Only the priority written by IsApplicableTooth is used here, and its return
					// value is ignored.
					IsApplicableTooth(currenttooth, tryTeeth, ref currentPriority);
					if (currentPriority>toothPriority)
					{
						toothPriority = currentPriority;
						tooth = currenttooth;
					}
				}
				// If the base returns no teeth, the empty list is returned as is.
				if (tooth!=null)
				{
					t.Clear();
					t.Add(tooth);
				}
				return t;
			}
			return tryTeeth;
        }

		/// <summary>
		/// Sets the priority to 0 if the lingual band is already present (used in taking over wizard) or
		/// disables the processor if the tooth is abutment.
		/// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
			ToothPart part = GetPartToModify(t);

			// Teeth carrying abutment plate markers or abutment crowns, ZTI_SMALL implants, and
			// teeth without a part to modify all return false. Otherwise the result is null and
			// only the priority varies.
			if (t.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.AbutmentPlateMarker, ToothPartType.AbutmentCrown)).Count > 0)
                return false;

			if (t.ImplantType == ImplantType.ZTI_SMALL)
                return false;

			if (part != null)
			{
				// Priority is 0 if this step already ran on the part. Otherwise it is
				// HighPriority, which drops to 0 when a positive value meets a disabled wizard
				// setting.
				if( part.GetProcessorsUsed(GetType()))
					toothPriority = 0;
				else
				{                  
					toothPriority = HighPriority;
					if (toothPriority > 0 && ApplicationSettings.ShowLingualBandProcessorInWizard == false)
						toothPriority = 0;
				}
				return null;
			}

            return false;
        }

		/// <summary>
		/// Marks the input part as processed, stores whether something changed and
		/// assures the minimum thickness.
		/// </summary>
		public override void FinalizeAction()
		{
			base.FinalizeAction();
			if (CurrentInputPart != null)
			{
				CurrentInputPart.SetProcessorsUsed(GetType());
				// A missing common parameter is read as 0, which means auto band is off.
				bool bAutoBand = (GetCommonParameterForApplicableTeeth(ConstructionParam.AutoBandEnabled) ?? 0) > 0; //could be different per tooth
                bool bChanged = true;
                // No change is recorded only when a control point is unset and auto band is off.
                // For example, leftCP NaN with auto band 0 stores 0, and the same with auto band 1
                // stores 1.
                if (leftCP.isNaN_Or_Infinity || rightCP.isNaN_Or_Infinity)
                    if (!bAutoBand)
						bChanged = false;
				CurrentInputPart.SetMeshData_Int("LingualBandProcessor_ChangedSomething", (bChanged == true ? 1 : 0));
				if (bChanged)
				{
					// The die margin of the first applicable tooth is passed along with the die
					// abutment to the thickness check.
					ToothPart partToModify = ApplicableTeeth[0].GetPartByType(ToothPartType.DieMargin);

					 MinThicknessMarkerMaker.AssureThickness(CurrentInputPart, partToModify, null, null);
				}	
			}								
			// The curve is hidden even when there is no input part.
			if (curveViewerObject != null)
				curveViewerObject.IsAddedToViewer = false;
		}

        public override void UndoAction()
        {
            base.UndoAction();
			// Rebuilds the spline after the base undo, so the display follows the restored state.
			UpdateSpline();
        }

        #endregion

        #region public methods
        /// <summary>
        /// Marking both points unset means a later finalize records no change unless auto band is
        /// on.
        /// </summary>
        public void ResetBoundaryCurve()		
        {
			leftCP = Vec3.NaN;
            rightCP = Vec3.NaN;
            UpdateSpline();
		}
        #endregion

		#region Protected members
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The return skips the base.Dispose(false) call below, while the finally block
				// still runs base.Dispose(true) even if hiding the curve throws.
				try
				{
					azul();
					return;
				}
				finally
				{
					base.Dispose(true);
				}
			}
			base.Dispose(false);
		}
		#endregion
	}
}
