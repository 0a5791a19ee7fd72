/*
 * Newer duplicate-denture margin step that takes the denture jaw as input and reports the jaw,
 * both margins and the entire denture as parts it changes. PrepareAction stores undo state and
 * records the first applicable tooth's arch for wizard back navigation. A watchdog for async
 * operations can be attached.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
    public class DuplicateDentureMarginProcessor : DentalHelperLib.IProcessor, IProcessorWithWatchDog
    {



        public DuplicateDentureMarginProcessor()
        {
            ControlTypeName = "DentalProcessorControls.DuplicateDenture.DuplicateDentureMarginProcessorControl";
            base.AsyncSettings.RenderCopiesForModifiedParts =false;
        }


        #region dataformat management
        public const string JawCreatedMeshData = "DuplicateDentureJawCreated";

        public const string JawCreatedFromPartTypeMeshData = "DuplicateDentureJawCreatedFromPartType";

        #endregion


        #region Methods


       
        /// <summary>
        /// The undo backups are stored before logging. ApplicableTeeth must hold at least one tooth
        /// because element 0 is read, and its IsUpper value is kept even when null.
        /// </summary>
        public override void PrepareAction()
        {
            UndoActionStoreBackup(false);
            UndoActionStoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts();
           
            base.LogPrepareActionCall();

            _forceRunOnUpperForWizardBack = ApplicableTeeth[0].IsUpper;
        }


        private System.Nullable<bool> _forceRunOnUpperForWizardBack;




        public System.Nullable<DentalBaseDotNet.Vec3> LastOcclusalAxisForWizardBack;



      


        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.JawDenture);
        }


       
 


       

        /// <summary>
        /// Unlike the older margin processor, this list includes the JawDenture input itself as a
        /// modified part.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.JawDenture, ToothPartType.PreparationMargin, ToothPartType.DuplicateDentureMargin, ToothPartType.EntireDenture });
        }




      
      

     
        DentalBaseDotNet.AsyncOperationWatchDog _watchDog;







        /// <summary>
        /// Get and set read and write _watchDog directly, with no checks.
        /// </summary>
        public virtual DentalBaseDotNet.AsyncOperationWatchDog WatchDog { get => _watchDog; set => _watchDog = value; }





        public interface SplineGetControlPoints
        {
            List<DentalBaseDotNet.Vec3> GetControlPoints();
        }

        #endregion


      

      
    }
}
