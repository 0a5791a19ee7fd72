/*
 * Holds the setup and selection side of the ortho virtual setup processor, plus static helpers
 * that build ortho-plan copies of restorative models and gingiva. GetApplicableTeeth filters the
 * inherited selection by ortho mode, the DLL-wide permission and the jaw's treatment plan options.
 * It lowers the priority once a tooth has moved or every tooth has a TreatmentAO part.
 * CreateOrthoPlanRestorativeToothModels copies each qualifying library part to an ortho library
 * part and hides the source. CreateVirtualGingivaDesignBaseForOrthoPlanAsCopyFromExistingGingiva
 * clones gingiva into a design base, and both helpers map source parts to new parts, whose types
 * appear in GetModifiedPartsIndiretly.
 */
using System;
using System.Collections.Generic;

using DentalConfig;
using DentalConfig.Interfaces;

using DentalBaseDotNet;
using DentalBaseDotNet.WPF;
using DentalData;
using DentalHelperLib;

using DentalNesting;
using DentalHelperLib.Ortho;
using DentalProcessorControls;

using DentalHelperLib.Network.Services;

using System.Windows.Forms;


using WpfProcessingControl;
using WpfTaskDialog.Dialogs;
using WpfTaskDialog.Structs;
using DentalServices.GenericTools;
using System.Linq;

using static DentalData.Config;

using Вектор = DentalBaseDotNet.Vector;

using TriGo = DentalBaseDotNet.TriangleGrid;

using Set = DentalData.ToothList;
using DentalData.Bexis;
using λPr = System.Func<bool>;
using DentalHelperLib.WPF.UserInterfaces;
using System.Diagnostics.CodeAnalysis;
using static DentalNesting.DrillParametersResourceDictionary;
using DLL_NonBindingInterfaces.DentalData.Centricity;
using System.Windows;
using DentalHelperLib.Centricity;
using DentalHelperLib.AlphaFS.IO;

namespace DentalProcessors
{
  public partial class OrthoVirtualSetupProcessor : IProcessor
  {
    public OrthoVirtualSetupProcessor() : base()
    {
      // A failure while configuring disposes the instance before rethrowing.
      try
      {
        ControlTypeName = "DentalProcessorControls.Ortho.OrthoVirtualSetupProcessorControl";

        JawMovementAllowed = false;
        MultithreadAction = true;

        m_DongleModuleID = 36;
      }
      catch ( Exception )
      {
        Dispose();
        throw;
      }
    }

    #region IDisposable

    [SuppressMessage( "Usage", "CA2213:Disposable fields should be disposed" )]
    [SuppressMessage( "Reliability", "CA2000:Dispose objects before losing scope" )]
    private void ReleaseUnmanagedResources()
    {

    }

    private void DisposeManagedResources()
    {
      ReleaseUnmanagedResources();
    }




    /// <summary>
    /// True disposes managed resources and then the base with true; false only releases unmanaged
    /// resources and disposes the base with false. The finally blocks make the base disposal run
    /// even if the release throws.
    /// </summary>
    protected override void Dispose( [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )] bool A_0 )
    {
      if ( A_0 )

        try
        {
          DisposeManagedResources();
        }
        finally
        {
          base.Dispose( true );
        }

      else

        try { ReleaseUnmanagedResources(); } finally { base.Dispose( false ); }

    }
    #endregion IDisposable


    public override void PrepareAction()
    {
      base.PrepareAction();
    }

