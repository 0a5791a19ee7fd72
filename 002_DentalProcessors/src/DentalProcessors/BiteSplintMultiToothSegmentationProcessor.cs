/*
 * Decides which teeth of a case get split into separate BiteSplint tooth parts, and reports which
 * part types the step reads, writes and touches. IsApplicableTooth judges one tooth and sets its
 * priority to zero unless it is a marked-implant area, or a merged area with the matching setting
 * on. GetApplicableTeeth filters the base result by application settings and keeps the list only
 * when at least one tooth is a marked-implant or merged area. Both methods read
 * Config.ApplicationSettings on each call, so their results follow the settings as they are at
 * that moment.
 */
using System;
using System.Collections.Generic;
using DentalData;
namespace DentalProcessors;

/// <summary>
/// The biteSplints segmentationProcessor, which generates the biteSplints teeth.
/// </summary>
public class BiteSplintMultiToothSegmentationProcessor : MultiToothSegmentationProcessor {
    /// <summary>
    /// Constructor: Initializes the biteSplints segmentationProcessor.
    /// </summary>
    public BiteSplintMultiToothSegmentationProcessor() {
        m_DongleModuleID = 15;
        ControlTypeName = "DentalProcessorControls.BiteSplint.BiteSplintMultiToothSegmentationProcessorControl";
    }
    /// <inheritdoc/>
    public override ReconstructionTypeCollection GetRequiredReconstructionType() {
        //Return no specific tooth type, we check it here ourself
        return null;
    }

    /// <inheritdoc/>
    public override ToothPartTypeCollection GetSegmentedToothPartTypes() {
        return new ToothPartTypeCollection(ToothPartType.BiteSplint);
    }
        
