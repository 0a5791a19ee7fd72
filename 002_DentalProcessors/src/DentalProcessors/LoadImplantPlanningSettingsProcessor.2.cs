/*
 * Sets up a settings loading step for implant planning that has no control type, needs no
 * interaction and runs single-threaded. GetApplicableTeeth returns an empty list for any input, so
 * the step is never offered for any tooth. It reports that it does not critically influence output
 * data. Disposal sends both paths through an empty DynFinalizer and then always to the base
 * Dispose.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using DentalHelperLib;
using DentalData;
using static DentalData.Config;
using DentalBaseDotNet;


namespace DentalProcessors
{
    public class LoadImplantPlanningSettingsProcessor : ImplantPlanningProcessorBase
    {
        public LoadImplantPlanningSettingsProcessor()
        {
            // Becomes false only after every setting is assigned. A throw leaves it true, so the
            // base is disposed before the exception propagates.
            bool exceptionErrorOccurred = true;
            try
            {
                ControlTypeName = null;
                m_DongleModuleID = 11;
                InteractivityRequired = false;
                MultithreadAction = false;
                exceptionErrorOccurred = false;
            }
            finally
            {
                if (exceptionErrorOccurred)
                    base.Dispose(true);
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            return new List<Tooth>();
        }

        private void DynDestructor()
        {
            DynFinalizer();
        }

        private void DynFinalizer()
        {
        }

        public override bool IsCriticallyInfluencingOutputData
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The finally blocks make the base disposal run with the matching flag even if the local
        /// step throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    DynDestructor();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    DynFinalizer();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
