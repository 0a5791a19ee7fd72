/*
 * Releases the connector's cache and event subscriptions on dispose and reacts to changes on the
 * two teeth and on their connected parts. A mesh change on either part triggers a connector
 * update. A tooth change registers or drops the subscriptions when this connector is added to or
 * removed from a tooth, and picks the connected part again for the tooth that changed.
 */
using System;
using System.Windows.Forms;

using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalHelper;
using DentalData;
using System.Runtime.InteropServices.ComTypes;

namespace DentalProcessors
{
    public partial class ConnectorPart
    {
        /// <summary>
        /// The cache is dropped before the subscriptions are removed; both calls also run from the
        /// finalizer path of Dispose.
        /// </summary>
        private void ReleaseConnectorResources()
        {
            this.DeletePrecalculatedCaches();
            this.UnregisterMeshModifiedEvents();
        }

        private void DisposeManaged()
        {
            this.ReleaseConnectorResources();
        }

        public void part_MeshModified(object sender, OnToothPartChangedEventArgs e)
        {
            // Every mesh modification on either part starts a full update without a watchdog.
            this.UpdateConnector(null);
        }

        public void tooth_Changed(object sender, ChangedEventArgs e)
        {
            Exception exc = null;
            try
            {
                // Only add or remove notices about this connector change the subscriptions. Errors
                // here are reported and do not stop the part check below.
                if (e != null && object.ReferenceEquals(e.Part, this))
                {
                    if (e.WasAdded != null)
                    {
                        if (e.WasAdded.Value)
                        {
                            this.RegisterMeshModifiedEvents();
                        }
                        else
                        {
                            this.DeletePrecalculatedCaches();

                            this.UnregisterMeshModifiedEvents();
                        }
                    }
                }
            }
            catch (Exception exc2)
            {
                exc = exc2;
                ErrorReporting.HandleException(exc, true);
            }
            
            // With both parts set and this connector alive, the part is picked again for whichever
            // tooth sent the change. A new part moves the mesh handler, resets that side's center
            // to NaN and updates the connector. No part left removes the connector from both
            // teeth.
            if (this.m_part1 != null && this.m_part2 != null && !this.IsDisposedViewerObject)
            {
                if (object.ReferenceEquals(sender, m_tooth1))
                {
                    ToothPart m_part1 = ConnectorPart.GetToothPartToBeConnected(this.m_tooth1);
                    if (!object.ReferenceEquals(m_part1, this.m_part1))
                    {
                        this.m_part1.OnToothPartMeshModified -= this.part_MeshModified;
                        this.m_part1 = m_part1;
                        if (m_part1 != null)
                        {
                            m_part1.OnToothPartMeshModified += this.part_MeshModified;
                            
                            this.m_Center1 = Vec3.NaN;
                            this.UpdateConnector(null);
                        }
                        else
                        {
                            this.DeletePrecalculatedCaches();
                            this.UnregisterMeshModifiedEvents();
                            this.m_tooth1.RemovePart(this);
                            this.m_tooth2.RemovePart(this);
                        }
                    }
                }
                if (object.ReferenceEquals(sender, m_tooth2))
                {
                    ToothPart m_part2 = ConnectorPart.GetToothPartToBeConnected(this.m_tooth2);
                    if (!object.ReferenceEquals(m_part2, this.m_part2))
                    {
                        this.m_part2.OnToothPartMeshModified -= this.part_MeshModified;
                        this.m_part2 = m_part2;
                        if (m_part2 != null)
                        {
                            m_part2.OnToothPartMeshModified += this.part_MeshModified;
                            this.m_Center2 = Vec3.NaN;
                            this.UpdateConnector(null);
                        }
                        else
                        {
                            this.DeletePrecalculatedCaches();
                            this.UnregisterMeshModifiedEvents();
                            this.m_tooth1.RemovePart(this);
                            this.m_tooth2.RemovePart(this);
                        }
                    }
                }
            }
            else
            {
                // A missing part or a disposed connector detaches it from both teeth, skipping a
                // null tooth.
                this.DeletePrecalculatedCaches();
                this.UnregisterMeshModifiedEvents();
                if (this.m_tooth1 != null)
                {
                    this.m_tooth1.RemovePart(this);
                }
                if (this.m_tooth2 != null)
                {
                    this.m_tooth2.RemovePart(this);
                }
            }
        }
    }
}
