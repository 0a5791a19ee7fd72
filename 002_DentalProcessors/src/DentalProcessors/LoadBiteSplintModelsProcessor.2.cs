using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalBaseDotNet.Exceptions;
using static DentalData.Config;
using DentalData;

namespace DentalProcessors
{
    public class LoadBiteSplintModelsProcessor:LoadBridgeModelsProcessor
    {
        public LoadBiteSplintModelsProcessor ()
        {
            bool completedObjectInitialization=false;
            try {
                ControlTypeName = "DentalProcessorControls.LoadBridgeModelsProcessorControl";
                IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = ApplicationSettings.LoadBridgeModelIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem;

                completedObjectInitialization = true;
            } 
            finally {
                // If the constructor throws before finishing, the base object is disposed so the
                // partly built processor does not keep its resources.
                if (completedObjectInitialization==false)
                    base.Dispose(true);
            }
        }


        //change the teeth visibility
        public override void PrepareAction()
        {
            if (GetJaw() != null) {
                //set processor control
                base.PrepareAction();

                foreach (ToothPart part in GetJaw().AllParts) {
                    if (part != null && !part.IsDisposedViewerObject) {
                        // Visibility is set for every live part, so parts not on the list are
                        // hidden and not just left as they were.
                        part.Visible = ToothPartTypeCollection.VisibleToothPartsInLoadBiteSplintModelsProcessor.Contains(part.PartType);
                    }
                }
            }
        }

        //handle user rejected
        public override void FinalizeAction ()
        {
            base.FinalizeAction();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth,ref int priority)
		{
            if (tryTeeth==null)
            {
                return null;
            }
            if (tryTeeth.Count>0 && tryTeeth[0]!=null && tryTeeth[0].Jaw!=null && tryTeeth[0].Jaw.Teeth!=null)
            {
                List<Tooth> selectedTeeth=FilterOutForbiddenTeeth(tryTeeth[0].Jaw.Teeth);
                
                //then add neighbors missing teeth to see gaps - because the method findPossibleBridgesIgnoringAnyConnectorFlagsOrreconstructiontypes follows gaps and ignores missing teeth
                if (selectedTeeth!=null && selectedTeeth.Count>0) {
                    List<Tooth> teethToProcess=new List<Tooth>();
                    teethToProcess.AddRange(selectedTeeth);
                    // Depth-first walk over missing neighbours. Each missing tooth joins
                    // selectedTeeth once, so a run of several missing teeth is followed to its end
                    // and the loop always stops.
                    while (teethToProcess.Count>0) {
                        Tooth actualTooth=teethToProcess[teethToProcess.Count-1];
                        teethToProcess.RemoveAt(teethToProcess.Count-1);
                        foreach(Tooth neighborTooth in actualTooth.LeftRightNeighborAlsoReturnMissingTooth) {
                            if (neighborTooth!=null && neighborTooth.ReconstructionType==ReconstructionType.Missing && selectedTeeth.Contains(neighborTooth)==false) {
                                if (teethToProcess.Contains(neighborTooth)==false) {
                                    teethToProcess.Add(neighborTooth);
                                }
                                selectedTeeth.Add(neighborTooth);
                            }
                        }
                    }


                    // Missing neighbours were added to selectedTeeth so the span search can follow
                    // gaps; a span like crown, missing, crown becomes one span instead of two.
                    List<List<Tooth>> existingBridges = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(selectedTeeth,true);
                    //remove all missing teeth from bridges
                    if (existingBridges!=null && existingBridges.Count>0) {
                        // Missing teeth served only to join spans; they get no model, so they are
                        // dropped here. The index is stepped back after each RemoveAt so the next
                        // element is not skipped.
                        for(int i=0;i<existingBridges.Count;i++) {
                            List<Tooth> allBridgeTeeth=existingBridges[i];
                            for(int j=0;j<allBridgeTeeth.Count;j++) {
                                if (allBridgeTeeth[j].ReconstructionType==ReconstructionType.Missing) {
                                    allBridgeTeeth.RemoveAt(j);
                                    j--;
                                }
                            }
                                   
                            //we can have also the case that the whole bridge consists only of missing teeth
                            if (allBridgeTeeth.Count==0) {
                                existingBridges.RemoveAt(i);
                                i--;
                            }
                        }
                    }

                    // A span is only used when the first remaining tooth has a part with a known
                    // occlusal axis; otherwise an empty list is returned and nothing is loaded.
                    if (existingBridges!=null && existingBridges.Count>0 && existingBridges[0]!=null && existingBridges[0].Count>0 && GetPartForInput(existingBridges[0][0])!=null && GetPartForInput(existingBridges[0][0]).AxisOcclusal!=DentalBaseDotNet.Vec3.NaN)
                    {

                        ToothSorter.SortTeethAlongJaw(existingBridges);
                        List<Tooth> nextBridge=FindNextBridge(existingBridges,tryTeeth,ref priority);
                        if (nextBridge!=null && nextBridge.Count>0 && nextBridge[0]!=null) {


                            // Without installed tooth model libraries the result still comes back,
                            // but with priority 0 so the user places the models by hand.
                            if (tryTeeth[0].Jaw.HasInstalledToothModelLibraries==false) {
                                //without installed tooth model libraries, we use manual interaction
                                priority=0;
                            }
                            return nextBridge;
                        } else {
                            // An empty list, not null, means there is nothing left to load; null
                            // is returned only when tryTeeth itself is null.
                            return new List<Tooth>();
                        }
                    }
                }
            }
            return new List<Tooth>();
        }
		
		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
            //we want to load model for teeth where the integrated part or the crown part is required
            ReconstructionTypeCollection helpCollection=new ReconstructionTypeCollection();
            helpCollection.Add(ReconstructionType.Crown);
            helpCollection.Add(ReconstructionType.Onlay);
            return helpCollection;
		}

