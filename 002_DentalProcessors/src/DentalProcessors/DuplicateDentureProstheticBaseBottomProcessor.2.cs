/*
 * Chooses the single jaw on which the duplicate-denture base-bottom step runs and names its
 * inputs. GetApplicableTeeth splits the offered teeth by jaw and lets the inherited selection rate
 * each jaw separately. A jaw is promoted to HighPriority when its first tooth still lacks a
 * complete margin border line. One jaw is then picked, and RunOnLowerJaw can override that choice.
 * The picked teeth are returned only if every one carries jaw scan data already marked by
 * DuplicateDentureMarginProcessor, so that processor has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DentalBaseDotNet;

using DentalConfig;
using DentalData;

using DentalHelperLib;
using DentalHelperLib.UserInterfaces;

using DentalProcessorControls;
using DentalNesting;
using System.Windows.Forms;
using DLL_NonBindingInterfaces.DentalData.Centricity;
using System.Diagnostics.CodeAnalysis;
using DLL_NonBindingInterfaces.DentalData.Bexis;
using DentalConfig.Interfaces;

namespace DentalProcessors
{
  /// <summary>
  /// Why we deriv from prosthetic bottom processor:
  /// We want the settings of the denture bottom processor and the provisional bottom processor.
  /// by inheritance we can accomodate the settings in one base processor.
  /// </summary>
  public class DuplicateDentureProstheticBaseBottomProcessor : ProstheticBaseBottomProcessor
  {
    #region Constructors - Public

    public DuplicateDentureProstheticBaseBottomProcessor() : base()
    {
      try
      {
        // If setting the control name throws, the partly built instance is disposed before the
        // exception is passed on.
        ControlTypeName = "DentalProcessorControls.ProstheticBaseBottomProcessorControl";
      }
      catch ( Exception )
      {
        Dispose();
        throw;
      }
    }

    #endregion Constructors - Public

    #region Methods - Public

    #region Methods - Override Public

    public override ToothPartTypeCollection GetInputParts()
    {
      var ToothPartTypeCollection = new ToothPartTypeCollection( ToothPartType.ScanDataFullLibrary );

      // The processor's own nullable setting wins; only when it is null does the application
      // setting decide whether the implant library part RepIFao is an input.
      if ( TotalProsthesisBottomConsiderImplantLibrary ?? Config.ApplicationSettings.TotalProsthesisBottomConsiderImplantLibrary )
      {
        ToothPartTypeCollection.Add( ToothPartType.RepIFao );
      }

      GC.KeepAlive( this );
      return ToothPartTypeCollection;
    }

    #endregion Methods - override public

    #region Methods - Protected Override

#pragma warning disable CA1502 // Methode is too complex

    public override List<Tooth> GetApplicableTeeth( List<Tooth> tryTeeth, ref int priority )
#pragma warning restore CA1502 // Method is too complex
    {
      var upperTeeth = new List<Tooth>();
      var lowerTeeth = new List<Tooth>();

      foreach ( var t in tryTeeth )
      {
        // A tooth flagged upper goes only to the upper list, even if it is also flagged lower; a
        // tooth with neither flag set is dropped.
        if ( t.IsUpper != null )
        {
          if ( t.IsUpper.Value )
          {
            upperTeeth.Add( t );
            continue;
          }
        }

        if ( t.IsLower != null )
        {
          if ( t.IsLower.Value )
          {
            lowerTeeth.Add( t );
          }
        }
      }

      // Each jaw gets its own copy of the incoming priority, so the two base calls cannot
      // influence each other's result.
      var basePriority = priority;

      var priorityUpper = basePriority;
      var priorityLower = basePriority;

      List<Tooth> applicableUpperTeeth = base.GetApplicableTeeth( upperTeeth, ref priorityUpper );
      List<Tooth> applicableLowerTeeth = base.GetApplicableTeeth( lowerTeeth, ref priorityLower );

      var hasUpperTeeth = applicableUpperTeeth.Count > 0;
      var hasLowerTeeth = applicableLowerTeeth.Count > 0;

      var upperTeethScore = priorityUpper == HighPriority;
      var lowerTeethScore = priorityLower == HighPriority;

      // Fallback rating used only when neither jaw reached HighPriority. A jaw whose first
      // applicable tooth has no DuplicateDentureCompleteMarginBorderLine part is raised to
      // HighPriority; the other teeth of that jaw are not looked at.
      if ( !upperTeethScore && !lowerTeethScore )
      {
        if ( hasUpperTeeth )
        {
          var tooth = applicableUpperTeeth[0];

          if ( null != tooth )
          {
            upperTeethScore = ( null == tooth[ToothPartType.DuplicateDentureCompleteMarginBorderLine] );

            if ( upperTeethScore )
              priorityUpper = HighPriority;
          }
        }

        if ( hasLowerTeeth )
        {
          var tooth = applicableLowerTeeth[0];

          if ( null != tooth )
          {
            lowerTeethScore = ( null == tooth[ToothPartType.DuplicateDentureCompleteMarginBorderLine] );

            if ( lowerTeethScore )
              priorityLower = HighPriority;
          }
        }
      }

      bool runOnLower;
      // Example: both jaws have teeth and lower scored but upper did not, so the first test fails
      // and the second holds, and the lower jaw runs. If both scored, the upper jaw wins. If
      // neither scored, or neither has teeth, it also falls to the upper jaw.
      if ( hasUpperTeeth && ( !hasLowerTeeth || upperTeethScore ) )
        runOnLower = false;
      else if ( hasLowerTeeth && ( !hasUpperTeeth || lowerTeethScore ) )
        runOnLower = true;
      else
        runOnLower = false;



      // An explicit RunOnLowerJaw overrides the rating, even if the chosen jaw has no applicable
      // teeth.
      if ( null != RunOnLowerJaw )
        runOnLower = RunOnLowerJaw.Value;

      // The caller's priority is set even when the margin check below then returns an empty list.
      priority = runOnLower ? priorityLower : priorityUpper;

      var runOn = runOnLower ? applicableLowerTeeth : applicableUpperTeeth;

      // Every tooth of our set needs a scan part of the jaw the margin processor has run on
      foreach ( var tooth in runOn )
      {
        var allRelevantParts = tooth.GetPartsOfTypes( ToothPartTypeCollection.ScanDataOfJaw );
        var marginDone = false;
        foreach ( var p in allRelevantParts )
        {
          // One marked scan part of the jaw is enough for that tooth to pass.
          if ( p.GetProcessorsUsed( typeof( DuplicateDentureMarginProcessor ) ) )
          {
            marginDone = true;
            break;
          }
        }

        if ( !marginDone )
        {
          GC.KeepAlive( this );
          return new List<Tooth>();
        }
      }

      return runOn;
    }
    #endregion Methods - Protected Override
    #endregion Methods - Public
  }
}
