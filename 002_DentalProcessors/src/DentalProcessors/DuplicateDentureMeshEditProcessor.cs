/*
 * Runs the scan-data mesh edit step of the duplicate denture workflow on one jaw or on both.
 * GetApplicableTeeth first requires the duplicate-denture workflow for the offered teeth. It then
 * narrows them to a jaw through m_RunOnUpperOrLowerOnly and the base selection. When both jaws
 * qualify but the settings forbid running on both, it recurses once per jaw and keeps the
 * higher-priority one. FinalizeAction marks each modified part as processed by this type and by
 * ScanDataEditProcessor, and those marks make a later GetApplicableTeeth drop the priority to
 * zero.
 */
using System;
using System.Collections.Generic;

using DentalBaseDotNet;

using DentalConfig;

using DentalData;
using static DentalData.Config;

using DentalHelperLib;
using DentalHelperLib.AlphaFS.IO;

using DentalNesting;

using λSet = DentalData.ToothList;
using DLL_NonBindingInterfaces.DentalData.Centricity;
using DentalData.Bexis;
using DentalBaseDotNet.WPF;

namespace DentalProcessors
{
  public class DuplicateDentureMeshEditProcessor : ScanDataEditProcessor
  {
    /// <summary>
    /// Jaw restriction: null allows both jaws, true keeps only upper teeth, false keeps only lower
    /// teeth.
    /// </summary>
    public bool? m_RunOnUpperOrLowerOnly = null;

    public override ToothPartTypeCollection GetModifiedParts()
    {
      // we need to add resultning part type to ProcessorsUsed on this tooth part later
      return new ToothPartTypeCollection( 
        ToothPartType.ScanDataFullScan,
        ToothPartType.ScanDataFullScanHires );
    }

    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      // A null answer counts as not using the workflow, so the processor then offers no teeth at
      // all.
      var Ok = ProstheticToothSet.UseDuplicateDentureToothWorkflow( tryTeeth );

      if ( false == Ok.GetValueOrDefault( false ) )
      {
        GC.KeepAlive( this );
        return new List<Tooth>();
      }

      var upperTeeth = new List<Tooth>();
      var lowerTeeth = new List<Tooth>();

      if ( null != tryTeeth && tryTeeth.Count > 0 )
      {
        foreach ( Tooth t in tryTeeth )
        {
          // With null or true the upper test passes; with false it fails, so only lower teeth are
          // collected. The lower test is the mirror image and passes for null or false.
          if ( t.IsUpper == true && ( m_RunOnUpperOrLowerOnly ?? true ) )
            upperTeeth.Add( t );

          if ( t.IsLower == true && false == ( m_RunOnUpperOrLowerOnly ?? false ) )
            lowerTeeth.Add( t );
        }
      }

      // When restricted, the base selection sees only the chosen jaw. The other list is already
      // empty and is cleared, so the two-jaw branch below cannot trigger.
      if ( null != m_RunOnUpperOrLowerOnly )
      {
        if ( m_RunOnUpperOrLowerOnly == true )
        {
          tryTeeth = upperTeeth;
          lowerTeeth.Clear();
        }
        else
        {
          tryTeeth = lowerTeeth;
          upperTeeth.Clear();
        }
      }

      var applicableTeeth = base.GetApplicableTeeth( tryTeeth, ref priority );

      if ( null != applicableTeeth && applicableTeeth.Count > 0 )
      {
        var useDuplicateDentureToothWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow( applicableTeeth );

        // False only when the workflow holds for the applicable teeth and the settings ask to hide
        // this processor in the wizard; a hidden processor reports priority zero.
        var dontHideMeshEditProcessor
          = ( true == useDuplicateDentureToothWorkflow && true == Config.ApplicationSettings.DuplicateDentureHideMeshEditProcessorInWizard )
          ? false
          : true;

        // Each recursive call passes one jaw's teeth only, so its own opposite list stays empty
        // and it does not recurse again. Ties go to the upper jaw: with both priorities equal,
        // upper wins if it has applicable teeth.
        if ( false == Config.ApplicationSettings.DuplicateDentureMeshEditProcessorRunOnBothJaws
          && ( upperTeeth.Count > 0 ) && ( lowerTeeth.Count > 0 ) )
        {
          //go with the one with a higher priority
          int const_priority = 0;

          int upperPriority = const_priority;
          int lowerPriority = const_priority;

          var applicableUpperTeeth = GetApplicableTeeth( upperTeeth, ref upperPriority );
          var applicableLowerTeeth = GetApplicableTeeth( lowerTeeth, ref lowerPriority );

          if ( upperPriority >= lowerPriority && null != applicableUpperTeeth && applicableUpperTeeth.Count > 0 )
          {
            var setPriority = dontHideMeshEditProcessor ? upperPriority : 0;
            priority = setPriority;

            GC.KeepAlive( this );

            return applicableUpperTeeth;
          }
          else if ( null != applicableLowerTeeth && applicableLowerTeeth.Count > 0 )
          {
            var setPriority = dontHideMeshEditProcessor ? lowerPriority : 0;
            priority = setPriority;

            GC.KeepAlive( this );

            return applicableLowerTeeth;
          }
          else
            return new List<Tooth>();
        }

        foreach ( var tooth in applicableTeeth )
        {
          var scanData = GetPartToModify( tooth );

          if ( null != scanData )
          {
            // An earlier run of this processor, of MeshEditProcessor or of ScanDataEditProcessor
            // on any tooth's part sets priority to zero for the whole set, and so does a hidden
            // processor. The teeth are still returned.
            if ( scanData.GetProcessorsUsed( this.GetType() )
              || scanData.GetProcessorsUsed( typeof( MeshEditProcessor ) )
              || scanData.GetProcessorsUsed( typeof( ScanDataEditProcessor ) )
              || false == dontHideMeshEditProcessor )
              priority = 0;
          }

        }

        GC.KeepAlive( this );

        return applicableTeeth;
      }

      // Reached when the base selection gives null or no teeth; that result is passed on
      // unchanged.
      GC.KeepAlive( this );

      return applicableTeeth;
    }

    public override ReconstructionTypeCollection GetRequiredReconstructionType()
    {
      return new ReconstructionTypeCollection( ReconstructionType.ScanData );
    }

    public override void FinalizeAction()
    {
      base.FinalizeAction();

      // These ProcessorsUsed marks are the ones checked in GetApplicableTeeth, so a repeat offer
      // comes with priority zero; the guards avoid setting a mark twice.
      foreach ( var tp in GetAllPartsToModify( verboseBoolean: false ) )
      {
        if ( !tp.GetProcessorsUsed( GetType() ) )
          tp.SetProcessorsUsed( GetType() );

        if ( !tp.GetProcessorsUsed( typeof( ScanDataEditProcessor ) ) )
          tp.SetProcessorsUsed( typeof( ScanDataEditProcessor ) );
      }

      GC.KeepAlive( this );
    }
  }
}