        public override Vec3 GetReferenceOcclusalAxis(Tooth tooth)
        {
            // No null check: the caller must make sure GetPartForInput returns a part for this
            // tooth.
            return GetPartForInput(tooth).AxisOcclusal;
        }

        //the next bridge is either one of those without existing data, so first look only for those, or we are finished already
        protected override List<Tooth> FindNextBridge(List<List<Tooth>> allBridges, List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> newBridgeList=null;

            // Order of preference: the span already in progress wins at once, then the first span
            // with a tooth still loading at high priority, then the first span whose first tooth
            // has AllowedToothModel equal to 0. If none matches, null is returned.
            foreach(List<Tooth> bridgeList in allBridges)
            {
                bool containsNewTooth=false;
                bool containsLoadingTooth=false;
                foreach (Tooth tooth in bridgeList)
                {
                    if (tooth.ReconstructionType==ReconstructionType.Onlay || tooth.ReconstructionType==ReconstructionType.Inlay) {
                        //for not existing model parts we want to load the model - for existing models which are not segmented, we want to let the segmentation model do the work
                        if (double.IsNaN(tooth.GetConstructionParam(ConstructionParam.AllowedToothModel,false)) || tooth.GetConstructionParam(ConstructionParam.AllowedToothModel,false)<=1d) {
        					if (DentalData.Config.ApplicationSettings.BiteSplintToothSegmentationUseForToothPlacement)  {
                                    containsNewTooth |= (tooth[ToothPartType.PlacedToothModel] != null);
							}
						}
					}
                    containsLoadingTooth |= IsToothModelLoadingStillHighPriority(tooth);
                }
 
                // This check does not depend on bridgeList, so when a current span exists it is
                // returned on the first pass with priority 0, even if it is not among allBridges.
                if (this.CurrentBridgeTeeth!=null && this.CurrentBridgeTeeth.Count>0 && this.CurrentBridgeTeeth[0]!=null) {
                        //continue with this part, becasue we are loading from multiple sources - either from a command by the user, or after adding one tooth we know other teeth are missing
                    priority=0;
                    return CurrentBridgeTeeth;
                } else if (containsLoadingTooth==true) {
                        //we want to continue where we stopped with the processor, if a tooth has changed
                    newBridgeList=bridgeList;
                    if (containsNewTooth==false) {
						priority=this.HighPriority;
					}
                    break;
                } else {
                    // Only the first tooth of the span is checked. The newBridgeList==null test
                    // keeps the first such span; a later span with a loading tooth still wins.
                    if (bridgeList[0].GetConstructionParam(ConstructionParam.AllowedToothModel,false)==0d && newBridgeList==null) {
                         //prefer teeth where loading failed to tooth where we are finished already
                        newBridgeList=bridgeList;
                        continue;
                    }
                }
            }

            return newBridgeList;
        }

        //keep only the teeth whose reconstruction type requires a tooth model
        private List<Tooth> FilterOutForbiddenTeeth(List<Tooth> allTeeth)
        {
            List<Tooth> selectedTeeth=new List<Tooth>();
            foreach (Tooth tooth in allTeeth) {
                // GetRequiredReconstructionType builds a new collection on every call, so it is
                // rebuilt once per tooth. Only Crown and Onlay teeth pass.
                if (GetRequiredReconstructionType().Contains(tooth.ReconstructionType)) {
                    selectedTeeth.Add(tooth);
                }
            }
            
            return selectedTeeth;
        }

    }
}
