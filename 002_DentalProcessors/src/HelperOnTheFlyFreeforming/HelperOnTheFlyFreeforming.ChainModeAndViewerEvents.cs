/*
 * Chain-mode and viewer-event handling for on-the-fly freeforming keeps two lists matched by
 * index: m_ReactingTPs holds the reacting tooth parts and m_ReactingTPsInfo holds one
 * TPInfoForOnTheFlyFreeforming per part. Most methods act only when both lists exist and have
 * equal counts, because entry i of one list describes entry i of the other. Chain-mode methods
 * refresh internal data and deformation either for every part or only for parts whose mesh integer
 * "ChainModeAndOnTheFly_ChainModeModifiedToothPart" is nonzero. The refresh runs serially or
 * through IProcessor's parallel runners, depending on a setting. Backup helpers write the abrasion
 * ratio into mesh data before synchronizing backups, and GetAbrasionSliderValueFromBackup later
 * averages it back. The viewer mouse and key handlers clear the scaling and feature-deformation
 * state when input is released, and mouse moves preview scaling axes while Shift is held.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using DentalData;
using static DentalData.Config;
using DentalBaseDotNet;
using DentalHelperLib;

namespace HelperOnTheFlyFreeforming
{
    public partial class HelperOnTheFlyFreeforming
       : IDisposable
    {
       #region For chain mode...

       /// <summary>
       /// Refreshes the internal data of every info entry through the single-entry overload. If
       /// either list is null or the two counts differ, nothing is refreshed, since pairing by
       /// index would no longer hold.
       /// </summary>
       public void ForChainMode_UpdateInternalData()
       {
          if(this.m_ReactingTPs!=null)
          {
             List<TPInfoForOnTheFlyFreeforming> modrefTPsInfo=this.m_ReactingTPsInfo;
             if(modrefTPsInfo!=null)
             {
                if(this.m_ReactingTPs.Count==modrefTPsInfo.Count)
                {
                   TPInfoForOnTheFlyFreeforming tpInfo,tpInfo2;
                   if(ApplicationSettings.ChainModeWithOnTheFly_RunUpdateInternalDataInParallel)
                   {
                      List<TPInfoForOnTheFlyFreeforming>  lcmodtpsInfo=new List<TPInfoForOnTheFlyFreeforming>();
                      // The Contains test checks each entry against the current field that the
                      // local reference was read from, so only entries still present in
                      // m_ReactingTPsInfo are passed on.
                      foreach(TPInfoForOnTheFlyFreeforming tpInfox_loopVariable in modrefTPsInfo)
                      {
                         tpInfo = tpInfox_loopVariable;
                         if(this.m_ReactingTPsInfo.Contains(tpInfo))
                         {
                            lcmodtpsInfo.Add(tpInfo);
                         }
                      }
                      // Returns early rather than handing an empty list to the parallel runner.
                      if(lcmodtpsInfo.Count==0)
                      {
                         GC.KeepAlive(this);
                         return ;
                      }
                      // RunFunctionOnObjects applies the bool-returning single-entry overload to
                      // each collected entry, and the results are ignored here.
                      DentalHelperLib.IProcessor.RunFunctionOnObjects<TPInfoForOnTheFlyFreeforming,bool>(lcmodtpsInfo,ForChainMode_UpdateInternalData);
                   }
                   else
                   {
                      foreach(TPInfoForOnTheFlyFreeforming tpInfox_loopVariable in modrefTPsInfo)
                      {
                         tpInfo2 = tpInfox_loopVariable;

                         if(this.m_ReactingTPsInfo.Contains(tpInfo2))
                         {
                            ForChainMode_UpdateInternalData(tpInfo2);
                         }
                      }
                   }
                   // GC.KeepAlive(this) keeps the instance reachable until this point, so it
                   // cannot be collected while the work above is still using its members.
                   GC.KeepAlive(this);return ;
                }
             }
          }
          GC.KeepAlive(this);
       }

       /// <summary>
       /// Walks the entries exactly as ForChainMode_UpdateInternalData does, but sends each one
       /// through the ForceOnTheFlyReinit single-entry overload instead.
       /// </summary>
       public void ForChainMode_UpdateInternalData_ForceOnTheFlyReinit()
       {
          if(this.m_ReactingTPs!=null)
          {
             List<TPInfoForOnTheFlyFreeforming> modrefTPsInfo=this.m_ReactingTPsInfo;
             if(modrefTPsInfo!=null)
             {
                if(this.m_ReactingTPs.Count==modrefTPsInfo.Count)
                {
                   TPInfoForOnTheFlyFreeforming tpInfo,tpInfo2;
                   if(ApplicationSettings.ChainModeWithOnTheFly_RunUpdateInternalDataInParallel)
                   {
                      List<TPInfoForOnTheFlyFreeforming>  lcmodtpsInfo=new List<TPInfoForOnTheFlyFreeforming>();
                      foreach(TPInfoForOnTheFlyFreeforming tpInfox_loopVariable in modrefTPsInfo)
                      {
                         tpInfo = tpInfox_loopVariable;
                         if(this.m_ReactingTPsInfo.Contains(tpInfo))
                         {
                            lcmodtpsInfo.Add(tpInfo);
                         }
                      }
                      if(lcmodtpsInfo.Count==0)
                      {
                         GC.KeepAlive(this);
                         return ;
                      }
                      DentalHelperLib.IProcessor.RunFunctionOnObjects<TPInfoForOnTheFlyFreeforming,bool>(lcmodtpsInfo,ForChainMode_UpdateInternalData_ForceOnTheFlyReinit);
                   }
                   else
                   {
                      foreach(TPInfoForOnTheFlyFreeforming tpInfox_loopVariable in modrefTPsInfo)
                      {
                         tpInfo2 = tpInfox_loopVariable;

                         if(this.m_ReactingTPsInfo.Contains(tpInfo2))
                         {
                            ForChainMode_UpdateInternalData_ForceOnTheFlyReinit(tpInfo2);
                         }
                      }
                   }
                   GC.KeepAlive(this);return ;
                }
             }
          }
          GC.KeepAlive(this);
       }

       /// <summary>
       /// Refreshes only those parts whose mesh integer flag is nonzero. A missing value counts as
       /// 0, so flag 1 includes a part while null or 0 skips it. Each selected part is passed
       /// together with its info entry.
       /// </summary>
       public void ForChainMode_UpdateInternalData_ForModifiedPartsOnly()
       {
          if(this.m_ReactingTPs!=null)
          {
             List<TPInfoForOnTheFlyFreeforming> modrefTPsInfo=this.m_ReactingTPsInfo;
             if(modrefTPsInfo!=null)
             {
                if(this.m_ReactingTPs.Count==modrefTPsInfo.Count)
                {
                   TPInfoForOnTheFlyFreeforming tpInfo,tpInfo2;
                   int tindex;
                   ToothPart tarChainModeModTP;
                   if(ApplicationSettings.ChainModeWithOnTheFly_RunUpdateInternalDataInParallel)
                   {
                      List<Tuple<ToothPart,TPInfoForOnTheFlyFreeforming>> lcmodtpsInfo=new List<Tuple<ToothPart,TPInfoForOnTheFlyFreeforming>>();
                      foreach(TPInfoForOnTheFlyFreeforming tpInfox_loopVariable in modrefTPsInfo)
                      {
                         tpInfo = tpInfox_loopVariable;

                         if(this.m_ReactingTPsInfo.Contains(tpInfo))
                         {
                            // IndexOf finds the position of the info entry, and the tooth part at
                            // that same position in m_ReactingTPs is its partner. With duplicate
                            // entries IndexOf returns the first match, so both duplicates map to
                            // the same part.
                            tindex=this.m_ReactingTPsInfo.IndexOf(tpInfo);
                            tarChainModeModTP=this.m_ReactingTPs[tindex];
                            if(tarChainModeModTP!=null)
                            {
                               // GetValueOrDefault(0) turns an absent flag into 0, so parts that
                               // were never marked are left out.
                               if(tarChainModeModTP.GetMeshData_Int("ChainModeAndOnTheFly_ChainModeModifiedToothPart").GetValueOrDefault(0)!=0)
                               {
                                  lcmodtpsInfo.Add(new Tuple<ToothPart,TPInfoForOnTheFlyFreeforming>(tarChainModeModTP,tpInfo));
                               }
                            }
                         }
                      }
                      if(lcmodtpsInfo.Count==0)
                      {
                         GC.KeepAlive(this);
                         return ;
                      }
                      // RunFunctionOnObjects2 calls the two-argument overload once per (part,
                      // info) tuple.
                      DentalHelperLib.IProcessor.RunFunctionOnObjects2<ToothPart,TPInfoForOnTheFlyFreeforming,bool>(lcmodtpsInfo,ForChainMode_UpdateInternalData_ForModifiedPartsOnly);
                   }
                   else
                   {
                      foreach(TPInfoForOnTheFlyFreeforming tpInfox_loopVariable in modrefTPsInfo)
                      {
                         tpInfo2 = tpInfox_loopVariable;

                         if(this.m_ReactingTPsInfo.Contains(tpInfo2))
                         {
                            // Pairs the info entry with its part by index in the same way as the
                            // parallel branch, then tests the flag before calling the overload
                            // directly.
                            tindex=this.m_ReactingTPsInfo.IndexOf(tpInfo2);
                            tarChainModeModTP=this.m_ReactingTPs[tindex];
                            if(tarChainModeModTP.GetMeshData_Int("ChainModeAndOnTheFly_ChainModeModifiedToothPart").GetValueOrDefault(0)!=0)
                            {
                               ForChainMode_UpdateInternalData_ForModifiedPartsOnly(tarChainModeModTP,tpInfo2);
                            }
                         }
                      }
                   }
                   GC.KeepAlive(this);return ;
                }
             }
          }
          GC.KeepAlive(this);
       }

       /// <summary>
       /// Takes a temporarily-disabled backup lock on every chain-mode part, optionally refreshes
       /// internal data, updates deformation for all reacting parts, and only then disposes the
       /// locks. Taking the locks first and releasing them last keeps them held across both update
       /// steps. Nothing is done when ForChainMode_GetToothParts returns null or an empty list.
       /// </summary>
       public void ForChainMode_UpdateDeformation_AllTPs_AvoidAnyBackupsInbetween(bool withInternalDataUpdate)
       {
          List<ToothPart> chainModeTPs=this.ForChainMode_GetToothParts();
          if( (chainModeTPs!=null) && (chainModeTPs.Count>0) )
          {
                List<ViewerObject.Backup_TemporarilyDisabledLock> iBs=new List<ViewerObject.Backup_TemporarilyDisabledLock>();
                foreach(ToothPart tp in chainModeTPs)
                {
                   // Collects one lock per part so that each can be disposed after the update.
                   iBs.Add(tp.GetBackup_TemporarilyDisabledLock());
                }

                if(withInternalDataUpdate)
                {
                   this.ForChainMode_UpdateInternalData();
                }
                // The argument true is passed to UpdateDeformation_AllTPs, which covers all
                // reacting parts and not only the chain-mode list gathered above.
                this.UpdateDeformation_AllTPs(true);
                foreach(ViewerObject.Backup_TemporarilyDisabledLock iB in iBs)
                {
                   // Null locks are skipped, because GetBackup_TemporarilyDisabledLock may have
                   // returned null for some parts.
                   if(iB!=null) iB.Dispose();
                }
                GC.KeepAlive(this);return ;
          }
          GC.KeepAlive(this);
       }

       /// <summary>
       /// Locks only the flagged parts and refreshes internal data only for them, but the
       /// deformation update that follows still runs through UpdateDeformation_AllTPs(true). The
       /// locks are disposed only after that update.
       /// </summary>
       public void ForChainMode_UpdateDeformation_ForModifiedPartsOnly()
       {
          List<ToothPart> tarChainModeModTPs=this.ForChainMode_GetModifiedPartsOnly();
          if( (tarChainModeModTPs!=null) && (tarChainModeModTPs.Count>0) )
          {
                List<ViewerObject.Backup_TemporarilyDisabledLock> iBs=new List<ViewerObject.Backup_TemporarilyDisabledLock>();
                foreach(ToothPart tp in tarChainModeModTPs)
                {
                   iBs.Add(tp.GetBackup_TemporarilyDisabledLock());
                }

                this.ForChainMode_UpdateInternalData_ForModifiedPartsOnly();
                this.UpdateDeformation_AllTPs(true);
                foreach(ViewerObject.Backup_TemporarilyDisabledLock iB in iBs)
                {
                   if(iB!=null) iB.Dispose();
                }
                GC.KeepAlive(this);return ;
          }
          GC.KeepAlive(this);
       }

       /// <summary>
       /// Returns the reacting parts in info-list order. It returns null when a list is missing or
       /// the counts differ, and an empty list when there are no info entries, so callers can tell
       /// the two cases apart.
       /// </summary>
       public List<ToothPart> ForChainMode_GetToothParts()
       {
          if(this.m_ReactingTPs!=null)
          {
             List<TPInfoForOnTheFlyFreeforming> modrefTPsInfo=this.m_ReactingTPsInfo;
             if(modrefTPsInfo!=null)
             {
                if(this.m_ReactingTPs.Count==modrefTPsInfo.Count)
                {
                   List<ToothPart> reactingTPs=new List<ToothPart>();
                   foreach(TPInfoForOnTheFlyFreeforming tpInfo_loopVariable in modrefTPsInfo)
                   {
                      TPInfoForOnTheFlyFreeforming tpInfo=tpInfo_loopVariable;
                      if(this.m_ReactingTPsInfo.Contains(tpInfo))
                      {
                         // Pairs each info entry with its part by index, using the first match
                         // when entries are duplicated.
                         reactingTPs.Add(this.m_ReactingTPs[this.m_ReactingTPsInfo.IndexOf(tpInfo)]);
                      }
                   }
                   GC.KeepAlive(this);return reactingTPs;
                }
             }
          }
          GC.KeepAlive(this);
          return null;
       }

       /// <summary>
       /// Works like ForChainMode_GetToothParts, but keeps only parts whose mesh flag
       /// "ChainModeAndOnTheFly_ChainModeModifiedToothPart" is nonzero. A part with no flag counts
       /// as 0 and is left out.
       /// </summary>
       public List<ToothPart> ForChainMode_GetModifiedPartsOnly()
       {
          if(this.m_ReactingTPs!=null)
          {
             List<TPInfoForOnTheFlyFreeforming> modrefTPsInfo=this.m_ReactingTPsInfo;
             if(modrefTPsInfo!=null)
             {
                if(this.m_ReactingTPs.Count==modrefTPsInfo.Count)
                {
                   List<ToothPart> modifiedTPs=new List<ToothPart>();
                   foreach(TPInfoForOnTheFlyFreeforming tpInfo_loopVariable in modrefTPsInfo)
                   {
                      TPInfoForOnTheFlyFreeforming tpInfo=tpInfo_loopVariable;
                      if(this.m_ReactingTPsInfo.Contains(tpInfo))
                      {
                         ToothPart tarChainModeModTP=this.m_ReactingTPs[this.m_ReactingTPsInfo.IndexOf(tpInfo)];
                         if(0!=tarChainModeModTP.GetMeshData_Int("ChainModeAndOnTheFly_ChainModeModifiedToothPart").GetValueOrDefault(0))
                         {
                            modifiedTPs.Add(tarChainModeModTP);
                         }
                      }
                   }
                   GC.KeepAlive(this);return modifiedTPs;
                }
             }
          }
          GC.KeepAlive(this);
          return null;
       }

       /// <summary>
       /// Static pointer-based bridge to libtlmeshmodif. When both mesh pointers are non-null,
       /// reflectionMatrixOffset is dereferenced and passed by value, so it must point to valid
       /// memory in that case.
       /// </summary>
       public unsafe static void ForChainMode_UpdateMeshMetaData_AfterChainMode_Symmetry(DentalBase.IMesh *fromMesh,DentalBase.IMesh *toMesh,DentalBase.wg *reflectionMatrixPos,DentalBase.wg *reflectionMatrixOffset)
       {
          if( (fromMesh!=null) && (toMesh!=null) )
          {
                libtlmeshmodif.ForChainMode_UpdateMeshMetaData_AfterChainMode_Symmetry(fromMesh,toMesh,*reflectionMatrixOffset);
          }
       }

       /// <summary>
       /// Resets the info entry paired with each given part back to its reference. Parts that are
       /// not in m_ReactingTPs are ignored, and a null list or mismatched counts leave everything
       /// unchanged.
       /// </summary>
       public void ForChainMode_ResetDeformation(List<ToothPart> tps)
       {
          if(tps!=null)
          {
             if(this.m_ReactingTPs!=null)
             {
                List<TPInfoForOnTheFlyFreeforming> lrefTPsInfo=this.m_ReactingTPsInfo;
                if(lrefTPsInfo!=null)
                {
                   if(this.m_ReactingTPs.Count==lrefTPsInfo.Count)
                   {
                      foreach(ToothPart tp in tps)
                      {
                         if(this.m_ReactingTPs.Contains(tp))
                         {
                            // The position of the part in m_ReactingTPs selects its info entry in
                            // the parallel list.
                            lrefTPsInfo[this.m_ReactingTPs.IndexOf(tp)].ResetToReference();
                         }
                      }
                      GC.KeepAlive(this);return ;
                   }
                }
             }
             GC.KeepAlive(this);
          }
       }

       #endregion
       #region Helper tools related general misc...

       public bool OnTheFlyHelperToolsTabSelected()
       {
          return this.m_OnTheFlyHelperToolsTabSelected;
       }

       /// <summary>
       /// Setter overload for the tab flag. The flag is stored only when a scene exists. While
       /// special scaling is active, the freeform scaling visualization is hidden when the tab is
       /// selected and shown when it is not: true hides it, false shows it.
       /// </summary>
       public void OnTheFlyHelperToolsTabSelected(bool valueToUse)
       {
          Scene scene=this.m_Scene;
          if(scene!=null)
          {
             this.m_OnTheFlyHelperToolsTabSelected=valueToUse;
             if(this.m_OnTheFlyModuleActive_SpecialScaling)
             {
                if(valueToUse) scene.ShowFreeformScalingVisualization=(false);
                else scene.ShowFreeformScalingVisualization=(true);
             }
             GC.KeepAlive(this);return ;
          }
       }

       #endregion

       #region common on-the-fly tools related...

       /// <summary>
       /// Finds the info entry for the part and snapshots its current state so the state is stored
       /// before a backup. Parts that are not reacting are ignored.
       /// </summary>
       public void OnTheFly_OnBeforeBackup_StoreMetaData(ToothPart tp)
       {
          if(tp!=null)
          {
             TPInfoForOnTheFlyFreeforming tpInfo=null;
             if(this.FindReactingTPInfo(tp,ref tpInfo) && tpInfo!=null)
             {
                   tpInfo.StoreMetaData_CurrentState();
                   GC.KeepAlive(this);return ;
             }
          }
       }

       /// <summary>
       /// Marks every info entry as having gone through undo or redo. Unlike most methods here, it
       /// does not compare the two list counts.
       /// </summary>
       public void OnTheFly_MarkUndoRedoDone()
       {
          List<TPInfoForOnTheFlyFreeforming> lrefTPsInfo=this.m_ReactingTPsInfo;
          if(lrefTPsInfo!=null)
          {
             foreach(TPInfoForOnTheFlyFreeforming tpInfo_loopVariable in lrefTPsInfo)
             {
                TPInfoForOnTheFlyFreeforming tpInfo=tpInfo_loopVariable;
                tpInfo.MarkUndoRedoDone();
             }
             GC.KeepAlive(this);return ;
          }
       }

       /// <summary>
       /// Static helper that runs TPInfoForOnTheFlyFreeforming.CheckAndUpdateMetaData on each part.
       /// A null or empty list does nothing.
       /// </summary>
       public static void OnTheFly_CheckAndUpdateMetaDataToBeValid(List<ToothPart> refTPs)
       {
          if( (refTPs!=null) && (refTPs.Count>0) )
          {
             foreach(ToothPart tp in refTPs)
             {
                  TPInfoForOnTheFlyFreeforming.CheckAndUpdateMetaData(tp);
             }
          }
       }

       /// <summary>
       /// Stores data and synchronizes backups for reacting parts that have no backup yet and for
       /// extra viewer objects from azoc. The work is skipped only when the mouse view is active
       /// and freeforming is going on at the same time. It also requires both lists to be non-null
       /// with equal counts.
       /// </summary>
       public void OnTheFly_StoreData_And_Synchronize_Backups()
       {
             Scene scene=this.m_Scene;
             if(scene!=null)
             {
                if( (!scene.IsMouseViewIsActivated) || (!scene.IsFreeformingGoingOnRightNow(false)) )
                {
                      List<ToothPart> refTPs=this.m_ReactingTPs;
                      if(refTPs!=null)
                      {
                         List<TPInfoForOnTheFlyFreeforming> lrefTPsInfo=this.m_ReactingTPsInfo;
                         if(lrefTPsInfo!=null)
                         {
                            if(refTPs.Count==lrefTPsInfo.Count)
                            {
                                List<ViewerObject> lcvos=new List<ViewerObject>();//we want to be able to store data, and to start the backup for that particular freeformed object...
                                foreach(ToothPart tp in refTPs)
                                {
                                   // A negative backup ID is taken as having no backup yet. Only
                                   // such parts get their abrasion ratio written and are queued
                                   // for storing.
                                   if(tp.Backup_FindBackupID()<0)
                                   {
                                      lcvos.Add(tp);
                                      // The info entry is found by the part's index in refTPs. The
                                      // ratio is saved under "OnTheFly_CurrentAbrasionRatio",
                                      // which is the key GetAbrasionSliderValueFromBackup reads
                                      // back.
                                      double dAbrasionRatio=(double)lrefTPsInfo[refTPs.IndexOf(tp)].CurrentAbrasionRatio;
                                      tp.SetMeshData_Double("OnTheFly_CurrentAbrasionRatio",dAbrasionRatio);
                                   }
                                }

                                if(this.azoc!=null)
                                {
                                      // Adds azoc objects that are not already queued and whose
                                      // backup ID is exactly -1.
                                      foreach(ViewerObject vo in this.azoc)
                                      {
                                            if(!lcvos.Contains(vo))
                                            {
                                               if(vo.Backup_FindBackupID()==-1)
                                               {
                                                  lcvos.Add(vo);
                                               }
                                            }
                                      }
                                }

                                // All queued objects are handed over in one call, so they are
                                // stored and synchronized together with one new backup if the
                                // callee decides one is needed.
                                ViewerObject.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(lcvos);

                                GC.KeepAlive(this);return ;
                            }
                         }
                      }
                      GC.KeepAlive(this);return ;
                }
                GC.KeepAlive(this);
             }
       }

       /// <summary>
       /// Finds the info entry for the part and rebuilds its offset arrays from the mesh. Null or
       /// non-reacting parts are ignored.
       /// </summary>
       public void ResetAndInit_OffsetArrays_FromMesh(ToothPart tp)
       {
          if(tp!=null)
          {
             TPInfoForOnTheFlyFreeforming tpInfo=null;
             if(this.FindReactingTPInfo(tp,ref tpInfo) && tpInfo!=null)
             {
                   tpInfo.ResetAndInit_OffsetArrays_FromMesh();
                   GC.KeepAlive(this);return ;
             }
          }
       }

       /// <summary>
       /// Averages the stored abrasion ratio over the front parts (true) or the posterior parts
       /// (false), and only when AnyTeethWithActive_Abrasion reports activity for that group. A
       /// part with no stored value adds 0 but still counts in the divisor: stored values 0.4 and
       /// 0.2 plus one missing value give 0.6/3 = 0.2. It returns 0 when no parts qualify.
       /// </summary>
       public double GetAbrasionSliderValueFromBackup(bool forFrontElsePosteriors)
       {
          double ret=0;

          List<ToothPart> tps=null;
          if(forFrontElsePosteriors)
          {
             if( (this.AnyTeethWithActive_Abrasion(forFrontElsePosteriors)) )
             {
                tps=AbrasionTPs(true);
             }
          }
          else
          {
             if( (this.AnyTeethWithActive_Abrasion(false)) )
             {
                tps=AbrasionTPs(false);

             }
          }

          if(tps!=null)
          {
             if(tps.Count>0)
             {
                double dRatioSum=0;
                foreach(ToothPart tp in tps)
                {
                   double? adVal=tp.GetMeshData_Double("OnTheFly_CurrentAbrasionRatio");
                   dRatioSum=(adVal.HasValue?(adVal.Value):(0))+dRatioSum;
                }
                // The count is always above zero here because of the test above, so the division
                // is defined.
                ret=dRatioSum/tps.Count;
                GC.KeepAlive(this);return ret;
             }
          }
          GC.KeepAlive(this);
          return ret;
       }

       /// <summary>
       /// Calls UpdateReferenceToBeValidAfterUndoRedo(false) on every info entry, but only while
       /// the two lists pair up by count.
       /// </summary>
       public void UpdateReferenceToBeValidAfterUndoRedoIfRequired()
       {
          if(this.m_ReactingTPs!=null)
          {
             List<TPInfoForOnTheFlyFreeforming> lrefTPsInfo=this.m_ReactingTPsInfo;
             if(lrefTPsInfo!=null)
             {
                if(this.m_ReactingTPs.Count==lrefTPsInfo.Count)
                {
                   foreach(TPInfoForOnTheFlyFreeforming tpInfo_loopVariable in m_ReactingTPsInfo)
                   {
                      TPInfoForOnTheFlyFreeforming tpInfo=tpInfo_loopVariable;
                      tpInfo.UpdateReferenceToBeValidAfterUndoRedo(false);
                   }
                   GC.KeepAlive(this);return ;
                }
             }
          }
          GC.KeepAlive(this);
       }

       #endregion
//specific events...

       #region Functionality associated with mouse handling events...

       public void _OnViewerMouseUp(object sender,System.Windows.Forms.MouseEventArgs argsMayBeNull)
       {
          // Mouse-up handler that closes a freeforming action. The whole handler is skipped while
          // a symmetry-plane action asks for mouse-up reactions to be suppressed, or when there is
          // no scene.
          Scene scene=this.m_Scene;
          bool bDisableReactions=this.m_OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction;
          if( (scene!=null) && (!bDisableReactions) )
          {
             if(this.m_OnTheFlyModuleActive_SpecialScaling)
             {
                HelperOnTheFlyScaling scalingHelper=this.m_OnTheFlyScalingHelper;
                if(scalingHelper!=null)
                {
                   scalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling=(false);
                }
             }
             // The optional deformation update runs only while
             // m_OnTheFly_FeatureDeformation_PerformingNow is false. The flag is reset just after
             // this check, so the check has to come first to see its value from the drag.
             if(ApplicationSettings.OnTheFlyUIUpdateToothDeformationOnMouseUp)
             {
                if(this.m_OnTheFlyModuleActive_FeatureDeformation)
                {
                   if(!this.m_OnTheFly_FeatureDeformation_PerformingNow)
                   {
                      this.UpdateToothDeformation_OnViewerMouseUp();
                   }
                }
             }
             if(this.m_OnTheFlyModuleActive_FeatureDeformation)
             {
                this.m_OnTheFly_FeatureDeformation_PerformingNow=(false);
                if(this.m_CurrentlyFreeformingTP!=null)
                {
                   TPInfoForOnTheFlyFreeforming tpInfo=this.m_CurrentlyFreeformingTPInfo;
                   if(tpInfo!=null)
                   {
                      // Requests a delayed re-init of feature deformation for the part that was
                      // being freeformed.
                      tpInfo.FeatureDeform_DelayedInitRequired=(true);
                      // Any acting state whose numeric value is zero or above is switched to
                      // Disabled. Negative states are left as they are.
                      if((int)this.m_CurrentlyFreeformingTPInfo.ActingState_FeatureDeform>-1)//disable it if was enabled before...
                      {
                         this.m_CurrentlyFreeformingTPInfo.ActingState_FeatureDeform=(OnTheFlyActingState.Disabled);
                      }
                   }
                }
             }
             if(ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersections)
             {
                if(this.m_CurrentlyFreeformingTP!=null)
                {
                   TPInfoForOnTheFlyFreeforming tpInfo=this.m_CurrentlyFreeformingTPInfo;
                   if(tpInfo!=null)
                   {
                      // Runs the self-intersection check on the part that was being freeformed,
                      // when the setting enables it.
                      tpInfo.CheckAndCorrectSelfIntersections();
                   }
                }
             }
             if(this.m_OnTheFlyHelperToolsTabSelected)
             {
                // The symmetry-finished handler is raised only when both arguments are null. The
                // delegate is copied to a local first, so a handler removed between the null test
                // and the call cannot cause a null invocation.
                if(sender==null && argsMayBeNull==null)
                {
                   SymmetryPlaneActionFinishedEventHandler handler;
                   handler=this.azod;
                   if(handler!=null)
                   {
                      handler.Invoke(false,this.m_OnTheFlySymmetry_GlobalPlaneSymmetry_Actuated);
                   }
                }

                // With the helper tools tab selected, data is stored and backups are synchronized
                // at the end of every mouse-up that reaches this point.
                this.OnTheFly_StoreData_And_Synchronize_Backups();
             }

             // Clearing the current part means later mouse-ups skip the per-part steps until a new
             // freeforming action sets it again.
             this.m_CurrentlyFreeformingTP=null;
             this.UsageMetaData_CheckIfSomeFunctionalityWasApplied();
             GC.KeepAlive(this);return ;
          }
       }

       /// <summary>
       /// Key-up counterpart of the mouse-up handler, but it requires non-null event args. It also
       /// resets the feature-deformation mode to NotSet, and it neither disables the acting state
       /// nor clears the current part.
       /// </summary>
       public void _OnViewerKeyUp(object sender,System.Windows.Forms.KeyEventArgs argsMayBeNull)
       {
          Scene scene=this.m_Scene;
          bool bDisableReactions=this.m_OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction;
          if( (scene!=null) && (argsMayBeNull!=null) && (!bDisableReactions) )
          {
             if(this.m_OnTheFlyModuleActive_SpecialScaling)
             {
                HelperOnTheFlyScaling scalingHelper=this.m_OnTheFlyScalingHelper;
                if(scalingHelper!=null)
                {
                   scalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling=(false);
                }
             }
             if(this.m_OnTheFlyModuleActive_FeatureDeformation)
             {
                this.m_OnTheFly_FeatureDeformation_PerformingNow=(false);
                this.m_OnTheFly_FeatureDeformation_Mode=OnTheFlyMode_FeatureDeform.NotSet;
                if(this.m_CurrentlyFreeformingTP!=null)
                {
                   TPInfoForOnTheFlyFreeforming tpInfo=this.m_CurrentlyFreeformingTPInfo;
                   if(tpInfo!=null)
                   {
                      tpInfo.FeatureDeform_DelayedInitRequired=(true);
                   }
                }
             }
             if(this.m_OnTheFlyHelperToolsTabSelected)
             {
                this.OnTheFly_StoreData_And_Synchronize_Backups();
             }
          }
       }

       /// <summary>
       /// Mouse-move handler for scaling previews. It acts only when the helper tools tab is
       /// selected and feature deformation is either inactive or not actuated. It needs a scene, a
       /// viewer with recent mouse events, and non-null args.
       /// </summary>
       public void _OnViewerMouseMoveOverObject(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
       {
          DentalData.Scene scene=this.m_Scene;
          DentalBaseDotNet.Viewer viewerWithMouseEvents=Viewer.ViewerWithLastMouseEvents;
          if( (scene!=null) && (viewerWithMouseEvents!=null) && (argsMayBeNull!=null) )
          {
             if(this.m_OnTheFlyHelperToolsTabSelected && ( (!this.m_OnTheFlyModuleActive_FeatureDeformation) || (!this.m_OnTheFly_FeatureDeformation_Actuated) ) )
             {
                if(this.m_OnTheFlyModuleActive_SpecialScaling && (this.m_OnTheFlyScalingHelper!=null))
                {
                   // Modifier keys are read from Control.ModifierKeys at the moment of the move,
                   // not from the event args.
                   bool bCtrlFlag=( ( (uint) ( System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control ) != 0 ) );
                   bool bShiftFlag=( ( (uint) ( System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift ) != 0 ) );
                   if (bShiftFlag)
                   {
                      // While a scaling is already in progress the axes are not re-identified, so
                      // moving the cursor does not switch the target in the middle of a scaling.
                      if(!this.m_OnTheFlyScalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling)
                      {
                         viewerWithMouseEvents.UpdateObjectsUnderMouseCursor(true,null);
                         List<ObjectPartInfo> objectsUnderCursor=viewerWithMouseEvents.ObjectsUnderCursor;
                         if( (objectsUnderCursor!=null) && (objectsUnderCursor.Count>0) )
                         {
                            ToothPart tpUnderCursor=null;
                            // With the newer behavior, the first ToothPart anywhere under the
                            // cursor is used. Otherwise only the topmost hit is considered, and it
                            // may not be a tooth part, which leaves tpUnderCursor null.
                            if(ApplicationSettings.OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel)
                            {
                               foreach(ObjectPartInfo partInfo in objectsUnderCursor)
                               {
                                  tpUnderCursor=partInfo.obj as ToothPart;
                                  if(tpUnderCursor!=null) break;
                               }
                            }
                            else
                            {
                               ObjectPartInfo partInfo=objectsUnderCursor[0];
                               if(partInfo==null)
                               {
                                  GC.KeepAlive(this);return ;
                               }
                               tpUnderCursor=partInfo.obj as ToothPart;
                            }
                            TPInfoForOnTheFlyFreeforming tpInfo=null;
                            // The axes are hidden only when the part is neither reacting nor
                            // sharing a mesh with a reacting part. Otherwise the reference axes
                            // are previewed using the current Shift and Ctrl state.
                            if( (!this.FindReactingTPInfo(tpUnderCursor,ref tpInfo)) && (!this.AnyReactingTPThatHasTheSameSharedMesh(tpUnderCursor)) )
                            {
                               this.m_OnTheFlyScalingHelper.Hide_ScalingAxes();
                            }
                            else
                            {
                               this.m_OnTheFlyScalingHelper.IdentifyAndPreviewReferenceAxes(tpUnderCursor,bShiftFlag,bCtrlFlag);
                            }
                         }
                      }
                   }
                   else
                   {
                      // Releasing Shift clears the in-progress scaling flag, so the next
                      // Shift-move identifies the axes again.
                      this.m_OnTheFlyScalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling=(false);
                   }
                }
                GC.KeepAlive(this);
             }
             return ;
          }
          GC.KeepAlive(this);
       }

       #endregion
    }
}
