/*
 * Holds the processor's disposable nesting resources and the process-wide material block library,
 * which loads in the background. InitMaterialBlockLibraryInBackground starts a background thread
 * running MaterialBlockLibraryLoadingInBackground_Preamble. That thread initialises the nesting
 * statics, runs one step on the dispatcher, creates prototypes and queues
 * MaterialBlockLibraryLoadingInBackground_Final on the dispatcher.
 * WaitForMaterialBlockLibraryInBackground blocks until that chain is through, running queued
 * dispatcher steps inline when they have not run yet. It then publishes the library in
 * g_MaterialBlockLibrary and invokes the stored callback once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Config = DentalData.Config;
using System.ComponentModel;
using System.Windows.Threading;
using DentalNesting;
using DentalGUIHelper;
using DentalConfig;
using DentalProcessors.Models.Interface;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace DentalProcessors
{
  public partial class NestingProcessor : IProcessor
  {
    /// <summary>
    /// Runtime objects excluded from serialization; baam disposes or drops them.
    /// </summary>
    [NonSerialized]
    public IDisposable m_NestingGUI;
    [NonSerialized]
    public IDisposable m_NestingObject;
    [NonSerialized]
    public IDisposable m_TemporaryNestingQueue;
    [NonSerialized]
    public IDisposable m_NestingQueue;
    [NonSerialized]
    public IDisposable m_MaterialBlockLibrary;
    /// <summary>
    /// When true, AddReconstructions skips all dialogs of
    /// CheckMergedPartsProcessorUsedForAllIfNotAskUser and uses every part found.
    /// </summary>
    public bool m_CheckMergedPartsProcessorUsedForAllIfNotAskUserDisabled = false;
    public bool m_NestingTemp;
    public bool? ForNestingQueueProcessorOnly = null;
   
    /// <summary>
    /// When non-null, meshes of parts not being nested are parked here; null turns parking off.
    /// </summary>
    public UndoRedoControlInformation NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation;

    public override bool SetJawNeedSaveSceneFlagAfterAccept
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Both branches run the same cleanup, since baal only calls baam. Both reach base.Dispose with
    /// the same flag even if cleanup throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        try
        {
          this.baal();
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
          this.baam();
        }
        finally
        {
          base.Dispose(false);
        }
      }
    }

    #region statics

    /// <summary>
    /// Stored by InitMaterialBlockLibraryInBackground and run by
    /// WaitForMaterialBlockLibraryInBackground, which clears it before calling it.
    /// </summary>
    protected static Action g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;

    /// <summary>
    /// Not set in this code; any non-null value blocks a new background start.
    /// </summary>
    protected static Nullable<bool> g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = null;
    /// <summary>
    /// The library while loading; WaitForMaterialBlockLibraryInBackground copies it to
    /// g_MaterialBlockLibrary after waiting for its async load.
    /// </summary>
    protected static MaterialBlockLibrary g_MaterialBlockLibraryLoadingInBackground;
    protected static Thread g_MaterialBlockLibraryLoadingInBackgroundPreambleThread = null;

    /// <summary>
    /// Set false when the preamble starts and true just before Final is queued on the dispatcher.
    /// </summary>
    protected static Nullable<bool> g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = null;
    protected static DispatcherOperation g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation = null;
    protected static DispatcherOperation g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation = null;
    protected static Nullable<bool> g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = null;
    protected static Nullable<bool> g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = null;

    public static MaterialBlockLibrary g_MaterialBlockLibrary;

    public static NestingQueue g_NestingQueue;
    protected static NestingQueue g_NestingQueueLoadingInBackground;
    protected static Nullable<bool> g_NestingQueueLoadingInBackgroundInvokeDone = null;
    /// <summary>
    /// Returns true only when it starts the thread. It returns false when the library is loaded or
    /// loading, shutdown has begun, nesting in CAD is unsupported, or an earlier start exists. The
    /// thread is a background thread, so it does not hold the process open.
    /// </summary>
    public static bool InitMaterialBlockLibraryInBackground(Action doThisWhenFinished)
    {
      if (g_MaterialBlockLibrary != null)
        return false;

      if (g_MaterialBlockLibraryLoadingInBackground != null)
        return false;

      if (ConfigBase.HasHardShutdownStarted)
        return false;

      if (!DentalProcessorDLL.NestingInCADSupported)
      {
        return false;
      }

      if (g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted != null)
        return false;

      if (g_MaterialBlockLibraryLoadingInBackgroundPreambleThread != null)
        return false;

      if (ConfigBase.HasHardShutdownStarted)
        return false;

      g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = doThisWhenFinished;

      g_MaterialBlockLibraryLoadingInBackgroundPreambleThread = new Thread(MaterialBlockLibraryLoadingInBackground_Preamble);
      g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsBackground = true;
      // Set before Start so a waiter never sees a stale true for the new run.
      g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = false;
      g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.Start();

      return true;
    }

    /// <summary>
    /// Blocks the caller until the background chain has finished, then runs the pending callback.
    /// </summary>
    public static void WaitForMaterialBlockLibraryInBackground()
    {
      HourGlassHolder hgh = null;

      if ((g_MaterialBlockLibraryLoadingInBackgroundPreambleThread != null) && (g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone != true))
      {
        if (g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsAlive)
        {
          hgh = new HourGlassHolder();
          try
          {
            while (g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone != true)
            {
              System.Threading.Thread.Sleep(100);

              // When this runs on the UI thread, the dispatcher cannot run the queued
              // ApplicationIdle step while this loop sleeps. It is run inline instead, and the
              // queued copy is aborted so it cannot run twice and the preamble's Wait returns.
              if ((g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation != null))
              {
                if (g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Status != DispatcherOperationStatus.Completed)
                {
                  MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread();
                  g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Abort();
                }
              }

              if (!g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsAlive)
                break;
            }
          }
          finally
          {
            hgh?.Dispose();
          }
        }
      }

      // Same for the final step: abort its queued operation and run it here unless it already
      // finished.
      if ((g_MaterialBlockLibraryLoadingInBackground_FinalInvoked == true) && (g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true))
      {
        try
        {
          if (g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation != null)
          {
            g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation.Abort();
          }
        }
        catch (Exception ex)
        {
          DentalConfig.ErrorReporting.HandleException(ex, true);
        }

        if(g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true)
          MaterialBlockLibraryLoadingInBackground_Final();
      }


      if (g_MaterialBlockLibraryLoadingInBackground != null)
      {
        g_MaterialBlockLibraryLoadingInBackground.WaitLoadingAsyncToFinishIfRunning();
        g_MaterialBlockLibrary = g_MaterialBlockLibraryLoadingInBackground;
      }

      if (g_NestingQueue != null)
      {
        g_NestingQueue.WaitLoadingAsyncToFinishIfRunning();
      }

      // Taken and cleared before calling, so the callback runs once even if this method is called
      // again.
      Action dtw = g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished;
      g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;
      if(dtw != null)
      {
        dtw();
      }
    }

    public static string MaterialBlockLibraryPrototype
    {
      get
      {
        return Config.ApplicationSettings.MaterialBlockLibraryPrototypeDir;
      }
    }

    /// <summary>
    /// Trims trailing slashes and writes the result back to the setting, e.g. "blocks/" becomes
    /// "blocks". Returns null when blank.
    /// </summary>
    public static string MaterialBlockLibraryPath
    {
      get
      {
        if (string.IsNullOrWhiteSpace(Config.ApplicationSettings.MaterialBlockLibraryDir))
          return null;
        Config.ApplicationSettings.MaterialBlockLibraryDir = Config.ApplicationSettings.MaterialBlockLibraryDir.TrimEnd(new char[]{ '\\','/' });
        return Config.ApplicationSettings.MaterialBlockLibraryDir;
      }
    }

    public static string NestingQueuePath
    {
      get
      {
        if (string.IsNullOrWhiteSpace(Config.ApplicationSettings.NestingQueueDir))
          return null;

        Config.ApplicationSettings.NestingQueueDir = Config.ApplicationSettings.NestingQueueDir.TrimEnd(new char[] { '\\', '/' });
        return Config.ApplicationSettings.NestingQueueDir;
      }
    }
    /// <summary>
    /// Runs on the background thread. The finally marks the preamble done on every exit, so the
    /// waiting loop ends after an early return or an error too.
    /// </summary>
    protected static void MaterialBlockLibraryLoadingInBackground_Preamble()
    {
      try
      {
        g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = false;

        if (ConfigBase.HasHardShutdownStarted)
          return;

        if (g_MaterialBlockLibrary != null)
          return;

        if (System.Windows.Application.Current == null)
          return;

        if ((System.Windows.Application.Current.Dispatcher != null) && !System.Windows.Application.Current.Dispatcher.HasShutdownStarted)
        {
          try
          {
            using (new DentalGUIHelper.HourGlassHolder())
            {
              DentalNesting.Nesting.InitStatic();
            }
          }
          catch (Exception ex)
          {
            if (ConfigBase.HasHardShutdownStarted)
              return;
            DentalConfig.ErrorReporting.HandleException(new Exception("MaterialBlockLibraryLoadingInBackground_Preamble NestingInitStatic crash", ex));
            return;
          }

          try
          {
            DentalNesting.RunCNCProcess.InitStatic();
            DentalNesting.Nesting.InitBlankLibraryAndMachineDescriptors();

            // Runs a step on the UI thread at ApplicationIdle. Wait blocks this thread until that
            // step has run or WaitForMaterialBlockLibraryInBackground has aborted it.
            g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread), DispatcherPriority.ApplicationIdle);
            g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Wait();
            try
            {
              AsyncOperationWatchDog wd = new AsyncOperationWatchDog();
              // A prototype failure is reported, but loading still goes on to the final step.
              MaterialBlockLibrary.CreatePrototypes(MaterialBlockLibraryPrototype, false, wd, true);
            }
            catch (Exception ex)
            {
              DentalConfig.ErrorReporting.HandleException(new Exception("NestingProcessor could not CreatePrototypes", ex));
            }

            g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = true;

            g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = true;

            g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(MaterialBlockLibraryLoadingInBackground_Final), DispatcherPriority.ApplicationIdle);
          }
          catch (Exception ex)
          {
            if (ConfigBase.HasHardShutdownStarted)
              return;
            DentalConfig.ErrorReporting.HandleException(new Exception("MaterialBlockLibraryLoadingInBackground_Preamble crash", ex));
            return;
          }
        }
      }
      finally
      {
        g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = true;
      }
    }
    /// <summary>
    /// Reading tempNesting runs its getter on the dispatcher thread; the value is discarded.
    /// </summary>
    protected static void MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread()
    {
      using (new HourGlassHolder())
      {
        _ = MaterialBlockLibraryEntry.tempNesting;
      }
    }
    protected static void MaterialBlockLibraryLoadingInBackground_RunWorkerCompletedNestingQueue(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
      g_NestingQueueLoadingInBackgroundInvokeDone = true;
    }
    /// <summary>
    /// Answers entry status queries from the loaded library. It returns Unknown with a null object
    /// when there is no entry or no library yet.
    /// </summary>
    protected static KeyValuePair<NestingQueueEntryStatus, object> _OnNestingQueueEntryStatusQueryHandler(NestingQueueEntry ne)
    {
      if (ne != null)
      {
        if (g_MaterialBlockLibrary != null)
        {
          return g_MaterialBlockLibrary.NestingQueueEntryStatusQuery(ne);
        }
      }

      KeyValuePair<NestingQueueEntryStatus, object> ret = new KeyValuePair<NestingQueueEntryStatus, object>(NestingQueueEntryStatus.Unknown, null);

      return ret;
    }
    #endregion statics
  }
}
