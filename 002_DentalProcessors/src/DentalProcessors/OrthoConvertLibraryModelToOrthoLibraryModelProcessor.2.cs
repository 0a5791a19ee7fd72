/*
 * Replaces library tooth models with ortho copies for the jaws that carry treatment parts, without
 * user interaction. GetApplicableTeeth limits the offered teeth to those jaws, unless the user
 * triggered the ortho workflow and the settings create ortho models on wizard next.
 * IsApplicableTooth requires a library part and rates existing ortho copies. FinalizeAction
 * deletes the ortho copies of the applicable teeth and has
 * OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels rebuild them with forced
 * recreation. The ask-to-do-it keyword lists the teeth whose copies would be overwritten.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Interfaces;
using DentalData;
using DentalData.Bexis;
using DentalHelperLib;
using DentalHelperLib.Centricity;
using DentalHelperLib.Ortho;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using static DentalData.Tooth;

namespace DentalProcessors
{
  /// <summary>
  /// This processor us supposed to replace all teeth w/ ortho teeth, if performed in the Ortho workflow
  /// </summary>
  public class OrthoConvertLibraryModelToOrthoLibraryModelProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt
  {

    #region CONSTRUCTORS - PUBLIC
    public OrthoConvertLibraryModelToOrthoLibraryModelProcessor() : base()
    {
      try
      {
        // Runs through the non-interactive control, on several parts at once, single-threaded,
        // with jaw movement switched off.
        ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";

        ModifiesOnlyOnePart = false;
        MultithreadAction = false;
        JawMovementAllowed = false;
      }
      catch ( Exception )
      {
        Dispose();
        throw;
      }
    }
    #endregion CONSTRUCTORS - PUBLIC

    /// <summary>
    /// Watchdog handed to model creation in FinalizeAction; when none is set, a new one is created
    /// for that run.
    /// </summary>
    public AsyncOperationWatchDog _watchDog = null;

    public override void PrepareAction()
    {
      base.PrepareAction();
    }

    public override ToothPartTypeCollection GetInputParts()
    {
      var t = new ToothPartTypeCollection(
        ToothPartType.Library,
        ToothPartType.TreatmentReppedLibrary );

      GC.KeepAlive( this );
      return t;
    }

    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
      return new ConstructionParamCollection();
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      var t = new ToothPartTypeCollection(
        ToothPartType.OrthoLibrary
        , ToothPartType.OrthoTreatmentReppedLibrary );

      GC.KeepAlive( this );
      return t;
    }

    public override ReconstructionTypeCollection GetRequiredReconstructionType()
    {
      return null;
    }

    public override ReconstructionTypeCollection GetForbiddenReconstructionType()
    {
      return null;
    }

    public override bool? IsApplicableTooth( Tooth t, List<Tooth> tryTeeth, ref int toothPriority )
    {
      if ( null == t )
        return null;

      // A tooth with neither library part has nothing to convert.
      if ( null == t[ToothPartType.Library] &&
        null == t[ToothPartType.TreatmentReppedLibrary]
        )
      {
        GC.KeepAlive( this );
        return false;
      }

      // Priority is zero while no ortho copy exists and HighPriority once one does. Null is
      // returned in both cases, so the verdict is not fixed here.
      if ( null == t[ToothPartType.OrthoLibrary]
        && null == t[ToothPartType.OrthoTreatmentReppedLibrary]
        )
        toothPriority = 0;
      else
        toothPriority = HighPriority;

      return null;
    }

    public override List<Tooth> GetApplicableTeeth( List<Tooth> tryTeeth, ref int priority )
    {
      // filter jaw: replaced models are not necessarily forward thru the wizard

      if ( null != tryTeeth && tryTeeth.Count > 0 )
      {
        var teeth = new List<Tooth>();

        // All offered teeth are taken to share the first tooth's jaw.
        var jaw = tryTeeth[0].Jaw;

        if ( Config.ApplicationSettings.OrthoRestorativeCreateOrthoModelsInWizardNext
          && jaw.OrthoWorkflowTriggeredByUser == true )
        {
          teeth = tryTeeth;
        }
        // If not done manually only then
        else
        {
          // The flag argument picks the jaw: true counts TreatmentAO parts of the upper jaw, false
          // of the lower. Only jaws with such parts keep their teeth; for example, parts only in
          // the lower jaw give just the lower teeth.
          var u = jaw.AllPartsOfType( ToothPartType.TreatmentAO, true ).Count > 0;
          var l = jaw.AllPartsOfType( ToothPartType.TreatmentAO, false ).Count > 0;

          if ( u == false )
          {
            if ( l == false )
            {
              GC.KeepAlive( this );
              // No TreatmentAO part in either jaw: an empty list is returned without the base
              // selection, and priority stays as passed in.
              return teeth;
            }
            else
            {
              teeth = ToothList.GetLowerTeeth( tryTeeth );
            }
          }
          else
          {
            if ( l == false )
            {
              teeth = ToothList.GetUpperTeeth( tryTeeth );
            }
            else
            {
              teeth = tryTeeth;
            }
          }
        }

        return base.GetApplicableTeeth( teeth, ref priority );
      }

      GC.KeepAlive( this );
      // Null or empty input is returned as it came.
      return tryTeeth;
    }


    public override void FinalizeAction()
    {
      var wd = _watchDog ?? new AsyncOperationWatchDog();

      ProcessorExceptionReset();

      // Existing ortho copies are removed first, because CreateOrthoPlanRestorativeToothModels
      // skips any tooth that still has one.
      foreach ( var tooth in ApplicableTeeth )
      {
        tooth.RemovePartByType( ToothPartType.OrthoTreatmentReppedLibrary );
        tooth.RemovePartByType( ToothPartType.OrthoLibrary );
      }

      // Forced recreation bypasses the settings-based choice and the moved-tooth checks in that
      // method. As a result, every applicable tooth with a library part gets a new copy.
      bool? forceRecreate = true;

      OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels( ApplicableTeeth, forceRecreate, wd );

      GC.KeepAlive( this );
    }



    /// <summary>
    /// Runs prepare, update and finalize without user interaction
    /// </summary>
    virtual public void DoNonInteractivePrepareAndFinalizeAction()
    {
      PrepareAction();

      UpdateAction();

      FinalizeAction();
    }

    #region IProcessorNonInteractiveAskToDoIt
    virtual public AsyncOperationWatchDog WatchDog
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
    virtual public string IProcessorNonInteractiveAskToDoItKeyword
    {
      get
      {
        var teeth = new List<Tooth>();

        // Only teeth that already own an ortho copy are listed, since FinalizeAction deletes and
        // rebuilds exactly those copies.
        foreach ( var tooth in ApplicableTeeth )
        {
          if ( null != tooth[ToothPartType.OrthoTreatmentReppedLibrary]
      || null != tooth[ToothPartType.OrthoLibrary] )
          {
            teeth.Add( tooth );
          }
        }

        if ( teeth.Count > 0 )
        {
#pragma warning disable CA1305 // Specify IFormatProvider
          string text = Config.Translation.StringFormat(
            "DentalProcessors.OrthoConvertLibraryModelToOrthoLibraryModelProcessor.OverwriteQuestion",
            ToothList.ToothNumbersForDisplay(
              teeth
              , true
              )
            );
#pragma warning restore CA1305 // Specify IFormatProvider
          GC.KeepAlive( this );
          return text;
        }

        // Null when no applicable tooth has an ortho copy yet.
        GC.KeepAlive( this );
        return null;
      }
    }


    #endregion IProcessorNonInteractiveAskToDoIt
  }
}
