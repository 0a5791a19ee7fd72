namespace DentalProcessors
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics;
   using System.Linq;

   using DentalBaseDotNet;

   using DentalData;

   using DentalHelperLib;

   /// <summary>
   /// Processor for drawing the bottom margin of a virtual waxup.
   /// </summary>
   public class WaxupBottomMarginProcessor : PreparationMarginProcessor
   {
      /// <summary>
      /// If true, the virtual waxup bottom is generated directly.
      /// </summary>
      public bool GenerateWaxupBottomDirectly;

      /// <summary>
      /// Initializes a new instance of the <see cref="WaxupBottomMarginProcessor"/> class.
      /// </summary>
      public WaxupBottomMarginProcessor()
      {
         // Stays false if any step below throws, so the finally block disposes the base before the
         // exception leaves the constructor. The caller never receives a half-built instance it
         // would have to dispose.
         bool constructed = false;
         try
         {
            this.ControlTypeName = "DentalProcessorControls.WaxupBottomMarginProcessorControl";
            this.m_ModifiedParts.Clear();
            this.m_ModifiedParts.Add(ToothPartType.VirtualWaxupBottom);
            this.m_ModifiedParts.Add(ToothPartType.GeneratedBluePrintBottom); // For Substructure Scan
            this.m_DongleModuleID = 10;

            // IsApplicableTooth also returns false whenever this flag is off, so the swapped
            // module ID and the tooth check agree that the processor does not apply.
            if(!DentalProcessorDLL.ImplantTypeSubstructureScanAllowed)
            {
               // Never allow on Substructure
               this.m_DongleModuleID = 9966;
            }
            
            this.MultithreadAction = false; // do not allow multithreaded action

            // The setting is read once, at construction. Later changes to it do not affect
            // instances that already exist.
            this.GenerateWaxupBottomDirectly = Config.ApplicationSettings.VirtualWaxupOnSubstructureDrawMarginWithoutBottomByDefault;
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

      public override string GetToothDescriptionForDisplay()
      {
         try
         {
            // Read CurrentTooth once so that all the checks below work on the same tooth.
            Tooth ct = this.CurrentTooth;

            if (ct == null)
            {
               return null;
            }

            // A bridge around the tooth wins over the waxup's teeth. A one-tooth bridge falls
            // through to the waxup check, and null means there is no group to describe.
            List<Tooth> lt = GuessRelatedBridgeForFirstRelatedTooth(ct);
            if (lt != null && lt.Count > 1)
            {
               return ToothList.ToothNumbersForDisplay(lt, true);
            }

            ToothPart tp = ct[ToothPartType.VirtualWaxup];
            if (tp != null && tp.Teeth.Count > 1)
            {
               return new ToothList(tp.Teeth).ToothNumbersForDisplay(true);
            }

            return null;
         }
         finally
         {
            // Keeps the instance reachable until the method returns, so finalization cannot run
            // while its data is still in use.
            GC.KeepAlive(this);
         }
      }


      /// <summary>
      /// No initial margin is proposed for any tooth or click positions.
      /// </summary>
      public override MeshCurveObjectDotNet GuessInitialMargin(Tooth t, List<Vec3> clickedPositions)
      {
         return null;
      }

      private void ReleaseManagedResources()
      {
         this.ReleaseUnmanagedResources();
      }

      private void ReleaseUnmanagedResources()
      {
      }
      /// <summary>
      /// Determines which ToothPartType should be generated for the passed Tooth.
      /// </summary>
      /// <param name="t">Tooth to check.</param>
      /// <returns>ToothPartType which is the modified part for this Tooth.</returns>
      public override ToothPartType DetermineGenerateToothPartType(Tooth t)
      {
         // FinalizeActionForTooth looks up the result part through this choice, so switching the
         // flag changes which part must have triangles.
         return this.GenerateWaxupBottomDirectly ? ToothPartType.VirtualWaxupBottom : ToothPartType.GeneratedBluePrintBottom;
      }
      /// <summary>
      /// Determines wether the passed <see cref="Tooth"/> can be processed or not.
      /// </summary>
      /// <param name="t">Tooth to check.</param>
      /// <returns>True, if passed <see cref="Tooth"/> contains all context needed to process.</returns>
      public override Nullable<bool> IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
      {
         // Checked first, so no tooth parts are read at all when substructure scan is disabled.
         if (!DentalProcessorDLL.ImplantTypeSubstructureScanAllowed)
         {
            // Not Substructure Scan, never allowed.
            return false;
         }

         bool unsureTooth = false;
         bool waxupReconstruction = false;

         if (t.ReconstructionType == ReconstructionType.Waxup ||
             t.ReconstructionType == ReconstructionType.Contour ||
             t.ReconstructionType == ReconstructionType.ContourOld)
         {
            waxupReconstruction = true;
         }

         if (waxupReconstruction)
         {
            // Only waxup or contour reconstructions on Implant10 teeth are "unsure". Such teeth
            // skip the single-entry-tooth rule and the temp-generation priority drop below.
            unsureTooth = t.ImplantType == ImplantType.Implant10;
         }

         bool canUseFreehand = false;
         bool lowerPriority = false;
         if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
         {
            ToothPart barPreparation = t[ToothPartType.BarPreparation];
            // A gray blueprint counts as a waxup here, just like VirtualWaxup.
            bool waxupPresent = t[ToothPartType.VirtualWaxup] != null || t[ToothPartType.GeneratedBluePrintGray] != null;
            // A bar preparation without triangles is treated like no bar preparation at all.
            if (barPreparation != null && barPreparation.TriangleCount > 0)
            {
               if (ReconstructionTypeCollection.Bars.Contains(t.ReconstructionType))
               {
                  if (waxupPresent)
                  {
                     if (t[ToothPartType.GeneratedBluePrintBottom] != null || t[ToothPartType.VirtualWaxupBottom] != null)
                     {
                        // A bottom already exists, allow it.
                        canUseFreehand = true;
                     }
                     else if (BarProcessor.IsSplitDentureBar(barPreparation))
                     {
                        // No bottom generated yet, but on a split denture bar it is allowed
                        // to generate a baseplate for the outer arch
                        canUseFreehand = true;
                     }
                     else
                     {
                        if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesignWithBarReconstructionTypeAllowed)
                        {
                           if (!Config.ApplicationSettings.WaxupBottomAllowOnBarDesignWithBarReconstructionTypeAllowedButNotIfBarDesignModeDisabled || t.GetConstructionParamAsEnum<BarDesignMode>(ConstructionParam.BarDesignMode, BarDesignMode.Default) >= 0)
                           {
                              // only if not disabled by newer param... fine.
                              bool? ctt = this.CalculateApplicableTeethForWizard;
                              // In the wizard (flag true), a bar tooth without a bottom is
                              // accepted only if the wizard default setting is on or its bar
                              // design mode is CenterBar. When the flag is null or false, the
                              // tooth is accepted. This lookup defaults to Standard, unlike the
                              // Default used in the check above.
                              if (ctt != true || Config.ApplicationSettings.WaxupBottomAllowOnBarDesignWithBarReconstructionTypeAllowedInWizardByDefault || t.GetConstructionParamAsEnum<BarDesignMode>(ConstructionParam.BarDesignMode, BarDesignMode.Standard) == BarDesignMode.CenterBar)
                              {
                                 canUseFreehand = true;
                              }
                           }
                        }
                     }
                  }
               }
               else if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesignWithoutWaxup || waxupPresent)
               {
                  // A null offset-case setting falls back to waxupPresent. A waxup reconstruction
                  // without any waxup is therefore accepted only when the setting is explicitly
                  // true.
                  if (!waxupReconstruction || Config.ApplicationSettings.WaxupBottomAllowOnBarDesignOffsetCase.GetValueOrDefault(waxupPresent))
                  {
                     canUseFreehand = true;
                  }
               }

               // Bars not produced by FreeformBarProcessor still qualify but end with priority 0.
               if (!barPreparation.GetProcessorsUsed(typeof(FreeformBarProcessor)))
               {
                  lowerPriority = true;
               }
            }
            else
            {
               // Without a usable bar preparation, only Implant10 teeth continue. With the bar
               // setting off, this check is skipped and the code below decides.
               if (t.ImplantType != ImplantType.Implant10)
               {
                  return false;
               }
            }
         }

         // funny thing, the reconstruction type is usually ReconstructioNone/0 at this moment
         // because it was not yet defined in the input data

         ToothPart virtualWaxup = t[ToothPartType.VirtualWaxup];
         bool needsTempGeneration = false;
         bool virtualWaxupExists = false;
         bool grayWaxupExists = false;
         // The source part is searched in order: VirtualWaxup, then GeneratedBluePrintGray (only
         // if MergePartsToWaxupProcessor ran on it), then GeneratedBluePrintBottom. The teeth of
         // the part found define the group checked below.
         if (virtualWaxup == null)
         {
            if (!unsureTooth)
            {
               // Unless cleared further down, this drops the tooth to priority 0 at the end.
               needsTempGeneration = !canUseFreehand; // assume that generation of VirtualWaxup will be enabled
            }

            virtualWaxup = t[ToothPartType.GeneratedBluePrintGray];
            if (virtualWaxup != null)
            {
               grayWaxupExists = true;
               if (!virtualWaxup.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)))
               {
                  // Only required if not calculated yet, redundent the other way round.
                  virtualWaxup = null;
               }
            }
         }
         else
         {
            virtualWaxupExists = true;
         }

         ToothPart generateToothPart = t[ToothPartType.GeneratedBluePrintBottom];
         if (virtualWaxup == null)
         {
            virtualWaxup = generateToothPart;
         }


         // Note: Caution: ContextRelation is not filled yet.
         List<Tooth> ctt2 = null;

         if (virtualWaxup == null)
         {
            if (!unsureTooth && !canUseFreehand)
            {
               // Only an Implant10 tooth with neither kind of waxup may wait for a waxup
               // calculated later. Any other tooth without a source part is rejected.
               if (!virtualWaxupExists && !grayWaxupExists && t.ImplantType == ImplantType.Implant10)
               {
                  // VirtualWaxupBottom->VirtualWaxup_->VirtualWaxup->input VirtualFlange could be good enough for us.
                  // We could also wait if Virtual Waxup would be calculated later on.
                  ToothPart searchPart = t[ToothPartType.VirtualFlange];
                  if (searchPart != null)
                  {
                     needsTempGeneration = false; // no warning required
                     // The group is built from the flange part's own tooth, which may differ from
                     // t.
                     ctt2 = GuessRelatedBridgeForFirstRelatedTooth(searchPart.Tooth);
                  }
                  else
                  {
                     if (Config.ApplicationSettings.VirtualWaxupVirtualWaxupBottomAfterWaxupPreparation)
                     {
                        // Wait for Waxup preparation
                        ctt2 = GuessRelatedBridgeForFirstRelatedTooth(t);

                        // The flag is cleared only when a bridge was actually found. Otherwise the
                        // tooth keeps the lowered priority.
                        if (ctt2 != null && ctt2.Count > 0)
                        {
                           needsTempGeneration = false;
                        }
                     }
                  }
               }
               else
               {
                  return false;
               }
            }
            else
            {
               ctt2 = GuessRelatedBridgeForFirstRelatedTooth(t);
            }
         }
         else
         {
            ctt2 = virtualWaxup.Teeth;
         }

         // A null or empty group always rejects the tooth.
         if (ctt2 != null && ctt2.Count > 0)
         {
            bool atLeastOneSubstructureTooth = false;
            foreach (Tooth ct in ctt2)
            {
               // The second condition does not depend on ct. With bar design on and a non-empty
               // bottom, the first tooth of the group qualifies whatever its implant type.
               if (ct.ImplantType == ImplantType.Implant10 || (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign && generateToothPart != null && generateToothPart.TriangleCount > 0))
               {
                  // has implants in connector
                  atLeastOneSubstructureTooth = true;

                  // Only the first qualifying tooth is examined, because the loop breaks after it.
                  // If that tooth is not t, t is rejected unless it is unsure or freehand, so each
                  // group is entered through one tooth.
                  if (!Object.ReferenceEquals(ct, t) && !unsureTooth && !canUseFreehand)
                  {
                     // Would only cause that connected bridge parts have to be processed first.
                     return false;
                  }

                  // A tooth in the group that already has a bottom lowers t to priority 0.
                  if (ct[ToothPartType.VirtualWaxupBottom] != null || ct[ToothPartType.GeneratedBluePrintBottom] != null)
                  {
                     toothPriority = 0;
                  }

                  break;
               }
            }

            // Applied after the loop, so it holds even when the loop set nothing.
            if (needsTempGeneration || lowerPriority)
            {
               toothPriority = 0;
            }

            if (!atLeastOneSubstructureTooth && !canUseFreehand)
            {
               // revoke
               return false;
            }

            // Accepted teeth get null; this method never returns true.
            return null;
         }
         else
         {
            return false;
         }
      }

      /// <summary>
      /// The Action which prepares the execution of the individual Processor on each tooth.
      /// </summary>
      public override void PrepareAction()
      {
         this.LogPrepareActionCall();

         this.ProcessorExceptionReset();

         // Runs before any per-tooth action, so the stored state predates all modifications of
         // this run.
         this.UndoActionStoreBackup(false);
      }

      /// <summary>
      /// Method used to perform an action on the <see cref="PreparationMarginProcessor.Teeth"/>. 
      /// This method will be called once after all teeth have been processed with 
      /// the Action(tooth).
      /// </summary>
      public override void FinalizeAction()
      {
         base.FinalizeAction();
      }
      /// <summary>
      /// The Action which finalizes the update.
      /// </summary>
      /// <param name="t">Tooth on which the action is executed.</param>
      public override void FinalizeActionForTooth(Tooth t)
      {
         WaxupBottomProcessor pro = null;

         if (t != null)
         {
            // The VirtualWaxupBottom is read separately because it matters even when the result
            // type is GeneratedBluePrintBottom.
            ToothPart resultPart = t[this.DetermineGenerateToothPartType(t)];

            ToothPart waxupBottomPart = t[ToothPartType.VirtualWaxupBottom];


            if (resultPart != null && resultPart.TriangleCount > 0)
            {
               ToothPart waxupBottom = this.GetBlockoutBottomPart(t);
               if (waxupBottom != null)
               {
                  // The Contains check keeps a repeated finalize from registering the same
                  // blockout part twice.
                  if (!resultPart.MergedPartSourceToothParts.Contains(waxupBottom))
                  {
                     resultPart.MergedPartSourceToothPartAdd(waxupBottom);
                  }
               }
            }
            else
            {
               // A missing or empty result removes any VirtualWaxupBottom. When the result type is
               // VirtualWaxupBottom, that is the same empty part.
               if (waxupBottomPart != null)
               {
                  waxupBottomPart.RemovePart();
                  waxupBottomPart = null;
               }
            }

            // Once cleared, the flag stays cleared for the remaining teeth; this method never sets
            // it back.
            if (Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed && resultPart != null && resultPart.PartType == ToothPartType.GeneratedBluePrintBottom)
            {
               FinalizeActionAllowUpdateCrownBottomsAndInlayBottoms = false;
            }

            if (waxupBottomPart != null)
            {
               // A part shared by several teeth belongs to one tooth. Only that tooth triggers the
               // recalculation, so it runs once per part.
               if (!object.ReferenceEquals(waxupBottomPart.Tooth, t))
               {
                  // Ignore the other sub-processes
               }
               else
               {
                  // Mimimum thickness markers must be recalculated when the whole tooth and not just parts are available.
                  using (pro = new WaxupBottomProcessor())
                  {
                     // The nested processor runs Prepare, Update and Finalize in that order on
                     // every tooth of the part, and stores no backups of its own.
                     pro.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                     pro.Teeth = waxupBottomPart.Teeth;
                     pro.m_FinalizeActionCallsReadaptModels = true;
                     pro.m_FinalizeActionForceCreateMinThicknessMarkers = true;
                     pro.PrepareAction();
                     pro.UpdateAction();
                     pro.FinalizeAction();
                  }
               }
            }
            else
            {
               // Base finalization runs only for teeth that have no VirtualWaxupBottom.
               base.FinalizeActionForTooth(t);
            }
         }
      }
      /// <summary>
      /// Method to return all required ToothPartTypes.
      /// </summary>
      /// <returns>ToothPartType array with all required ToothPartTypes.</returns>
      public override ToothPartTypeCollection GetRequiredParts()
      {
         return new ToothPartTypeCollection();
      }

      /// <summary>
      /// Method to return all input ToothPartTypes.
      /// </summary>
      /// <returns>ToothPartType array with all input ToothPartTypes.</returns>
      public override ToothPartTypeCollection GetInputParts()
      {
         return new ToothPartTypeCollection(ToothPartType.Preparation);
      }

      public ToothPart GetBlockoutBottomPart(Tooth t)
      {
         if (t == null)
         {
            return null;
         }
         else
         {
            if (GetBlockoutBottomPartType(t) == ToothPartType.Undefined)
            {
               return null;
            }
            else
            {
               return t[GetBlockoutBottomPartType(t)];
            }
         }
      }

      public override ToothPart SearchPart
      {
         get
         {
            return this.GetBlockoutBottomPart(this.CurrentTooth);
         }
      }

      /// <summary>
      /// Returns the algorithm for the Pre-Settings <code>ConstructionParam.WaxupSubstructureScanBottomBlockoutAlgorithm</code>
      /// </summary>
      /// <param name="t"></param>
      /// <returns>The blockout algorithm to use for the tooth.</returns>
      public static WaxupSubstructureScanBottomBlockoutAlgorithm GetBlockoutBottomAlgorithm(Tooth t)
      {
         // BarPreparation serves as the "not set" default. The branch below always replaces it,
         // with Undefined, BlockOut or GeneratedBottom.
         WaxupSubstructureScanBottomBlockoutAlgorithm pstrStringPart = t.GetConstructionParamAsEnum<WaxupSubstructureScanBottomBlockoutAlgorithm>(ConstructionParam.WaxupSubstructureScanBottomBlockoutAlgorithm, WaxupSubstructureScanBottomBlockoutAlgorithm.BarPreparation);
         if (pstrStringPart == WaxupSubstructureScanBottomBlockoutAlgorithm.BarPreparation)
         {
            // All three settings and a bar preparation with triangles are required.
            // GetBlockoutBottomPartType then maps Undefined to the bar preparation part.
            if (t != null && Config.ApplicationSettings.WaxupBottomAllowOnBarDesign && Config.ApplicationSettings.WaxupBottomAllowOnBarDesignBlockoutAlgNoneMeansBar && Config.ApplicationSettings.WaxupBottomAllowOnBarDesignBlockoutAlgNoneMeansBarAutoSuggest)
            {
               ToothPart barPreparation = t[ToothPartType.BarPreparation];
               if (barPreparation != null && barPreparation.TriangleCount > 0)
               {
                  return WaxupSubstructureScanBottomBlockoutAlgorithm.Undefined;
               }
            }

            // A null setting behaves like true here; only an explicit false reaches the else-if.
            // With null and no UnsegmentedJawBlockOut part, the choice falls to
            // VirtualWaxupOnSubstructureDrawMarginOnVirtualWaxupBottom, while true always gives
            // BlockOut.
            if (Config.ApplicationSettings.WaxupBottomMarginDrawOnUnsegmentedJawBlockOut.GetValueOrDefault(true))
            {
               if (t[ToothPartType.UnsegmentedJawBlockOut] != null)
               {
                  pstrStringPart = WaxupSubstructureScanBottomBlockoutAlgorithm.BlockOut;
               }
               else if (Config.ApplicationSettings.WaxupBottomMarginDrawOnUnsegmentedJawBlockOut == true)
               {
                  pstrStringPart = WaxupSubstructureScanBottomBlockoutAlgorithm.BlockOut;
               }
               else
               {
                  pstrStringPart = Config.ApplicationSettings.VirtualWaxupOnSubstructureDrawMarginOnVirtualWaxupBottom ? WaxupSubstructureScanBottomBlockoutAlgorithm.GeneratedBottom : WaxupSubstructureScanBottomBlockoutAlgorithm.BlockOut;
               }
            }
            else if (Config.ApplicationSettings.VirtualWaxupOnSubstructureDrawMarginOnVirtualWaxupBottom)
            {
               pstrStringPart = WaxupSubstructureScanBottomBlockoutAlgorithm.GeneratedBottom;
            }
            else
            {
               pstrStringPart = WaxupSubstructureScanBottomBlockoutAlgorithm.BlockOut;
            }
         }

         return pstrStringPart;
      }
      public static ToothPartType GetBlockoutBottomPartType(Tooth t, WaxupSubstructureScanBottomBlockoutAlgorithm alg)
      {
         // Undefined resolves to the bar preparation part when the settings allow and that part
         // has triangles; otherwise it resolves to Preparation.
         if (alg == WaxupSubstructureScanBottomBlockoutAlgorithm.Undefined)
         {
            if (t != null && Config.ApplicationSettings.WaxupBottomAllowOnBarDesign && Config.ApplicationSettings.WaxupBottomAllowOnBarDesignBlockoutAlgNoneMeansBar)
            {
               ToothPart barPreparation = t[ToothPartType.BarPreparation];
               if (barPreparation != null && barPreparation.TriangleCount > 0)
               {
                  return barPreparation.PartType;
               }
            }

            return ToothPartType.Preparation;
         }
         else
         {
            switch (alg)
            {
               // UnsegmentedJawBlockOut and BlockOut resolve to the same part type.
               case WaxupSubstructureScanBottomBlockoutAlgorithm.UnsegmentedJawBlockOut:
                  return ToothPartType.UnsegmentedJawBlockOut;
               case WaxupSubstructureScanBottomBlockoutAlgorithm.BlockOut:
                  return ToothPartType.UnsegmentedJawBlockOut;
               case WaxupSubstructureScanBottomBlockoutAlgorithm.GeneratedBottom:
                  return ToothPartType.GeneratedBluePrintGrayBottom;
               // Passing BarPreparation directly ends here. The single-argument overload never
               // passes it, because GetBlockoutBottomAlgorithm replaces that value first.
               default:
                  string eol = alg.ToString();
                  throw new ToothProcessorException("VirtualWaxupBottomMargin.GetBlockoutBottomPart got unknown Algorithm: " + eol);
            }
         }
      }
      public static ToothPartType GetBlockoutBottomPartType(Tooth t)
      {
         if (t == null)
         {
            return ToothPartType.Undefined;
         }

         // A null tooth has already returned Undefined, so both calls below get a non-null tooth.
         WaxupSubstructureScanBottomBlockoutAlgorithm alg = WaxupBottomMarginProcessor.GetBlockoutBottomAlgorithm(t);
         return WaxupBottomMarginProcessor.GetBlockoutBottomPartType(t, alg);
      }

      /// <summary>
      /// Returns an array containing all ConstructionParams which are
      /// either an input or an output param.
      /// </summary>
      /// <returns>String array with all ConstructionParams which are
      /// either an input or an output param.</returns>
      public override ConstructionParamCollection GetModifiedConstructionParameters()
      {
         return new ConstructionParamCollection(ConstructionParam.WaxupSubstructureScanBottomBlockoutAlgorithm);
      }

      /// <summary>
      /// Returns an array containing all ToothPartType which are
      /// either an input or an output part.
      /// </summary>
      /// <returns>ToothPartTypreCollection containing all ToothPartTypes which are
      /// either an input or an output part.</returns>
      public static ToothPartTypeCollection GetPossiblePreparationOrBottomParts()
      {
         return new ToothPartTypeCollection(ToothPartType.UnsegmentedJawBlockOut, ToothPartType.GeneratedBluePrintBottom,
                                            ToothPartType.VirtualWaxupBottom);
      }
      /// <summary>
      /// Returns an array containing all ToothPartType which are
      /// modified/used as outputparts.
      /// </summary>
      /// <returns>ToothPartTypreCollection containing all ToothPartTypes which are
      /// modified/used as outputparts.</returns>
      public override ToothPartTypeCollection GetModifiedParts()
      {
         return new ToothPartTypeCollection(ToothPartType.VirtualWaxupBottom);
      }

      /// <summary>
      /// Returns an array containing all ToothPartType which are modified by this Processor indirectly.
      /// </summary>
      /// <returns>Array containing all ToothPartType which are modified by this Processor indirectly.</returns>
      public override ToothPartTypeCollection GetModifiedPartsIndirectly()
      {
         var ret = base.GetModifiedPartsIndirectly();
         ret.AddRange(
            new ToothPartTypeCollection(
               ToothPartType.UnsegmentedJawBlockOut, // blockout has effect on calculation while tooth part itself is not modified.
               ToothPartType.GeneratedBluePrintBottom,
               ToothPartType.GeneratedBluePrintGray,
               ToothPartType.VirtualWaxup,
               ToothPartType.WaxupPreparation,
               ToothPartType.VirtualWaxup_
               ));

         return ret;
      }

      /// <summary>
      /// Return list of reconstruction types which are all accepted.
      /// </summary>
      /// <returns>ReconstructionTypeCollection containing the accepted reconstruction types</returns>
      public override ReconstructionTypeCollection GetRequiredReconstructionType()
      {
         return ReconstructionTypeCollection.TeethWithReconstructions;
      }

      /// <summary>
      /// Return list of implants types which are all accepted.
      /// </summary>
      /// <returns>ImplantTypeCollection containing the accepted implant types.</returns>
      public override ImplantTypeCollection GetRequiredImplantTypes()
      {
         if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
         {
            return null;
         }
         else
         {
            return new ImplantTypeCollection(ImplantType.Implant10);
         }
      }
      /// <summary>
      /// Determines wether the freeform margin curve is acceptable for the processing or not.
      /// </summary>
      /// <param name="t">The <see cref="Tooth"/> on which the check is performed.</param>
      /// <param name="points">Points to check.</param>
      /// <returns>True, if the curve is not degenerated and the processing can be done.</returns>
      public static bool IsFreeDrawAcceptable(Tooth t, List<Vec3> points)
      {
         if (t != null && points != null)
         {
            // More than three points are required: four are accepted, three are rejected.
            if (points.Count > 3)
            {
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// Determines wether the freeform margin curve is acceptable for the processing or not.
      /// </summary>
      /// <param name="t">The <see cref="Tooth"/> on which the check is performed.</param>
      /// <param name="pl">MeshCurve to check.</param>
      /// <returns>True, if the curve is not degenerated and the processing can be done.</returns>
      public static bool IsFreeDrawAcceptable(Tooth t, MeshCurveObjectDotNet pl)
      {
         if (t != null && pl != null)
         {
            // To simplify test.
            List<Vec3> pl2ts = new List<Vec3>(pl.PointsGlobal);
            return WaxupBottomMarginProcessor.IsFreeDrawAcceptable(t, pl2ts);
         }

         return false;
      }

      /// <summary>
      /// Determines wether the freeform margin curve is acceptable for the processing or not.
      /// </summary>
      /// <param name="t">The <see cref="Tooth"/> on which the check is performed.</param>
      /// <param name="tif">Spline curve to check.</param>
      /// <returns>True, if the curve is not degenerated and the processing can be done.</returns>
      public static bool IsFreeDrawAcceptable(Tooth t, SplineCurveDrawingInterface tif)
      {
         if (t != null && tif != null)
         {
            // To simplify test.
            List<Vec3> tifRenderPoints = new List<Vec3>(tif.RenderPoints);
            return WaxupBottomMarginProcessor.IsFreeDrawAcceptable(t, tifRenderPoints);
         }

         return false;
      }

      /// <summary>
      /// Finds the bridge containing the passed tooth.
      /// </summary>
      /// <param name="FirstRelatedTooth">Tooth whose bridge is searched.</param>
      /// <returns>The teeth of the bridge containing the tooth, or null.</returns>
      public static List<Tooth> GuessRelatedBridgeForFirstRelatedTooth(Tooth FirstRelatedTooth)
      {
         if (FirstRelatedTooth == null)
         {
            throw new NullReferenceException("FirstRelatedTooth");
         }

         List<Tooth> startTeeth = new List<Tooth>();
         startTeeth.Add(FirstRelatedTooth);
         // The first bridge containing the tooth is returned. Null means no bridge contains it.
         List<List<Tooth>> bridges = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(startTeeth, false, null, ToothBridgeFilters.IsPossibleBridgeNeighbour);
         if (bridges != null && bridges.Count > 0)
         {
            foreach (List<Tooth> bridge in bridges)
            {
               if (bridge.Contains(FirstRelatedTooth))
               {
                  return bridge;
               }
            }
         }

         return null;
      }


      /// <summary>
      /// Calculates the input parts for generating or updating of the unsegmented jaw block out.
      /// </summary>
      /// <returns>List containing multiple parts. Can be null or empty</returns>
      public static List<ToothPart> CalculateInputPartsForGenerateOrUpdateUnsegmentedJawBlockOut(Tooth FirstRelatedTooth)
      {
         ToothPart ttbar;
         List<ToothPart> ret = new List<ToothPart>();
         // A null tooth, or a tooth without a bridge, gives null rather than an empty list.
         if (FirstRelatedTooth == null)
         {
            return null;
         }
         else
         {
            List<Tooth> s = GuessRelatedBridgeForFirstRelatedTooth(FirstRelatedTooth);
            if (s != null && s.Count > 0)
            {
               foreach (Tooth t in s)
               {
                  // Each tooth contributes its GeneratedBluePrint if present, otherwise its
                  // Preparation. The Contains check drops parts shared by several bridge teeth.
                  ttbar = t[ToothPartType.GeneratedBluePrint];
                  if (ttbar == null)
                  {
                     ttbar = t[ToothPartType.Preparation];
                  }

                  if (ttbar != null && !ret.Contains(ttbar))
                  {
                     ret.Add(ttbar);
                  }


                  if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
                  {
                     // Bar preparations are added on top of the blueprint or preparation, not
                     // instead of it.
                     ToothPart ttbar2 = t[ToothPartType.BarPreparation];
                     if (ttbar2 != null)
                     {
                        if (!ret.Contains(ttbar2))
                        {
                           ret.Add(ttbar2);
                        }
                     }
                  }
               }

               return new List<ToothPart>(ret);
            }
            else
            {
               return null;
            }
         }
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            // Managed release runs first. The finally block ensures the base is disposed even if
            // it throws.
            try
            {
               this.ReleaseManagedResources();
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
               this.ReleaseUnmanagedResources();
            }
            finally
            {
               base.Dispose(false);
            }
         }
      }
   }

   /// <summary>
   /// Process a per Waxup bottom margin.
   /// </summary>
   public class VirtualWaxUpBottomProcessorForWaxupBottomMarginProcessor : VirtualWaxUpBottomProcessor
   {
      public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
      {
         // All candidate teeth are returned unfiltered, and the priority is left unchanged.
         return tryTeeth;
      }

      public override void FinalizeAction()
      {
         base.FinalizeAction();
         List<ToothPart> ftdntc = this.FinishedCalculatingTheseParts;

         if (ftdntc != null && ftdntc.Count > 0)
         {
            // Marking the parts with all three processor types makes GetProcessorsUsed checks for
            // any of them succeed on these parts.
            foreach (ToothPart tppSetProcessorsUsed in this.FinishedCalculatingTheseParts)
            {
               tppSetProcessorsUsed.SetProcessorsUsed(typeof(VirtualWaxUpBottomProcessor));
               tppSetProcessorsUsed.SetProcessorsUsed(typeof(VirtualWaxUpBottomProcessorForWaxupBottomMarginProcessor));
               tppSetProcessorsUsed.SetProcessorsUsed(typeof(WaxupBottomMarginProcessor));
            }
         }

         // Keeps the instance reachable until finalization has finished with its parts.
         GC.KeepAlive(this);
      }
   }
}