    public override List<Tooth> GetApplicableTeeth( List<Tooth> tryTeeth, ref int priority )
    {
      // The base selection runs first; everything below only narrows its result or lowers its
      // priority.
      var ret = base.GetApplicableTeeth( tryTeeth, ref priority );

      if ( null != ret && ret.Count > 0 )
      {
        if ( Config.ApplicationSettings.OrthoMode
          || true == Config.ApplicationSettings.OrthoModeAllowForRestorative )
        {
          if ( ret.Count > 0 && true == DentalProcessorDLL.OrthoVirtualSetupAllowed )
          {
            var jaw = ret[0].Jaw;
            // A missing options object or an unset InteractiveSessionIncludeOrthoPlans counts as
            // include; only an explicit false yields no teeth.
            if ( null != jaw.TreatmentPlanOptions
              && false == ( jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans ?? true ) )
            {
              GC.KeepAlive( this );
              return new List<Tooth>();
            }

            // In restorative use, where ortho is allowed but ortho mode is off, the teeth are
            // offered at priority zero.
            if ( !Config.ApplicationSettings.OrthoMode )
              priority = 0;
            // Case ortho model not available
            else if ( priority > 0 )
            {
              // hasAccidentalMatch records a tooth without a TreatmentAO part. b records that some
              // TreatmentAO part reports a moved tooth, which ends the scan.
              var hasAccidentalMatch = false;
              bool? b = false;

              foreach ( var tooth in ret )
              {
                var part = tooth[ToothPartType.TreatmentAO];
                if ( null == part )
                {
                  hasAccidentalMatch = true;
                  continue;
                }

                if ( true == part.HasOrthoToothBeenMoved() )
                  b = true;

                if ( true == b )
                  break;
              }

              // The priority survives only if at least one tooth lacks TreatmentAO and no scanned
              // part has moved. Example: three teeth, one without TreatmentAO and none moved, keep
              // the priority; if all three have TreatmentAO, it becomes zero.
              if ( b == true || hasAccidentalMatch == false )
                priority = 0;
            }

            GC.KeepAlive( this );
            return ret;
          }
        }

        // Reached when neither ortho mode nor ortho for restoratives is on, or virtual setup is
        // not allowed: no teeth are offered.
        GC.KeepAlive( this );
        return new List<Tooth>();
      }

      GC.KeepAlive( this );
      return ret;
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      return new ToothPartTypeCollection(
        ToothPartType.TreatmentAO
        );
    }

    /// <returns>
    /// All those ToothParts that this processor changes w/o it carrying ProcessorsUsed
    /// </returns>
    public virtual ToothPartTypeCollection GetModifiedPartsIndiretly()
    {
      return new ToothPartTypeCollection(
        ToothPartType.RawOriginal
        , ToothPartType.RawDataAtOrthoPosition
        , ToothPartType.UnlabeledGingivaDesignBase
        , ToothPartType.ShellMetaGingiva
        , ToothPartType.TreatmentModifiedOriginalScanData
        , ToothPartType.ShellMetaCervicalEdgeGingivalCurveForMeshEdit
        , ToothPartType.DecBorderLineOriginal
        , ToothPartType.DecBorderLineOriginalModified
        , ToothPartType.OrthoTreatmentReppedLibrary
        , ToothPartType.OrthoLibrary
        );
    }


