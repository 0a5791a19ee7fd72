/*
 * Places, refreshes and checks the connectors that join neighbouring teeth of a bridge, as one
 * processor in a shared processor framework. GetApplicableTeeth picks the tooth pairs to connect
 * and sets a priority from the codes that IsPossiblyApplicable returns. UndoActionStoreBackup
 * records connector meshes and each tooth's ConnectToMesialNeighbor flag before changes are made.
 * UndoAction then removes the connectors listed in m_AddedConnectors and restores those backups.
 * UpdateConnectors and RecreateConnectors hand teeth to per-tooth workers on several threads.
 * Static checks split bridges into segments with GetBridgeSegments and compare connector size,
 * bridge length and unit count against construction parameters and implant limits.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalServices;

#endregion

namespace DentalProcessors
{
    /// <summary>
    /// Creates connectors between all connected teeth in a bridge.
    /// </summary>
    public partial class ConnectorProcessor : IProcessor, IProcessorWithWatchDog
    {
        /// <summary>
        /// Backing store of WatchDog. PrepareAction resets its progress counters, UpdateConnectors
        /// raises its step count to the number of connectors, and new connectors and tooth-to-tooth
        /// dummies receive it.
        /// </summary>
        private AsyncOperationWatchDog _watchDog;

        /// <summary>
        /// Released when the processor is disposed: ReleaseResources disposes it if it is set and
        /// then clears it.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation;

        /// <summary>
        /// Backing store of BridgeConstraintsData. When the chair-side test setting is on,
        /// CheckConnectorSizeConstraints appends the measured area, width and height values to an
        /// object of this type.
        /// </summary>
        public OutputForAutoTestSystemHelper.BridgeConstraintsData _bridgeConstraintsData;

        /// <summary>
        /// Connectors created during this run. UndoAction removes and disposes every entry and then
        /// empties the list. AddToAddedConnectors keeps the entries unique, and ConnectTheseTeeth
        /// does not add to it by itself.
        /// </summary>
        public List<ToothPart> m_AddedConnectors;

        /// <summary>
        /// Connectors that already existed and whose state UndoActionStoreBackup saved. The list is
        /// created lazily there, so it stays null until the first backup. UndoAction restores each
        /// entry from its mesh metadata.
        /// </summary>
        public List<ConnectorPart> m_ExistingConnector;

        /// <summary>
        /// Tooth-to-tooth connectors whose dummy could not be created in the latest
        /// UpdateConnectors call. That method clears the list before each run, so it only reflects
        /// the most recent update.
        /// </summary>
        public List<ToothPart> partsWithToothToToothError;

        /// <summary>
        /// True if the virtual gingiva on the jaw is present.
        /// </summary>
        public bool VirtualGingivaPresent;

        /// <summary>
        /// Tooth pairs whose connector was removed during this processor's run.
        /// WasDeletedByThisProcessorDuringItsRuntime matches a pair in either order, and
        /// GetApplicableTeeth uses this to keep offering such a pair even when nothing else
        /// requests it.
        /// </summary>
        public List<KeyValuePair<Tooth, Tooth>> deletedConnectors;

        /// <summary>
        /// When true, GetApplicableTeeth offers a tooth pair even if no connector is requested,
        /// present or recently deleted. It also skips the exclusion for teeth that share one
        /// gingiva.
        /// </summary>
        public bool OverrideConnectorPresets;

        /// <summary>
        /// Snapshot of each applicable tooth's ConnectToMesialNeighbor flag. UndoActionStoreBackup
        /// writes it and UndoAction writes it back to the teeth. GetApplicableTeeth also treats a
        /// stored true as a request to connect the tooth to its mesial neighbour.
        /// </summary>
        protected readonly Dictionary<Tooth, bool> ConnectToMesialNeighborBackup;

        /// <summary>
        /// Raw flag behind IsInsideConnectorProcessorControl. The property reports it only while
        /// the old backup behaviour setting is off.
        /// </summary>
        protected bool _insideConnectorProcessorControl;

        /// <summary>
        /// Constructor for the connectorprocessor.
        /// </summary>
        public ConnectorProcessor()
        {
            // These collections are created before the try block, so they exist even if a later
            // setup step throws and the base is disposed.
            partsWithToothToToothError = new List<ToothPart>();
            VirtualGingivaPresent = false;
            deletedConnectors = new List<KeyValuePair<Tooth, Tooth>>();
            ConnectToMesialNeighborBackup = new Dictionary<Tooth, bool>();
            _insideConnectorProcessorControl = false;
            // constructed becomes true only after every setting below has been applied. If any
            // step throws, the finally block disposes the base before the exception leaves the
            // constructor.
            bool constructed = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.ConnectorProcessorControl";
                ModifiesOnlyOnePart = false;
                // With MultithreadAction on, UpdateConnectors and RecreateConnectors pass
                // NumberOfMaximumThreadsIgnoringCPUCount as the thread limit; otherwise they pass
                // 0.
                MultithreadAction = true;
                m_AddedConnectors = new List<ToothPart>();
                OverrideConnectorPresets = false;
                DisableApplicableTeethCaching = true;
                ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = false;
                AsyncSettings.EnableCancel = true;
                GC.KeepAlive(this);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Called from Dispose(true). Managed cleanup here is the same work that ReleaseResources
        /// does.
        /// </summary>
        private void DisposeManagedResources()
        {
            ReleaseResources();
        }

        /// <summary>
        /// Drops the connector lists and the deletion record, and empties
        /// ConnectToMesialNeighborBackup, which is readonly and so is cleared rather than replaced.
        /// It also disposes the undo/redo information. Afterwards the lists are null, so methods
        /// that iterate them, such as UndoAction, must not run after disposal.
        /// </summary>
        private void ReleaseResources()
        {
            m_AddedConnectors = null;
            m_ExistingConnector = null;
            partsWithToothToToothError = null;
            deletedConnectors = null;
            ConnectToMesialNeighborBackup.Clear();
            ((IDisposable)m_UndoRedoControlInformation)?.Dispose();
            m_UndoRedoControlInformation = null;
        }

        /// <summary>
        /// Returns true if the connector between the given teeth was deleted by this processor control during its runtime.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool WasDeletedByThisProcessorDuringItsRuntime(Tooth t1, Tooth tMesial)
        {
            // A null or empty record means no connector was deleted, so the answer is false.
            // Otherwise each stored pair is compared by reference in both orders. For example, a
            // stored pair (A, B) matches a query for (B, A).
            if (deletedConnectors != null && deletedConnectors.Count != 0)
            {
                for (int i = 0; i < deletedConnectors.Count; i++)
                {
                    if (object.ReferenceEquals(deletedConnectors[i].Key, t1) && object.ReferenceEquals(deletedConnectors[i].Value, tMesial))
                    {
                        return true;
                    }

                    if (object.ReferenceEquals(deletedConnectors[i].Value, t1) && object.ReferenceEquals(deletedConnectors[i].Key, tMesial))
                    {
                        return true;
                    }
                }
            }

            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// True when the tooth has a mesial neighbour, its Bridge_ConnectorOnGingivaHeightSmaller
        /// parameter is not exactly -1, and ToothConnectedToMesialNeighborByGingiva finds both
        /// teeth near their gingiva. The gingiva test here does not require both teeth to share one
        /// gingiva part.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CanMesialToothBeConnectedViaVirtualGingivaOnly(Tooth tooth)
        {
            if (tooth.MesialNeighbor == null)
            {
                return false;
            }

            bool result = false;
            // A value of -1 for this parameter turns off the gingiva-only route for this tooth,
            // whatever its geometry.
            if (tooth.GetConstructionParam(ConstructionParam.Bridge_ConnectorOnGingivaHeightSmaller, false) == -1d)
            {
                return false;
            }

            result = ToothConnectedToMesialNeighborByGingiva(tooth, false);
            return result;
        }

        /// <summary>
        /// Tests whether a tooth and its mesial neighbour both touch a gingiva. Each side prefers
        /// its virtual gingiva and falls back to its gingiva. With connectedbysamepart true, both
        /// sides must resolve to the same gingiva object. The result is true only when
        /// GingivaPartHelper.IsPointNearGingiva, called with the same arguments for both sides,
        /// accepts each tooth's part to be connected against that tooth's own gingiva mesh.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe static bool ToothConnectedToMesialNeighborByGingiva(Tooth t, [MarshalAs(UnmanagedType.U1)] bool connectedbysamepart)
        {
            Tooth mesialTooth = t.MesialNeighbor;
            if (mesialTooth == null)
            {
                return false;
            }

            ToothPart gingiva = t[ToothPartType.VirtualGingiva];
            if (gingiva == null)
            {
                gingiva = t[ToothPartType.Gingiva];
            }

            ToothPart mesialGingiva = mesialTooth[ToothPartType.VirtualGingiva];
            if (mesialGingiva == null)
            {
                mesialGingiva = mesialTooth[ToothPartType.Gingiva];
            }

            // Applies only when t carries a resin prosthetic tooth and the delete-in-gingiva
            // setting is on. Either side that still has no gingiva then falls back to its
            // prosthetic tooth set.
            if (Config.ApplicationSettings.TotalProsthesisBridgeConnectorAllowDeleteInGingivaShapeFeature && t[ToothPartType.TotalProsthesisProstheticMonoblock_ProstheticToothFromResin] != null)
            {
                if (gingiva == null)
                {
                    gingiva = t[ToothPartType.TotalProsthesisProstheticMonoblock_ProstheticToothSet];
                }

                if (mesialGingiva == null)
                {
                    mesialGingiva = mesialTooth[ToothPartType.TotalProsthesisProstheticMonoblock_ProstheticToothSet];
                }
            }

            bool result = false;
            ToothPart toBeConnected = ConnectorPart.GetToothPartToBeConnected(t);
            ToothPart mesialToBeConnected = ConnectorPart.GetToothPartToBeConnected(mesialTooth);
            // Without a gingiva on either side, the result stays false.
            if (gingiva != null && mesialGingiva != null && toBeConnected != null && mesialToBeConnected != null)
            {
                if (!connectedbysamepart || gingiva.Equals(mesialGingiva))
                {
                    // All four meshes have the jaw matrix applied before any mesh pointer is taken
                    // for the nearness tests. The second test runs only when the first one passes.
                    gingiva.ApplyTransformationToMeshUsingJawMatrix();
                    mesialGingiva.ApplyTransformationToMeshUsingJawMatrix();
                    toBeConnected.ApplyTransformationToMeshUsingJawMatrix();
                    mesialToBeConnected.ApplyTransformationToMeshUsingJawMatrix();
                    IMesh* gingivaMesh = (IMesh*)((ViewerObject)gingiva).GetMesh();
                    if (GingivaPartHelper.IsPointNearGingiva((IMesh*)((ViewerObject)toBeConnected).GetMesh(), gingivaMesh, 0L, 0.5f))
                    {
                        IMesh* mesialGingivaMesh = (IMesh*)((ViewerObject)mesialGingiva).GetMesh();
                        result = GingivaPartHelper.IsPointNearGingiva((IMesh*)((ViewerObject)mesialToBeConnected).GetMesh(), mesialGingivaMesh, 0L, 0.5f);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the construction parameters this processor may change: connector size limits,
        /// options for connectors on gingiva, connector repositioning offsets and rotation, and
        /// torque detection.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(new ConstructionParam[]
            {
                ConstructionParam.Bridge_AreaMaximum,
                ConstructionParam.Bridge_ThicknessMaximum,
                ConstructionParam.Bridge_WidthMaximum,
                ConstructionParam.Bridge_HeightMaximum,
                ConstructionParam.Bridge_ConnectorOnGingivaHeightSmaller,
                ConstructionParam.Bridge_HeightRequired,
                ConstructionParam.Bridge_WidthRequired,
                ConstructionParam.Bridge_ConnectorOnGingivaPossible,
                ConstructionParam.BridgeConnectorRepositioning_Enabled,
                ConstructionParam.BridgeConnectorRepositioning_OffsetMesial,
                ConstructionParam.BridgeConnectorRepositioning_OffsetDistal,
                ConstructionParam.BridgeConnectorRepositioning_OffsetOcclusal,
                ConstructionParam.BridgeConnectorRepositioning_OffsetLingual,
                ConstructionParam.BridgeConnectorRepositioning_Rotation,
                ConstructionParam.Bridge_DetectTorque,
                ConstructionParam.BridgeConnectorRepositioning_BridgeConnectorDoNotOffset
            });
        }

        /// <summary>
        /// Connectors are the only part type this processor reports as modified directly.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Connector);
        }

        /// <summary>
        /// Crown borders count as modified indirectly only when the crown border safety interface
        /// setting is on; otherwise the returned collection is empty.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection();
            if (Config.ApplicationSettings.BridgeConnectorUseCrownBorderSafetyInterface)
            {
                ((List<ToothPartType>)toothPartTypeCollection).Add(ToothPartType.CrownBorder);
            }

            GC.KeepAlive(this);
            return toothPartTypeCollection;
        }

        /// <summary>
        /// searches for connectors (ToothParts) that are shared by both teeth
        /// </summary>
        /// <param name="t1">the first tooth</param>
        /// <param name="t2">the second tooth</param>
        public static ToothPart GetCommonConnector(Tooth t1, Tooth t2)
        {
            // Compares every connector of t1 with every connector of t2 by reference. It returns
            // the first connector that both teeth hold, or null if none is shared. The cost grows
            // with the product of the two counts.
            foreach (ToothPart firstConnector in t1.GetAllPartsByType(ToothPartType.Connector))
            {
                foreach (ToothPart secondConnector in t2.GetAllPartsByType(ToothPartType.Connector))
                {
                    if (object.ReferenceEquals(firstConnector, secondConnector))
                    {
                        return firstConnector;
                    }
                }
            }

            return null;
        }

        /// <summary>
        ///     GetBridgeSegments searches for the Segments belonging to the given teeth and collects ALL connectors that can
        ///     appear between the teeth and collects ALL teeth belonging to the segment.
        /// </summary>
        public static List<List<ToothPart>> GetBridgeSegments(List<Tooth> teeth, List<KeyValuePair<List<Tooth>, BridgeType>> actualbridge, List<List<Tooth>> pillars, [MarshalAs(UnmanagedType.U1)] bool ignore_connectors)
        {
            // segmentBeganAtFreeEnd is true when the open segment began on a tooth without a crown top at the start
            // of the bridge. center stays NaN until a start point is found. segmentTeeth collects the
            // teeth without a crown top in the open segment, and pillarTeeth that segment's pillar teeth.
            bool previousToothHadNoCrownTop = false;
            ToothPart bridgebegin = null;
            bool segmentBeganAtFreeEnd = false;
            Vec3 center = Vec3.NaN;
            Tooth previousTooth = teeth[0];
            List<Tooth> segmentTeeth = new List<Tooth>();
            List<Tooth> pillarTeeth = new List<Tooth>();
            List<List<ToothPart>> segmentEnds = new List<List<ToothPart>>();
            // Parts that can serve as the start or end of a segment when the bridge begins or ends
            // with a tooth that has no crown top. The last such part returned for the tooth is
            // used.
            ToothPartType[] types = new ToothPartType[5]
            {
            ToothPartType.Abutment,
            ToothPartType.RetainerTooth,
            ToothPartType.Retention,
            ToothPartType.TeethImplant,
            ToothPartType.Implant
            };
            ToothPartTypeCollection specialcases = new ToothPartTypeCollection(types);
            // Walks the teeth in the given order. Teeth with a crown top, bridge extension crown
            // top or connector crown top are pillars that may close the open segment; other teeth
            // join it. Each closed segment adds its inner teeth with a type to actualbridge, its
            // pillars to pillars and a begin/end part pair to the result, so the three lists stay
            // index-aligned. Example: crowned A, pontic B and crowned C give ([B],
            // FreehangingBridge), [A, C] and [begin, end]. Here begin and end are the A–B and B–C
            // connectors if those are shared.
            foreach (Tooth currentTooth in teeth)
            {
                bool toothHasNoCrownTop = true;
                foreach (ToothPart part in currentTooth.Parts)
                {
                    // A tooth with several crown-top-type parts runs this block once per part, so
                    // it can appear more than once in pillarTeeth.
                    if (part.PartType == ToothPartType.CrownTop || part.PartType == ToothPartType.BridgeExtensionCrownTop || part.PartType == ToothPartType.ConnectorCrownTop)
                    {
                        toothHasNoCrownTop = false;
                        pillarTeeth.Add(currentTooth);
                        // A segment closes in three cases: the previous tooth lacked a crown top;
                        // this tooth is not adjacent to the previous one and is not the first
                        // tooth; or the previous tooth is itself a pillar other than this tooth.
                        // The very first pillar meets none of these conditions and only opens a
                        // segment.
                        if (previousToothHadNoCrownTop || (!currentTooth.IsNeighbor(previousTooth, false) && !currentTooth.Equals(teeth[0])) || (previousTooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.CrownTop, ToothPartType.BridgeExtensionCrownTop, ToothPartType.ConnectorCrownTop)).Count > 0 && !currentTooth.Equals(previousTooth)))
                        {
                            _ = currentTooth.Center.Value;
                            ToothPart segmentEnd = part;
                            List<ToothPart> segmentBeginAndEnd = new List<ToothPart>();
                            // bridgebegin holds the start part set when the previous pillar or
                            // leading tooth was handled. Its tooth's connectors are compared with
                            // those on the segment's inner teeth.
                            List<ToothPart> beginToothConnectors = bridgebegin.Tooth.GetAllPartsByType(ToothPartType.Connector);
                            List<ToothPart> endToothConnectors = part.Tooth.GetAllPartsByType(ToothPartType.Connector);
                            // A connector on an inner tooth that is shared with the start tooth
                            // replaces the start part, unless the segment began at a leading tooth
                            // without a crown top. A connector shared with this pillar replaces
                            // the end part. With ignore_connectors, the crown parts are kept
                            // instead.
                            foreach (Tooth innerTooth in segmentTeeth)
                            {
                                foreach (ToothPart connector in innerTooth.GetAllPartsByType(ToothPartType.Connector))
                                {
                                    if (beginToothConnectors.Contains(connector) && !segmentBeganAtFreeEnd && !ignore_connectors)
                                    {
                                        bridgebegin = connector;
                                    }

                                    if (endToothConnectors.Contains(connector) && !ignore_connectors)
                                    {
                                        segmentEnd = connector;
                                    }
                                }
                            }

                            // For adjacent pillars, a connector they share directly becomes both
                            // the start and the end. Both teeth are added as the segment's teeth,
                            // so a pillar-to-pillar bridge is reported with its two teeth.
                            if (currentTooth.IsNeighbor(previousTooth, false))
                            {
                                foreach (ToothPart directConnector in currentTooth.GetAllPartsByType(ToothPartType.Connector))
                                {
                                    if (beginToothConnectors.Contains(directConnector) && !segmentBeganAtFreeEnd)
                                    {
                                        if (!ignore_connectors)
                                        {
                                            bridgebegin = directConnector;
                                            segmentEnd = directConnector;
                                        }

                                        segmentTeeth.Add(currentTooth);
                                        segmentTeeth.Add(previousTooth);
                                    }
                                }
                            }

                            segmentBeginAndEnd.Add(bridgebegin);
                            segmentBeginAndEnd.Add(segmentEnd);
                            // An end counts as lying on an implant end when three things hold: its
                            // tooth is the first or last of teeth, it has a gingiva or virtual
                            // gingiva part, and its ImplantType is Implant.
                            bool beginOnImplantEnd = (bridgebegin.Tooth.Equals(teeth[teeth.Count - 1]) || bridgebegin.Tooth.Equals(teeth[0])) && bridgebegin.Tooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.VirtualGingiva)).Count > 0 && bridgebegin.Tooth.ImplantType == ImplantType.Implant;
                            bool endOnImplantEnd = (segmentEnd.Tooth.Equals(teeth[teeth.Count - 1]) || segmentEnd.Tooth.Equals(teeth[0])) && segmentEnd.Tooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.VirtualGingiva)).Count > 0 && segmentEnd.Tooth.ImplantType == ImplantType.Implant;
                            // A segment that started at a pillar and has neither end on an implant
                            // end is free-hanging. Starting at a leading tooth without a crown
                            // top, or having either end on an implant end, makes it an extension
                            // bridge.
                            if (!segmentBeganAtFreeEnd && !beginOnImplantEnd && !endOnImplantEnd)
                            {
                                actualbridge.Add(new KeyValuePair<List<Tooth>, BridgeType>(segmentTeeth, BridgeType.FreehangingBridge));
                            }
                            else
                            {
                                actualbridge.Add(new KeyValuePair<List<Tooth>, BridgeType>(segmentTeeth, BridgeType.ExtensionBridge));
                            }

                            // After the segment is recorded, the closing pillar starts the pillar
                            // list of the next segment and segmentBeganAtFreeEnd is cleared.
                            pillars.Add(pillarTeeth);
                            segmentEnds.Add(segmentBeginAndEnd);
                            segmentBeganAtFreeEnd = false;
                            segmentTeeth = new List<Tooth>();
                            pillarTeeth = new List<Tooth>();
                            pillarTeeth.Add(currentTooth);
                        }

                        // Every crown-top part, whether it closed a segment or not, becomes the
                        // start candidate for the following segment.
                        center = currentTooth.Center.Value;
                        bridgebegin = part;
                    }
                }

                previousToothHadNoCrownTop = false;
                if (toothHasNoCrownTop)
                {
                    segmentTeeth.Add(currentTooth);
                    // This is the first tooth without a crown top before any pillar, so the bridge
                    // starts freely here. The start becomes the last special-case part on this
                    // tooth, and segmentBeganAtFreeEnd marks the segment as begun at that free end.
                    if (center.isNaN)
                    {
                        center = currentTooth.Center.Value;
                        List<ToothPart> specialCaseParts = currentTooth.GetAllPartsByType(specialcases);
                        bridgebegin = specialCaseParts[specialCaseParts.Count - 1];
                        segmentBeganAtFreeEnd = true;
                    }
                    else if (currentTooth.Equals(teeth[teeth.Count - 1]))
                    {
                        // The bridge ends on a tooth without a crown top, so that tooth's last
                        // special-case part closes the segment. In this branch the segment is
                        // free-hanging only when both ends lie on implant ends; otherwise it is an
                        // extension bridge.
                        _ = currentTooth.Center.Value;
                        List<ToothPart> specialCaseParts = currentTooth.GetAllPartsByType(specialcases);
                        ToothPart segmentEnd = specialCaseParts[specialCaseParts.Count - 1];
                        List<ToothPart> segmentBeginAndEnd = new List<ToothPart>();
                        List<ToothPart> beginToothConnectors = bridgebegin.Tooth.GetAllPartsByType(ToothPartType.Connector);
                        segmentEnd.Tooth.GetAllPartsByType(ToothPartType.Connector);
                        foreach (Tooth innerTooth in segmentTeeth)
                        {
                            foreach (ToothPart connector in innerTooth.GetAllPartsByType(ToothPartType.Connector))
                            {
                                // Only the start is swapped for a shared connector here; the end
                                // stays the special-case part.
                                if (beginToothConnectors.Contains(connector) && !ignore_connectors)
                                {
                                    bridgebegin = connector;
                                }
                            }
                        }

                        segmentBeginAndEnd.Add(bridgebegin);
                        segmentBeginAndEnd.Add(segmentEnd);
                        segmentBeganAtFreeEnd = false;
                        bool beginOnImplantEnd = (bridgebegin.Tooth.Equals(teeth[teeth.Count - 1]) || bridgebegin.Tooth.Equals(teeth[0])) && bridgebegin.Tooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.VirtualGingiva)).Count > 0 && bridgebegin.Tooth.ImplantType == ImplantType.Implant;
                        bool endOnImplantEnd = (segmentEnd.Tooth.Equals(teeth[teeth.Count - 1]) || segmentEnd.Tooth.Equals(teeth[0])) && segmentEnd.Tooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.VirtualGingiva)).Count > 0 && segmentEnd.Tooth.ImplantType == ImplantType.Implant;
                        if (beginOnImplantEnd && endOnImplantEnd)
                        {
                            actualbridge.Add(new KeyValuePair<List<Tooth>, BridgeType>(segmentTeeth, BridgeType.FreehangingBridge));
                        }
                        else
                        {
                            actualbridge.Add(new KeyValuePair<List<Tooth>, BridgeType>(segmentTeeth, BridgeType.ExtensionBridge));
                        }

                        pillars.Add(pillarTeeth);
                        segmentEnds.Add(segmentBeginAndEnd);
                        segmentTeeth = new List<Tooth>();
                        pillarTeeth = new List<Tooth>();
                        pillarTeeth.Add(currentTooth);
                    }

                    // Marks that the next pillar follows a tooth without a crown top, so that
                    // pillar will close the segment.
                    previousToothHadNoCrownTop = true;
                }

                previousTooth = currentTooth;
            }

            return segmentEnds;
        }

        /// <summary>
        /// Returns the connectors whose minimal area, height or width is below the minimum given on their first tooth,
        /// together with the violated construction parameters.
        /// </summary>
        public static Dictionary<ToothPart, ConstructionParamCollection> CheckConnectorSizeConstraints(List<Tooth> teeth, [MarshalAs(UnmanagedType.U1)] bool onMerged, OutputForAutoTestSystemHelper.BridgeConstraintsData bridgeConstraintsData)
        {
            // Maps each connector that misses a size minimum to the parameters it misses. Each
            // connector gets at most one entry, even though it is found on both of its teeth.
            Dictionary<ToothPart, ConstructionParamCollection> violationsByConnector = new Dictionary<ToothPart, ConstructionParamCollection>();
            List<ToothPart> gingivaOnlyConnectors = new List<ToothPart>();
            foreach (Tooth team in teeth)
            {
                List<ToothPart> connectors = team.GetAllPartsByType(ToothPartType.Connector);
                // On unmerged designs, connectors that may join their teeth through gingiva alone
                // are collected in gingivaOnlyConnectors and skipped. This covers the tooth's mesial connector and,
                // when the tooth connects distally, the distal neighbour's mesial connector. The
                // list grows across the loop, so a connector skipped for one tooth stays skipped
                // for later teeth.
                if (!onMerged && team.GetPartByType(new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.VirtualGingiva)) != null)
                {
                    if (CanMesialToothBeConnectedViaVirtualGingivaOnly(team) && team.MesialConnector != null)
                    {
                        gingivaOnlyConnectors.Add(team.MesialConnector);
                    }

                    if (team.ConnectToDistalNeighbor && team.DistalNeighbor != null && CanMesialToothBeConnectedViaVirtualGingivaOnly(team.DistalNeighbor) && team.DistalNeighbor.MesialConnector != null)
                    {
                        gingivaOnlyConnectors.Add(team.DistalNeighbor.MesialConnector);
                    }
                }

                foreach (ToothPart connector in connectors)
                {
                    if (gingivaOnlyConnectors.Contains(connector))
                    {
                        continue;
                    }

                    try
                    {
                        // A part of type Connector that is not a ConnectorPart throws
                        // InvalidCastException here. The catch below ignores it, so that part is
                        // skipped. Connectors marked for deletion are skipped as well.
                        ConnectorPart connectorPart = (ConnectorPart)connector;
                        if (connectorPart != null && connectorPart.ConnectorMarkedForDelete)
                        {
                            continue;
                        }

                        ConstructionParamCollection constructionParamCollection = new ConstructionParamCollection();
                        ConnectorPart.ConnectorSize connectorSize = default(ConnectorPart.ConnectorSize);
                        // Merged designs measure the merged part. Otherwise, tooth-to-tooth
                        // connectors reuse the size from their last calculation, and all other
                        // connectors are recalculated now with CalculateThickness.
                        if (onMerged)
                        {
                            connectorSize = connectorPart.GetConnectorSizeOnMerged();
                        }
                        else
                        {
                            connectorSize = (connectorPart.IsToothToTooth ? connectorPart.ConnectorSizeReachedOnLastCalculation : connectorPart.CalculateThickness(false));
                        }

                        // The measured minimum plus the tolerance must reach the minimum stored on
                        // Tooth1 for the matching maximum parameter. Example: area 5.8, tolerance
                        // 0.1 and minimum 6.0 give 5.9 < 6.0, so Bridge_AreaMaximum is reported.
                        // If the stored minimum is NaN, the comparison is false and nothing is
                        // reported.
                        double tolerance = Config.ApplicationSettings.BridgeConstraintMeasurementTolerance;
                        Tooth tooth = connectorPart.Tooth1;
                        double minArea = connectorSize.minArea;
                        double toleratedArea = minArea + tolerance;
                        double requiredArea = tooth.GetConstructionParamMinimum(ConstructionParam.Bridge_AreaMaximum);
                        if (toleratedArea < requiredArea)
                        {
                            ((List<ConstructionParam>)constructionParamCollection).Add(ConstructionParam.Bridge_AreaMaximum);
                        }

                        tooth = connectorPart.Tooth1;
                        double minHeight = connectorSize.minHeight;
                        double toleratedHeight = minHeight + tolerance;
                        double requiredHeight = tooth.GetConstructionParamMinimum(ConstructionParam.Bridge_HeightMaximum);
                        if (toleratedHeight < requiredHeight)
                        {
                            ((List<ConstructionParam>)constructionParamCollection).Add(ConstructionParam.Bridge_HeightMaximum);
                        }

                        tooth = connectorPart.Tooth1;
                        double minWidth = connectorSize.minWidth;
                        double toleratedWidth = minWidth + tolerance;
                        double requiredWidth = tooth.GetConstructionParamMinimum(ConstructionParam.Bridge_WidthMaximum);
                        if (toleratedWidth < requiredWidth)
                        {
                            ((List<ConstructionParam>)constructionParamCollection).Add(ConstructionParam.Bridge_WidthMaximum);
                        }

                        // Only connectors with at least one violation are added, and only the
                        // first time they are met.
                        if (!violationsByConnector.ContainsKey(connectorPart) && ((List<ConstructionParam>)constructionParamCollection).Count > 0)
                        {
                            violationsByConnector.Add(connectorPart, constructionParamCollection);
                        }

                        // The raw measured values, without the tolerance, are appended for every
                        // checked connector, not just for the failing ones.
                        if (Config.ApplicationSettings.SaveDataForChairSideBridgeConstraintsTest && bridgeConstraintsData != null)
                        {
                            bridgeConstraintsData.AreaValues.Add(minArea);
                            bridgeConstraintsData.WidthValues.Add(minWidth);
                            bridgeConstraintsData.HeightValues.Add(minHeight);
                        }
                    }
                    catch (InvalidCastException)
                    {
                    }
                }
            }

            return violationsByConnector;
        }

        /// <summary>
        /// Detects the teeth that carry connector constraints or implant bridge length limits.
        /// </summary>
        public static List<Tooth> FindTeethWithConnectorConstraintsConnectedTo(List<Tooth> teeth)
        {
            List<Tooth> constrainedTeeth = new List<Tooth>();
            // A tooth is added at most once, and the output keeps the input order. It qualifies in
            // two ways: the size-and-length warning setting is on and any listed parameter has a
            // non-NaN value on it, or its implant configuration defines any bridge extension or
            // bridge length limit.
            List<ConstructionParam> checkedParams = new List<ConstructionParam>();
            checkedParams.Add(ConstructionParam.Bridge_LengthDistalExtensionMinimum);
            checkedParams.Add(ConstructionParam.Bridge_LengthMinimum);
            checkedParams.Add(ConstructionParam.ImplantLibraryConstraint_LengthFreehangingBridgeConnector);
            checkedParams.Add(ConstructionParam.ImplantLibraryConstraint_AreaFreehangingBridgeConnector);
            checkedParams.Add(ConstructionParam.ImplantLibraryConstraint_WidthFreehangingBridgeConnector);
            checkedParams.Add(ConstructionParam.ImplantLibraryConstraint_HeightFreehangingBridgeConnector);
            checkedParams.Add(ConstructionParam.ImplantLibraryConstraint_LengthExtensionBridge);
            checkedParams.Add(ConstructionParam.ImplantLibraryConstraint_AreaExtensionBridge);
            checkedParams.Add(ConstructionParam.ImplantLibraryConstraint_WidthExtensionBridge);
            checkedParams.Add(ConstructionParam.ImplantLibraryConstraint_HeightExtensionBridge);
            foreach (Tooth team in teeth)
            {
                if (Config.ApplicationSettings.BridgeConnectorSizeAndArcLengthWarning)
                {
                    foreach (ConstructionParam param in checkedParams)
                    {
                        double constructionParam = team.GetConstructionParam(param, false);
                        if (!double.IsNaN(constructionParam) && !constrainedTeeth.Contains(team))
                        {
                            constrainedTeeth.Add(team);
                            break;
                        }
                    }
                }

                // Implant limits are checked regardless of the warning setting. A tooth without
                // ImplantConfig is skipped for this part.
                ImplantConfig implantConfig = team.ImplantConfig;
                if (implantConfig == null)
                {
                    continue;
                }

                if (implantConfig.SelectedBridgeExtensionLengthLimit.HasValue || team.ImplantConfig.SelectedBridgeExtensionLengthSingleUnitLimit.HasValue || team.ImplantConfig.SelectedBridgeLengthLimit.HasValue || team.ImplantConfig.SelectedBridgeLengthOverallLimit.HasValue)
                {
                    if (!constrainedTeeth.Contains(team))
                    {
                        constrainedTeeth.Add(team);
                    }
                }
            }

            return constrainedTeeth;
        }

        /// <summary>
        /// Sorts teeth along the jaw in place, then groups runs of teeth linked to their mesial
        /// neighbour by existing construction or by one shared gingiva. Each linked tooth adds
        /// itself and its mesial neighbour, even a neighbour outside the input. The next unlinked
        /// tooth, or the end of the input, closes the run, which is then sorted and stored.
        /// Example: if T2 and T3 link mesially and T4 does not, T4 closes one run holding T2, T3
        /// and their neighbours. Null or empty input gives an empty list.
        /// </summary>
        public static List<ToothList> FindBridgesJoinedByVirtualGingivaOrConnectors(List<Tooth> teeth)
        {
            if (teeth != null && teeth.Count != 0)
            {
                List<ToothList> bridges = new List<ToothList>();
                ToothList toothList = new ToothList();
                ToothSorter.SortTeethAlongJaw(teeth);
                foreach (Tooth tooth in teeth)
                {
                    bool connected = tooth.ConnectedToMesialNeighborByExistingConstruction != null || ToothConnectedToMesialNeighborByGingiva(tooth, true);
                    if (connected)
                    {
                        if (!toothList.Contains(tooth))
                        {
                            toothList.Add(tooth);
                        }

                        if (!toothList.Contains(tooth.MesialNeighbor))
                        {
                            toothList.Add(tooth.MesialNeighbor);
                        }

                        // A linked last tooth falls through to the closing step, so the final run
                        // is stored before the loop ends.
                        if (!tooth.Equals(teeth[teeth.Count - 1]))
                        {
                            continue;
                        }
                    }

                    if (toothList.Count > 0)
                    {
                        ToothSorter.SortTeethAlongJaw(toothList);
                        bridges.Add(toothList);
                        toothList = new ToothList();
                    }
                }

                return bridges;
            }

            return new List<ToothList>();
        }

        /// <summary>
        /// Compare the approximated bridge length against <see cref="ConstructionParam.Bridge_LengthMinimum" /> and <see cref="ConstructionParam.Bridge_LengthDistalExtensionMinimum" />
        /// and against the bridge length limits of the implant configuration of the teeth.
        /// Return the violated constraints for each bridge where any constraint is violated.
        /// </summary>
        public static Dictionary<BridgeWithLength, List<KeyValuePair<Tooth, ConnectorConstraintError>>> CheckBridgeLengthConstraints(List<BridgeWithLength> bwls)
        {
            // For each bridge, errors are collected per tooth. The bridge is added to the result
            // only when at least one error was found.
            Dictionary<BridgeWithLength, List<KeyValuePair<Tooth, ConnectorConstraintError>>> errorsByBridge = new Dictionary<BridgeWithLength, List<KeyValuePair<Tooth, ConnectorConstraintError>>>();
            foreach (BridgeWithLength bwl in bwls)
            {
                List<KeyValuePair<Tooth, ConnectorConstraintError>> errors = new List<KeyValuePair<Tooth, ConnectorConstraintError>>();
                List<Tooth> bridgeTeeth = bwl.bridge;
                double constraint = bwl.length;
                double tolerance = Config.ApplicationSettings.BridgeConstraintMeasurementTolerance;
                BridgeType bridgetype = bwl.bridgetype;
                // Pillars are appended to bwl.bridge itself, so the caller's BridgeWithLength
                // keeps them in its bridge list afterwards.
                foreach (Tooth pillar in bwl.pillars)
                {
                    if (!bridgeTeeth.Contains(pillar))
                    {
                        bridgeTeeth.Add(pillar);
                    }
                }

                if (bridgeTeeth != null)
                {
                    foreach (Tooth tooth in bridgeTeeth)
                    {
                        // The Bridge_LengthMinimum and Bridge_LengthDistalExtensionMinimum values
                        // are compared as upper limits. An error with max true is raised when the
                        // length minus the tolerance exceeds them. Example: length 22.3, tolerance
                        // 0.2 and value 22 give 22.1 > 22, so an error is raised. A NaN parameter
                        // makes the comparison false, so no error is raised.
                        if (bridgetype == BridgeType.FreehangingBridge)
                        {
                            if (constraint - tolerance > tooth.GetConstructionParam(ConstructionParam.Bridge_LengthMinimum, false))
                            {
                                errors.Add(new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(ConstructionParam.Bridge_LengthMinimum, max: true, null, tooth.GetConstructionParam(ConstructionParam.Bridge_LengthMinimum, false))));
                            }
                        }
                        else if (bridgetype == BridgeType.ExtensionBridge && constraint - tolerance > tooth.GetConstructionParam(ConstructionParam.Bridge_LengthDistalExtensionMinimum, false))
                        {
                            errors.Add(new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(ConstructionParam.Bridge_LengthDistalExtensionMinimum, max: true, null, tooth.GetConstructionParam(ConstructionParam.Bridge_LengthDistalExtensionMinimum, false))));
                        }

                        if (tooth.ImplantConfig != null)
                        {
                            // An extension bridge counts as single-unit unless this tooth is also
                            // a pillar of some free-hanging bridge in bwls. The flag is stored on
                            // bwl and chooses which extension limit and which constraint name
                            // apply.
                            if (bridgetype == BridgeType.ExtensionBridge)
                            {
                                bwl.single_unit = true;
                                foreach (BridgeWithLength otherBridge in bwls)
                                {
                                    if (otherBridge.bridgetype == BridgeType.FreehangingBridge && otherBridge.pillars.Contains(tooth))
                                    {
                                        bwl.single_unit = false;
                                        break;
                                    }
                                }
                            }

                            // When single_unit is true and the single-unit extension limit is set,
                            // that limit replaces the general extension limit. When neither limit
                            // is set, the value stays default(MinMaxDoubleNullable).
                            MinMaxDoubleNullable minMaxDoubleNullable = default(MinMaxDoubleNullable);
                            if (tooth.ImplantConfig.SelectedBridgeExtensionLengthLimit.HasValue)
                            {
                                minMaxDoubleNullable = tooth.ImplantConfig.SelectedBridgeExtensionLengthLimit.Value;
                            }

                            if (bwl.single_unit && tooth.ImplantConfig.SelectedBridgeExtensionLengthSingleUnitLimit.HasValue)
                            {
                                minMaxDoubleNullable = tooth.ImplantConfig.SelectedBridgeExtensionLengthSingleUnitLimit.Value;
                            }

                            if (bridgetype == BridgeType.ExtensionBridge)
                            {
                                // The tolerance is applied on both sides. The length minus the
                                // tolerance must exceed Max, or the length plus the tolerance must
                                // fall below Min, for a violation to be reported.
                                if (minMaxDoubleNullable.Max.HasValue && constraint - tolerance > minMaxDoubleNullable.Max.Value)
                                {
                                    string ilsconstraint = ((!bwl.single_unit) ? "BridgeExtensionLengthLimit" : "BridgeExtensionLengthSingleUnitLimit");
                                    errors.Add(new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, max: true, ilsconstraint, minMaxDoubleNullable.Max.Value)));
                                }

                                if (minMaxDoubleNullable.Min.HasValue && tolerance + constraint < minMaxDoubleNullable.Min.Value)
                                {
                                    string ilsconstraint = ((!bwl.single_unit) ? "BridgeExtensionLengthLimit" : "BridgeExtensionLengthSingleUnitLimit");
                                    errors.Add(new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, max: false, ilsconstraint, minMaxDoubleNullable.Min.Value)));
                                }
                            }

                            // For free-hanging bridges, a missing Max or Min in the selected
                            // length limit counts as 0 through GetValueOrDefault. Example: Max
                            // unset, length 5 and tolerance 0.2 give 4.8 > 0, so an error with
                            // value 0 is added.
                            if (tooth.ImplantConfig.SelectedBridgeLengthLimit.HasValue && bridgetype == BridgeType.FreehangingBridge)
                            {
                                MinMaxDoubleNullable bridgeLengthLimit = tooth.ImplantConfig.SelectedBridgeLengthLimit.Value;
                                if (constraint - tolerance > bridgeLengthLimit.Max.GetValueOrDefault())
                                {
                                    MinMaxDoubleNullable reportedLengthLimit = tooth.ImplantConfig.SelectedBridgeLengthLimit.Value;
                                    string ilsconstraint = "BridgeLengthLimit";
                                    errors.Add(new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, max: true, ilsconstraint, reportedLengthLimit.Max.GetValueOrDefault())));
                                }
                            }

                            if (tooth.ImplantConfig.SelectedBridgeLengthLimit.HasValue && bridgetype == BridgeType.FreehangingBridge)
                            {
                                MinMaxDoubleNullable bridgeLengthLimit = tooth.ImplantConfig.SelectedBridgeLengthLimit.Value;
                                if (tolerance + constraint < bridgeLengthLimit.Min.GetValueOrDefault())
                                {
                                    MinMaxDoubleNullable reportedLengthLimit = tooth.ImplantConfig.SelectedBridgeLengthLimit.Value;
                                    string ilsconstraint = "BridgeLengthLimit";
                                    errors.Add(new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, max: false, ilsconstraint, reportedLengthLimit.Min.GetValueOrDefault())));
                                }
                            }

                            // Overall limits apply only to FullBridge entries, with the same
                            // tolerance handling and the same 0 defaults as above.
                            if (tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.HasValue && bridgetype == BridgeType.FullBridge)
                            {
                                MinMaxDoubleNullable overallLengthLimit = tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value;
                                if (constraint - tolerance > overallLengthLimit.Max.GetValueOrDefault())
                                {
                                    MinMaxDoubleNullable reportedOverallLimit = tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value;
                                    string ilsconstraint = "BridgeLengthOverallLimit";
                                    errors.Add(new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, max: true, ilsconstraint, reportedOverallLimit.Max.GetValueOrDefault())));
                                }
                            }

                            if (tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.HasValue && bridgetype == BridgeType.FullBridge)
                            {
                                MinMaxDoubleNullable overallLengthLimit = tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value;
                                if (tolerance + constraint < overallLengthLimit.Min.GetValueOrDefault())
                                {
                                    MinMaxDoubleNullable reportedOverallLimit = tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value;
                                    string ilsconstraint = "BridgeLengthOverallLimit";
                                    errors.Add(new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, max: false, ilsconstraint, reportedOverallLimit.Min.GetValueOrDefault())));
                                }
                            }
                        }
                    }
                }

                if (errors.Count > 0)
                {
                    errorsByBridge.Add(bwl, errors);
                }
            }

            return errorsByBridge;
        }

        /// <summary>
        /// Checks whether bridges would be milled with differing insertion directions and asks the user whether to proceed.
        /// Returns false if the user cancels; always true when the check is disabled in the application settings.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CheckBridgeInsertionDirectionForMillingAndShowError(List<ToothList> teeth)
        {
            if (!Config.ApplicationSettings.CheckBridgeInsertionDirectionForMillingAndShowError)
            {
                return true;
            }

            // The tooth numbers of all flagged bridges are joined into one string for the message,
            // separated by a comma and a space. No separator is added after the last entry.
            List<ToothList> bridgesWithDifferentDirections = CheckBridgeInsertionDirectionForMilling(teeth);
            if (bridgesWithDifferentDirections.Count > 0)
            {
                string bridgeNumbers = "";
                foreach (ToothList bridge in bridgesWithDifferentDirections)
                {
                    bridgeNumbers += bridge.ToothNumbersForDisplay(true);
                    if (!bridge.Equals(bridgesWithDifferentDirections[bridgesWithDifferentDirections.Count - 1]))
                    {
                        bridgeNumbers += ", ";
                    }
                }

                // Two choices are offered, proceed and cancel, each with a translated title,
                // message and icon. A result of 1, the position of the cancel entry in choices,
                // makes the method return false; any other result proceeds.
                List<MultiMessageBoxItemData> choices = new List<MultiMessageBoxItemData>();
                string proceedImageKey = "Ok.Icon";
                string proceedMessageKey = "BridgeConstraints.AxisMillingBridgeWithDifferentDirections.ProceedAnyway.Message";
                string proceedTitleKey = "BridgeConstraints.AxisMillingBridgeWithDifferentDirections.ProceedAnyway.Title";
                choices.Add(new MultiMessageBoxItemData(ConfigBase.Translation[proceedTitleKey], ConfigBase.Translation[proceedMessageKey], (ImageSource)ConfigBase.Icon[proceedImageKey]));
                string cancelImageKey = "Cancel.Icon";
                string cancelMessageKey = "BridgeConstraints.AxisMillingBridgeWithDifferentDirections.Cancel.Message";
                string cancelTitleKey = "BridgeConstraints.AxisMillingBridgeWithDifferentDirections.Cancel.Title";
                choices.Add(new MultiMessageBoxItemData(ConfigBase.Translation[cancelTitleKey], ConfigBase.Translation[cancelMessageKey], (ImageSource)ConfigBase.Icon[cancelImageKey]));
                string message = ConfigBase.Translation.StringFormat("BridgeConstraints.AxisMillingBridgeWithDifferentDirections.Message", new object[1]
                {
                bridgeNumbers
                });
                string titleKey = "BridgeConstraints.AxisMillingBridgeWithDifferentDirections.Title";
                if (MultiMessageBox.Show(ConfigBase.Translation[titleKey], message, choices) == 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the teeth that have a non-NaN value for any of the four implant library unit
        /// count parameters. The output keeps the input order and has no duplicates.
        /// </summary>
        public static List<Tooth> FindTeethWithBridgeUnitConstraintsConnectedTo(List<Tooth> teeth)
        {
            List<Tooth> constrainedTeeth = new List<Tooth>();
            List<ConstructionParam> unitCountParams = new List<ConstructionParam>();
            unitCountParams.Add(ConstructionParam.ImplantLibraryConstraint_UnitCountFreehangingBridge);
            unitCountParams.Add(ConstructionParam.ImplantLibraryConstraint_UnitCountExtensionBridge);
            unitCountParams.Add(ConstructionParam.ImplantLibraryConstraint_UnitCountBuilding);
            unitCountParams.Add(ConstructionParam.ImplantLibraryConstraint_UnitCountPontics);
            foreach (Tooth team in teeth)
            {
                foreach (ConstructionParam param in unitCountParams)
                {
                    double constructionParam = team.GetConstructionParam(param, false);
                    if (!double.IsNaN(constructionParam) && !constrainedTeeth.Contains(team))
                    {
                        constrainedTeeth.Add(team);
                        break;
                    }
                }
            }

            return constrainedTeeth;
        }

        /// <summary>
        /// Checks the number of units of each bridge segment and of each whole bridge against the lowest unit count limit defined on its teeth.
        /// </summary>
        public static List<KeyValuePair<List<Tooth>, ConnectorConstraintError>> CheckBridgeUnitConstraints(List<Tooth> teethtocheck)
        {
            // Groups the teeth into bridges first, then splits each bridge into segments with
            // connectors taken into account.
            List<ToothList> bridges = FindBridgesJoinedByVirtualGingivaOrConnectors(teethtocheck);
            List<KeyValuePair<List<Tooth>, ConnectorConstraintError>> errors = new List<KeyValuePair<List<Tooth>, ConnectorConstraintError>>();
            foreach (ToothList bridge in bridges)
            {
                List<KeyValuePair<List<Tooth>, BridgeType>> segments = new List<KeyValuePair<List<Tooth>, BridgeType>>();
                List<List<Tooth>> pillars = new List<List<Tooth>>();
                GetBridgeSegments(bridge, segments, pillars, false);
                foreach (KeyValuePair<List<Tooth>, BridgeType> segment in segments)
                {
                    // A segment's units are its teeth that have no part in
                    // ToothPartTypeCollection.Bottoms.
                    List<Tooth> units = new List<Tooth>();
                    foreach (Tooth tooth in segment.Key)
                    {
                        if (tooth.GetPartsOfTypes(ToothPartTypeCollection.Bottoms).Count == 0)
                        {
                            units.Add(tooth);
                        }
                    }

                    // Each limit is the lowest value defined on any tooth of the whole bridge, not
                    // just the segment, and an undefined limit skips its check. Example: limits 3
                    // and 2 on two teeth give 2, so a free-hanging segment with 3 units is
                    // reported with its unit list.
                    double? freehangingLimit = IProcessor.GetLowestDefinedConstructionParameterForTeeth(bridge, ConstructionParam.ImplantLibraryConstraint_UnitCountFreehangingBridge);
                    double? extensionLimit = IProcessor.GetLowestDefinedConstructionParameterForTeeth(bridge, ConstructionParam.ImplantLibraryConstraint_UnitCountExtensionBridge);
                    if (segment.Value == BridgeType.FreehangingBridge && freehangingLimit.HasValue)
                    {
                        double unitCount = units.Count;
                        if (unitCount > freehangingLimit.GetValueOrDefault())
                        {
                            errors.Add(new KeyValuePair<List<Tooth>, ConnectorConstraintError>(units, new ConnectorConstraintError(ConstructionParam.ImplantLibraryConstraint_UnitCountFreehangingBridge, true, null, freehangingLimit.GetValueOrDefault())));
                        }
                    }

                    if (segment.Value == BridgeType.ExtensionBridge && extensionLimit.HasValue)
                    {
                        double unitCount = units.Count;
                        if (unitCount > extensionLimit.GetValueOrDefault())
                        {
                            errors.Add(new KeyValuePair<List<Tooth>, ConnectorConstraintError>(units, new ConnectorConstraintError(ConstructionParam.ImplantLibraryConstraint_UnitCountExtensionBridge, true, null, extensionLimit.GetValueOrDefault())));
                        }
                    }
                }

                // The building limit counts every tooth of the bridge, pillars included. A
                // violation reports the whole bridge list.
                double? buildingLimit = IProcessor.GetLowestDefinedConstructionParameterForTeeth(bridge, ConstructionParam.ImplantLibraryConstraint_UnitCountBuilding);
                if (buildingLimit.HasValue)
                {
                    double toothCount = bridge.Count;
                    if (toothCount > buildingLimit.GetValueOrDefault())
                    {
                        errors.Add(new KeyValuePair<List<Tooth>, ConnectorConstraintError>(bridge, new ConnectorConstraintError(ConstructionParam.ImplantLibraryConstraint_UnitCountBuilding, true, null, buildingLimit.GetValueOrDefault())));
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Forwards to the ConnectorPart method of the same name.
        /// </summary>
        public static void CalculateConnectorThicknessOfMergedpart(ToothPart merged)
        {
            ConnectorPart.CalculateConnectorThicknessOfMergedpart(merged);
        }

        /// <summary>
        /// Stores the backups of all meshes to ensure that if the user clicks "Undo" later, we can restore the old mesh.
        /// If overWriteExistingBackup = false, no backup will be taken for connectors that have already been backed up.
        /// </summary>
        public override void UndoActionStoreBackup([MarshalAs(UnmanagedType.U1)] bool overWriteExistingBackup)
        {
            // The base backup runs first, followed by the connector backups and the flag backups.
            base.UndoActionStoreBackup(overWriteExistingBackup);
            if (ApplicableConnectors != null)
            {
                // m_ExistingConnector accumulates across calls, so connectors backed up once are
                // known on later calls.
                if (m_ExistingConnector == null)
                {
                    m_ExistingConnector = new List<ConnectorPart>();
                }

                List<ToothPart> newConnectors = new List<ToothPart>();
                // Connectors not yet in m_ExistingConnector are gathered for the shared data
                // backup below. With overWriteExistingBackup false, known connectors are skipped.
                // Otherwise their metadata step runs again and they are recorded again.
                foreach (ConnectorPart applicableConnector in ApplicableConnectors)
                {
                    if (!m_ExistingConnector.Contains(applicableConnector))
                    {
                        newConnectors.Add(applicableConnector);
                    }

                    if (!overWriteExistingBackup && m_ExistingConnector.Contains(applicableConnector))
                    {
                        continue;
                    }

                    // A connector's backup is written to mesh metadata only when its
                    // ConnectorPart_BackupVersion entry is missing or not positive. An existing
                    // metadata backup is left as it is, even when overwriting is requested, and
                    // the view is refreshed after each write.
                    int? meshData_Int = ((ViewerObject)applicableConnector).GetMeshData_Int("ConnectorPart_BackupVersion");
                    if ((meshData_Int ?? 0) <= 0)
                    {
                        applicableConnector.StoreConnectorBackupToMeshMetaData();
                        ((ViewerObject)applicableConnector).Refresh(true, false, false, false, false);
                    }

                    m_ExistingConnector.Add(applicableConnector);
                }

                // The new connectors go to a single call together, which is made only when there
                // is at least one.
                if (newConnectors.Count > 0)
                {
                    ToothPart.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(newConnectors);
                }
            }

            // The ConnectToMesialNeighbor flag is recorded for each applicable tooth. Without
            // overwrite, the first recorded value is kept, so UndoAction returns each tooth to its
            // state before the earliest backup.
            foreach (Tooth applicableTooth in ApplicableTeeth)
            {
                if (overWriteExistingBackup || !ConnectToMesialNeighborBackup.ContainsKey(applicableTooth))
                {
                    ConnectToMesialNeighborBackup[applicableTooth] = applicableTooth.ConnectToMesialNeighbor;
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the tooth of the connector whose mesial neighbor is also connected by it, otherwise its first tooth.
        /// </summary>
        public Tooth GetToothThatIsUsedForUpdateConnectors(ConnectorPart cp)
        {
            // Example: for a connector on teeth A and B where B is A's mesial neighbour, this
            // returns A. If no tooth's mesial neighbour is on the connector, the first tooth is
            // returned. A null connector, or one without teeth, gives null.
            if (cp != null && cp.Teeth.Count != 0)
            {
                foreach (Tooth tooth in cp.Teeth)
                {
                    Tooth mesialNeighbor = tooth.MesialNeighbor;
                    if (mesialNeighbor != null && cp.Teeth.Contains(mesialNeighbor))
                    {
                        GC.KeepAlive(this);
                        return tooth;
                    }
                }

                Tooth firstTooth = cp.Teeth[0];
                GC.KeepAlive(this);
                return firstTooth;
            }

            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Updates a given list of connectors.
        /// </summary>
        /// <param name="connectors">the list of connectors to update.</param>
        public void UpdateConnectors(List<ConnectorPart> connectors)
        {
            // Null input does nothing.
            if (connectors == null)
            {
                return;
            }

            // The watchdog's step count is raised to the number of connectors when it is not
            // already above it, and progress restarts at 0. A larger existing count is kept.
            if (WatchDog != null && WatchDog.MainStepCount <= connectors.Count)
            {
                WatchDog.MainStepCount = connectors.Count;
                WatchDog.ProgressMainStep = 0;
            }

            // Errors from the previous run are cleared before the per-tooth work starts.
            partsWithToothToToothError.Clear();
            ProcessorExceptionReset();
            List<Tooth> teethToUpdate = new List<Tooth>();
            // Connectors that are not tooth-to-tooth are updated per tooth. Each contributes its
            // representative tooth from GetToothThatIsUsedForUpdateConnectors, or Tooth1 and
            // Tooth2 when none is found, and no tooth is listed twice. Tooth-to-tooth connectors
            // instead get a dummy right here on the calling thread, and failures are collected in
            // partsWithToothToToothError.
            foreach (ConnectorPart connector in connectors)
            {
                if (!connector.IsToothToTooth)
                {
                    Tooth toothThatIsUsedForUpdateConnectors = GetToothThatIsUsedForUpdateConnectors(connector);
                    if (toothThatIsUsedForUpdateConnectors != null)
                    {
                        if (!teethToUpdate.Contains(toothThatIsUsedForUpdateConnectors))
                        {
                            teethToUpdate.Add(toothThatIsUsedForUpdateConnectors);
                        }
                    }
                    else
                    {
                        if (!teethToUpdate.Contains(connector.Tooth1))
                        {
                            teethToUpdate.Add(connector.Tooth1);
                        }

                        if (!teethToUpdate.Contains(connector.Tooth2))
                        {
                            teethToUpdate.Add(connector.Tooth2);
                        }
                    }

                    continue;
                }

                if (!connector.createToothToToothConnectorDummy(WatchDog))
                {
                    partsWithToothToToothError.Add(connector);
                }
            }

            // A thread limit of 0 is passed when MultithreadAction is off.
            int maxThreads = 0;
            if (MultithreadAction)
            {
                maxThreads = NumberOfMaximumThreadsIgnoringCPUCount;
            }

            // LaunchUpdateActionForTooth runs once per collected tooth. An error stored in
            // ProcessorException during the run is thrown here once RunOnObjects returns.
            ParameterizedThreadStart workerCode = LaunchUpdateActionForTooth;
            IProcessor.RunOnObjects(teethToUpdate, workerCode, maxThreads);
            if (ProcessorException != null && ProcessorException.Error)
            {
                throw ProcessorException;
            }
        }

        /// <summary>
        /// Recreates the connectors of the given teeth.
        /// </summary>
        public void RecreateConnectors(List<Tooth> teeth)
        {
            // Runs LaunchPrepareActionForTooth on each given tooth, using the same thread limit
            // rule as UpdateConnectors.
            int maxThreads = 0;
            if (MultithreadAction)
            {
                maxThreads = NumberOfMaximumThreadsIgnoringCPUCount;
            }

            ParameterizedThreadStart workerCode = LaunchPrepareActionForTooth;
            IProcessor.RunOnTeeth(teeth, workerCode, maxThreads);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This returns all applicable teeth.
        /// </summary>
        /// <returns>A list containing applicable teeth, or an empty list if no applicable teeth exist.</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Fewer than two candidate teeth cannot form a connector. The empty list is returned
            // and priority is left unchanged.
            List<Tooth> applicableTeeth = new List<Tooth>();
            bool highPriority = true;
            if (tryTeeth.Count <= 1)
            {
                GC.KeepAlive(this);
                return applicableTeeth;
            }

            bool forWizard = CalculateApplicableTeethForWizard.GetValueOrDefault(false);
            // Candidate bridges come from ToothSorter.FindBridges. remainingTeeth is the working copy of
            // the candidates, from which whole bridges are removed. plannedShrinkValues holds the per-tooth
            // value passed to IsPossiblyApplicable for anatomic teeth whose shrinking is planned.
            List<ToothList> candidateBridges = ToothSorter.FindBridges(tryTeeth, false);
            List<Tooth> remainingTeeth = new List<Tooth>(tryTeeth);
            Dictionary<Tooth, int> plannedShrinkValues = new Dictionary<Tooth, int>();
            bool resinToothWithoutToothSet = false;
            foreach (ToothList bridge in candidateBridges)
            {
                bool removeBridge = false;
                foreach (Tooth bridgeTooth in bridge)
                {
                    // A bridge is dropped as a whole if any of its teeth has a crown bottom made
                    // by CrownBottomProcessor but no crown top.
                    if (bridgeTooth[ToothPartType.CrownBottom] != null && bridgeTooth[ToothPartType.CrownBottom].GetProcessorsUsed(typeof(CrownBottomProcessor)) && bridgeTooth[ToothPartType.CrownTop] == null)
                    {
                        removeBridge = true;
                        break;
                    }

                    // In the wizard, with both total prosthesis base settings on, a resin tooth
                    // without a prosthetic tooth set sets resinToothWithoutToothSet. This later forces priority to 0
                    // without removing any teeth.
                    if (forWizard && Config.ApplicationSettings.TotalProsthesisBridgeConnectorRequireProstheticBaseInWizardForAllTeeth && Config.ApplicationSettings.TotalProsthesisBridgeConnectorRequireProstheticBaseInWizard && bridgeTooth[ToothPartType.TotalProsthesisProstheticMonoblock_ProstheticToothFromResin] != null)
                    {
                        if (bridgeTooth[ToothPartType.TotalProsthesisProstheticMonoblock_ProstheticToothSet] == null)
                        {
                            resinToothWithoutToothSet = true;
                        }
                    }
                }

                if (removeBridge)
                {
                    foreach (Tooth bridgeTooth in bridge)
                    {
                        remainingTeeth.Remove(bridgeTooth);
                    }

                    continue;
                }

                // Applies with postponed shrinking that still makes connectors on anatomic teeth.
                // One reduced abutment or retainer tooth in wizard design mode, without implant or
                // preparation, gives every tooth of its bridge the value 1. That tooth's
                // IsPossiblyApplicable result must equal the -2 passed in, meaning it reached a
                // branch that returns the planned-shrink value.
                if (Config.ApplicationSettings.VirtualWaxupPostponeShrink && Config.ApplicationSettings.VirtualWaxupPostponeShrink_MakeConnectorsOnAnatomicTeeth)
                {
                    foreach (Tooth bridgeTooth in bridge)
                    {
                        if (ReconstructionTypeCollection.Reduced.Contains(bridgeTooth.ReconstructionType) && remainingTeeth.Contains(bridgeTooth) && (bridgeTooth[ToothPartType.Abutment] != null || bridgeTooth[ToothPartType.RetainerTooth] != null) && VirtualGingivaDesignHelper.GetDesignModeIsInWizard(bridgeTooth) && bridgeTooth[ToothPartType.Implant] == null && bridgeTooth[ToothPartType.Preparation] == null && IsPossiblyApplicable(bridgeTooth, -2) == -2)
                        {
                            foreach (Tooth otherTooth in bridge)
                            {
                                plannedShrinkValues[otherTooth] = 1;
                            }

                            break;
                        }
                    }
                }

                // Prosthetic teeth not yet valued take their value from the first reduced tooth of
                // the bridge. A non-prosthetic reduced tooth with a stored value passes that value
                // on, any other reduced tooth gives 0, and a bridge without reduced teeth gives 1.
                foreach (Tooth prostheticTooth in bridge)
                {
                    if (prostheticTooth.ReconstructionType != ReconstructionType.Prosthetic || plannedShrinkValues.ContainsKey(prostheticTooth))
                    {
                        continue;
                    }

                    bool reducedToothFound = false;
                    foreach (Tooth bridgeTooth in bridge)
                    {
                        if (!ReconstructionTypeCollection.Reduced.Contains(bridgeTooth.ReconstructionType))
                        {
                            continue;
                        }

                        if (bridgeTooth.ReconstructionType != ReconstructionType.Prosthetic)
                        {
                            int storedValue;
                            if (plannedShrinkValues.TryGetValue(bridgeTooth, out storedValue))
                            {
                                plannedShrinkValues[prostheticTooth] = storedValue;
                                break;
                            }
                        }

                        reducedToothFound = true;
                        break;
                    }

                    if (!plannedShrinkValues.ContainsKey(prostheticTooth))
                    {
                        plannedShrinkValues[prostheticTooth] = reducedToothFound ? 0 : 1;
                    }
                }
            }

            // Each remaining candidate is tested as the distal side of a pair with its mesial
            // neighbour. IsPossiblyApplicable results of 0 and -3 rule the tooth out, while -1
            // keeps it but lowers the priority.
            foreach (Tooth candidate in remainingTeeth)
            {
                int plannedShrinkValue = 0;
                plannedShrinkValues.TryGetValue(candidate, out plannedShrinkValue);
                int toothApplicability = IsPossiblyApplicable(candidate, plannedShrinkValue);
                if (toothApplicability == 0 || toothApplicability == -3)
                {
                    continue;
                }

                Tooth mesialNeighbor = candidate.MesialNeighbor;
                if (mesialNeighbor == null)
                {
                    continue;
                }

                // In the wizard, with this setting on, a tooth with a resin or temporary thimble
                // crown is never offered.
                if (Config.ApplicationSettings.BridgeConnectorAlwaysLowPriorityAboveThimbleCrown && forWizard && candidate[ToothPartType.ThimbleCrown_ProstheticToothFromResinTemporaryOrResin] != null)
                {
                    continue;
                }

                // A pair is considered only when at least one of these holds: a connection is
                // requested now or in the stored backup, a mesial connector exists, the connector
                // was deleted during this run, or presets are overridden.
                bool connectToMesialNeighbor = false;
                ConnectToMesialNeighborBackup.TryGetValue(candidate, out connectToMesialNeighbor);
                if (candidate.ConnectToMesialNeighbor)
                {
                    connectToMesialNeighbor = true;
                }

                if (!OverrideConnectorPresets && !connectToMesialNeighbor && candidate.MesialConnector == null && !WasDeletedByThisProcessorDuringItsRuntime(candidate, mesialNeighbor))
                {
                    continue;
                }

                // The neighbour is normally rated with the tooth's value. It uses its own stored
                // value instead when it is a prosthetic tooth whose implant part belongs to it
                // alone.
                int neighborPlannedShrinkValue = plannedShrinkValue;
                if (mesialNeighbor.ReconstructionType == ReconstructionType.Prosthetic && plannedShrinkValues.ContainsKey(mesialNeighbor) && mesialNeighbor[ToothPartType.Implant] != null && mesialNeighbor[ToothPartType.Implant].Teeth.Count == 1)
                {
                    plannedShrinkValues.TryGetValue(mesialNeighbor, out neighborPlannedShrinkValue);
                }

                int neighborApplicability = IsPossiblyApplicable(mesialNeighbor, neighborPlannedShrinkValue);
                if (neighborApplicability == 0 || neighborApplicability == -3)
                {
                    continue;
                }

                // Both teeth need a live part to connect, and the two parts must differ. A single
                // part covering both teeth gets no connector.
                ToothPart toothPartToBeConnected = ConnectorPart.GetToothPartToBeConnected(candidate);
                ToothPart neighborPartToBeConnected = ConnectorPart.GetToothPartToBeConnected(mesialNeighbor);
                if (toothPartToBeConnected == null || ((ViewerObject)toothPartToBeConnected).IsDisposedViewerObject || neighborPartToBeConnected == null || ((ViewerObject)neighborPartToBeConnected).IsDisposedViewerObject || object.ReferenceEquals(toothPartToBeConnected, neighborPartToBeConnected))
                {
                    continue;
                }

                // Applies only to this exact class and only without override. Teeth sharing one
                // gingiva get no connector when a keep-on-anatomic-shape setting applies to either
                // tooth. That means a pre-reduced thimble crown while the distal tooth has no
                // thimble crown part, or a pre-reduced retention.
                if (GetType() == typeof(ConnectorProcessor) && !OverrideConnectorPresets && candidate[ToothPartType.Gingiva] != null)
                {
                    ToothPart gingiva = candidate[ToothPartType.Gingiva];
                    if (object.ReferenceEquals(mesialNeighbor[ToothPartType.Gingiva], gingiva) && ((Config.ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrownNoConnectorOnGingivaByDefault && (LoadToothmodelProcessor.GetPrereducedThimbleCrownIfLoaded(candidate) != null || LoadToothmodelProcessor.GetPrereducedThimbleCrownIfLoaded(mesialNeighbor) != null) && candidate[ToothPartType.ThimbleCrown_ProstheticToothFromResinTemporaryOrResin] == null) || (Config.ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveRetentionNoConnectorOnGingivaByDefault && (LoadToothmodelProcessor.GetPrereducedRetentionIfLoaded(candidate) != null || LoadToothmodelProcessor.GetPrereducedRetentionIfLoaded(mesialNeighbor) != null))))
                    {
                        continue;
                    }
                }

                // Teeth that share an implant or teeth implant part, or a building part for bar
                // and saddle bar reconstructions, are already joined by that part and get no
                // connector.
                ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.TeethImplant);
                if (candidate.ReconstructionType == ReconstructionType.Bar || candidate.ReconstructionType == ReconstructionType.SaddleBar)
                {
                    ((List<ToothPartType>)toothPartTypeCollection).Add(ToothPartType.BuildingPart);
                }

                bool sharesImplantPart = false;
                foreach (ToothPart sharedPart in mesialNeighbor.PartsSharedWith(candidate))
                {
                    if (((List<ToothPartType>)toothPartTypeCollection).Contains(sharedPart.PartType))
                    {
                        sharesImplantPart = true;
                        break;
                    }
                }

                if (sharesImplantPart)
                {
                    continue;
                }

                // The distal tooth's connector design mode decides the outcome. ConfigOff excludes
                // the pair. ConfigLowPriority lowers the priority and, in the wizard, also
                // excludes the pair.
                ConnectorDesignEnabledMode connectorDesignEnabledModeConstructionParam = GetConnectorDesignEnabledModeConstructionParam(candidate);
                if (connectorDesignEnabledModeConstructionParam == ConnectorDesignEnabledMode.ConfigOff)
                {
                    continue;
                }

                if (connectorDesignEnabledModeConstructionParam == ConnectorDesignEnabledMode.ConfigLowPriority)
                {
                    highPriority = false;
                    if (forWizard)
                    {
                        continue;
                    }
                }

                // A resin prosthetic tooth without a tooth set lowers the priority unless its
                // design mode is at least ConfigOn.
                if (Config.ApplicationSettings.TotalProsthesisBridgeConnectorRequireProstheticBaseInWizard && candidate[ToothPartType.TotalProsthesisProstheticMonoblock_ProstheticToothFromResin] != null && candidate[ToothPartType.TotalProsthesisProstheticMonoblock_ProstheticToothSet] == null)
                {
                    if (connectorDesignEnabledModeConstructionParam < ConnectorDesignEnabledMode.ConfigOn)
                    {
                        highPriority = false;
                    }
                }

                // The mesial neighbour must itself be a candidate. Both teeth of a passing pair
                // are added, each only once.
                if (tryTeeth.Count != 1 && !tryTeeth.Contains(mesialNeighbor))
                {
                    continue;
                }

                if (tryTeeth.Count != 1 && !applicableTeeth.Contains(mesialNeighbor))
                {
                    applicableTeeth.Add(mesialNeighbor);
                }

                if (!applicableTeeth.Contains(candidate))
                {
                    applicableTeeth.Add(candidate);
                }

                // A -1 from either tooth lowers the priority for the whole call.
                if (toothApplicability == -1 || neighborApplicability == -1)
                {
                    highPriority = false;
                }
            }

            // Priority is all or nothing: HighPriority when no pair lowered it, and 0 otherwise.
            // This holds even when the list ended up empty.
            if (!highPriority)
            {
                priority = 0;
            }
            else
            {
                priority = HighPriority;
            }

            // In the wizard, with both merge-parts-first settings on, priority drops to 0 while
            // merging is still pending for an abutment on the jaw of the first returned tooth.
            if (Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged && Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst && applicableTeeth != null && applicableTeeth.Count > 0 && priority > 0 && forWizard && AllowSuprastructureProcessor.AreTeethWhereMergePartsIsStillPendingForAbutmentItself(applicableTeeth[0].Jaw.Teeth))
            {
                priority = 0;
            }

            // A missing prosthetic tooth set found earlier also drops the priority to 0.
            if (priority > 0 && resinToothWithoutToothSet)
            {
                priority = 0;
            }

            GC.KeepAlive(this);
            return applicableTeeth;
        }

        /// <summary>
        /// Resets the watchdog step counters after the base preparation, so UpdateConnectors starts
        /// from zero when it sets its own step count.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            if (WatchDog != null)
            {
                WatchDog.MainStepCount = 0;
                WatchDog.ProgressMainStep = 0;
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Removes added connectors and restores backup mesh.
        /// </summary>
        public override void UndoAction()
        {
            // Connectors created in this run are removed and disposed first. Then the pre-existing
            // connectors are restored from the metadata that UndoActionStoreBackup stored, the
            // ConnectToMesialNeighbor flags are written back, and the base undo runs last.
            // m_AddedConnectors must not be null here, which holds until disposal.
            foreach (ToothPart addedConnector in m_AddedConnectors)
            {
                addedConnector.RemovePart();
                ((IDisposable)addedConnector)?.Dispose();
            }

            m_AddedConnectors.Clear();
            if (m_ExistingConnector != null)
            {
                foreach (ConnectorPart existingConnector in m_ExistingConnector)
                {
                    existingConnector.RestoreConnectorBackupFromMeshMetaData();
                }
            }

            foreach (Tooth key in ConnectToMesialNeighborBackup.Keys)
            {
                key.ConnectToMesialNeighbor = ConnectToMesialNeighborBackup[key];
            }

            base.UndoAction();
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // All merged part types except merged connectors forbid this processor on a tooth.
            // With total prosthesis bridge connectors allowed, three prosthetic gingiva and pontic
            // base types are allowed again. IsPossiblyApplicable returns 0 for any tooth holding a
            // forbidden part.
            ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.MergedConnector);
            if (Config.ApplicationSettings.TotalProsthesisBridgeConnectorsAllowed)
            {
                ((List<ToothPartType>)toothPartTypeCollection).Remove(ToothPartType.ProstheticGingiva_IntermediarySaddleSpaceFreeArea);
                ((List<ToothPartType>)toothPartTypeCollection).Remove(ToothPartType.ProstheticGingiva_PonticGroove);
                ((List<ToothPartType>)toothPartTypeCollection).Remove(ToothPartType.Ponticbase);
            }

            GC.KeepAlive(this);
            return toothPartTypeCollection;
        }

        public List<ConnectorPart> ApplicableConnectors
        {
            get
            {
                // Rebuilt on every read. It lists connectors that join exactly two teeth, both
                // applicable, and each connector appears once even though it is found on both
                // teeth. A part of Connector type that is not a ConnectorPart raises an exception
                // rather than being skipped.
                List<ConnectorPart> connectors = new List<ConnectorPart>();
                List<Tooth> applicableTeeth = ApplicableTeeth;
                foreach (Tooth tooth in applicableTeeth)
                {
                    foreach (ToothPart part in tooth.GetAllPartsByType(ToothPartType.Connector))
                    {
                        ConnectorPart connectorPart = null;
                        try
                        {
                            connectorPart = (ConnectorPart)part;
                        }
                        catch (InvalidCastException)
                        {
                            throw new Exception("Tooth contained a part with ToothPartType=Connector, but object type is not ConnectorPart!");
                        }

                        if (connectorPart.Teeth.Count == 2 && applicableTeeth.Contains(connectorPart.Teeth[0]) && applicableTeeth.Contains(connectorPart.Teeth[1]) && !connectors.Contains(connectorPart))
                        {
                            connectors.Add(connectorPart);
                        }
                    }
                }

                GC.KeepAlive(this);
                return connectors;
            }
        }

        /// <summary>
        /// Returns false and adds nothing when the connector is already recorded, so UndoAction
        /// removes each connector only once.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddToAddedConnectors(ConnectorPart c)
        {
            if (m_AddedConnectors.Contains(c))
            {
                GC.KeepAlive(this);
                return false;
            }

            m_AddedConnectors.Add(c);
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Virtual, so a subclass can supply its own watchdog.
        /// </summary>
        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            {
                return _watchDog;
            }
            set
            {
                _watchDog = value;
            }
        }

        /// <summary>
        /// Reads true only when the raw flag is set and BridgeConnectorUseOldBackupBehavior is off.
        /// </summary>
        public bool IsInsideConnectorProcessorControl
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                int isInside;
                if (_insideConnectorProcessorControl && !Config.ApplicationSettings.BridgeConnectorUseOldBackupBehavior)
                {
                    isInside = 1;
                }
                else
                {
                    isInside = 0;
                }

                GC.KeepAlive(this);
                return isInside != 0;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Setting it pushes the resulting value, not the raw one, to every currently
                // applicable connector. Connectors created later receive it through
                // ConnectTheseTeeth.
                _insideConnectorProcessorControl = value;
                foreach (ConnectorPart applicableConnector in ApplicableConnectors)
                {
                    applicableConnector.SetIsInsideConnectorProcessorControl(IsInsideConnectorProcessorControl);
                }

                GC.KeepAlive(this);
            }
        }

        public OutputForAutoTestSystemHelper.BridgeConstraintsData BridgeConstraintsData
        {
            get
            {
                return _bridgeConstraintsData;
            }
            set
            {
                _bridgeConstraintsData = value;
            }
        }

        /// <summary>
        /// Reads Bridge_ConnectorDesignEnabled, using Undetermined when it is unset. For a total
        /// prosthesis monoblock tooth that is still Undetermined, a non-zero configured default is
        /// used, but only when the tooth is in prosthetic base with teeth mode. A null answer from
        /// that test leaves the mode Undetermined.
        /// </summary>
        public static ConnectorDesignEnabledMode GetConnectorDesignEnabledModeConstructionParam(Tooth t)
        {
            ConnectorDesignEnabledMode connectorDesignEnabledMode = t.GetConstructionParamAsEnum(ConstructionParam.Bridge_ConnectorDesignEnabled, ConnectorDesignEnabledMode.Undetermined);
            if (connectorDesignEnabledMode == ConnectorDesignEnabledMode.Undetermined && t.ReconstructionType == ReconstructionType.TotalProsthesis_ProstheticMonoblock && Config.ApplicationSettings.TotalProsthesisBridgeConnectorDesignEnabledModeDefaultInProstheticBaseWithTeethMode != 0)
            {
                bool? proteticMonoblockConfigurationMode = ProstheticToothSet.IsProstheticBaseWithTeethProtheticMonoblockConfigurationMode(t);
                if (proteticMonoblockConfigurationMode == true)
                {
                    connectorDesignEnabledMode = (ConnectorDesignEnabledMode)Config.ApplicationSettings.TotalProsthesisBridgeConnectorDesignEnabledModeDefaultInProstheticBaseWithTeethMode;
                }
            }

            return connectorDesignEnabledMode;
        }

        /// <summary>
        /// Both outputs start as null and are set only when four conditions hold. The setting shows
        /// the connector button, and the jaw is a denture case or uses the duplicate denture
        /// workflow. The last processor is of this exact type, and the one before it is an
        /// AdaptProstheticBaseProcessor or a subclass. That earlier processor type is then favoured
        /// next, and ProstheticMergeToMonoblockProcessor is disfavoured.
        /// </summary>
        public override void GetFavoredDisfavoredNextProcessors(out Type favoredProcessor, out Type disfavoredProcessor, List<Models.Interface.IIProcessor> lastProcessors)
        {
            favoredProcessor = null;
            disfavoredProcessor = null;
            if (!Config.ApplicationSettings.TotalProsthesisAdaptProstheticBaseShowConnectorButton)
            {
                GC.KeepAlive(this);
                return;
            }

            Jaw jaw = GetJaw();
            if (jaw != null && (jaw.IsFullDentureOrSingleArchDentureCase || (bool)ProstheticToothSet.UseDuplicateDentureToothWorkflow(ApplicableTeeth)))
            {
                if (lastProcessors != null)
                {
                    int processorCount = lastProcessors.Count;
                    if (processorCount >= 2)
                    {
                        Models.Interface.IIProcessor lastProcessor = lastProcessors[processorCount - 1];
                        if (lastProcessor == null)
                        {
                            GC.KeepAlive(this);
                            return;
                        }

                        if (lastProcessor.GetType() != GetType())
                        {
                            GC.KeepAlive(this);
                            return;
                        }

                        Models.Interface.IIProcessor previousProcessor = lastProcessors[processorCount - 2];
                        if (previousProcessor == null)
                        {
                            GC.KeepAlive(this);
                            return;
                        }

                        Type type = typeof(AdaptProstheticBaseProcessor);
                        Type previousProcessorType = previousProcessor.GetType();
                        if (!type.IsAssignableFrom(previousProcessorType))
                        {
                            GC.KeepAlive(this);
                            return;
                        }

                        favoredProcessor = previousProcessor.GetType();
                        disfavoredProcessor = typeof(ProstheticMergeToMonoblockProcessor);
                        GC.KeepAlive(this);
                    }
                }

                return;
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Checks if this processor can be applied to the given tooth.
        /// </summary>
        /// <returns>Returns 0 if this processor cannot be applied, otherwise a non-zero value; negative values mark special cases.</returns>
        protected int IsPossiblyApplicable(Tooth t, int prioIfAnatomicButShrinkingPlanned)
        {
            // Return codes used by GetApplicableTeeth: 0 excludes the tooth, -3 excludes a tooth
            // on the edge of an implant part spanning several teeth, and -1 keeps the tooth at low
            // priority. 1 keeps the tooth. prioIfAnatomicButShrinkingPlanned is returned as given
            // where a tooth may still be shrunk. The checks run in order and the first match wins.
            if (t.GetAllPartsByType(GetForbiddenParts()).Count > 0)
            {
                GC.KeepAlive(this);
                return 0;
            }

            if (t.IsMultidie)
            {
                GC.KeepAlive(this);
                return 0;
            }

            if (GetConnectorDesignEnabledModeConstructionParam(t) == ConnectorDesignEnabledMode.ConfigOff)
            {
                GC.KeepAlive(this);
                return 0;
            }

            if (t[ToothPartType.FramePassive] != null)
            {
                GC.KeepAlive(this);
                return 0;
            }

            // An existing connector part on the tooth yields -1, ahead of all the type-specific
            // rules below.
            if (t[ToothPartType.Connector] != null)
            {
                GC.KeepAlive(this);
                return -1;
            }

            // A crown bottom without a crown top returns the caller's planned-shrink value, unless
            // the tooth is a coping.
            if (t[ToothPartType.CrownBottom] != null && t.ReconstructionType != ReconstructionType.Coping && t[ToothPartType.CrownTop] == null)
            {
                GC.KeepAlive(this);
                return prioIfAnatomicButShrinkingPlanned;
            }

            // A saddle bar tooth is applicable only with a saddle space part.
            if (t.ReconstructionType == ReconstructionType.SaddleBar)
            {
                if (t[ToothPartType.SaddleSpace] == null)
                {
                    GC.KeepAlive(this);
                    return 0;
                }

                return 1;
            }

            // With thimble crowns allowed, an abutment or retainer tooth returns 1 when it is
            // anatomic. It also returns 1 when it is reduced, or prosthetic with value 0, and has
            // a stump or retention. Without a stump or retention it returns 1, unless shrinking
            // again in the wizard is allowed, in which case it returns the planned-shrink value.
            // Other thimble crown teeth fall through to the later rules.
            if (t[ToothPartType.ThimbleCrown_ProstheticToothFromResinTemporaryOrResin] != null)
            {
                if (!Config.ApplicationSettings.BridgeConnectorAllowAboveThimbleCrownBottom)
                {
                    GC.KeepAlive(this);
                    return 0;
                }

                if (t[ToothPartType.RetainerTooth] != null || t[ToothPartType.Abutment] != null)
                {
                    if (ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType) || t.ReconstructionType == ReconstructionType.AnatomicFullContour)
                    {
                        GC.KeepAlive(this);
                        return 1;
                    }

                    if (ReconstructionTypeCollection.Reduced.Contains(t.ReconstructionType) || (t.ReconstructionType == ReconstructionType.Prosthetic && prioIfAnatomicButShrinkingPlanned == 0))
                    {
                        if (t[ToothPartType.Stump] == null && t[ToothPartType.Retention] == null)
                        {
                            if (!Config.ApplicationSettings.ThimbleCrownAllowShrinkAgainInWizard)
                            {
                                GC.KeepAlive(this);
                                return 1;
                            }

                            return prioIfAnatomicButShrinkingPlanned;
                        }

                        GC.KeepAlive(this);
                        return 1;
                    }
                }
            }

            // Uses the tooth's wizard mode, or the configured default when the mode is
            // undetermined. Outside a user-triggered overdenture workflow, the overdenture-only
            // mode excludes every tooth. The free-hanging mode excludes teeth without gingiva. The
            // distal-of-last-pillar mode excludes teeth without gingiva whose overdenture abutment
            // parameter is at most 1. Only teeth with a retainer part then return 1, and all
            // others return 0.
            if (t.ReconstructionType == ReconstructionType.PartialFrameworkReconstructionType)
            {
                if (!Config.ApplicationSettings.PartialFrameworkReconstructionTypeAllowBridgeConnectors)
                {
                    GC.KeepAlive(this);
                    return 0;
                }

                PartialFrameworkBridgeConnectorWizardMode partialFrameworkBridgeConnectorWizardMode = t.GetConstructionParamAsEnum(ConstructionParam.PartialFrameworkReconstructionType_BridgeConnectorWizardMode, PartialFrameworkBridgeConnectorWizardMode.ConfigurationModeUndetermined);
                if (partialFrameworkBridgeConnectorWizardMode == PartialFrameworkBridgeConnectorWizardMode.ConfigurationModeUndetermined)
                {
                    partialFrameworkBridgeConnectorWizardMode = (PartialFrameworkBridgeConnectorWizardMode)Config.ApplicationSettings.PartialFrameworkReconstructionTypeBridgeConnectorWizardModeDefault;
                }

                if (partialFrameworkBridgeConnectorWizardMode == PartialFrameworkBridgeConnectorWizardMode.ConfigurationModeNoBridgeConnectors)
                {
                    GC.KeepAlive(this);
                    return 0;
                }

                bool? overdentureWorkflowTriggeredByUser = t.Jaw.OverdentureWorkflowTriggeredByUser;
                if (!overdentureWorkflowTriggeredByUser.GetValueOrDefault(false))
                {
                    if (partialFrameworkBridgeConnectorWizardMode == PartialFrameworkBridgeConnectorWizardMode.ConfigurationModeBridgeConnectorsOnlyInOverdentureWorkflow)
                    {
                        GC.KeepAlive(this);
                        return 0;
                    }

                    if (partialFrameworkBridgeConnectorWizardMode == PartialFrameworkBridgeConnectorWizardMode.ConfigurationModeFreehangingBridgeConnectorNotAllowed)
                    {
                        if (t[ToothPartType.Gingiva] == null)
                        {
                            GC.KeepAlive(this);
                            return 0;
                        }
                    }
                    else if (partialFrameworkBridgeConnectorWizardMode == PartialFrameworkBridgeConnectorWizardMode.ConfigurationModeDisallowBridgeConnectorIfTeethPositionedDistalOfLastPillarTooth && t[ToothPartType.Gingiva] == null && (int)t.GetConstructionParam(ConstructionParam.Tooth_ConfigurationModeOverdentureAbutment, false) <= 1)
                    {
                        GC.KeepAlive(this);
                        return 0;
                    }
                }

                if (t[ToothPartType.RetainerTooth] != null)
                {
                    GC.KeepAlive(this);
                    return 1;
                }

                return 0;
            }

            // A waxup tooth with a retainer part is always applicable.
            if (t[ToothPartType.RetainerTooth] != null && ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType))
            {
                GC.KeepAlive(this);
                return 1;
            }

            // A waxup abutment tooth without preparation or implant returns 1 when a stump or
            // retention exists or its type is anatomic. Otherwise it returns the planned-shrink
            // value.
            if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType) && t[ToothPartType.Preparation] == null && t[ToothPartType.Implant] == null && t[ToothPartType.Abutment] != null)
            {
                if (t[ToothPartType.Stump] == null && t[ToothPartType.Retention] == null)
                {
                    int applicability;
                    if (!ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType))
                    {
                        applicability = prioIfAnatomicButShrinkingPlanned;
                    }
                    else
                    {
                        applicability = 1;
                    }

                    GC.KeepAlive(this);
                    return applicability;
                }

                GC.KeepAlive(this);
                return 1;
            }

            // The rules inside apply only to teeth without a stump, retention, temporary stump or
            // saddle space, and not to crown-bottom teeth of type Teeth_Gingiva. Any other tooth
            // falls through to the final 1.
            if (t[ToothPartType.Stump] == null && t[ToothPartType.Retention] == null && t[ToothPartType.TemporaryStump] == null)
            {
                if (t[ToothPartType.CrownBottom] == null || t.ImplantType != ImplantType.Teeth_Gingiva)
                {
                    if (t[ToothPartType.SaddleSpace] == null)
                    {
                        // A primary telescope returns 1, or -1 when WizardConnectPrimaryTelescopes
                        // is off.
                        if (t[ToothPartType.PrimaryTelescope] != null)
                        {
                            int applicability = 1;
                            if (!Config.ApplicationSettings.WizardConnectPrimaryTelescopes)
                            {
                                applicability = -applicability;
                            }

                            GC.KeepAlive(this);
                            return applicability;
                        }

                        if (t[ToothPartType.PrimaryRetainerTooth] != null)
                        {
                            GC.KeepAlive(this);
                            return 1;
                        }

                        if (t[ToothPartType.PrimaryImplant] != null)
                        {
                            GC.KeepAlive(this);
                            return 1;
                        }

                        // An abutment gives 1 for anatomic and full-contour types, and the
                        // planned-shrink value otherwise.
                        if (t[ToothPartType.Abutment] != null)
                        {
                            int applicability;
                            if (!ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.AnatomicFullContour)
                            {
                                applicability = prioIfAnatomicButShrinkingPlanned;
                            }
                            else
                            {
                                applicability = 1;
                            }

                            GC.KeepAlive(this);
                            return applicability;
                        }

                        // A pontic extension gives 1 for distal and bridge extension types, and
                        // the planned-shrink value otherwise.
                        if (t[ToothPartType.PontictoothExtension] != null)
                        {
                            int applicability;
                            if (t.ReconstructionType != ReconstructionType.DistalExtension && t.ReconstructionType != ReconstructionType.BridgeExtension)
                            {
                                applicability = prioIfAnatomicButShrinkingPlanned;
                            }
                            else
                            {
                                applicability = 1;
                            }

                            GC.KeepAlive(this);
                            return applicability;
                        }

                        // Retainer teeth of the two postpone-shrink prosthetic types need the
                        // virtual waxup setting on. With a virtual waxup preparation and no
                        // gingiva, the retainer must also come from VirtualWaxUpBaseProcessor;
                        // otherwise the result is -1. Passing teeth get 1 for
                        // ProstheticPostPoneShrink and the planned-shrink value for the other
                        // type.
                        if (t[ToothPartType.RetainerTooth] != null)
                        {
                            if (t.ReconstructionType != ReconstructionType.ProstheticPostPoneShrink && t.ReconstructionType != ReconstructionType.ProstheticNoFlaps_HasEffectOnBridgeConnectorAboveImplantStillBeingPostponed)
                            {
                                int applicability;
                                if (!ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType))
                                {
                                    applicability = prioIfAnatomicButShrinkingPlanned;
                                }
                                else
                                {
                                    applicability = 1;
                                }

                                GC.KeepAlive(this);
                                return applicability;
                            }

                            if (!Config.ApplicationSettings.VirtualWaxupUsedForPrettauAndTorontoMakeConnectors)
                            {
                                GC.KeepAlive(this);
                                return -1;
                            }

                            if (t[ToothPartType.VirtualWaxUpPreparation] != null && t[ToothPartType.Gingiva] == null && !t[ToothPartType.RetainerTooth].GetProcessorsUsed(typeof(VirtualWaxUpBaseProcessor)))
                            {
                                GC.KeepAlive(this);
                                return -1;
                            }

                            int postponeShrinkApplicability;
                            if (t.ReconstructionType != ReconstructionType.ProstheticPostPoneShrink)
                            {
                                postponeShrinkApplicability = prioIfAnatomicButShrinkingPlanned;
                            }
                            else
                            {
                                postponeShrinkApplicability = 1;
                            }

                            GC.KeepAlive(this);
                            return postponeShrinkApplicability;
                        }

                        // The teeth implant part is preferred over the implant. If the tooth is on
                        // the part and an existing neighbour is not, the result depends on the
                        // part. A part spanning several teeth gives -3, a single-tooth implant
                        // gives 1 or the planned-shrink value for non-anatomic types, and a
                        // single-tooth teeth implant gives 1. Otherwise the result is 0.
                        ToothPart implantPart = t[ToothPartType.TeethImplant];
                        if (implantPart == null)
                        {
                            implantPart = t[ToothPartType.Implant];
                        }

                        if (implantPart != null)
                        {
                            if (implantPart.Teeth.Contains(t) && ((t.MesialNeighbor != null && !implantPart.Teeth.Contains(t.MesialNeighbor)) || (t.DistalNeighbor != null && !implantPart.Teeth.Contains(t.DistalNeighbor))))
                            {
                                if (implantPart.Teeth.Count > 1)
                                {
                                    GC.KeepAlive(this);
                                    return -3;
                                }

                                if (implantPart.PartType == ToothPartType.Implant)
                                {
                                    int applicability;
                                    if (!ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType))
                                    {
                                        applicability = prioIfAnatomicButShrinkingPlanned;
                                    }
                                    else
                                    {
                                        applicability = 1;
                                    }

                                    GC.KeepAlive(this);
                                    return applicability;
                                }

                                GC.KeepAlive(this);
                                return 1;
                            }

                            return 0;
                        }

                        // For a resin prosthetic tooth not flagged
                        // IsConfidentialProstheticToothAllowBridge, a non-zero
                        // IsConfidentialActivatedByCryptoLoad excludes the tooth. So does the 2
                        // bit set in IsConfidentialActivatedFlags. The tooth must also pass
                        // IsProstheticToothAllowedForBridgeConnectors to return 1.
                        if (Config.ApplicationSettings.TotalProsthesisBridgeConnectorsAllowed)
                        {
                            ToothPart toothPart3 = t[ToothPartType.TotalProsthesisProstheticMonoblock_ProstheticToothFromResin];
                            if (toothPart3 != null)
                            {
                                int? meshData_Int = ((ViewerObject)toothPart3).GetMeshData_Int("IsConfidentialProstheticToothAllowBridge");
                                if (meshData_Int.GetValueOrDefault(0) <= 0)
                                {
                                    int? meshData_Int2 = ((ViewerObject)toothPart3).GetMeshData_Int("IsConfidentialActivatedByCryptoLoad");
                                    if (meshData_Int2.GetValueOrDefault(0) != 0)
                                    {
                                        GC.KeepAlive(this);
                                        return 0;
                                    }

                                    int? meshData_Int3 = ((ViewerObject)toothPart3).GetMeshData_Int("IsConfidentialActivatedFlags");
                                    if ((meshData_Int3.GetValueOrDefault(0) & 2) != 0)
                                    {
                                        GC.KeepAlive(this);
                                        return 0;
                                    }
                                }

                                if (!ProstheticToothSet.IsProstheticToothAllowedForBridgeConnectors(toothPart3))
                                {
                                    GC.KeepAlive(this);
                                    return 0;
                                }

                                return 1;
                            }
                        }

                        // Teeth that reach this point without matching any part rule get 0.
                        return 0;
                    }
                }
            }

            // Teeth with a stump, retention, temporary stump or saddle space land here and get 1.
            // So do crown-bottom teeth of type Teeth_Gingiva.
            GC.KeepAlive(this);
            return 1;
        }

        /// <summary>
        /// Checks if this processor can be applied to the given tooth.
        /// </summary>
        /// <returns>Returns 0 if this processor cannot be applied, otherwise a non-zero value; negative values mark special cases.</returns>
        protected int IsPossiblyApplicable(Tooth t)
        {
            // Overload that uses 0 as the planned-shrink value, so those branches exclude the
            // tooth.
            return IsPossiblyApplicable(t, 0);
        }

        /// <summary>
        /// Creates a new ConnectorPart on the given teeth. This does NOT mean it adds the new connector to m_AddedConnectors.
        /// </summary>
        protected ToothPart ConnectTheseTeeth(Tooth t1, Tooth t2, [MarshalAs(UnmanagedType.U1)] bool createMeshByCallingUpdateNow, AsyncOperationWatchDog watchDog)
        {
            // Both teeth are required and must differ. The pair is sorted along the jaw, so the
            // new connector's teeth follow jaw order whatever order the caller used. The part is
            // built in t1's top-level scene with the WatchDog property and the control flag. The
            // caller must record it with AddToAddedConnectors if undo is to remove it.
            if (t1 == null)
            {
                throw new NullReferenceException("t1 or t2 == nullptr");
            }

            if (t2 == null)
            {
                throw new NullReferenceException("t1 or t2 == nullptr");
            }

            if (object.ReferenceEquals(t1, t2))
            {
                throw new Exception("t1 == t2");
            }

            ToothSorter.SortTeethAlongJaw(ref t1, ref t2);
            GC.KeepAlive(this);
            return new ConnectorPart(t1.PartOfHighestLevel.Scene, t1, t2, createMeshByCallingUpdateNow, WatchDog, IsInsideConnectorProcessorControl);
        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing true, the managed cleanup runs and the base is disposed even if that
            // cleanup throws. On the other path, only ReleaseResources runs before
            // base.Dispose(false). Both paths clear the same state.
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }

                return;
            }

            try
            {
                ReleaseResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Holds one failed sample of a connector check: where the cross section lay, its
        /// orientation vectors, the violated parameter with its values, the pillars and the part
        /// involved. The three vectors start as NaN until they are set.
        /// </summary>
        public class BridgeSampleError
        {
            /// <summary>
            /// The position of where the cross section was defined.
            /// </summary>
            public Vec3 sliceposition;

            /// <summary>
            /// The normal at the cross section.
            /// </summary>
            public Vec3 normal;

            public Vec3 up;

            /// <summary>
            /// The construction parameter that was violated, together with its values.
            /// </summary>
            public KeyValuePair<ConstructionParam, KeyValuePair<double, double>> violatedParam;

            public List<Tooth> pillars;

            public ToothPart part;

            public bool isImplantConfigConstraint;

            public BridgeSampleError()
            {
                sliceposition = Vec3.NaN;
                normal = Vec3.NaN;
                up = Vec3.NaN;
                isImplantConfigConstraint = false;
                pillars = new List<Tooth>();
            }
        }

        /// <summary>
        /// Describes one bridge or bridge segment with its approximate length and type.
        /// CheckBridgeLengthConstraints reads length, type, bridge and pillars, and writes
        /// single_unit. The methods below copy implant library size values into the teeth's
        /// connector size minimums.
        /// </summary>
        public class BridgeWithLength
        {
            public double length;

            public BridgeType bridgetype;

            public List<Tooth> bridge;

            public List<Tooth> pillars;

            public List<Vec3> arc_approx;

            public List<Vec3> jawCurve_controlpoints;

            public Matrix4 transformation;

            /// <summary>
            /// True for an extension bridge whose teeth are not pillars of any free-hanging bridge.
            /// CheckBridgeLengthConstraints sets it and uses it to choose the extension limit.
            /// </summary>
            public bool single_unit;

            /// <summary>
            /// When true, both parameter-copying methods do nothing.
            /// </summary>
            public bool extensionOfCrown;

            public BridgeWithLength()
            {
                single_unit = false;
                extensionOfCrown = false;
            }

            /// <summary>
            /// Sets the connector parameters of the bridge from the bridge length.
            /// </summary>
            public void connector_params_from_bridgelength()
            {
                if (extensionOfCrown)
                {
                    return;
                }

                bool noCrownTopInBridge;
                // For each tooth, noCrownTopInBridge is recomputed over the whole bridge and is false if any
                // tooth has a crown top. In that case only the jaw-first end tooth gets the
                // limits. Otherwise each connector on the tooth passes its Tooth1, and parts that
                // are not a ConnectorPart are skipped.
                foreach (Tooth tooth in bridge)
                {
                    noCrownTopInBridge = true;
                    foreach (Tooth bridgeTooth in bridge)
                    {
                        if (bridgeTooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.CrownTop, ToothPartType.BridgeExtensionCrownTop, ToothPartType.ConnectorCrownTop)).Count > 0)
                        {
                            noCrownTopInBridge = false;
                        }
                    }

                    Tooth jawFirstTooth = bridge[0];
                    List<Tooth> list = bridge;
                    Tooth jawLastTooth = list[list.Count - 1];
                    ToothSorter.SortTeethAlongJaw(ref jawFirstTooth, ref jawLastTooth);
                    if (!noCrownTopInBridge)
                    {
                        params_from_bridgelength(jawFirstTooth);
                        continue;
                    }

                    foreach (ToothPart part in tooth.GetAllPartsByType(ToothPartType.Connector))
                    {
                        try
                        {
                            ConnectorPart connectorPart = (ConnectorPart)part;
                            params_from_bridgelength(connectorPart.Tooth1);
                        }
                        catch (InvalidCastException)
                        {
                        }
                    }
                }

                GC.KeepAlive(this);
            }

            public void tooth_params_from_bridgelength()
            {
                Tooth jawFirstTooth = null;
                Tooth neighborPairFirst = null;
                Tooth neighborPairSecond = null;
                // Bridges with a crown-top tooth set limits only on the jaw-first end tooth.
                // Otherwise every tooth gets them, plus one outside tooth. For a single tooth that
                // is a connected neighbour after sorting, as shown below. Else it is the connected
                // mesial neighbour of the first tooth, or failing that its connected distal
                // neighbour, when outside the bridge.
                if (bridge.Count > 0 && !extensionOfCrown)
                {
                    bool noCrownTopInBridge = true;
                    foreach (Tooth bridgeTooth in bridge)
                    {
                        if (bridgeTooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.CrownTop, ToothPartType.BridgeExtensionCrownTop, ToothPartType.ConnectorCrownTop)).Count > 0)
                        {
                            noCrownTopInBridge = false;
                        }
                    }

                    jawFirstTooth = bridge[0];
                    List<Tooth> list = bridge;
                    Tooth jawLastTooth = list[list.Count - 1];
                    ToothSorter.SortTeethAlongJaw(ref jawFirstTooth, ref jawLastTooth);
                    if (!noCrownTopInBridge)
                    {
                        params_from_bridgelength(jawFirstTooth);
                    }
                    else
                    {
                        foreach (Tooth bridgeTooth in bridge)
                        {
                            params_from_bridgelength(bridgeTooth);
                        }

                        if (bridge.Count == 1)
                        {
                            // Example: a one-tooth bridge whose tooth connects distally to D and
                            // mesially to M sorts D and M along the jaw and sets the limits on the
                            // first of the two. An unconnected side uses the tooth itself.
                            neighborPairFirst = ((jawFirstTooth.DistalNeighbor != null && jawFirstTooth.ConnectToDistalNeighbor) ? jawFirstTooth.DistalNeighbor : jawFirstTooth);
                            neighborPairSecond = ((jawFirstTooth.MesialNeighbor != null && jawFirstTooth.ConnectToMesialNeighbor) ? jawFirstTooth.MesialNeighbor : jawFirstTooth);
                            ToothSorter.SortTeethAlongJaw(ref neighborPairFirst, ref neighborPairSecond);
                            params_from_bridgelength(neighborPairFirst);
                        }
                        else if (!bridge.Contains(jawFirstTooth.MesialNeighbor) && jawFirstTooth.ConnectToMesialNeighbor)
                        {
                            params_from_bridgelength(jawFirstTooth.MesialNeighbor);
                        }
                        else if (jawFirstTooth.ConnectToDistalNeighbor)
                        {
                            if (!bridge.Contains(jawFirstTooth.DistalNeighbor))
                            {
                                params_from_bridgelength(jawFirstTooth.DistalNeighbor);
                            }
                        }
                    }
                }

                GC.KeepAlive(this);
            }

            private void params_from_bridgelength(Tooth tooth)
            {
                // Full bridges are left alone. A free-hanging bridge no longer than the tooth's
                // free-hanging connector length uses the free-hanging area, height and width
                // values. A longer bridge, or any extension bridge, uses the extension values.
                // Each defined value becomes the minimum of the matching Bridge_*Maximum parameter
                // that CheckConnectorSizeConstraints compares against. Example: with a
                // free-hanging length of 15, a bridge of length 12 copies the free-hanging area
                // and one of length 18 copies the extension area.
                if (tooth != null && bridgetype != BridgeType.FullBridge)
                {
                    double bridgeLength = length;
                    if (bridgeLength <= tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_LengthFreehangingBridgeConnector, false) && bridgetype == BridgeType.FreehangingBridge)
                    {
                        if (!double.IsNaN(tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_AreaFreehangingBridgeConnector, false)))
                        {
                            double? freehangingArea = tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_AreaFreehangingBridgeConnector, false);
                            tooth.SetConstructionParamMinimum(ConstructionParam.Bridge_AreaMaximum, freehangingArea);
                        }

                        if (!double.IsNaN(tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_HeightFreehangingBridgeConnector, false)))
                        {
                            double? freehangingHeight = tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_HeightFreehangingBridgeConnector, false);
                            tooth.SetConstructionParamMinimum(ConstructionParam.Bridge_HeightMaximum, freehangingHeight);
                        }

                        if (!double.IsNaN(tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_WidthFreehangingBridgeConnector, false)))
                        {
                            double? freehangingWidth = tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_WidthFreehangingBridgeConnector, false);
                            tooth.SetConstructionParamMinimum(ConstructionParam.Bridge_WidthMaximum, freehangingWidth);
                        }
                    }
                    else
                    {
                        bridgeLength = length;
                        // A NaN free-hanging length limit fails both comparisons, so then only
                        // extension bridges get values.
                        if (bridgeLength > tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_LengthFreehangingBridgeConnector, false) || bridgetype == BridgeType.ExtensionBridge)
                        {
                            if (!double.IsNaN(tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_AreaExtensionBridge, false)))
                            {
                                double? extensionArea = tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_AreaExtensionBridge, false);
                                tooth.SetConstructionParamMinimum(ConstructionParam.Bridge_AreaMaximum, extensionArea);
                            }

                            if (!double.IsNaN(tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_HeightExtensionBridge, false)))
                            {
                                double? extensionHeight = tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_HeightExtensionBridge, false);
                                tooth.SetConstructionParamMinimum(ConstructionParam.Bridge_HeightMaximum, extensionHeight);
                            }

                            if (!double.IsNaN(tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_WidthExtensionBridge, false)))
                            {
                                double? extensionWidth = tooth.GetConstructionParam(ConstructionParam.ImplantLibraryConstraint_WidthExtensionBridge, false);
                                tooth.SetConstructionParamMinimum(ConstructionParam.Bridge_WidthMaximum, extensionWidth);
                            }
                        }
                    }
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// GetBridgeSegments yields FreehangingBridge or ExtensionBridge. FullBridge selects the
        /// overall length limit in CheckBridgeLengthConstraints and makes params_from_bridgelength
        /// do nothing.
        /// </summary>
        public enum BridgeType
        {
            FreehangingBridge,
            FullBridge,
            ExtensionBridge
        }

        /// <summary>
        /// One violated limit. It names either a construction parameter or an implant library
        /// constraint, with the other left null. It also records whether the limit was a maximum
        /// and the limit value.
        /// </summary>
        public class ConnectorConstraintError
        {
            public bool IsMax = true;

            /// <summary>
            /// Typed as Enum; the checks here store ConstructionParam values or null.
            /// </summary>
            public Enum constructionParam;

            public string ImplantLibraryConstraint;

            public double value;

            public ConnectorConstraintError(Enum cp, [MarshalAs(UnmanagedType.U1)] bool max, string ilc, double val)
            {
                constructionParam = cp;
                IsMax = max;
                ImplantLibraryConstraint = ilc;
                value = val;
            }
        }
    }
}
