/*
 * Declares an implant-planning processor whose UI control is named by a type-name string and which
 * is tied to the ImplantPlanningCore dongle module. It runs single-threaded, claims no teeth and
 * reports that it does not critically influence output data.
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
    public class DensityThresholdDefinitionProcessor : ImplantPlanningProcessorBase
    {
        public DensityThresholdDefinitionProcessor()
        {
            // The control is given as a fully qualified string, so the compiler does not check it
            // against any control class.
            ControlTypeName = "DentalProcessorControls.DensityThresholdDefinitionProcessorControl";
            m_DongleModuleID = (int)DongleModule.ImplantPlanningCore;
            MultithreadAction = false;
        }
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Returns a new empty list on every call, whatever tryTeeth holds, and leaves priority
            // unchanged.
            return new List<Tooth>();
        }
        public override bool IsCriticallyInfluencingOutputData => false;

        #region IDisposable Members

        /// <summary>
        /// Both try blocks are empty, so each branch only passes its own disposing flag on to the
        /// base class.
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
