/*
 * Exposes the wanted connector sizes and size type as construction parameters of tooth 1, so they
 * live on the tooth rather than on the connector mesh and every getter and setter needs tooth 1 to
 * be set.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalHelper;
using DentalHelper.MeshAdapterOperations;


namespace DentalProcessors
{
    public partial class ConnectorPart
    {
        public double ConnectorArea
        {
            get
            {
                // Reads the protected area parameter; a missing value comes back as whatever
                // GetConstructionParam returns, which RestoreConnectorBackupFromMeshMetaData
                // compares against the stored wanted area.
                double connectorArea = this.m_tooth1.GetConstructionParam(ConstructionParam.BridgeConnectorAreaProtected, false);
                return connectorArea;
            }

            set
            {
                this.m_tooth1.SetConstructionParam(ConstructionParam.BridgeConnectorAreaProtected, value);
            }
        }

        public double ConnectorWidth
        {
            get
            {
                double connectorWidth = this.m_tooth1.GetConstructionParam(ConstructionParam.BridgeConnectorWidth, false);
                return connectorWidth;
            }

            set
            {
                this.m_tooth1.SetConstructionParam(ConstructionParam.BridgeConnectorWidth, value);
            }
        }

        public double ConnectorHeight
        {
            get
            {
                double connectorHeight = this.m_tooth1.GetConstructionParam(ConstructionParam.BridgeConnectorHeight, false);
                return connectorHeight;
            }

            set
            {
                this.m_tooth1.SetConstructionParam(ConstructionParam.BridgeConnectorHeight, value);
            }
        }

        public ConnectorSizeType ConnectorSizeType
        {
            get
            {
                // When the force setting is on, AreaAndWidthAndHeight is returned whatever is
                // stored. Otherwise NaN or 0 gives AreaOnly, exactly 2 gives
                // AreaAndWidthAndHeight, and any other value, for example 1 or 3.5, gives
                // WidthAndHeightOnly.
                double theVal = this.m_tooth1.GetConstructionParam(ConstructionParam.BridgeConnectorSizeType, false);
                if (Config.ApplicationSettings.BridgeConnectorForceBothAreaAndWidthAndHeight)
                {
                    return ConnectorSizeType.AreaAndWidthAndHeight;
                }
                else
                {
                    if (!double.IsNaN(theVal) && theVal != 0.0)
                    {
                        if ((theVal == 2.0))
                        {
                            return ConnectorSizeType.AreaAndWidthAndHeight;
                        }
                        else
                        {
                            return ConnectorSizeType.WidthAndHeightOnly;
                        }
                    }
                    else
                    {
                        return ConnectorSizeType.AreaOnly;
                    }
                }
            }

            set
            {
                // Stores the enum's integer value as a double; while the force setting is on, the
                // getter ignores what was written here.
                this.m_tooth1.SetConstructionParam(ConstructionParam.BridgeConnectorSizeType, (double)(int)value);
            }
        }
    }
}
