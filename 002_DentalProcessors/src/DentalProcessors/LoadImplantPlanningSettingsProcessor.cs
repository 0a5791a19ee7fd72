/*
 * Declares an implant-planning processor with no UI control, tied to the ImplantPlanningCore
 * dongle module. It needs no interactivity, runs single-threaded, claims no teeth and reports that
 * it does not critically influence output data.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Drawing;
using Color = System.Windows.Media.Color;

namespace DentalProcessors
{
    public class LoadImplantPlanningSettingsProcessor : ImplantPlanningProcessorBase
    {
        public LoadImplantPlanningSettingsProcessor()
        {
            // A null control type name means this processor names no control.
            ControlTypeName = null;
            m_DongleModuleID = (int)DongleModule.ImplantPlanningCore;
            InteractivityRequired = false;
            MultithreadAction = false;
        }
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Returns a new empty list on every call and leaves priority unchanged.
            return new List<Tooth>();
        }
        public override bool IsCriticallyInfluencingOutputData => false;

        #region IDisposable Members

        /// <summary>
        /// Both try blocks are empty, so each branch just forwards its disposing flag to the base
        /// class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {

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

                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        #endregion
    }
}
