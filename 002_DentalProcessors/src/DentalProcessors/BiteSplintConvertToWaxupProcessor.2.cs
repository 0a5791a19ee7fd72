namespace DentalProcessors;

using System.Xml.XPath;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

/// <summary>
/// This processor quickly makes a wax up based on a bite splint.
/// </summary>
public class BiteSplintConvertToWaxupProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt
  {  
  public AsyncOperationWatchDog _watchDog;
  
  public BiteSplintConvertToWaxupProcessor()
    : base()
    {
    this.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
    this.ModifiesOnlyOnePart = false;
    this.MultithreadAction = false;
    this.m_DongleModuleID = 10;
    this.JawMovementAllowed = false;
    }

  public override void PrepareAction()
    {
      base.PrepareAction();
    }

  #region ProcessorSpecifiedMethods
  /// <summary>
  /// This processor can take these input parts.
  /// </summary>
  /// <returns>A list of admissible part types.</returns>
  public override ToothPartTypeCollection GetInputParts()
    {
    var ret = new ToothPartTypeCollection(ToothPartType.BiteSplint, ToothPartType.AntagonistModel);
    // TopAntagonist is accepted as input only when waxup creation from a bite splint is switched
    // off.
    if(!DentalData.Config.ApplicationSettings.BiteSplintAllowWaxupCreate)
      {
      ret.Add(ToothPartType.TopAntagonist);
      }
    return ret;
    }

  /// <summary>
  /// This processor must have the following parts there to work.
  /// </summary>
  /// <returns>A list of required part types.</returns>
  public override ToothPartTypeCollection GetRequiredParts()
    {
    return new ToothPartTypeCollection(ToothPartType.BiteSplint, ToothPartType.AntagonistModel);
    }

  /// <summary>
  /// These parts are modified by the processor.
  /// </summary>
  /// <returns>A list of modified part types.</returns>
  public override ToothPartTypeCollection GetModifiedParts()
    {
    return new ToothPartTypeCollection(ToothPartType.BiteSplint, ToothPartType.AntagonistModel, ToothPartType.Waxup);
    }

  /// <summary>
  /// These parts are indirectly modified by the processor.
  /// </summary>
  /// <returns>A list of indirectly modified part types.</returns>
  public override ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
    // BiteSplitItem and TopAntagonist are not changed directly, but the change to the main parts
    // affects them.
    return new ToothPartTypeCollection(ToothPartType.BiteSplitItem, ToothPartType.TopAntagonist);
    }

  /// <summary>
  /// The Model OpenDevice can not be handled by this processor.
  /// </summary>
  /// <returns>A list of forbidden part types.</returns>
  public override ToothPartTypeCollection GetForbiddenParts()
    {
    return new ToothPartTypeCollection(ToothPartType.OpenDevice);
    }

  /// <summary>
  /// No reconstruction types are required by this processor.
  /// </summary>
  /// <returns>A list of required reconstruction types.</returns>
  public override ReconstructionTypeCollection GetRequiredReconstructionType()
    {
    return null;  
    }

  /// <summary>
  /// Reconstruction types that can not be handles by this processor
  /// The default is an empty set.
  /// </summary>
  /// <returns>A list of forbidden reconstruction types.</returns>
  public override ReconstructionTypeCollection GetForbiddenReconstructionType()
    {
    // Returns null, so nothing is forbidden, when module 10 is licensed or when the
    // BiteSplintAllowWaxups setting is off. Every reconstruction type is forbidden only when it is
    // unlicensed and the setting is on.
    if (Module1.DongleActivatorCheckSyncT(this.m_DongleModuleID, 0) || DentalData.Config.ApplicationSettings.BiteSplintAllowWaxups == false)
      {
      return null;
      }
    else
      {
      return ReconstructionTypeCollection.All;
      }
    }
  #endregion

  #region WatchDogMethods
  /// <summary>
  /// Runs the whole action at once without user input, in the order prepare, update, finalize.
  /// </summary>
  public virtual void DoNonInteractivePrepareAndFinalizeAction()
    {
    this.PrepareAction();
    this.UpdateAction();
    this.FinalizeAction();
    }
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
  public virtual string IProcessorNonInteractiveAskToDoItKeyword
    {
    get
      {
      // The key for the confirmation question asked before this non-interactive action runs.
      return "BiteSplintConvertToWaxupProcessorSureQuestion";
      }
    }
  #endregion
  }
