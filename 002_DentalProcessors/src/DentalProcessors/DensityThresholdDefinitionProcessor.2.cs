/*
 * Sets up a density threshold step that is never offered for any tooth, because GetApplicableTeeth
 * returns an empty list whatever it is given. The constructor sets the control type name, module
 * ID 11 and single-threaded action. Disposal sends both the explicit and the finalizer path
 * through the empty DynFinalizer before handing off to the base Dispose.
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
    /// <summary>
    /// Defines the density threshold for the implant planning.
    /// </summary>
    public class DensityThresholdDefinitionProcessor : ImplantPlanningProcessorBase
    {
        public DensityThresholdDefinitionProcessor()
        {
            // Starts true and turns false only after every setting is assigned. If an assignment
            // throws, the finally block disposes the base before the exception propagates.
            bool exceptionErrorOccurred = true;
            try
            {
                ControlTypeName = "DentalProcessorControls.DensityThresholdDefinitionProcessorControl";
                m_DongleModuleID = 11;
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
        /// A_0 is true for explicit disposal and false on the finalizer path. Each branch calls the
        /// base Dispose in a finally block, so it runs even if the local cleanup throws.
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