    /// <inheritdoc/>
    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority) {
        // A null tooth gets priority -1 and is rejected before the base class is consulted.
        if (t == null) {
            toothPriority = -1;
            return false;
        }

        ToothPart inputPart = GetPartForInput(t);
              
        // With no input part the method returns false and leaves toothPriority as the caller
        // passed it.
        if (inputPart == null) {
            return false;
        }
              
        if (t.ReconstructionType == ReconstructionType.BiteSplint) {
            bool? missing = ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(t, inputPart);
    
            // The guess is nullable, and both null and true zero the priority. Only a definite
            // false keeps it.
            if (missing != false) {
                toothPriority = 0;
            }
        }
               

        // The assignments below run after this call, so they override any priority the base class
        // set. The return value is always the base result.
        bool? returnV = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);


        ToothPart existingGenPart = GetSegmentedToothPart(t);
        
        if (existingGenPart != null) {
            //We don't want to have this processor marked, if the Part is already generated for this part
            toothPriority = 0;
        }

        if (t.ReconstructionType != ReconstructionType.BiteSplintAreaMarkedImplant) {

            // Example: a marked-implant tooth keeps its priority. A merged-area tooth keeps it
            // only while the ForNormalBiteSplint setting is true. Every other type drops to 0.
            if (t.ReconstructionType != ReconstructionType.BiteSplintMergedArea || !Config.ApplicationSettings.BiteSplintToothSegmentationInWizardForNormalBiteSplint) {
                toothPriority = 0;
            }

        }

        // Keeps this instance reachable until the method has finished using it.
        GC.KeepAlive(this);
        return returnV;
    }

        
    /// <inheritdoc/>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            
        // A null list comes back as null and an empty list as the same instance, without asking
        // the base class.
        if (tryTeeth == null || tryTeeth.Count == 0) {
            GC.KeepAlive(this);
            return tryTeeth;
        }

            
        List<Tooth> usLs = base.GetApplicableTeeth(tryTeeth, ref priority);
            
        if (usLs == null || usLs.Count == 0) {
            GC.KeepAlive(this);
            return usLs;
        }

        // When segmentation is disabled, the result is empty even if the base class found teeth.
        if (Config.ApplicationSettings.BiteSplintToothSegmentationAllowed == false) {
            //This indicator prevents the biteSplints segmentationProcessor to be possible
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

            
        bool antBiteSplintChanges = false;
        bool antBiteSplintChangesNormal = false;

            
        // Scans a snapshot of the list. A marked-implant tooth sets both flags, while a
        // merged-area tooth sets only the normal flag.
        foreach (Tooth iterTooth in usLs.ToArray()) {
            if (iterTooth.ReconstructionType == ReconstructionType.BiteSplintAreaMarkedImplant) {
                antBiteSplintChangesNormal = true;
                antBiteSplintChanges = true;
            }

            else if (iterTooth.ReconstructionType == ReconstructionType.BiteSplintMergedArea) {
                antBiteSplintChangesNormal = true;
            }
        }
               
                
        if (antBiteSplintChangesNormal) {
            if (Config.ApplicationSettings.BiteSplintToothSegmentationInWizard == false) {
                priority = 0;
            }

            // Example: only merged-area teeth and the ForNormalBiteSplint setting off gives
            // priority 0, but the teeth are still returned. Otherwise the else branch runs only
            // for a positive priority.
            if (Config.ApplicationSettings.BiteSplintToothSegmentationInWizardForNormalBiteSplint == false && antBiteSplintChanges == false) {
                priority = 0;
            }


            else if (priority > 0) {
                // Priority drops to 0 once every applicable tooth already has a segmented part, so
                // finished cases stop asking for this step.
                bool allSegmented = true;
                foreach (var tooth in usLs) {
                    if (GetSegmentedToothPart(tooth) == null) {
                        allSegmented = false;
                        break;
                    }
                }
                   
                if (allSegmented) {
                    priority = 0;
                }
            }

            return usLs;
        }


        GC.KeepAlive(this);
        // Reached when no tooth is a marked-implant or merged area.
        return new List<Tooth>();
    }

    /// <inheritdoc/>
    public override ToothPartTypeCollection GetModifiedParts() {
        ToothPartTypeCollection parts = GetSegmentedToothPartTypes();
               
        // These part types are reported as modified on every call, in addition to the segmented
        // BiteSplint type.
        ToothPartTypeCollection forcedExtraParts = new ToothPartTypeCollection(ToothPartType.TooBigFitted_AfterGeneration, ToothPartType.BiteSplintInnerMesh, ToothPartType.Margin_Generated);

        ToothPartTypeCollection combinedParts = parts.Join(forcedExtraParts);

        GC.KeepAlive(this);
        return combinedParts;
    }

    
    /// <inheritdoc/>
    public override ToothPartTypeCollection GetModifiedPartsIndirectly() { 

        ToothPartTypeCollection generated = new ToothPartTypeCollection(ToothPartType.BiteSplint);

        ToothPartTypeCollection alreadyGenerated = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
               
               
        // Combines the generated BiteSplint type with the restorative models that exist before
        // adaptation.
        ToothPartTypeCollection returnV = generated.Join(alreadyGenerated);
                  
        GC.KeepAlive(this);
        return returnV;
    }

    /// <inheritdoc/>
    public override ToothPartTypeCollection GetInputParts() {
        // Both merged-area part types count as input to this step.
        ToothPartTypeCollection parts = new ToothPartTypeCollection(ToothPartType.BiteSplintMergedArea, ToothPartType.BiteSplintMergedAreaBase);
        GC.KeepAlive(this);
        return parts;
    }

    /// <inheritdoc/>
    public override ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth) {
        return ToothPartType.Margin_Generated;
    }
    
    /// <summary>
    /// Returns the generation mode used for the biteSplints multi tooth generation.
    /// </summary>
    public static int GetBiteSplintMultiToothGenerationMode(Tooth t) {
        // Ignores the tooth and returns the same mode for every case.
        return 2;
    }
    
    /// <inheritdoc/>
    public override bool CreateSegmentedMarginDrawingInterfaceAutomatically {
        get {
            //We don't want to create the biteSplints margin automatically
            return false;
        }
    }
    
    /// <inheritdoc/>
    public override ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration() {
        return new ConstructionParamCollection();
    }
    #region IDisposable
    /// <summary>
    /// Both branches forward the flag to the base class, and this class releases nothing of its
    /// own.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            base.Dispose(true);
            return;
        }

        base.Dispose(false);

    }
    #endregion

}