    public override ToothPartTypeCollection GetInputParts()
    {
      // Exo ortho mode that may run without a segmented ortho tooth also needs the registration
      // plane as input.
      if ( Config.ApplicationSettings.ExoOrthoMode
        && true == Config.ApplicationSettings.ExoOrthoModeAllowWithoutOrthoSegmentedTooth
        )
      {
        var c = new ToothPartTypeCollection(
          ToothPartType.TreatmentAO,
          ToothPartType.RawOriginal,
          ToothPartType.RegistrationPlane
        );

        GC.KeepAlive( this );
        return c;
      }

      {
        var c = new ToothPartTypeCollection(
          ToothPartType.TreatmentAO,
          ToothPartType.RawOriginal
        );

        GC.KeepAlive( this );
        return c;
      }
    }

    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
      return new ConstructionParamCollection(
        ConstructionParam.DecTotalVolumeCalculated,
        ConstructionParam.DecTotalArea,
        ConstructionParam.GapToothCementLine
        );
    }


    public static ToothDisplacement GetToothDisplacement( Tooth t )
    {
      // Forwards to the two-argument overload with null as the second argument.
      return GetToothDisplacement( t, null );
    }

    public static Dictionary<ToothPart, ToothPart> CreateOrthoPlanRestorativeToothModels(
      List<Tooth> teeth
      , bool? ForceForAllRestorativesDueToContinueWithOrtho
      , AsyncOperationWatchDog wd )
    {
      // Maps each source library part to its new ortho copy; teeth that are skipped add nothing to
      // the map.
      var map = new Dictionary<ToothPart, ToothPart>();

      if ( null == teeth || teeth.Count <= 0 )
        return map;

      // The jaw of the first tooth stands for all teeth.
      var jaw = teeth[0].Jaw;

      // Only an unset force flag is replaced, and only when the wizard-next setting is on; an
      // explicit true or false from the caller is kept.
      if ( null == ForceForAllRestorativesDueToContinueWithOrtho
        && true == ApplicationSettings.OrthoRestorativeCreateOrthoModelsInWizardNext )
        // If triggered by manual settings, we use forced recreation
        // Otherwise, you cannot normally run the Ortho workflow w/ Manual triggered toth movements
        ForceForAllRestorativesDueToContinueWithOrtho = jaw.OrthoWorkflowTriggeredByUser == true;


      // The boolean picks the jaw: true for upper and false for lower, matching the later IsUpper
      // and IsLower checks. Here a jaw counts as moved as soon as it has any TreatmentAO part.
      var upper = jaw.AllPartsOfType( ToothPartType.TreatmentAO, true );
      var lower = jaw.AllPartsOfType( ToothPartType.TreatmentAO, false );

      bool upperIsMoved = upper.Count > 0;
      bool lowerIsMoved = lower.Count > 0;

      // Without TreatmentAO parts in either jaw and without forcing, no copies are made.
      if ( !upperIsMoved && !lowerIsMoved && false == ForceForAllRestorativesDueToContinueWithOrtho.GetValueOrDefault( false ) )
        return map;


      
      // With the only-if-moved setting and no forcing, a jaw stays eligible only if its
      // TreatmentAO parts report an actual tooth movement.
      if ( true == ApplicationSettings.OrthoVirtualToothSetupGenerateOrthoPlanRestorativeToothModelsOnlyIfToothMoved
        && false == ForceForAllRestorativesDueToContinueWithOrtho.GetValueOrDefault( false )
        )
      {
        if ( upperIsMoved )
          upperIsMoved = upperIsMoved && true == upper.HasOrthoToothBeenMoved();

        if ( lowerIsMoved )
          lowerIsMoved = lowerIsMoved && true == lower.HasOrthoToothBeenMoved();
      }

      foreach ( var tooth in teeth )
      {
        // A tooth qualifies through its own jaw's flag or through forcing. Example: upper moved,
        // lower not, no force, so only upper teeth are copied.
        var useTooth = tooth.IsUpper == true && upperIsMoved;
        useTooth = useTooth || tooth.IsLower == true && lowerIsMoved;
        useTooth = useTooth || ForceForAllRestorativesDueToContinueWithOrtho == true;

        if ( !useTooth )
          continue;

        // Teeth that already own either ortho copy are left alone, so a rebuild needs them removed
        // first, as the conversion processor's FinalizeAction does.
        if ( null == tooth[ToothPartType.OrthoLibrary] && null == tooth[ToothPartType.OrthoTreatmentReppedLibrary] )
        {
          // The library part is preferred; the treatment-repped library part is used only when no
          // library part exists.
          var originalToothpart =
            tooth[ToothPartType.Library]
            ??
            tooth[ToothPartType.TreatmentReppedLibrary];

          if ( null == originalToothpart )
            continue;

          
          // Source types found in the Pontics collection become OrthoTreatmentReppedLibrary; all
          // others become OrthoLibrary.
          var partTypeToSet =
            ToothPartTypeCollection.Pontics.Contains( originalToothpart.PartType )
            ? ToothPartType.OrthoTreatmentReppedLibrary
            : ToothPartType.OrthoLibrary;

          if ( null == tooth[partTypeToSet] )
          {
            // The copy takes over placement, mesh and mesh data from the source in the same scene,
            // and is registered with the viewer before it joins the tooth.
            var newToothpart = new ToothPart( partTypeToSet, originalToothpart.Scene );

            var matrix = originalToothpart.MatrixToWorld;

            newToothpart.MatrixToWorld = matrix;
            newToothpart.CopyMeshFrom( originalToothpart );
            newToothpart.SetMeshData_FromMesh( originalToothpart, true );
            newToothpart.IsAddedToViewer = true;

            tooth.AddPart( newToothpart );
            newToothpart.SetColorAndOpacityByType();

            // The copy inherits file name and visibility, and the source is hidden so only the
            // ortho model shows.
            newToothpart.FileName = originalToothpart.FileName;
            newToothpart.Visible = originalToothpart.Visible;
            originalToothpart.Visible = false;

            map[originalToothpart] = newToothpart;
          }
        }
      }

      return map;
    }

    /// <summary>
    /// Adds a copy of the existing gingiva of each tooth as gingiva design base
    /// </summary>
    public static System.Collections.Generic.Dictionary<ToothPart, ToothPart> CreateVirtualGingivaDesignBaseForOrthoPlanAsCopyFromExistingGingiva( System.Collections.Generic.List<Tooth> teeth, [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.U1 )] bool forceRecreate )
    {
      // Null or empty input returns null, not an empty dictionary.
      if ( null != teeth && teeth.Count > 0 )
      {
        var dictionary = new System.Collections.Generic.Dictionary<ToothPart, ToothPart>();

        foreach ( var tooth in teeth )
        {
          // Source gingiva is looked up in order: ShellMetaGingiva, then
          // TreatmentModifiedPreScannedShellMetaGingiva, then PreScannedShellMetaGingiva. A tooth
          // with none of them is skipped.
          var gingivaBase = tooth[ToothPartType.ShellMetaGingiva];
          if ( null == gingivaBase )
          {
            gingivaBase = tooth[ToothPartType.TreatmentModifiedPreScannedShellMetaGingiva];
            if ( null == gingivaBase )
            {
              gingivaBase = tooth[ToothPartType.PreScannedShellMetaGingiva];
              if ( null == gingivaBase )
                continue;
            }
          }

          // A gingiva part shared by several teeth is cloned only once, because the dictionary is
          // keyed by the source part; empty gingiva meshes are skipped.
          if ( 0 != gingivaBase.TriangleCount && !dictionary.ContainsKey( gingivaBase ) )
          {
#pragma warning disable CA2000 // Dispose objects before losing scope
            var cloneOfGingivaBase = tooth[ToothPartType.UnlabeledGingivaDesignBase];
#pragma warning restore CA2000 // Dispose objects before losing scope
            if ( null != cloneOfGingivaBase )
            {
              // An existing non-empty design base is kept unless recreation is forced; an empty
              // one is always replaced.
              if ( 0 != cloneOfGingivaBase.TriangleCount && !forceRecreate )
                continue;

              cloneOfGingivaBase.RemovePart();
            }

            var part = new ToothPart( ToothPartType.UnlabeledGingivaDesignBase, gingivaBase.Scene );
            part.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom( gingivaBase );

            // The type is set again after the full copy, so the clone ends up as a design base
            // whatever the copy carried over.
            part.PartType = ToothPartType.UnlabeledGingivaDesignBase;

            // The clone is attached to every tooth that shares the source gingiva, not only to the
            // current tooth.
            foreach ( var t in gingivaBase.Teeth )
              t.AddPart( part );

            part.IsAddedToViewer = true;

            part.SetColorAndOpacityByType();
            part.Visible = true;

            dictionary[gingivaBase] = part;
          }
        }

        return dictionary;
      }

      return null;
    }

    public virtual bool? GetAllowManualToothMovementByUser( List<Tooth> teeth )
    {
      // The answer comes from the application setting alone; the teeth are not consulted.
      var all = ApplicationSettings.OrthoAllowManualToothMovements;

      GC.KeepAlive( this );

      return all;
    }
  }
}
