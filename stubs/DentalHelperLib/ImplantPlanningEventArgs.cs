// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningEventArgs (an implant planning view
// was opened or closed); not the host's code.
using System;

namespace DentalHelperLib
{
    public class ImplantPlanningEventArgs : EventArgs
    {
        public ImplantPlanningEventArgs(ImplantPlanningView view)
        {
            ipv = view;
        }

        /// <summary>The view.</summary>
        public ImplantPlanningView ipv;
    }
}
