/*
 * Decides which teeth may get bridge connectors, creates, updates and rebuilds those connectors,
 * and checks bridges against connector size, bridge length and unit count limits; nullable
 * reference annotations are switched off for the whole file. GetApplicableTeeth ranks candidate
 * teeth through IsPossiblyApplicable and a per-tooth priority map. It reads shared state that
 * other members write: ConnectToMesialNeighborBackup, filled by UndoActionStoreBackup, and
 * deletedConnectors. UndoAction disposes the connectors listed in m_AddedConnectors, restores
 * m_ExistingConnector from mesh metadata backups and writes back the stored mesial connection
 * flags. The static checks feed each other: FindBridgesJoinedByVirtualGingivaOrConnectors groups
 * teeth, GetBridgeSegments splits a group into freehanging and extension segments, and
 * BridgeWithLength turns a measured length into minimum connector sizes.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Threading;

using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using DentalServices;
using static DentalData.Config;


namespace DentalProcessors
{
  public partial class ConnectorProcessor : IProcessor, IProcessorWithWatchDog
  {
    /// <summary>
    /// Backing field of WatchDog. UpdateConnectors and PrepareAction reset its step counters, and
    /// ConnectTheseTeeth passes the property value into each new connector.
    /// </summary>
    private AsyncOperationWatchDog _WatchDog;

    /// <summary>
    /// Connectors created while this processor runs. AddToAddedConnectors keeps the list free of
    /// duplicates, and UndoAction removes and disposes every entry and then clears the list.
    /// </summary>
    public List<ToothPart> m_AddedConnectors;
    /// <summary>
    /// Connectors that already existed when UndoActionStoreBackup ran and whose backup was stored
    /// in their mesh metadata. The list is created on the first backup, and UndoAction restores
    /// each entry from that backup.
    /// </summary>
    public List<ConnectorPart> m_ExistingConnector;
    /// <summary>
    /// Tooth-to-tooth connectors whose dummy creation returned false during the last
    /// UpdateConnectors call. Each call clears the list before refilling it.
    /// </summary>
    public List<ToothPart> partsWithToothToToothError = new List<ToothPart>();

    /// <summary>
    /// If set to <c>true</c> during runtime of <see cref="CreateMeshFinish"/> (for calculation only) at least one virtual gingiva part is available
    /// </summary>
    public bool VirtualGingivaPresent = false;

    /// <summary>
    /// A container to store information about deleted bridge connectors reduced by virtual gingiva
    /// </summary>
    public List<KeyValuePair<Tooth, Tooth>> deletedConnectors = new List<KeyValuePair<Tooth, Tooth>>();

    /// <summary>
    /// Default behavior is to keep existing presets. Users may require to override the presets
    /// </summary>
    public bool OverrideConnectorPresets = false;

    /// <summary>
    /// Disposed and set to null by ReleaseConnectorData when this processor is disposed.
    /// </summary>
    public UndoRedoControlInformation m_UndoRedoControlInformation;

    /// <summary>
    /// An object to store the violations found against the bridge constraints, used for test output.
    /// </summary>
    public OutputForAutoTestSystemHelper.BridgeConstraintsData _bridgeConstraintsData;

    /// <summary>
    /// Holds, for each applicable tooth, its ConnectToMesialNeighbor flag at backup time.
    /// GetApplicableTeeth treats a stored true as a reason to consider the tooth, and UndoAction
    /// writes the stored values back. Being readonly, it is cleared on dispose rather than
    /// replaced.
    /// </summary>
    protected readonly Dictionary<Tooth, bool> ConnectToMesialNeighborBackup = new Dictionary<Tooth, bool>();

    /// <summary>
    /// Raw value set through IsInsideConnectorProcessorControl; the getter also requires
    /// BridgeConnectorUseOldBackupBehavior to be off before reporting true.
    /// </summary>
    protected bool _insideConnectorProcessorControl = false;

    /// <summary>
    /// Sets the base processor options this processor needs. The connector lists other than
    /// m_AddedConnectors start as field initializers or stay null until a backup creates them.
    /// </summary>
    public ConnectorProcessor()
      : base()
    {
      // The control type is given by its full name as a string, not as a type reference.
      ControlTypeName = "DentalProcessorControls.ConnectorProcessorControl";
      // A connector always spans two teeth (ApplicableConnectors only accepts connectors with two
      // teeth), so one run can change more than one part.
      ModifiesOnlyOnePart = false;
      // With this set, UpdateConnectors and RecreateConnectors pass
      // NumberOfMaximumThreadsIgnoringCPUCount as their thread count instead of 0.
      MultithreadAction = true;
      m_AddedConnectors = new List<ToothPart>();
      OverrideConnectorPresets = false;
      // GetApplicableTeeth depends on state that changes while the processor lives, such as
      // ConnectToMesialNeighborBackup, deletedConnectors and OverrideConnectorPresets.
      DisableApplicableTeethCaching = true;
      AsyncSettings.EnableCancel = true;
      // Only keeps this instance reachable for the garbage collector up to this point; the same
      // call closes many members below and has no other effect.
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Releases the connector lists, the backups and the undo/redo information of this processor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // The finally block makes base.Dispose run even when releasing the connector data throws.
      try
      {
        ReleaseConnectorData();
      }
      finally
      {
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Drops the references to the connector lists instead of disposing their parts. After this
    /// call, UndoAction and AddToAddedConnectors cannot use m_AddedConnectors any more.
    /// </summary>
    private void ReleaseConnectorData()
    {
      m_AddedConnectors = null;
      m_ExistingConnector = null;
      partsWithToothToToothError = null;
      deletedConnectors = null;
      // The dictionary is readonly, so it is emptied instead of being set to null.
      ConnectToMesialNeighborBackup.Clear();

      // The null-conditional call covers the case that no undo/redo information was ever assigned.
      m_UndoRedoControlInformation?.Dispose();
      m_UndoRedoControlInformation = null;
    }

    /// <summary>
    /// Decides if the connector between the two teeth was deleted during the runtime of this processor.
    /// </summary>
    /// <param name="t1"></param>
    /// <param name="tMesial"></param>
    /// <returns></returns>
    public bool WasDeletedByThisProcessorDuringItsRuntime(Tooth t1, Tooth tMesial)
    {
      // A null or empty list returns false at once. Pairs are compared by reference in both
      // orders, so a stored pair (A, B) matches a query for (A, B) as well as for (B, A).
      if (deletedConnectors != null && deletedConnectors.Count > 0)
      {
        for (int i = 0; i < deletedConnectors.Count; i++)
        {
          KeyValuePair<Tooth, Tooth> tuple = deletedConnectors[i];
          if (object.ReferenceEquals(tuple.Key, t1) && object.ReferenceEquals(tuple.Value, tMesial))
          {
            return true;
          }

          // Second test with key and value swapped, making the check independent of which tooth
          // was stored first.
          if (object.ReferenceEquals(tuple.Value, t1) && object.ReferenceEquals(tuple.Key, tMesial))
          {
            return true;
          }

        }
      }

      GC.KeepAlive(this);
      return false;
    }

    /// <summary>
    /// Decides if a tooth and its mesial neighbor are connected via the gingiva only.
    /// </summary>
    /// <param name="tooth"></param>
    /// <returns></returns>
    public static bool CanMesialToothBeConnectedViaVirtualGingivaOnly(Tooth tooth)
    {
      // A tooth without a mesial neighbor has nothing to connect to, so the answer is false before
      // any mesh work.
      if (tooth.MesialNeighbor == null)
        return false;

      bool retval = false;

      // A virtualGingivaShapeOverModel value of exactly -1 rules out a gingiva-only connection
      // before the mesh test runs.
      if (tooth.GetConstructionParam(ConstructionParam.virtualGingivaShapeOverModel, false) == -1)
      {
        return false;
      }

      // Passes false for connectedbysamepart, so the two teeth may lie on different gingiva parts
      // as long as each part touches its own gingiva.
      if (ToothConnectedToMesialNeighborByGingiva(tooth, false))
      {
        retval = true;
      }

      return retval;
    }

    /// <summary>
    /// Decides if <see cref="Tooth"/> tooth and its mesial neighbor, are connected by the virtual gingiva
    /// </summary>
    /// <param name="t"></param>
    /// <param name="connectedbysamepart"></param>
    /// <returns></returns>
    public static bool ToothConnectedToMesialNeighborByGingiva(Tooth t, bool connectedbysamepart)
    {
      // Returns true only when the part to be connected of each tooth intersects that tooth's own
      // gingiva mesh; a missing neighbor, gingiva or connected part gives false.
      Tooth m = t.MesialNeighbor;

      if (m == null)
        return false;

      // A tooth's geometry gingiva is preferred; its virtual gingiva is used only when it has no
      // geometry gingiva.
      ToothPart tGingiva = t[ToothPartType.geometry_gingiva];
      if (tGingiva == null)
        tGingiva = t[ToothPartType.virtualGingiva];

      ToothPart mGingiva = m[ToothPartType.geometry_gingiva];
      if (mGingiva == null)
        mGingiva = m[ToothPartType.virtualGingiva];

      // With this setting on, a tooth that carries a prosthetic tooth may fall back to prosthetic
      // tooth gingiva. The fallback for the mesial neighbor also depends only on whether t carries
      // a prosthetic tooth.
      if (ApplicationSettings.TotalProsthesisBridgeConnectorAllowDeleteInGingivaShapeFeature)
      {
        ToothPart prostheticTooth = t[ToothPartType.prostheticToothTooth];
        if (prostheticTooth != null)
        {
          if (tGingiva == null)
          {
            tGingiva = t[ToothPartType.prostheticToothGingiva];
          }
          if (mGingiva == null)
          {
            mGingiva = m[ToothPartType.prostheticToothGingiva];
          }
        }

      }

      bool retval = false;

      {
        // The parts that a connector would join on each side; both must exist for the intersection
        // tests below.
        DentalData.ToothPart p1 = (ConnectorPart.GetToothPartToBeConnected(t));
        DentalData.ToothPart p2 = (ConnectorPart.GetToothPartToBeConnected(m));

        // Each of the four parts must be present, otherwise the result stays false.
        if (tGingiva != null && mGingiva != null && p1 != null && p2 != null)
        {
          // When connectedbysamepart is true, both teeth must share one gingiva part (compared
          // with Equals); when false, any pair of gingiva parts is accepted.
          if (connectedbysamepart == false || tGingiva.Equals(mGingiva))
          {
            // The jaw matrix is applied to all four meshes before the intersection tests read them
            // through their native pointers.
            tGingiva.ApplyTransformationToMeshUsingJawMatrix();
            mGingiva.ApplyTransformationToMeshUsingJawMatrix();

            p1.ApplyTransformationToMeshUsingJawMatrix();
            p2.ApplyTransformationToMeshUsingJawMatrix();

            unsafe
            {
              // Both tests must succeed: t's connected part against t's gingiva and the neighbor's
              // connected part against the neighbor's gingiva. The second test is skipped if the
              // first fails.
              if (AlphaFSFunctions.Matching_Intersects((IntPtr)p1.GetMesh(), (IntPtr)tGingiva.GetMesh(), (IntPtr)0, 0.5f) && AlphaFSFunctions.Matching_Intersects((IntPtr)p2.GetMesh(), (IntPtr)mGingiva.GetMesh(), (IntPtr)0, 0.5f))
              {
                retval = true;
              }
            }
          }
        }
      }

      return retval;
    }

    /// <summary>
    /// See <see cref="IProcessor.GetModifiedConstructionParameters"/>
    /// </summary>
    /// <returns>
    /// A <see cref="ConstructionParamCollection"/>
    /// </returns>
    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
      // Lists every construction parameter this processor may change, including
      // virtualGingivaShapeOverModel, which CanMesialToothBeConnectedViaVirtualGingivaOnly reads.
      return new ConstructionParamCollection(
          ConstructionParam.bridgeConnectorMinimalConnectionArea,
          ConstructionParam.preparationMargin,
          ConstructionParam.bridgeConnectorMinimalConnectionWidth,
          ConstructionParam.bridgeConnectorMinimalConnectionHeight,
          ConstructionParam.virtualGingivaShapeOverModel,
          ConstructionParam.preferredScaleForBridgeConnector,
          ConstructionParam.minimumScaleForBridgeConnector,
          ConstructionParam.virtualGingivaBelowConnectorHeight,
          ConstructionParam.crownBottomScaleLimitFreehangingBridge,
          ConstructionParam.crownBottomScaleLimitExtensionBridge,
          ConstructionParam.crownBottomTotalScaleLimitFreehangingBridge,
          ConstructionParam.crownBottomHeightLimitExtensionBridge,
          ConstructionParam.crownBottomHeightLimitFreehangingBridge,
          ConstructionParam.VirtualWaxupShrinkPriority,
          ConstructionParam.VirtualWaxupCanbeconnected,
          ConstructionParam.VirtualWaxupShrinkPriorityAbutment
        );
    }
    /// <summary>
    /// <para><see cref="IProcessor.GetModifiedParts"/></para>
    /// </summary>
    /// <returns>A <see cref="ToothPartTypeCollection"/></returns>
    public override ToothPartTypeCollection GetModifiedParts()
    {
      // Connector parts are the only part type this processor changes directly.
      return new ToothPartTypeCollection(
          ToothPartType.connector
       );
    }

    /// <summary>
    /// <para><see cref="IProcessor.GetModifiedPartsIndirectly"/></para>
    /// </summary>
    /// <returns>A <see cref="ToothPartTypeCollection"/></returns>
    public override ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
      // Starts empty; the distal margin line on gingiva is listed only when
      // BridgeConnectorUseCrownBorderSafetyInterface is on.
      ToothPartTypeCollection retval = new ToothPartTypeCollection();

      if (ApplicationSettings.BridgeConnectorUseCrownBorderSafetyInterface)
      {
        retval.Add(ToothPartType.distalMarginlineOnGingiva);
      }

      GC.KeepAlive(this);
      return retval;
    }

    /// <summary>
    /// Finds a common connector, neqative results in null
    /// </summary>
    /// <param name="t1"></param>
    /// <param name="t2"></param>
    /// <returns></returns>
    public static ToothPart GetCommonConnector(Tooth t1, Tooth t2)
    {
      // Compares every connector of t1 with every connector of t2 by reference and returns the
      // first shared one; teeth without a shared connector give null.
      foreach (var m1 in t1.GetAllPartsByType(ToothPartType.connector))
      {
        foreach (var m2 in t2.GetAllPartsByType(ToothPartType.connector))
        {
          if (object.ReferenceEquals(m1, m2))
          {
            return m1;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Returns a list of segments of a given bridge, that could be connected.
    /// </summary>
    /// <param name="teeth"></param>
    /// <param name="actualbridge"></param>
    /// <param name="pillars"></param>
    /// <returns></returns>
    public static List<List<ToothPart>> GetBridgeSegments(List<Tooth> teeth, List<KeyValuePair<List<Tooth>, BridgeType>> actualbridge, List<List<Tooth>> pillars, bool ignore_connectors)
    {
      // Walks the teeth in the given order, with t_ as the previous tooth. Teeth with a fullCrown,
      // veneer or margin part act as pillars, the others collect in segment. Whenever a segment is
      // closed, segments receives the pair of end parts, actualbridge the segment with its bridge
      // type and pillars the pillar list, so the three output lists always grow together and stay
      // parallel.
      List<List<ToothPart>> segments = new List<List<ToothPart>>();

      // On a tooth without a crown-type part, the last part of these types it holds becomes the
      // segment end; GetAllPartsByType decides that order.
      var parttypes = new ToothPartType[5] { ToothPartType.anatomicShape, ToothPartType.anatomicBase, ToothPartType.reducedShape, ToothPartType.fabricationShape, ToothPartType.gingivaTrim };

      var consideredPartTypesForBridgesegments = new ToothPartTypeCollection(parttypes);

      // previous_no_ring records that the previous tooth had no crown-type part; first_is_single
      // marks a segment that started on such a tooth before any pillar was seen.
      bool previous_no_ring = false;
      bool first_is_single = false;

      // Only tested with isNaN, as a marker that a pillar or first tooth has been seen; the stored
      // center value is not read elsewhere in this method.
      Vec3 tooth_width = Vec3.NaN;

      // End part at the start of the current segment; it is set from a pillar's crown part, a
      // segment tooth's last considered part or a shared connector.
      ToothPart c1 = null;
      // The first tooth is the starting value of t_, so an empty teeth list throws here.
      Tooth t_ = teeth[0];
      List<Tooth> segment = new List<Tooth>();
      List<Tooth> pillar = new List<Tooth>();

      foreach (Tooth t in teeth)
      {
        bool noRing = true;

        foreach (ToothPart p in t.Parts)
        {
          // Any fullCrown, veneer or margin part makes the tooth a pillar and adds it to the
          // current pillar list.
          if (p.PartType == ToothPartType.fullCrown || p.PartType == ToothPartType.veneer || p.PartType == ToothPartType.margin)
          {
            noRing = false;
            pillar.Add(t);

            // A segment closes on this pillar when the previous tooth had no crown part, when this
            // tooth is not next to the previous one (except for the first tooth), or when the
            // previous tooth was also a pillar. Trace for A (crown), B (none), C (crown): A opens
            // nothing, B fills segment, and C closes segment [B] with end parts from A and C.
            if (previous_no_ring || (!t.IsNeighbor(t_, false) && !t.Equals(teeth[0])) || (t_.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.fullCrown, ToothPartType.veneer, ToothPartType.margin)).Count > 0 && !t.Equals(t_)))
            {
              ToothPart merged = p;
              List<ToothPart> common_teeth = new List<ToothPart>();

              // A connector on a segment tooth that is also on the first pillar replaces c1, and
              // one also on this pillar replaces merged, unless ignore_connectors is set. For c1
              // this also requires that the segment did not start on an uncrowned tooth.
              var connectorsOfT = c1.Tooth.GetAllPartsByType(ToothPartType.connector);
              var connectorsOfmerged = p.Tooth.GetAllPartsByType(ToothPartType.connector);
              foreach (var t1_ in segment)
              {
                foreach (var m in t1_.GetAllPartsByType(ToothPartType.connector))
                {
                  if (connectorsOfT.Contains(m) && !first_is_single && !ignore_connectors)
                  {
                    c1 = m;
                  }
                  if (connectorsOfmerged.Contains(m) && !ignore_connectors)
                  {
                    merged = m;
                  }
                }
              }

              // Two adjacent pillars joined by a shared connector form their own segment of both
              // teeth, and the connector becomes both end parts unless ignore_connectors is set.
              if (t.IsNeighbor(t_, false))
              {
                //connector between neighbors
                foreach (var ss in t.GetAllPartsByType(ToothPartType.connector))
                {
                  if (connectorsOfT.Contains(ss) && !first_is_single)
                  {
                    if (ignore_connectors == false)
                    {
                      c1 = ss;
                      merged = ss;
                    }

                    segment.Add(t);
                    segment.Add(t_);
                  }
                }
              }

              common_teeth.Add(c1);
              common_teeth.Add(merged);

              // The segment type depends on whether either end part lies on an implant bridge end
              // (see IsImplantBridgeEnd).
              bool c1_is_end = IsImplantBridgeEnd(c1, teeth);
              bool merged_is_end = IsImplantBridgeEnd(merged, teeth);

              // Freehanging when the segment lies between two pillars and neither end is an
              // implant bridge end; otherwise it counts as an extension bridge.
              if (!first_is_single && !c1_is_end && !merged_is_end)
              {
                var key = new KeyValuePair<List<Tooth>, BridgeType>(segment, BridgeType.FreehangingBridge);

                actualbridge.Add(key);
              }
              else
              {
                var key = new KeyValuePair<List<Tooth>, BridgeType>(segment, BridgeType.ExtensionBridge);
                actualbridge.Add(key);
              }

              pillars.Add(pillar);
              segments.Add(common_teeth);

              // Starts a new segment; the current pillar opens the next pillar list, so it is
              // shared by two consecutive pillar lists.
              first_is_single = false;
              segment = new List<Tooth>();
              pillar = new List<Tooth>();
              pillar.Add(t);
            }

            // The crown part of this pillar becomes the start end of the next segment.
            tooth_width = t.Center.Value;
            c1 = p;
          }
        }

        // Reset for every tooth and set again below only for teeth without a crown-type part.
        previous_no_ring = false;
        if (noRing == true)
        {
          // A tooth without a crown-type part always joins the current segment.
          segment.Add(t);

          // First tooth before any pillar: its last considered part becomes c1 and the segment is
          // marked as starting single. A tooth with none of the considered part types throws on
          // the index.
          if (tooth_width.isNaN)
          {
            tooth_width = t.Center.Value;

            var parts = t.GetAllPartsByType(consideredPartTypesForBridgesegments);

            c1 = parts[parts.Count - 1];
            first_is_single = true;
          }
          else if (t.Equals(teeth[teeth.Count - 1]))
          {
            var parts = t.GetAllPartsByType(consideredPartTypesForBridgesegments);

            ToothPart cl =
            parts[parts.Count - 1];

            List<ToothPart> common_teeth = new List<ToothPart>();

            var connectorsOfT = c1.Tooth.GetAllPartsByType(ToothPartType.connector);
            foreach (var t1_ in segment)
            {
              foreach (var m in t1_.GetAllPartsByType(ToothPartType.connector))
              {
                if (connectorsOfT.Contains(m) && !ignore_connectors)
                {
                  c1 = m;
                }
              }
            }

            common_teeth.Add(c1);
            common_teeth.Add(cl);
            first_is_single = false;

            bool c1_is_end = IsImplantBridgeEnd(c1, teeth);
            bool cl_is_end = IsImplantBridgeEnd(cl, teeth);

            // Here the rule is the reverse of the pillar case: the trailing segment counts as
            // freehanging only when both end parts lie on implant bridge ends.
            if (c1_is_end && cl_is_end)
            {
              var key = new KeyValuePair<List<Tooth>, BridgeType>(segment, BridgeType.FreehangingBridge);

              actualbridge.Add(key);
            }
            else
            {
              var key = new KeyValuePair<List<Tooth>, BridgeType>(segment, BridgeType.ExtensionBridge);
              actualbridge.Add(key);
            }

            pillars.Add(pillar);
            segments.Add(common_teeth);

            segment = new List<Tooth>();
            pillar = new List<Tooth>();

            pillar.Add(t);
          }

          previous_no_ring = true;
        }


        // The current tooth becomes the previous tooth for the neighbor and pillar tests of the
        // next iteration.
        t_ = t;
      }

      return segments;
    }

    /// <summary>
    /// True only when the part's tooth is the first or last tooth of the list, carries virtual or
    /// geometry gingiva and has ImplantType.switches.
    /// </summary>
    private static bool IsImplantBridgeEnd(ToothPart part, List<Tooth> teeth)
    {
      return (part.Tooth.Equals(teeth[teeth.Count - 1]) || part.Tooth.Equals(teeth[0]))
        && part.Tooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.virtualGingiva, ToothPartType.geometry_gingiva)).Count > 0
        && part.Tooth.ImplantType == ImplantType.switches;
    }

    /// <summary>
    /// Checks the connectors of the given teeth against the minimal connection area, height and width.
    /// </summary>
    public static Dictionary<ToothPart, ConstructionParamCollection> CheckConnectorSizeConstraints(
        List<Tooth> teeth
        , bool onMerged
        , OutputForAutoTestSystemHelper.BridgeConstraintsData bridgeConstraintsData
        )
    {
      // Maps each connector that is too small to the construction parameters it falls short of;
      // connectors without violations are not added.
      Dictionary<ToothPart, ConstructionParamCollection> violations = new Dictionary<ToothPart, ConstructionParamCollection>();

      var teethToBeChecked = teeth;
      // Connectors that must be skipped; measured connectors are not added, so a connector shared
      // by two listed teeth is measured once per tooth.
      var alreadyChecked = new List<ToothPart>();

      foreach (var tooth in teethToBeChecked)
      {
        var connectors = tooth.GetAllPartsByType(ToothPartType.connector);

        // When not checking merged parts, connectors that a gingiva-only connection replaces are
        // skipped, on the tooth's mesial side and on the mesial side of a connected distal
        // neighbor.
        if (!onMerged)
        {
          if (tooth.GetPartByType(new ToothPartTypeCollection(ToothPartType.virtualGingiva, ToothPartType.geometry_gingiva)) != null)
          {
            if (CanMesialToothBeConnectedViaVirtualGingivaOnly(tooth) && tooth.MesialConnector != null)
            {
              alreadyChecked.Add(tooth.MesialConnector);
            }
            if (tooth.ConnectToDistalNeighbor && tooth.DistalNeighbor != null && CanMesialToothBeConnectedViaVirtualGingivaOnly(tooth.DistalNeighbor) && tooth.DistalNeighbor.MesialConnector != null)
            {
              alreadyChecked.Add(tooth.DistalNeighbor.MesialConnector);
            }
          }

        }

        foreach (ToothPart c in connectors)
        {
          if (!alreadyChecked.Contains(c))
          {
            try
            {
              // A connector part that is not a ConnectorPart makes the cast throw; the empty catch
              // below then skips it. Connectors marked for delete are not measured.
              var testp = (ConnectorPart)c;
              if (testp != null && testp.ConnectorMarkedForDelete == true)
              {
                continue;
              }

              ConstructionParamCollection violationsOfConnector = new ConstructionParamCollection();

              ConnectorPart.ConnectorSize cmax;
              // Measurement source: merged parts use GetConnectorSizeOnMerged, tooth-to-tooth
              // connectors reuse the size from their last calculation, and all others are
              // recalculated with CalculateThickness(false).
              if (onMerged)
              {
                cmax = testp.GetConnectorSizeOnMerged();
              }
              else
              {
                if (testp.IsToothToTooth)
                {
                  cmax = testp.ConnectorSizeReachedOnLastCalculation;
                }
                else
                {
                  cmax = testp.CalculateThickness(false);
                }
              }

              // The tolerance is added to the measured value before comparing it with the minimum
              // of the connector's Tooth1. Example: area 7.9 plus tolerance 0.2 gives 8.1, which
              // is not below a minimum of 8, so no violation is recorded.
              var check_tolerance = ApplicationSettings.BridgeConstraintMeasurementTolerance;

              double check_area_value = cmax.minArea;
              if (check_area_value + check_tolerance < testp.Tooth1.GetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionArea))
              {
                violationsOfConnector.Add(ConstructionParam.bridgeConnectorMinimalConnectionArea);
              }

              double check_height_value = cmax.minHeight;
              if (check_height_value + check_tolerance < testp.Tooth1.GetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionHeight))
              {
                violationsOfConnector.Add(ConstructionParam.bridgeConnectorMinimalConnectionHeight);
              }

              double check_width_value = cmax.minWidth;
              if (check_width_value + check_tolerance < testp.Tooth1.GetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionWidth))
              {
                violationsOfConnector.Add(ConstructionParam.bridgeConnectorMinimalConnectionWidth);
              }

              // The ContainsKey test keeps a single entry when the same connector is reached again
              // through its second tooth.
              if (!violations.ContainsKey(testp) && violationsOfConnector.Count > 0)
              {
                violations.Add(testp, violationsOfConnector);
              }

              // When test data is saved, the values of every measured connector are recorded, not
              // just those of violators.
              if (ApplicationSettings.SaveDataForChairSideBridgeConstraintsTest && bridgeConstraintsData != null)
              {
                bridgeConstraintsData.AreaValues.Add(check_area_value);
                bridgeConstraintsData.WidthValues.Add(check_width_value);
                bridgeConstraintsData.HeightValues.Add(check_height_value);
              }
            }
            catch (InvalidCastException)
            {

            }
          }
        }
      }

      return violations;
    }

    /// <summary>
    /// Tries to find teeth defining construction params or implant limits for connectors and bridge lengths.
    /// </summary>
    public static List<Tooth> FindTeethWithConnectorConstraintsConnectedTo(List<Tooth> teeth)
    {
      // A tooth is returned once if, with BridgeConnectorSizeAndArcLengthWarning on, any of the
      // ten listed parameters is defined (not NaN), or if its implant config defines any of the
      // four bridge limits.
      List<Tooth> retVal = new List<Tooth>();

      var cps = new List<ConstructionParam>();
      cps.Add(ConstructionParam.bridgeConnectorMaximumExtensionLength);
      cps.Add(ConstructionParam.bridgeConnectorMaximumExtensionLengthSingleUnit);
      cps.Add(ConstructionParam.bridgeConnectorSingleUnitExtensionLength);
      cps.Add(ConstructionParam.bridgeConnectorMinimalConnectionAreaForSingleUnitExtension);
      cps.Add(ConstructionParam.bridgeConnectorMinimalConnectionWidthForSingleUnitExtension);
      cps.Add(ConstructionParam.bridgeConnectorMinimalConnectionHeightForSingleUnitExtension);
      cps.Add(ConstructionParam.bridgeConnectorExtensionLength);
      cps.Add(ConstructionParam.bridgeConnectorMinimalConnectionAreaExtension);
      cps.Add(ConstructionParam.bridgeConnectorMinimalConnectionWidthExtension);
      cps.Add(ConstructionParam.bridgeConnectorMinimalConnectionHeightExtension);

      foreach (Tooth t in teeth)
      {
        if (ApplicationSettings.BridgeConnectorSizeAndArcLengthWarning)
        {
          foreach (var cp in cps)
          {
            var v = t.GetConstructionParam(cp, false);
            if (!double.IsNaN(v) && !retVal.Contains(t))
            {
              retVal.Add(t);
              // One defined parameter is enough; the remaining parameters of this tooth are not
              // read.
              break;
            }
          }
        }

        var ic = t.ImplantConfig;

        if (ic != null)
        {
          // An implant config without any of the four limits does not qualify the tooth, though
          // the construction parameters above may already have added it.
          if (ic.SelectedBridgeExtensionLengthLimit == null && ic.SelectedBridgeExtensionLengthSingleUnitLimit == null && ic.SelectedBridgeLengthLimit == null && ic.SelectedBridgeLengthOverallLimit == null)
          {
            continue;
          }
          if (!retVal.Contains(t))
          {
            retVal.Add(t);
          }
        }
      }

      return retVal;
    }

    /// <summary>
    /// Finds bridges (including both tooth to tooth connections and virtual gingiva connections) joined by virtual gingiva or connectors
    /// </summary>
    public static List<ToothList> FindBridgesJoinedByVirtualGingivaOrConnectors(List<Tooth> teeth)
    {
      // Returns groups of teeth linked to their mesial neighbors by an existing construction or by
      // a single shared gingiva part. A null or empty input gives an empty list.
      List<ToothList> retVal = new List<ToothList>();

      if (teeth == null || teeth.Count <= 0)
      {
        retVal = new List<ToothList>();

        return retVal;
      }

      {
        ToothList currentTeeth = new ToothList();

        // Sorts the caller's list in place; the grouping below relies on this order.
        ToothSorter.SortTeethAlongJaw(teeth);
        foreach (Tooth t in teeth)
        {
          // A connected tooth adds itself and its mesial neighbor to the current group, even when
          // that neighbor is not in the input list.
          bool connected = t.ConnectedToMesialNeighborByExistingConstruction != null || ToothConnectedToMesialNeighborByGingiva(t, true);

          if (connected)
          {
            if (!currentTeeth.Contains(t))
            {
              currentTeeth.Add(t);
            }

            if (!currentTeeth.Contains(t.MesialNeighbor))
            {
              currentTeeth.Add(t.MesialNeighbor);
            }

            // A connected tooth keeps the group open unless it is the last tooth. A tooth without
            // a connection closes the group but does not join it, so if T2 and T3 are connected to
            // their mesial neighbors and T4 is not, T4 closes a group holding T2, T3 and those
            // neighbors.
            if (!t.Equals(teeth[teeth.Count - 1]))
            {
              continue;
            }
          }

          // Empty groups are never emitted, and each emitted group is sorted along the jaw.
          if (currentTeeth.Count > 0)
          {
            ToothSorter.SortTeethAlongJaw(currentTeeth);
            retVal.Add(currentTeeth);
            currentTeeth = new ToothList();
          }
        }
      }

      return retVal;
    }

    /// <summary>
    /// Checks if any of the connectors violates any bridge length constraints.
    /// </summary>
    /// <param name="bwls"></param>
    /// <returns></returns>
    public static Dictionary<BridgeWithLength, List<KeyValuePair<Tooth, ConnectorConstraintError>>> CheckBridgeLengthConstraints(List<BridgeWithLength> bwls)
    {
      // Returns, for each bridge with at least one violation, the teeth and limits violated;
      // bridges without errors are left out.
      Dictionary<BridgeWithLength, List<KeyValuePair<Tooth, ConnectorConstraintError>>> retVal = new Dictionary<BridgeWithLength, List<KeyValuePair<Tooth, ConnectorConstraintError>>>();

      foreach (var bwl in bwls)
      {
        var errorTeeth = new List<KeyValuePair<Tooth, ConnectorConstraintError>>();

        var bridge = bwl.bridge;
        var length = bwl.length;
        var tolerance = ApplicationSettings.BridgeConstraintMeasurementTolerance;
        var type = bwl.bridgetype;

        // The pillars are added to bwl.bridge itself, so the caller's bridge list grows by any
        // pillars it lacked.
        foreach (var pillar in bwl.pillars)
        {
          if (!bridge.Contains(pillar))
          {
            bridge.Add(pillar);
          }
        }

        if (bridge != null)
        {
          foreach (var tooth in bridge)
          {
            // Construction parameter limits: freehanging bridges are checked against the single
            // unit maximum, extension bridges against the extension maximum. The tolerance is
            // subtracted from the length, so length 10.3, tolerance 0.2 and maximum 10 give 10.1 >
            // 10, an error; an undefined NaN limit never compares true.
            if (type == ConnectorProcessor.BridgeType.FreehangingBridge)
            {
              if (length - tolerance > tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMaximumExtensionLengthSingleUnit, false))
              {
                KeyValuePair<Tooth, ConnectorConstraintError> singularError = new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(ConstructionParam.bridgeConnectorMaximumExtensionLengthSingleUnit, true, null, tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMaximumExtensionLengthSingleUnit, false)));
                errorTeeth.Add(singularError);
              }
            }
            else if (type == ConnectorProcessor.BridgeType.ExtensionBridge)
            {
              if (length - tolerance > tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMaximumExtensionLength, false))
              {
                KeyValuePair<Tooth, ConnectorConstraintError> singularError = new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(ConstructionParam.bridgeConnectorMaximumExtensionLength, true, null, tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMaximumExtensionLength, false)));
                errorTeeth.Add(singularError);
              }
            }

            // Implant library limits apply only to teeth that have an implant config.
            if (tooth.ImplantConfig != null)
            {
              if (type == ConnectorProcessor.BridgeType.ExtensionBridge)
              {
                // An extension bridge counts as single unit unless this tooth is a pillar of a
                // freehanging bridge in the same list. The flag is written on the bridge itself,
                // so later teeth and the error labels see the latest value.
                bwl.single_unit = true;

                //a pillar of a freehanging bridge is not a single unit extension
                foreach (var bwlTwin in bwls)
                {
                  if (bwlTwin.bridgetype == ConnectorProcessor.BridgeType.FreehangingBridge)
                  {
                    if (bwlTwin.pillars.Contains(tooth))
                    {
                      bwl.single_unit = false;
                      break;
                    }
                  }
                }
              }

              // The extension length limit is used by default and replaced by the single unit
              // limit when single_unit is set and that limit exists.
              var size = new MinMaxDoubleNullable();

              if (tooth.ImplantConfig.SelectedBridgeExtensionLengthLimit != null)
              {
                size = tooth.ImplantConfig.SelectedBridgeExtensionLengthLimit.Value;
              }

              if (bwl.single_unit)
              {
                if (tooth.ImplantConfig.SelectedBridgeExtensionLengthSingleUnitLimit != null)
                {
                  size = tooth.ImplantConfig.SelectedBridgeExtensionLengthSingleUnitLimit.Value;
                }
              }



              // Extension bridges are checked against both ends of the chosen range; the label
              // names which implant limit applied.
              if (type == BridgeType.ExtensionBridge)
              {
                if (size.Max != null && length - tolerance > size.Max)
                {
                  KeyValuePair<Tooth, ConnectorConstraintError> singularError = new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, true, bwl.single_unit ? "BridgeExtensionLengthSingleUnitLimit" : "BridgeExtensionLengthLimit", (double)size.Max));
                  errorTeeth.Add(singularError);
                }

                // For the minimum, the tolerance is added to the length, so a bridge just short of
                // the minimum by less than the tolerance passes.
                if (size.Min != null && tolerance + length < (double)size.Min)
                {
                  KeyValuePair<Tooth, ConnectorConstraintError> singularError = new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, false, bwl.single_unit ? "BridgeExtensionLengthSingleUnitLimit" : "BridgeExtensionLengthLimit", (double)size.Min));
                  errorTeeth.Add(singularError);
                }
              }

              // Without braces, each such if governs only the nested if that follows it. The
              // maximum of SelectedBridgeLengthLimit is checked for freehanging bridges when it
              // has a value.
              if (tooth.ImplantConfig.SelectedBridgeLengthLimit != null)


                if (type == ConnectorProcessor.BridgeType.FreehangingBridge)
                {
                  if (tooth.ImplantConfig.SelectedBridgeLengthLimit.Value.Max.HasValue && length - tolerance > tooth.ImplantConfig.SelectedBridgeLengthLimit.Value.Max.GetValueOrDefault())
                  {
                    KeyValuePair<Tooth, ConnectorConstraintError> singularError = new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, true, "BridgeLengthLimit", tooth.ImplantConfig.SelectedBridgeLengthLimit.Value.Max.GetValueOrDefault()));
                    errorTeeth.Add(singularError);
                  }
                }

              if (tooth.ImplantConfig.SelectedBridgeLengthLimit != null)

                if (type == ConnectorProcessor.BridgeType.FreehangingBridge)
                {
                  // The minimum is read with GetValueOrDefault, so a missing minimum compares
                  // against 0.
                  if (tolerance + length < tooth.ImplantConfig.SelectedBridgeLengthLimit.Value.Min.GetValueOrDefault())
                  {
                    KeyValuePair<Tooth, ConnectorConstraintError> singularError = new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, false, "BridgeLengthLimit", tooth.ImplantConfig.SelectedBridgeLengthLimit.Value.Min.GetValueOrDefault()));
                    errorTeeth.Add(singularError);
                  }
                }

              if (tooth.ImplantConfig.SelectedBridgeLengthOverallLimit != null)


                if (type == BridgeType.FullBridge)
                {
                  if (tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value.Max.HasValue && length - tolerance > tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value.Max.GetValueOrDefault())
                  {
                    KeyValuePair<Tooth, ConnectorConstraintError> singularError = new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, true, "BridgeLengthOverallLimit", tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value.Max.GetValueOrDefault()));
                    errorTeeth.Add(singularError);
                  }
                }

              if (tooth.ImplantConfig.SelectedBridgeLengthOverallLimit != null)
                if (type == BridgeType.FullBridge)
                {
                  if (tolerance + length < tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value.Min.GetValueOrDefault())
                  {
                    KeyValuePair<Tooth, ConnectorConstraintError> singularError = new KeyValuePair<Tooth, ConnectorConstraintError>(tooth, new ConnectorConstraintError(null, false, "BridgeLengthOverallLimit", tooth.ImplantConfig.SelectedBridgeLengthOverallLimit.Value.Min.GetValueOrDefault()));
                    errorTeeth.Add(singularError);
                  }
                }
            }
          }
        }

        // Only bridges with at least one error are put in the result.
        if (errorTeeth.Count > 0)
        {
          retVal.Add(bwl, errorTeeth);
        }
      }

      return retVal;
    }

    /// <summary>
    /// Checks up onto the bridge teeth whether the axis milling direction is the same onto all participating units
    /// </summary>
    /// <param name="teeth"></param>
    /// <returns></returns>
    public static bool CheckBridgeInsertionDirectionForMillingAndShowError(List<ToothList> teeth)
    {
      // With the check switched off, the method returns true without looking at the teeth.
      if (ApplicationSettings.CheckBridgeInsertionDirectionForMillingAndShowError == false)
        return true;

      var parts = CheckBridgeInsertionDirectionForMilling(teeth);

      string participating_teeth;

      // Builds a comma separated list of the reported teeth for the message; the separator is left
      // out after the element equal to the last one.
      if (parts.Count > 0)
      {
        participating_teeth = "";
        foreach(var part in parts)
        {
          participating_teeth += part.ToothNumbersForDisplay(true);

          if(part.Equals(parts[parts.Count - 1])== false)
          {
            participating_teeth += ", ";
          }
        }

        // The dialog offers two options, proceed first and cancel second.
        List<MultiMessageBoxItemData> opt = new List<MultiMessageBoxItemData>();

        opt.Add(
            new MultiMessageBoxItemData(
                 ConfigBase.Translation["BridgeConstraints.AxisMillingBridgeWithDifferentDirections.ProceedAnyway.Title"],
                ConfigBase.Translation["BridgeConstraints.AxisMillingBridgeWithDifferentDirections.ProceedAnyway.Message"],
                (System.Windows.Media.ImageSource)ConfigBase.Icon["Ok.Icon"]
                )
            );

        opt.Add(
                new MultiMessageBoxItemData(
                    ConfigBase.Translation["BridgeConstraints.AxisMillingBridgeWithDifferentDirections.Cancel.Title"],
                    ConfigBase.Translation["BridgeConstraints.AxisMillingBridgeWithDifferentDirections.Cancel.Message"],
                    (System.Windows.Media.ImageSource)ConfigBase.Icon["Cancel.Icon"]
                    )
        );

        var message_box_message = ConfigBase.Translation.StringFormat("BridgeConstraints.AxisMillingBridgeWithDifferentDirections.Message", participating_teeth);

        // A result of 1 from the dialog makes the method return false; any other result, and no
        // reported parts, return true.
        if (MultiMessageBox.Show(
            ConfigBase.Translation["BridgeConstraints.AxisMillingBridgeWithDifferentDirections.Title"]
            , message_box_message
            , opt) == 1)
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Tries to find teeth defining construction params for the amount of bridge units.
    /// </summary>
    public static List<Tooth> FindTeethWithBridgeUnitConstraintsConnectedTo(List<Tooth> teeth)
    {
      // A tooth is returned once if any of the four unit count parameters is defined (not NaN);
      // unlike the connector constraint search, no setting gates this.
      List<Tooth> retVal = new List<Tooth>();

      var cps = new List<ConstructionParam>();
      cps.Add(ConstructionParam.maxAmountOfExtensionBridges);
      cps.Add(ConstructionParam.maxAmountOfExtensionBridgesSingleUnit);
      cps.Add(ConstructionParam.maxAmountOfFullBridges);
      cps.Add(ConstructionParam.maxAmountOfFreehangingBridges);

      foreach (Tooth t in teeth)
      {
        foreach (var cp in cps)
        {
          var v = t.GetConstructionParam(cp, false);
          if (!double.IsNaN(v) && !retVal.Contains(t))
          {
            retVal.Add(t);
            break;
          }
        }
      }

      return retVal;
    }

    /// <summary>
    /// Checks the bridges formed by the given teeth against the maximum amount of
    /// unsupported units per segment and the maximum amount of units per bridge.
    /// </summary>
    public static List<KeyValuePair<List<Tooth>, ConnectorConstraintError>> CheckBridgeUnitConstraints(List<Tooth> teethtocheck)
    {
      //find partial bridges with virtual gingiva or connectors united
      List<ToothList> bridges = ConnectorProcessor.FindBridgesJoinedByVirtualGingivaOrConnectors(teethtocheck);

      // Each error pairs the violating teeth with the limit. Limits are the lowest value defined
      // across the whole bridge group.
      List<KeyValuePair<List<Tooth>, ConnectorConstraintError>> errorTeeth = new List<KeyValuePair<List<Tooth>, ConnectorConstraintError>>();

      foreach (var bridge in bridges)
      {
        var actualbridge = new List<KeyValuePair<List<Tooth>, ConnectorProcessor.BridgeType>>();
        var pillars = new List<List<Tooth>>();
        // ignore_connectors is false, so shared connectors can become the segment end parts.
        ConnectorProcessor.GetBridgeSegments(bridge, actualbridge, pillars, false);

        foreach (var subbridge in actualbridge)
        {
          var freehanging = new List<Tooth>();

          foreach (var tooth in subbridge.Key)
          {
            // Teeth in the segment without any part of the Bottoms types are counted as
            // unsupported units.
            if (tooth.GetPartsOfTypes(ToothPartTypeCollection.Bottoms).Count == 0)
            {
              freehanging.Add(tooth);
            }
          }

          var max_ex = IProcessor.GetLowestDefinedConstructionParameterForTeeth(bridge, ConstructionParam.maxAmountOfExtensionBridges);
          var max_ex_single = IProcessor.GetLowestDefinedConstructionParameterForTeeth(bridge, ConstructionParam.maxAmountOfExtensionBridgesSingleUnit);

          // Freehanging segments are limited by maxAmountOfExtensionBridges, extension segments by
          // maxAmountOfExtensionBridgesSingleUnit; a limit that is not defined anywhere (null)
          // skips the check.
          if (subbridge.Value == ConnectorProcessor.BridgeType.FreehangingBridge && max_ex != null)
          {
            if (freehanging.Count > max_ex)
            {
              KeyValuePair<List<Tooth>, ConnectorConstraintError> singularError = new KeyValuePair<List<Tooth>, ConnectorConstraintError>(freehanging, new ConnectorConstraintError(ConstructionParam.maxAmountOfExtensionBridges, true, null, (double)max_ex));
              errorTeeth.Add(singularError);
            }
          }

          if (subbridge.Value == ConnectorProcessor.BridgeType.ExtensionBridge && max_ex_single != null)
          {
            if (freehanging.Count > max_ex_single)
            {
              KeyValuePair<List<Tooth>, ConnectorConstraintError> singularError = new KeyValuePair<List<Tooth>, ConnectorConstraintError>(freehanging, new ConnectorConstraintError(ConstructionParam.maxAmountOfExtensionBridgesSingleUnit, true, null, (double)max_ex_single));
              errorTeeth.Add(singularError);
            }
          }
        }

        // The whole group's tooth count is checked against maxAmountOfFullBridges; for example a
        // limit of 3 and a group of 4 teeth reports the full group.
        var max_rings = IProcessor.GetLowestDefinedConstructionParameterForTeeth(bridge, ConstructionParam.maxAmountOfFullBridges);

        if (max_rings != null)
        {
          if (bridge.Count > max_rings)
          {
            KeyValuePair<List<Tooth>, ConnectorConstraintError> singularError = new KeyValuePair<List<Tooth>, ConnectorConstraintError>(bridge, new ConnectorConstraintError(ConstructionParam.maxAmountOfFullBridges, true, null, (double)max_rings));
            errorTeeth.Add(singularError);
          }
        }
      }

      return errorTeeth;
    }

    /// <summary>
    /// Calculates the connector thickness of the given merged part.
    /// </summary>
    /// <param name="merged">The merged <see cref="ToothPart"/></param>
    public static void CalculateConnectorThicknessOfMergedpart(ToothPart merged)
    {
      // Delegates to the ConnectorPart implementation of the same name.
      ConnectorPart.CalculateConnectorThicknessOfMergedpart(merged);
    }

    /// <summary>
    /// Runs the base backup first, then records connectors and mesial connection flags so
    /// UndoAction can restore them.
    /// </summary>
    public override void UndoActionStoreBackup(bool overWriteExistingBackup)
    {
      base.UndoActionStoreBackup(overWriteExistingBackup);
      if (ApplicableConnectors != null)
      {
        if (this.m_ExistingConnector == null)
        {
          this.m_ExistingConnector = new List<ConnectorPart>();
        }

        var toothPartsForBackup = new List<ToothPart>();
        foreach (var c in this.ApplicableConnectors)
        {
          // Connectors not yet in m_ExistingConnector are collected for one joint tooth part
          // backup after the loop.
          if (!m_ExistingConnector.Contains(c))
          {
            toothPartsForBackup.Add(c);
          }

          if (overWriteExistingBackup || !m_ExistingConnector.Contains(c))
          {
            // A backup is written to the mesh metadata only if none exists yet (version missing or
            // not positive); with overWriteExistingBackup set, an existing positive version is
            // still kept.
            var backupVersion = c.GetMeshData_Int("ConnectorPart_BackupVersion");
            if (!backupVersion.HasValue || backupVersion.Value <= 0)
            {
              c.StoreConnectorBackupToMeshMetaData();
              c.Refresh(true, false, false, false, false);
            }

            m_ExistingConnector.Add(c);
          }
        }

          if (toothPartsForBackup.Count > 0)
          {
          // Stores and synchronizes tooth part backups for all newly seen connectors in one call.
          ToothPart.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(toothPartsForBackup);
          }
        }

      // The first recorded ConnectToMesialNeighbor value of a tooth is kept unless
      // overWriteExistingBackup is set.
      foreach (var tooth in ApplicableTeeth)
      {
        if (overWriteExistingBackup || !ConnectToMesialNeighborBackup.ContainsKey(tooth))
        {
          ConnectToMesialNeighborBackup[tooth] = tooth.ConnectToMesialNeighbor;
        }
      }

      GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns the first tooth of the connector whose mesial neighbor is also one of its teeth,
    /// else its first tooth. A null connector or one without teeth gives null.
    /// </summary>
    public Tooth GetToothThatIsUsedForUpdateConnectors(ConnectorPart cp)
    {
      if (cp != null && cp.Teeth.Count > 0)
      {
        foreach (var t in cp.Teeth)
        {
          var m = t.MesialNeighbor;

          if (m!=null && cp.Teeth.Contains(m))
          {
            GC.KeepAlive(this);
            return t;
          }
        }

        GC.KeepAlive(this);
        return cp.Teeth[0];
      }

      GC.KeepAlive(this);
      return null;
    }

    /// <summary>
    /// Updates the given connectors. Tooth to tooth connectors are recreated directly,
    /// the others are updated by running the update action for one of their teeth.
    /// </summary>
    public void UpdateConnectors(List<ConnectorPart> connectors)
    {
      if (connectors != null)
      {

        if (WatchDog != null)
        {
          // The main step count is only raised to the connector count, never lowered, and progress
          // restarts at 0 when it is set.
          if (WatchDog.MainStepCount <= connectors.Count)
          {
            WatchDog.MainStepCount = connectors.Count;
            WatchDog.ProgressMainStep = 0;
          }
        }

        partsWithToothToToothError.Clear();
        // Clears any previous processor error so only errors from this call are thrown at the end.
        ProcessorExceptionReset();

        List<Tooth> teeth = new List<Tooth>();

        foreach (ConnectorPart c in connectors)
        {
          // Connectors that are not tooth-to-tooth are updated through one representative tooth,
          // deduplicated so a tooth shared by several connectors runs once; without one, both
          // connector teeth are queued.
          if (!c.IsToothToTooth)
          {
            Tooth t = GetToothThatIsUsedForUpdateConnectors(c);

            if (t != null)
            {
              if (!teeth.Contains(t))
              {
                teeth.Add(t);
              }
            }
            else
            {
              if (!teeth.Contains(c.Tooth1))
              {
                teeth.Add(c.Tooth1);
              }

              if(!teeth.Contains(c.Tooth2))
              {
                teeth.Add(c.Tooth2);
              }
            }
          }
          else
          {
            // Tooth-to-tooth connectors are rebuilt here on the calling thread, before the
            // per-tooth update starts.
            if (c.createToothToToothConnectorDummy(WatchDog) == false)
            {
              partsWithToothToToothError.Add(c);
            }
          }
        }

        int threads;
        if (MultithreadAction)
        {
          threads = NumberOfMaximumThreadsIgnoringCPUCount;
        }
        else
        {
          threads = 0;
        }


        ParameterizedThreadStart th = new ParameterizedThreadStart(this.LaunchUpdateActionForTooth);
        // LaunchUpdateActionForTooth runs for each collected tooth, with the thread count chosen
        // above.
        IProcessor.RunOnObjects(teeth, th, threads);


        // An error recorded during the update is thrown after RunOnObjects returns, and only when
        // its Error flag is set.
        if (ProcessorException != null && ProcessorException.Error == true)
          throw ProcessorException;
      }
    }

    /// <summary>
    /// Recreates the connectors of the given teeth by running the prepare action for each tooth.
    /// </summary>
    /// <param name="teeth"></param>
    public void RecreateConnectors(List<Tooth> teeth)
    {
      int threads;
      if (MultithreadAction)
      {
        threads = NumberOfMaximumThreadsIgnoringCPUCount;
      }
      else
      {
        threads = 0;
      }

      // Runs LaunchPrepareActionForTooth for each tooth with the same thread count rule as
      // UpdateConnectors.
      ParameterizedThreadStart th = new ParameterizedThreadStart(this.LaunchPrepareActionForTooth);

      IProcessor.RunOnTeeth(teeth, th, threads);

      GC.KeepAlive(this);
    }

    /// <summary>
    /// See <see cref="IProcessor.GetApplicableTeeth"/>
    /// </summary>
    /// <param name="tryTeeth"></param>
    /// <param name="priority"></param>
    /// <returns></returns>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      // Returns pairs of teeth that may be joined to their mesial neighbor and sets priority to
      // HighPriority or 0. highPriority starts true and each pair with a low ranking case turns it
      // off.
      List<Tooth> retVal = new List<Tooth>();
      bool highPriority = true;

      // With fewer than two teeth an empty list is returned and priority is left at the caller's
      // value.
      if (tryTeeth.Count <= 1) //one tooth has to have a neighbor
      {
        GC.KeepAlive(this);
        return retVal;
      }

      bool calculateApplicableTeethForWizard = CalculateApplicableTeethForWizard ?? false;

      var bridges = DentalData.ToothSorter.FindBridges(tryTeeth, false);

      // Teeth of skipped bridges are removed from this copy, leaving tryTeeth untouched.
      var teethToCheck = new List<Tooth>(tryTeeth);

      // Priority per tooth, passed to IsPossiblyApplicable as prioIfAnatomicButShrinkingPlanned;
      // teeth not in the map use 0.
      var priorityMap = new Dictionary<Tooth, int>();

      bool HasConnectorExtentionWaxupProstheticTeethDefinedByUser = false;

      foreach (var bridge in bridges)
      {
        bool skipBridge = false;

        foreach (Tooth t in bridge)
        {

          // A bridge is skipped as a whole if any tooth has a crown bottom made by
          // CrownBottomProcessor but no full crown.
          if (t[ToothPartType.crownBottom] != null && t[ToothPartType.crownBottom].GetProcessorsUsed(typeof(CrownBottomProcessor)) && t[ToothPartType.fullCrown] == null)
          {
            skipBridge = true;
            break;
          }

          // A prosthetic tooth without prosthetic tooth gingiva under these wizard settings marks
          // the run; priority is forced to 0 at the end.
          if(ApplicationSettings.TotalProsthesisBridgeConnectorRequireProstheticBaseInWizardForAllTeeth && calculateApplicableTeethForWizard && ApplicationSettings.TotalProsthesisBridgeConnectorRequireProstheticBaseInWizard && t[ToothPartType.prostheticToothTooth] != null)
          {
            if (t[ToothPartType.prostheticToothGingiva] == null)
            {
              HasConnectorExtentionWaxupProstheticTeethDefinedByUser = true;
            }
          }
        }

        if (skipBridge)
        {
          foreach (var t in bridge)
          {
            teethToCheck.Remove(t);
          }

          continue;
        }

        // With shrinking postponed, IsPossiblyApplicable is called with -2 so that getting -2 back
        // shows the shrink-planned branch was taken; then every tooth of that bridge gets priority
        // 1.
        if (ApplicationSettings.VirtualWaxupPostponeShrink && ApplicationSettings.VirtualWaxupPostponeShrink_MakeConnectorsOnAnatomicTeeth)
        {
          foreach (var t in bridge)
          {
            if (ReconstructionTypeCollection.Reduced.Contains(t.ReconstructionType) && teethToCheck.Contains(t))
            {
              if (t[ToothPartType.anatomicShape] != null || t[ToothPartType.anatomicBase] != null)
              {
                if (DentalHelperLib.VirtualGingivaDesignHelper.GetDesignModeIsInWizard(t))
                {
                  if (t[ToothPartType.gingivaTrim] == null && t[ToothPartType.virtualWax] == null)
                  {
                    if (IsPossiblyApplicable(t, -2) == -2)
                    {
                      foreach (var m in bridge)
                      {
                        priorityMap[m] = 1;
                      }

                      break;
                    }
                  }
                }
              }
            }
          }
        }

        // Each virtualWaxupLike tooth takes the priority of the first reduced tooth in its bridge.
        // If that tooth has none or is itself virtualWaxupLike, it gets 0; if the bridge holds no
        // reduced tooth, it gets 1.
        foreach (var t in bridge)
        {
          if (t.ReconstructionType == ReconstructionType.virtualWaxupLike && priorityMap.ContainsKey(t) == false)
          {
            bool hasNoOtherPriority = false;

            //the first reduced tooth of the bridge decides the priority of the virtual waxup tooth
            foreach (var t_ in bridge)
            {
              if (ReconstructionTypeCollection.Reduced.Contains(t_.ReconstructionType))
              {
                int otherPriority = 0;
                if (t_.ReconstructionType != ReconstructionType.virtualWaxupLike && priorityMap.TryGetValue(t_, out otherPriority))
                {
                  priorityMap[t] = otherPriority;
                }
                else
                {
                  hasNoOtherPriority = true;
                }

                break;
              }
            }

            if (priorityMap.ContainsKey(t) == false)
            {
              priorityMap[t] = hasNoOtherPriority ? 0 : 1;
            }
          }
        }

      }


      foreach (Tooth t in teethToCheck)
      {
        int prio_anatomic = 0;
        priorityMap.TryGetValue(t, out prio_anatomic);

        int ipa = IsPossiblyApplicable(t, prio_anatomic);
        // 0 means not applicable and -3 a shared contour; both exclude the tooth.
        if (ipa != 0 && ipa != -3)
        {
          
          var neighbor = t.MesialNeighbor;

          if (neighbor != null)
          {
            // In the wizard, a tooth above a thimble crown bottom is not offered when this setting
            // is on.
            if (!(ApplicationSettings.BridgeConnectorAlwaysLowPriorityAboveThimbleCrown && calculateApplicableTeethForWizard && t[ToothPartType.thimbleCrownBottom] != null))
            {
              bool c2lowestbaseToothonmesialneighbor = false;

              ConnectToMesialNeighborBackup.TryGetValue(t, out c2lowestbaseToothonmesialneighbor);

              // The tooth is considered if it is flagged for a mesial connection now or in the
              // backup, if presets are overridden, if it already has a mesial connector, or if
              // this processor deleted that connector.
              if (t.ConnectToMesialNeighbor || c2lowestbaseToothonmesialneighbor || OverrideConnectorPresets || t.MesialConnector != null || WasDeletedByThisProcessorDuringItsRuntime(t, neighbor))
              {
                int prio_anatomic2 = prio_anatomic;

                // The neighbor's own priority is used only when it is a virtualWaxupLike tooth in
                // the map whose gingiva trim covers only itself; otherwise t's priority is reused.
                if (neighbor.ReconstructionType == ReconstructionType.virtualWaxupLike && priorityMap.ContainsKey(neighbor)
                  && neighbor[ToothPartType.gingivaTrim] != null && neighbor[ToothPartType.gingivaTrim].Teeth.Count == 1)

                {
                  priorityMap.TryGetValue(neighbor, out prio_anatomic2);
                }

                int ipa2 = IsPossiblyApplicable(neighbor, prio_anatomic2);
                if (ipa2 != 0 && ipa2 != -3)
                {
                  ToothPart p2 = ConnectorPart.GetToothPartToBeConnected(t);
                  ToothPart c = ConnectorPart.GetToothPartToBeConnected(neighbor);

                  // Both connected parts must exist, be alive and differ; one part on both teeth
                  // means they are already one piece.
                  if (!((p2 != null) && !p2.IsDisposedViewerObject && (c != null) && !c.IsDisposedViewerObject && !object.ReferenceEquals(p2, c)))
                  {
                    continue;
                  }

                  {
                    // The exact type check limits this rule to ConnectorProcessor itself. Teeth on
                    // one shared virtual gingiva get no default connector when a loaded prereduced
                    // thimble crown or retention and the matching setting apply.
                    if (this.GetType() == typeof(ConnectorProcessor) && !OverrideConnectorPresets && t[ToothPartType.virtualGingiva] != null)
                    {
                      var tt = t[ToothPartType.virtualGingiva];
                      if (object.ReferenceEquals(neighbor[ToothPartType.virtualGingiva], tt) && (ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrownNoConnectorOnGingivaByDefault && (LoadToothmodelProcessor.GetPrereducedThimbleCrownIfLoaded(t) != null || LoadToothmodelProcessor.GetPrereducedThimbleCrownIfLoaded(neighbor) != null) && t[ToothPartType.thimbleCrownBottom] == null || ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveRetentionNoConnectorOnGingivaByDefault && (LoadToothmodelProcessor.GetPrereducedRetentionIfLoaded(t) != null || LoadToothmodelProcessor.GetPrereducedRetentionIfLoaded(neighbor) != null)))
                      {
                        continue;
                      }
                    }

                    // A gingiva trim or fabrication shape shared with the neighbor already joins
                    // the teeth; inlay reconstruction types also count anatomic extra coverage.
                    ToothPartTypeCollection contourTypes = new ToothPartTypeCollection(ToothPartType.gingivaTrim, ToothPartType.fabricationShape);

                    if (t.ReconstructionType == ReconstructionType.virtualWaxupLikeInlay || t.ReconstructionType == ReconstructionType.virtualWaxupLikeInlayResin)
                    {
                      contourTypes.Add(ToothPartType.anatomicExtraCoverage);
                    }

                    bool sharesContour = false;
                    foreach (ToothPart x in neighbor.PartsSharedWith(t))
                    {
                      if (contourTypes.Contains(x.PartType))
                      {
                        sharesContour = true;
                        break;
                      }
                    }

                    if (sharesContour)
                    {
                      continue;
                    }

                    var connectorDesignEnabledMode = GetConnectorDesignEnabledModeConstructionParam(t);

                    //If the user has defined a none connector mode, the connector here can be skipped.
                    if (connectorDesignEnabledMode == ConnectorDesignEnabledMode.no)
                    {
                      // Mode no skips the pair; mode off keeps it at low priority, except in the
                      // wizard where it is skipped.
                      continue;
                    }

                    if (connectorDesignEnabledMode == ConnectorDesignEnabledMode.off)
                    {
                      highPriority = false;

                      if (calculateApplicableTeethForWizard)
                        continue;
                    }

                    if (ApplicationSettings.TotalProsthesisBridgeConnectorRequireProstheticBaseInWizard && t[ToothPartType.prostheticToothTooth] != null && t[ToothPartType.prostheticToothGingiva] == null)
                    {
                      // For a prosthetic tooth without prosthetic gingiva under this setting,
                      // priority stays high only when the mode is on or higher.
                      highPriority = connectorDesignEnabledMode >= ConnectorDesignEnabledMode.on ? highPriority : false;
                    }

                    // Both teeth are added, without duplicates, only when the neighbor is also
                    // among the requested teeth.
                    if (tryTeeth.Count == 1 || tryTeeth.Contains(neighbor))
                    {
                      if (tryTeeth.Count != 1)
                      {
                        if (!retVal.Contains(neighbor))
                        {
                          retVal.Add(neighbor);
                        }
                      }

                      if (!retVal.Contains(t))
                      {
                        retVal.Add(t);
                      }


                      // A -1 ranking of either tooth lowers the priority for the whole result.
                      if (ipa == -1 || ipa2 == -1)
                      {
                        highPriority = false;
                      }
                    }
                  }
                }
              }
              }
          }
        }
      }

      // Priority is HighPriority unless a pair lowered it, including when no teeth were found.
      priority = highPriority ? HighPriority : 0;

      if (ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged && ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst && retVal != null && retVal.Count > 0)
      {
        if (priority > 0 && calculateApplicableTeethForWizard)
        {
          // In the wizard, priority drops to 0 while merging of an abutment is still pending on
          // the jaw of the first result tooth.
          if (AllowSuprastructureProcessor.AreTeethWhereMergePartsIsStillPendingForAbutmentItself(retVal[0].Jaw.Teeth) == true)
          {
            priority = 0;
          }
        }
      }

      if (priority > 0 && HasConnectorExtentionWaxupProstheticTeethDefinedByUser)
      {
        priority = 0;
      }

      GC.KeepAlive(this);
      return retVal;
    }

    /// <summary>
    /// See <see cref="IProcessor.PrepareAction"/>
    /// </summary>
    public override void PrepareAction()
    {
      // The watch dog counters restart at 0 for each run.
      base.PrepareAction();

      if (WatchDog != null)
      {
        WatchDog.MainStepCount = 0;

        WatchDog.ProgressMainStep = 0;
      }
      GC.KeepAlive(this);
    }

    /// <summary>
    /// See <see cref="IProcessor.UndoAction"/>
    /// </summary>
    public override void UndoAction()
    {
      // Undo order: remove and dispose added connectors, restore pre-existing ones from their mesh
      // metadata backup, restore the mesial connection flags, then run the base undo.
      foreach (var d in m_AddedConnectors)
      {
        d.RemovePart();
        d?.Dispose();
      }
      m_AddedConnectors.Clear();

      var ec = m_ExistingConnector;
      if (ec != null)
      {
        foreach (var r in ec)
        {
          r.RestoreConnectorBackupFromMeshMetaData();
        }
      }

      //restore flags of teeth
      foreach (var t in ConnectToMesialNeighborBackup.Keys)
      {
        t.ConnectToMesialNeighbor = ConnectToMesialNeighborBackup[t];
      }

      base.UndoAction();
    }

    /// <summary>
    /// See <see cref="IProcessor.GetForbiddenParts"/>
    /// </summary>
    /// <returns>
    /// A <see cref="ToothPartTypeCollection"/>
    /// </returns>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      // Every merged part type except gingiva blocks a tooth; IsPossiblyApplicable returns 0 for a
      // tooth holding any of them.
      var retVal = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.gingiva);

      // With total prosthesis connectors allowed, implant teeth, their gingiva and conversion cuff
      // bottoms no longer block.
      if (ApplicationSettings.TotalProsthesisBridgeConnectorsAllowed)
      {
        retVal.Remove(ToothPartType.implantTooth);
        retVal.Remove(ToothPartType.implantToothGingiva);
        retVal.Remove(ToothPartType.conversionCuff_bottom);
      }

      GC.KeepAlive(this);
      return retVal;

    }
    /// <summary>
    /// Gets the <see cref="ConnectorPart"/>s that connect two of the applicable teeth.
    /// </summary>
    public List<ConnectorPart> ApplicableConnectors
    {
      get
      {
        // Computed on every access from ApplicableTeeth: connectors with exactly two teeth that
        // are both applicable, each listed once although found from both teeth.
        List<ConnectorPart> retVal = new List<ConnectorPart>();

        var teeth = this.ApplicableTeeth;

        foreach (var t in teeth)
        {
          foreach (var m in t.GetAllPartsByType(ToothPartType.connector))
          {
            ConnectorPart mm = null;

            try
            {
              mm = (ConnectorPart)m;
            }
            catch (InvalidCastException)
            {
              // A connector typed part that is not a ConnectorPart is reported as a plain
              // Exception instead of the cast error.
              throw new Exception("Tooth contained a part with ToothPartType=Connector, but object type is not ConnectorPart!");
            }

            if (mm.Teeth.Count == 2 && teeth.Contains(mm.Teeth[0]) && teeth.Contains(mm.Teeth[1]))
            {
              if (!retVal.Contains(mm))
              {
                retVal.Add(mm);
              }
            }
          }
        }

        GC.KeepAlive(this);
        return retVal;
      }
    }

    /// <summary>
    /// Adds the connector to the list of connectors added by this processor.
    /// Returns false if it was already contained.
    /// </summary>
    public bool AddToAddedConnectors(ConnectorPart c)
    {
      // Reference or Equals based Contains prevents a connector from being recorded twice, which
      // would make UndoAction remove it twice.
      if (m_AddedConnectors.Contains(c))
      {
        GC.KeepAlive(this);
        return false;
      }

      m_AddedConnectors.Add(c);
      GC.KeepAlive(this);
      return true;
    }

    /// <summary>The implementation of the watch dog for this processor.</summary>
    public virtual AsyncOperationWatchDog WatchDog
    {
      get
      {
        return _WatchDog;
      }
      set
      {
        _WatchDog = value;
      }
    }

    /// <summary>
    /// Should be set to <see langword="true"/> if and only if the processor actually runs inside of <see cref="DentalProcessorControls.ConnectorProcessorControl"/>
    /// otherwise, undetermined behavior will result
    /// </summary>
    public bool IsInsideConnectorProcessorControl
    {
      get
      {
        // Reports true only when the flag is set and BridgeConnectorUseOldBackupBehavior is off.
        var retVal = _insideConnectorProcessorControl && ApplicationSettings.BridgeConnectorUseOldBackupBehavior == false;

        GC.KeepAlive(this);
        return retVal;
      }

      set
      {
        _insideConnectorProcessorControl = value;
        // Each applicable connector receives the effective value from the getter, which may be
        // false even when true was assigned.
        foreach(var c in ApplicableConnectors)
        {
          c.SetIsInsideConnectorProcessorControl(IsInsideConnectorProcessorControl);
        }

        GC.KeepAlive(this);
      }
    }
    /// <summary>
    /// An object to store the violations found against the bridge constraints, used for test output.
    /// </summary>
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
    /// Returns the connector design mode of the tooth, taking the default for prosthetic bases with teeth into account.
    /// </summary>
    public static ConnectorDesignEnabledMode GetConnectorDesignEnabledModeConstructionParam(Tooth t)
    {
      // Reads the mode with auto as default. Auto is replaced by the configured default only for a
      // prosthetic base with teeth in monoblock configuration mode (null counts as not) and a
      // default other than 0.
      ConnectorDesignEnabledMode mode = t.GetConstructionParamAsEnum<ConnectorDesignEnabledMode>(ConstructionParam.connectorDesignEnabledMode, ConnectorDesignEnabledMode.auto);

      if (mode == ConnectorDesignEnabledMode.auto && t.ReconstructionType == ReconstructionType.prostheticBaseWithTeeth && ApplicationSettings.TotalProsthesisBridgeConnectorDesignEnabledModeDefaultInProstheticBaseWithTeethMode != 0)
      {
        if (ProstheticToothSet.IsProstheticBaseWithTeethProtheticMonoblockConfigurationMode(t) ?? false)
        {
          mode = (ConnectorDesignEnabledMode)ApplicationSettings.TotalProsthesisBridgeConnectorDesignEnabledModeDefaultInProstheticBaseWithTeethMode;
        }
      }

      return mode;
    }

    /// <summary>
    /// Decides whether a connector may be applied to the tooth.
    /// Returns 0 if not, 1 if yes, -1 if yes with low priority, -3 if the tooth is part of a shared contour
    /// and <paramref name="prioIfAnatomicButShrinkingPlanned"/> if shrinking of an anatomic tooth is still planned.
    /// </summary>
    protected int IsPossiblyApplicable(Tooth t, int prioIfAnatomicButShrinkingPlanned)
    {
      // Checks run in a fixed order and the first match decides. Results are 0 (no), 1 (yes), -1
      // (low priority), -3 (shared contour) or the passed priority, which callers use to spot the
      // shrink-planned case.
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

      if (GetConnectorDesignEnabledModeConstructionParam(t) == ConnectorDesignEnabledMode.no)
      {
        GC.KeepAlive(this);
        return 0;
      }

      if (t[ToothPartType.attachment] != null)
      {
        GC.KeepAlive(this);
        return 0;
      }

      // A tooth that already has a connector stays applicable but at low priority.
      if (t[ToothPartType.connector] != null)
      {
        GC.KeepAlive(this);
        return -1;
      }

      // A crown bottom without a full crown on a tooth of another reconstruction type returns the
      // passed priority.
      if (t[ToothPartType.crownBottom] != null && t.ReconstructionType != ReconstructionType.crownBottom && t[ToothPartType.fullCrown] == null)
      {
        GC.KeepAlive(this);
        return prioIfAnatomicButShrinkingPlanned;
      }

      if (t.ReconstructionType == ReconstructionType.virtualWaxupLikeInlayResin)
      {
        if (t[ToothPartType.resinInlay] == null)
        {
          GC.KeepAlive(this);
          return 0;
        }

        return 1;
      }

      // Above a thimble crown bottom, connectors need BridgeConnectorAllowAboveThimbleCrownBottom.
      // Anatomic teeth with anatomic parts give 1; reduced teeth without reduced parts give 1, or
      // the passed priority if shrinking again in the wizard is allowed.
      if (t[ToothPartType.thimbleCrownBottom] != null)
      {
        if (!ApplicationSettings.BridgeConnectorAllowAboveThimbleCrownBottom)
        {
          GC.KeepAlive(this);
          return 0;
        }

        if (t[ToothPartType.anatomicBase] != null || t[ToothPartType.anatomicShape] != null)
        {
          if (ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType) || t.ReconstructionType == ReconstructionType.anatomicMonolithic)
          {
            GC.KeepAlive(this);
            return 1;
          }

          if (ReconstructionTypeCollection.Reduced.Contains(t.ReconstructionType) || (t.ReconstructionType == ReconstructionType.virtualWaxupLike && prioIfAnatomicButShrinkingPlanned == 0))
          {
            if (t[ToothPartType.reducedBase] == null && t[ToothPartType.reducedShape] == null)
            {
              if (!ApplicationSettings.ThimbleCrownAllowShrinkAgainInWizard)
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

      if (t.ReconstructionType == ReconstructionType.partialFramework)
      {
        if (!ApplicationSettings.PartialFrameworkReconstructionTypeAllowBridgeConnectors)
        {
          GC.KeepAlive(this);
          return 0;
        }

        // A per-tooth auto mode is replaced by the configured default wizard mode.
        var wizardMode = t.GetConstructionParamAsEnum<PartialFrameworkBridgeConnectorWizardMode>(ConstructionParam.partialFrameworkBridgeConnectorWizardMode, PartialFrameworkBridgeConnectorWizardMode.auto);
        if (wizardMode == PartialFrameworkBridgeConnectorWizardMode.auto)
        {
          wizardMode = (PartialFrameworkBridgeConnectorWizardMode)ApplicationSettings.PartialFrameworkReconstructionTypeBridgeConnectorWizardModeDefault;
        }

        if (wizardMode == PartialFrameworkBridgeConnectorWizardMode.no)
        {
          GC.KeepAlive(this);
          return 0;
        }

        // The mode limits apply only when the user has not started the overdenture workflow (null
        // counts as not started).
        if (!(t.Jaw.OverdentureWorkflowTriggeredByUser ?? false))
        {
          if (wizardMode == PartialFrameworkBridgeConnectorWizardMode.off)
          {
            GC.KeepAlive(this);
            return 0;
          }

          if (wizardMode == PartialFrameworkBridgeConnectorWizardMode.virtualGingivaOnly)
          {
            if (t[ToothPartType.virtualGingiva] == null)
            {
              GC.KeepAlive(this);
              return 0;
            }
          }
          else if (wizardMode == PartialFrameworkBridgeConnectorWizardMode.virtualGingivaOrMultipleUnits && t[ToothPartType.virtualGingiva] == null && (int)t.GetConstructionParam(ConstructionParam.partialFrameworkSaddleUnitCount, false) <= 1)
          {
            GC.KeepAlive(this);
            return 0;
          }
        }

        // A partial framework tooth passing the mode checks still needs an anatomic base to
        // qualify.
        if (t[ToothPartType.anatomicBase] != null)
        {
          GC.KeepAlive(this);
          return 1;
        }

        return 0;
      }

      if (t[ToothPartType.anatomicBase] != null && ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType))
      {
        GC.KeepAlive(this);
        return 1;
      }

      // A waxup tooth with only an anatomic shape gives 1 when reduced parts exist; without them,
      // anatomic types give 1 and others the passed priority.
      if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType) && t[ToothPartType.virtualWax] == null && t[ToothPartType.gingivaTrim] == null && t[ToothPartType.anatomicShape] != null)
      {
        if (t[ToothPartType.reducedBase] == null && t[ToothPartType.reducedShape] == null)
        {
          GC.KeepAlive(this);
          return ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType) ? 1 : prioIfAnatomicButShrinkingPlanned;
        }

        GC.KeepAlive(this);
        return 1;
      }

      // Teeth without reduced parts, resin inlay or an abutment crown bottom fall through a chain
      // of part tests; teeth that have any of those reach the final return of 1.
      if (t[ToothPartType.reducedBase] == null && t[ToothPartType.reducedShape] == null && t[ToothPartType.reducedExtraCoverage] == null
        && (t[ToothPartType.crownBottom] == null || t.ImplantType != ImplantType.abutment)
        && t[ToothPartType.resinInlay] == null)
      {
        if (t[ToothPartType.telescopicElements_primary] != null)
        {
          GC.KeepAlive(this);
          // Primary telescopes give 1 or low priority depending on WizardConnectPrimaryTelescopes.
          return ApplicationSettings.WizardConnectPrimaryTelescopes ? 1 : -1;
        }

        if (t[ToothPartType.telescopicElements_abutment] != null)
        {
          GC.KeepAlive(this);
          return 1;
        }

        if (t[ToothPartType.telescopicElements_secondary] != null)
        {
          GC.KeepAlive(this);
          return 1;
        }

        if (t[ToothPartType.anatomicShape] != null)
        {
          GC.KeepAlive(this);
          return (ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType) || t.ReconstructionType == ReconstructionType.anatomicMonolithic) ? 1 : prioIfAnatomicButShrinkingPlanned;
        }

        if (t[ToothPartType.inlayShape] != null)
        {
          GC.KeepAlive(this);
          return (t.ReconstructionType == ReconstructionType.inlay || t.ReconstructionType == ReconstructionType.inlayAnatomic) ? 1 : prioIfAnatomicButShrinkingPlanned;
        }

        if (t[ToothPartType.anatomicBase] != null)
        {
          // Types other than prettau and toronto give 1 if anatomic, else the passed priority; for
          // those two the settings and gingiva shape decide between -1, 1 and the passed priority.
          if (t.ReconstructionType != ReconstructionType.prettau && t.ReconstructionType != ReconstructionType.toronto)
          {
            GC.KeepAlive(this);
            return ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType) ? 1 : prioIfAnatomicButShrinkingPlanned;
          }

          if (!ApplicationSettings.VirtualWaxupUsedForPrettauAndTorontoMakeConnectors)
          {
            GC.KeepAlive(this);
            return -1;
          }

          if (t[ToothPartType.gingivaShape] != null && t[ToothPartType.virtualGingiva] == null && !t[ToothPartType.anatomicBase].GetProcessorsUsed(typeof(VirtualWaxUpBaseProcessor)))
          {
            GC.KeepAlive(this);
            return -1;
          }

          GC.KeepAlive(this);
          return t.ReconstructionType == ReconstructionType.prettau ? 1 : prioIfAnatomicButShrinkingPlanned;
        }

        // The fabrication shape is preferred over the gingiva trim. Only a tooth at the edge of
        // its contour qualifies: with a contour spanning A, B and C, inner B gives 0 and C with an
        // outside neighbor gives -3.
        ToothPart contour = t[ToothPartType.fabricationShape] ?? t[ToothPartType.gingivaTrim];
        if (contour != null)
        {
          if (contour.Teeth.Contains(t))
          {
            bool mesialOutside = t.MesialNeighbor != null && !contour.Teeth.Contains(t.MesialNeighbor);
            bool distalOutside = t.DistalNeighbor != null && !contour.Teeth.Contains(t.DistalNeighbor);

            if (mesialOutside || distalOutside)
            {
              if (contour.Teeth.Count > 1)
              {
                GC.KeepAlive(this);
                return -3;
              }

              if (contour.PartType == ToothPartType.gingivaTrim)
              {
                GC.KeepAlive(this);
                return ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType) ? 1 : prioIfAnatomicButShrinkingPlanned;
              }

              GC.KeepAlive(this);
              return 1;
            }
          }

          return 0;
        }

        if (ApplicationSettings.TotalProsthesisBridgeConnectorsAllowed)
        {
          ToothPart prostheticTooth = t[ToothPartType.prostheticToothTooth];
          if (prostheticTooth != null)
          {
            // A prosthetic tooth is excluded when its allow-bridge metadata value is not positive
            // and either its load flag is nonzero or bit value 2 of its activation flags is set.
            if (prostheticTooth.GetMeshData_Int("IsConfidentialProstheticToothAllowBridge").GetValueOrDefault(0) <= 0
              && (prostheticTooth.GetMeshData_Int("IsConfidentialActivatedByCryptoLoad").GetValueOrDefault(0) != 0
                || (prostheticTooth.GetMeshData_Int("IsConfidentialActivatedFlags").GetValueOrDefault(0) & 2) != 0))
            {
              GC.KeepAlive(this);
              return 0;
            }

            if (!ProstheticToothSet.IsProstheticToothAllowedForBridgeConnectors(prostheticTooth))
            {
              GC.KeepAlive(this);
              return 0;
            }

            return 1;
          }
        }

        // A tooth matching none of the part tests in this branch cannot get a connector.
        return 0;
      }

      GC.KeepAlive(this);
      return 1;
    }

    protected int IsPossiblyApplicable(Tooth t)
    {
      // Same check with 0 as the shrink-planned priority.
      return IsPossiblyApplicable(t, 0);
    }

    /// <summary>
    /// Creates a new connector between the two teeth.
    /// </summary>
    protected ToothPart ConnectTheseTeeth(Tooth t1, Tooth t2, bool createMeshByCallingUpdateNow, AsyncOperationWatchDog watchDog)
    {
      // Throws for identical or null teeth; otherwise orders the pair along the jaw and builds the
      // connector in t1's top-level scene, using the WatchDog property and the inside-control
      // state.
      if (t1 != null && t2 != null)
      {
        if (object.ReferenceEquals(t1, t2))
        {
          throw new Exception("t1 == t2");
        }

        ToothSorter.SortTeethAlongJaw(ref t1, ref t2);
        GC.KeepAlive(this);
        return new ConnectorPart(t1.PartOfHighestLevel.Scene, t1, t2, createMeshByCallingUpdateNow, WatchDog, IsInsideConnectorProcessorControl);
      }

      throw new NullReferenceException("t1 or t2 == nullptr");
    }

    /// <summary>
    /// An error for the connector.
    /// </summary>
    public class ConnectorConstraintError
    {
      /// <summary>
      /// Returns whether the max or min value is violated.
      /// </summary>
      public bool IsMax = true;

      /// <summary>
      /// The <see cref="Enum"/> of the violatedConstructionParams.
      /// </summary>
      public Enum constructionParam;

      /// <summary>
      /// The constraint from the implant library in use; will not be null if constructionParam==null.
      /// </summary>
      public string ImplantLibraryConstraint;

      /// <summary>
      /// The limit value that has been violated.
      /// </summary>
      public double value;


      /// <summary>
      /// Creates a new instance of <see cref="ConnectorConstraintError"/> from the given parameters
      /// </summary>
      /// <param name="cp"></param>
      /// <param name="max"></param>
      /// <param name="ilc"></param>
      /// <param name="val"></param>
      public ConnectorConstraintError(Enum cp, bool max, string ilc, double val)
      {
        // CheckBridgeLengthConstraints passes either a construction parameter with no library
        // label, or null with a library label such as BridgeLengthLimit.
        constructionParam = cp;
        IsMax = max;
        ImplantLibraryConstraint = ilc;
        value = val;
      }
    }

    /// <summary>
    /// The values for the 3D visulization of client side violations
    /// </summary>
    public class BridgeSampleError
    {
      /// <summary>
      /// Slice position, normal and up vector start as NaN to mark them unset; violatedParam keeps
      /// its default value.
      /// </summary>
      public Vec3 sliceposition;
      public Vec3 normal;
      public Vec3 up;
      public KeyValuePair<ConstructionParam, KeyValuePair<double, double>> violatedParam;
      public List<Tooth> pillars;
      public ToothPart part;
      public bool isImplantConfigConstraint;

      /// <summary>
      /// Creates a new instance of <see cref="BridgeSampleError"/>, and initializes all properties with neutral values
      /// </summary>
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
    /// Bridge with length that has been checked against constraints.
    /// </summary>
    public class BridgeWithLength
    {
      /// <summary>
      /// Measured length, compared against limits that CheckBridgeLengthConstraints shifts by the
      /// measurement tolerance.
      /// </summary>
      public double length = 0;
      public BridgeType bridgetype;
      public List<Tooth> bridge;
      public List<Tooth> pillars;
      /// <summary>
      /// The central route transformed to mm units and finally rotated to jaw coordinate system (z=jaw axis)
      /// </summary>
      public List<Vec3> arc_approx;
      public List<Vec3> jawCurve_controlpoints;
      public Matrix4 transformation;
      /// <summary>
      /// Written by CheckBridgeLengthConstraints for extension bridges.
      /// </summary>
      public bool single_unit = false;
      /// <summary>
      /// When true, both parameter transfer methods do nothing.
      /// </summary>
      public bool extensionOfCrown = false;

      /// <summary>
      /// Applies the values calculated to the connectors (their construction params)
      /// </summary>
      public void connector_params_from_bridgelength()
      {
        // If any bridge tooth has a crown type part, the parameters go to the first of the two
        // bridge ends along the jaw; otherwise they go to Tooth1 of every connector of every
        // bridge tooth. The crown test result is the same for every iteration.
        if (extensionOfCrown == false)
        {
          foreach (var tooth in bridge)
          {
            bool fullrum = true;

            foreach (var t in bridge)
            {
              if (t.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.fullCrown, ToothPartType.veneer, ToothPartType.margin)).Count > 0)
                fullrum = false;
            }

            Tooth t1 = bridge[0];
            Tooth t2 = bridge[bridge.Count - 1];

            ToothSorter.SortTeethAlongJaw(ref t1, ref t2);

            if (!fullrum)
            {
              params_from_bridgelength(t1);
              continue;
            }
            else
            {
              foreach (var p in tooth.GetAllPartsByType(ToothPartType.connector))
              {
                try
                {
                  // A connector part that is not a ConnectorPart is skipped by the empty catch.
                  var pp = (ConnectorPart)p;
                  params_from_bridgelength(pp.Tooth1);
                }
                catch (InvalidCastException)
                {
                }
              }
            }
          }

          GC.KeepAlive(this);
        }
      }

      public void tooth_params_from_bridgelength()
      {
        // An empty bridge or extensionOfCrown leaves all parameters untouched.
        Tooth t1 = null, t2 = null;
        if (bridge.Count > 0 && extensionOfCrown == false)
        {
          bool fullrum = true;

          foreach (var t in bridge)
          {
            if (t.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.fullCrown, ToothPartType.veneer, ToothPartType.margin)).Count > 0)
              fullrum = false;
          }

          t1 = bridge[0];
          Tooth t2_ = bridge[bridge.Count - 1];

          ToothSorter.SortTeethAlongJaw(ref t1, ref t2_);

          // A bridge with a crown type tooth sets parameters only on its first tooth along the
          // jaw; otherwise every tooth gets them.
          if (!fullrum)
          {
            params_from_bridgelength(t1);
          }
          else
          {
            foreach (var t in bridge)
            {
              params_from_bridgelength(t);
            }

            // For a single tooth, the first along the jaw of its connected distal and mesial
            // neighbors (or itself) also gets them; for longer bridges, a connected mesial
            // neighbor outside the bridge is preferred over a connected distal one.
            if (bridge.Count == 1)
            {
              Tooth t11, t22;
              if (t1.DistalNeighbor != null && t1.ConnectToDistalNeighbor)
                t11 = t1.DistalNeighbor;
              else
                t11 = t1;
              if (t1.MesialNeighbor != null && t1.ConnectToMesialNeighbor)
                t22 = t1.MesialNeighbor;
              else
                t22 = t1;

              ToothSorter.SortTeethAlongJaw(ref t11, ref t22);

              params_from_bridgelength(t11);
            }
            else
            {
              if (!bridge.Contains(t1.MesialNeighbor) && t1.ConnectToMesialNeighbor)
              {
                params_from_bridgelength(t1.MesialNeighbor);
              }
              else if (t1.ConnectToDistalNeighbor)
              {
                if (!bridge.Contains(t1.DistalNeighbor))
                {
                  params_from_bridgelength(t1.DistalNeighbor);
                }
              }
            }
          }
        }
        GC.KeepAlive(this);
      }

      /// <summary>
      /// Copies minimum connector sizes into the tooth's construction parameters; full bridges are
      /// left alone and NaN source values are skipped.
      /// </summary>
      private void params_from_bridgelength(Tooth tooth)
      {
        if (tooth != null)
        {
          if (bridgetype != BridgeType.FullBridge)
          {
            // With a single unit extension length of 8, a freehanging bridge of length 7 gets the
            // single unit minimums and one of length 9 the extension minimums. If that length is
            // NaN, both comparisons fail, so only extension bridges get values.
            if (length <= tooth.GetConstructionParam(ConstructionParam.bridgeConnectorSingleUnitExtensionLength, false) && bridgetype == BridgeType.FreehangingBridge)
            {
              if (!Double.IsNaN(tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionAreaForSingleUnitExtension, false)))
              {
                tooth.SetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionArea, tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionAreaForSingleUnitExtension, false));
              }
              if (!Double.IsNaN(tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionHeightForSingleUnitExtension, false)))
              {
                tooth.SetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionHeight, tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionHeightForSingleUnitExtension, false));
              }
              if (!Double.IsNaN(tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionWidthForSingleUnitExtension, false)))
              {
                tooth.SetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionWidth, tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionWidthForSingleUnitExtension, false));
              }
            }
            else if (length > tooth.GetConstructionParam(ConstructionParam.bridgeConnectorSingleUnitExtensionLength, false) || bridgetype == ConnectorProcessor.BridgeType.ExtensionBridge)
            {
              if (!Double.IsNaN(tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionAreaExtension, false)))
              {
                tooth.SetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionArea, tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionAreaExtension, false));
              }

              if (!Double.IsNaN(tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionHeightExtension, false)))
              {
                tooth.SetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionHeight, tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionHeightExtension, false));
              }

              if (!Double.IsNaN(tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionWidthExtension, false)))
              {
                tooth.SetConstructionParamMinimum(ConstructionParam.bridgeConnectorMinimalConnectionWidth, tooth.GetConstructionParam(ConstructionParam.bridgeConnectorMinimalConnectionWidthExtension, false));
              }
            }
          }
        }

        GC.KeepAlive(this);
      }
    }

    /// <summary>
    /// The type of a bridge (<see cref="BridgeWithLength"/>).
    /// </summary>
    public enum BridgeType
    {
      /// <summary>
      /// Has at least one tooth without a crown.
      /// </summary>
      FreehangingBridge = 0,
      /// <summary>
      /// Has only fullCrown, veneer or margin.
      /// </summary>
      FullBridge = 1,
      /// <summary>
      /// Has teeth with crowns, and has pillars defined by crowns.
      /// </summary>
      ExtensionBridge = 2

    }
  }
}
