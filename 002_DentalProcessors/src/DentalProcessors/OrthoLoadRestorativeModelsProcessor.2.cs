/*
 * Offers the bridge-loading step of the ortho workflow and, once a bridge is chosen, limits what
 * the viewer shows to it. GetApplicableTeeth keeps the jaw's teeth whose reconstruction type is in
 * TeethWithReconstructions and grows that set through chains of VeneerPonticDisabled neighbours.
 * It then groups the set into bridges, strips the VeneerPonticDisabled teeth back out and asks
 * FindNextBridge which bridge to offer and at what priority. PrepareAction then hides every jaw
 * part not shared with CurrentBridgeTeeth and forces that bridge's antagonist scans and bridge
 * blockouts visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalBaseDotNet;
using DentalActions;
using static DentalData.Config;
using DentalVisual;
using DentalSTL;
using DentalHelperLib;
using DentalSTL.Splitting;
using DentalSTL.Hollowing;
using DentalProcessorControls;

using static DentalData.Tooth;
using static DentalData.ToothPart;
using static DentalData.ToothPartType;
using static DentalData.Jaw;
using static DentalData.ToothPartTypeCollection;
using static DentalData.ToothList;
using static DentalData.CurrentUserSettings;

using static DentalBaseDotNet.Tracer;
using static DentalBaseDotNet.StaticFuncs;
using static DentalBaseDotNet.Matrix4x4;
using static DentalBaseDotNet.Vec3;


namespace DentalProcessors {
    // ------------------------------------------------------------------
    /// <summary>
    /// Loads the restorative models of the bridges in the ortho workflow
    /// </summary>
    // ------------------------------------------------------------------
    public class OrthoLoadRestorativeModelsProcessor: LoadBridgeModelsProcessor {
        /// <summary>
        /// Default constructor
        /// </summary>
        public OrthoLoadRestorativeModelsProcessor() {
            try {
                ControlTypeName="DentalProcessorControls.LoadBridgeModelsProcessorControl";
                IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem=false;				
            } catch {
                // If setting up throws, the partly built object releases its resources before the
                // exception is rethrown.
                Dispose(true);
                throw;
            } finally {
            }
        }

        /// <inheritdoc />
        public override void PrepareAction() {
            // Without a jaw, neither the base preparation nor the visibility pass runs.
            if(GetJaw()!=null) {
                base.PrepareAction();

                foreach(ToothPart part in GetJaw().AllParts) {
                    // Parts are touched only when a current bridge exists. With a null or empty
                    // CurrentBridgeTeeth, the visibility left by the base preparation stays as it
                    // is.
                    if(part != null && part.IsDisposedViewerObject==false && CurrentBridgeTeeth != null && CurrentBridgeTeeth.Count > 0) {
                        // Parts tied to no bridge tooth are hidden. Of the parts that do share a
                        // tooth, only antagonist scans and bridge blockouts are switched visible;
                        // other types keep their visibility.
                        if(part.ToothSharedWith(CurrentBridgeTeeth) == null) {
                            part.Visible=false;
                        } else {
                            if(part.PartType==ToothPartType.AntagonistScan || part.PartType==ToothPartType.BridgeBlockout) {
                                part.Visible=true;
                            }
                        }
                    }
                }
            }
        }

        /// <inheritdoc />
        public override void FinalizeAction() {
            base.FinalizeAction();           
        }

        /// <inheritdoc />
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            // A null input yields null, unlike the rejections below, which return an empty list.
            if(tryTeeth==null)
                return null;

            // Loading requires either ortho-for-restorative mode or the Solveren ortho mode.
            if(ApplicationSettings.OrthoModeAllowForRestorative==false && ApplicationSettings.SolverenOrthoMode==false) {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            // Only the first tooth's jaw is used, and the search then covers every tooth of that
            // jaw, not just the teeth passed in.
            if(tryTeeth.Count != 0 && tryTeeth[0] != null && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.Teeth != null) {
                List<Tooth> teeth_in_current_jaw=tryTeeth[0].Jaw.Teeth;

                List<Tooth> filtered_resulting_bridges_into_single_list=FilterOutForbiddenTeeth(teeth_in_current_jaw);			

                if(filtered_resulting_bridges_into_single_list != null && filtered_resulting_bridges_into_single_list.Count != 0) {
                    List<List<Tooth>> bridges=null;
                    List<Tooth> single_teeth_with_bridge_found;
                    // This is the work list for a depth-first flood over neighbours: teeth are
                    // popped from the end, and each VeneerPonticDisabled neighbour not yet
                    // collected is added to both the result list and the queue. A tooth is added
                    // only when it is not already in the result list, so each tooth is queued at
                    // most once and the loop ends. For example, with reconstructed A and D and
                    // VeneerPonticDisabled B and C between them, popping D adds C, popping C adds
                    // B, and the list becomes A, D, C, B.
                    List<Tooth> queue=new List<Tooth>();
                    queue.AddRange(filtered_resulting_bridges_into_single_list);
                    while(queue.Count > 0) {
                        Tooth current_tooth_to_process=queue[queue.Count-1];
                        queue.RemoveAt(queue.Count-1);

                        foreach(Tooth neighbor in current_tooth_to_process.LeftRightNeighborAlsoReturnMissingTooth) {
                            if(neighbor != null) {
                                if(neighbor.ReconstructionType==ReconstructionType.VeneerPonticDisabled) {
                                    if(filtered_resulting_bridges_into_single_list.Contains(neighbor)==false) {
                                        if(!queue.Contains(neighbor)) {
                                            queue.Add(neighbor);
                                        }
                                        filtered_resulting_bridges_into_single_list.Add(neighbor);
                                    }
                                }
                            }
                        }
                    }

                    // The grown list is passed so that VeneerPonticDisabled teeth take part in the
                    // grouping. They are removed from each group right after.
                    bridges=ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(filtered_resulting_bridges_into_single_list, true);

                    if(bridges != null && bridges.Count > 0) {
                        for(int i=0; i < bridges.Count;i++) {
                            single_teeth_with_bridge_found=bridges[i];
                            // Decrementing the index after RemoveAt revisits the slot the next
                            // element moved into. The same pattern drops bridges left empty, such
                            // as a group made only of VeneerPonticDisabled teeth.
                            for(int j=0;j < single_teeth_with_bridge_found.Count;j++) {
                                if(single_teeth_with_bridge_found[j].ReconstructionType==ReconstructionType.VeneerPonticDisabled) {
                                    single_teeth_with_bridge_found.RemoveAt(j);
                                    j--;
                                }
                            }
                            if(single_teeth_with_bridge_found.Count==0) {
                                bridges.RemoveAt(i);
                                i--;
                            }
                        }

                        if(bridges.Count != 0 && bridges[0] != null && bridges[0].Count != 0) {
                            ToothPart first_part=GetPartForInput(bridges[0][0]);
                            // Bridges are sorted and offered only when the first tooth of the
                            // first bridge has an input part whose AxisOcclusal is not Vec3.NaN.
                            // Otherwise the method falls through to an empty list.
                            if(first_part != null && first_part.AxisOcclusal != Vec3.NaN) {
                                ToothSorter.SortTeethAlongJaw(bridges);
                                List<Tooth> bridge_to_show=FindNextBridge(bridges, tryTeeth, ref priority);
                                if(bridge_to_show != null && bridge_to_show.Count > 0 && bridge_to_show[0] != null) {
                                    // When the jaw reports that no tooth model libraries are
                                    // installed, the bridge is still returned but at priority
                                    // zero. A null flag keeps the priority FindNextBridge set.
                                    if(tryTeeth[0].Jaw.HasInstalledToothModelLibraries!=null  && tryTeeth[0].Jaw.HasInstalledToothModelLibraries==false) {
                                        priority=0;
                                    }
                                    GC.KeepAlive(this);
                                    return bridge_to_show;
                                } else {
                                    GC.KeepAlive(this);
                                    return new List<Tooth>();
                                }
                            }
                        }
                    }
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                } else {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            } else {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
        }

        /// <inheritdoc />
        public override ReconstructionTypeCollection GetRequiredReconstructionType() {
            ReconstructionTypeCollection ret=ReconstructionTypeCollection.TeethWithReconstructions;
            GC.KeepAlive(this);
            return ret;
        }

        /// <inheritdoc />
        public override Vec3 GetReferenceOcclusalAxis(Tooth tooth) {
            // The axis comes from the same input part that GetApplicableTeeth checks before
            // sorting.
            Vec3 ret=GetPartForInput(tooth).AxisOcclusal;
            GC.KeepAlive(this);
            return ret;
        }

        /// <inheritdoc />
        protected override List<Tooth> FindNextBridge(List<List<Tooth>> allBridges, List<Tooth> tryTeeth, ref int priority) {
            // Bridges are walked in the sorted order. A non-empty CurrentBridgeTeeth wins over
            // everything and is returned at priority zero during the first iteration. Otherwise,
            // the first bridge with a tooth whose model loading is still high priority is returned
            // at HighPriority, even if an earlier bridge was already picked. Failing that, the
            // first bridge whose first tooth has UsageForMiddlePonticFactor zero is returned, with
            // the caller's priority unchanged; if none matches, null is returned.
            List<Tooth> ret=null;

            foreach(List<Tooth> bridge in allBridges) {
                bool current_bridge_is_loading_now=false;
                foreach(var tooth in bridge) {
                    if(IsToothModelLoadingStillHighPriority(tooth)) {
                        current_bridge_is_loading_now=true;
                    }
                }

                if(CurrentBridgeTeeth != null && CurrentBridgeTeeth.Count > 0 && CurrentBridgeTeeth[0] != null) {
                    priority=0;
                    GC.KeepAlive(this);
                    return CurrentBridgeTeeth;
                } else if(current_bridge_is_loading_now) {
                    ret=bridge;
                    priority=HighPriority;
                    break;
                } else if(bridge[0].GetConstructionParam(ConstructionParam.UsageForMiddlePonticFactor, false) == 0 && ret == null) {
                    ret=bridge;
                }
            }
            GC.KeepAlive(this);
            return ret;
        }	

        /// <summary>
        /// Returns all teeth which do match the required type i.e. implant
        /// </summary>
        /// <param name="allTeeth"></param>
        /// <returns></returns>
        private List<Tooth> FilterOutForbiddenTeeth(List<Tooth> allTeeth) {		
            // GetRequiredReconstructionType is called afresh for each tooth, and every tooth whose
            // type it contains is kept in input order.
            List<Tooth> current_teeth = new List<Tooth>();
            foreach(Tooth tooth in allTeeth) {
                if(GetRequiredReconstructionType().Contains(tooth.ReconstructionType)) {
                    current_teeth.Add(tooth);
                }
            }
            GC.KeepAlive(this);
            return current_teeth;
        }
    }
}
