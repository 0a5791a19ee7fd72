using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalData;
using DentalServices;
using DentalBaseDotNet;

namespace DentalProcessors
{
    /// <summary>
    /// Used for selecting tooth colors
    /// </summary>
    public class ToothColorSelectionProcessor : DentalHelperLib.IProcessor
    {
        public ToothColorSelectionProcessor()
            : base()
        {
            this.JawMovementAllowed = false;
            // The control is given by its full type name as a string, so this must change if that
            // class is renamed or moved.
            this.ControlTypeName = "DentalProcessorControls.ToothColorSelectionProcessorControl";
        }

        /// <summary>
        /// Undo-Redo information
        /// </summary>
        public DentalHelperLib.UndoRedoControlInformation m_UndoRedoControlInformation;

        /// <summary>
        /// Called before teeth are added to the panel
        /// </summary>
        public override void FinalizeAction()
        {
            
        }

        /// <summary>
        ///  Returns list of parts that this Processor modifies
        /// </summary>
        /// <returns>List of parts</returns>
        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            return DentalData.ToothPartTypeCollection.PartsThatAreUsedForColorSelectionTool;
        }

        /// <summary>
        /// Returns list of parts that this processor needs to be able to modify
        /// </summary>
        /// <returns>List of parts</returns>
        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            // The input parts are the same as the modified parts, so changing the colour-selection
            // part set changes both.
            DentalData.ToothPartTypeCollection retVal = GetModifiedParts();

            return retVal;
        }

        /// <summary>
        /// Determines if this processor is applicable to the given tooth.
        /// </summary>
        /// <param name="t">Tooth to test</param>
        /// <param name="tryTeeth">Teeth that already were successfully tested against the current processor</param>
        /// <param name="toothPriority">If the tooth is not guaranteed to become modified by any processors, if this parameter is set to zero (or std::numeric_limits<int>::lowest() if you are feeling saucy), then the tooth won't be able to be modified</param>
        /// <returns>True, false or null</returns>
        public override bool? IsApplicableTooth(DentalData.Tooth t, List<DentalData.Tooth> tryTeeth, ref int toothPriority)
        {
            DentalData.ToothPart part = GetPartToModify(t);
            // Defaults to false, so a position whose part is missing or holds zero or several
            // teeth is rejected without asking the base class, and toothPriority is left
            // unchanged.
            bool? retVal = false;
            //makes sure there is actaully a tooth in this spot 
            if (part != null && part.Teeth.Count == 1)
            {
                // Only a position holding exactly one tooth reaches the base check, which may
                // still return true, false or null.
                retVal = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            }

            return retVal;
        }

        public override bool IsAvailableInImplantPlanning
        {
            get
            {
                return true;
            }
        }

        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get
            {
                return true;
            }
        }

        #region IDisposable Overrides

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {

                    // The field is nulled after disposal so a repeated Dispose call skips it.
                    if (m_UndoRedoControlInformation != null)
                    {
                        m_UndoRedoControlInformation.Dispose();
                        m_UndoRedoControlInformation = null;
                    }
                }
                finally
                {
                    // Runs in finally so the base class is disposed even if disposing the
                    // undo/redo data throws.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {

                    if (m_UndoRedoControlInformation != null)
                    {
                        m_UndoRedoControlInformation.Dispose();
                        m_UndoRedoControlInformation = null;
                    }
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
        #endregion IDisposable Members
    }
}
