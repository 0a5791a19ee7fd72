/*
 * Static rules that turn a tooth-to-tooth connection mode into a yes or no, used by
 * IsToothToToothOn to decide whether two teeth are connected directly.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;

using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalHelper;
using DentalData;

namespace DentalProcessors
{
    public partial class ConnectorPart : ToothPart
    {
        /// <summary>
        /// Exactly three modes count as preferring a direct tooth-to-tooth connection; every other
        /// mode, including Default and Unknown, returns false.
        /// </summary>
        public static bool IsConnectToothToToothDirectlyPreferred(ConnectToothToToothDirectlyMode cpm)
        {
            switch(cpm)
            {
                case ConnectToothToToothDirectlyMode.ToothToToothWithPossiblyUserConstraintsActive:
                case ConnectToothToToothDirectlyMode.ToothToToothForceOnWithUserConstraintsDeactivated:
                case ConnectToothToToothDirectlyMode.ToothToToothForceOnAndEnableToothToToothConnectorThroughThickness:
                    return true;
                
                default:
                    return false;
            }
        }

        /// <summary>
        /// Applies only when the full-denture preference setting is on. It is then true when the
        /// passed mode is Default or the raw construction parameter of tooth t reads as Default.
        /// </summary>
        public static bool IsToothToToothPreferredWhileModeIsDefaultAndCaseIsFullDenture(ConnectToothToToothDirectlyMode cpm, Tooth t)
        {
            if (Config.ApplicationSettings.TotalProsthesisBridgeConnectorPreferToothToTooth)
            {
                if (cpm == ConnectToothToToothDirectlyMode.Default || (ConnectToothToToothDirectlyMode.Default == t.GetConstructionParamAsEnum<ConnectToothToToothDirectlyMode>(ConstructionParam.ConnectToothToToothDirectlyMode, ConnectToothToToothDirectlyMode.Default)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
