using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors;

/// <summary>
/// Carries the outcome of an abutment design limit check: which class of rule was evaluated and
/// the tooth parts or viewer objects related to it so the viewer can focus or highlight them.
/// Implements <see cref="System.IDisposable"/> so temporary on-screen markers can be cleaned up when the host
/// finishes presenting the result.
/// </summary>
/// <seealso cref="ToothProcessorException" />
/// <seealso cref="System.IDisposable" />
[System.Serializable]
public class AbutmentDesignLimitValidatorResult : ToothProcessorException, System.IDisposable
{
    /// <summary>
    /// The <see cref="ToothPart"/> instances related to this result, for zooming the 3D viewer to them.
    /// </summary>
    public List<ToothPart> PartsToZoomTo;

    /// <summary>
    /// Temporary markers shown in the viewer until they time out (see
    /// <see cref="TemporaryVisualizationObjectsSetDisappearTimeout"/>) or this result is disposed.
    /// </summary>
    public List<ViewerObject> TemporaryVisualizationObjects;

    /// <summary>
    /// Identifies which validator produced this result.
    /// </summary>
    public AbutmentDesignLimitValidatorType ValidatorType;

    /// <summary>
    /// Creates a result with the given <paramref name="type"/> and no viewer highlights until they are set by the
    /// validator.
    /// </summary>
    /// <param name="type">The validator stage that produced this outcome.</param>
    public AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType type)
    {
        // Null means there are no markers. Both the release and timeout methods treat null as
        // nothing to do.
        TemporaryVisualizationObjects = null;
        ValidatorType = type;
    }

    private void DisposeManagedViewerVisualizationObjects()
    {
        ReleaseTemporaryVisualizationObjects();
    }

    /// <summary>
    /// Disposes every entry of <see cref="TemporaryVisualizationObjects"/> that has no removal timeout and drops
    /// the reference to the list.
    /// </summary>
    private void ReleaseTemporaryVisualizationObjects()
    {
        List<ViewerObject> temporaryVisualizationObjects = TemporaryVisualizationObjects;

        if (temporaryVisualizationObjects != null)
        {
            foreach (ViewerObject item in temporaryVisualizationObjects)
            {
                // Only markers with no removal timeout (zero or negative) are disposed here.
                // Markers already given a timeout are left alone, presumably because the viewer
                // removes them when the time runs out. Disposing them here as well would release
                // them twice.
                if (item != null && item.NumberOfMillisecondsUntilObjectIsRemovedFromViewer <= 0)
                {
                    ((System.IDisposable)item).Dispose();
                }
            }

            // The list is dropped only after the loop. This makes a second release a no-op, and a
            // later timeout call then returns false.
            TemporaryVisualizationObjects = null;
        }
    }

    /// <summary>
    /// Sets a timeout on every <see cref="TemporaryVisualizationObjects"/> entry so the viewer removes it after
    /// <see cref="DentalData.Config.ApplicationSettings.AbutmentValidationVisualizationMilliseconds"/>, and asks
    /// the viewer to redraw later; the list is left unchanged.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> if the list exists and contains at least one item; otherwise <see langword="false"/>.
    /// </returns>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool TemporaryVisualizationObjectsSetDisappearTimeout()
    {
        bool result = false;
        List<ViewerObject> temporaryVisualizationObjects = TemporaryVisualizationObjects;

        if (temporaryVisualizationObjects != null && temporaryVisualizationObjects.Count > 0)
        {
            foreach (ViewerObject item in temporaryVisualizationObjects)
            {
                // This timeout is what excludes these markers from disposal when the result is
                // released. Calling this first and then disposing leaves every marker to the
                // viewer.
                item.NumberOfMillisecondsUntilObjectIsRemovedFromViewer = ApplicationSettings.AbutmentValidationVisualizationMilliseconds;
                // A redraw is requested for each item, so an item with no viewer throws here. A
                // null entry also throws, although the release path skips null entries.
                item.Viewer.EnforceDrawLater();
            }

            result = true;
        }

        // This keeps the result reachable until the loop has finished with its list, so a
        // finalizer cannot release the markers mid-loop.
        System.GC.KeepAlive(this);

        return result;
    }

    /// <summary>
    /// Disposes the <see cref="ViewerObject"/> instances in <see cref="TemporaryVisualizationObjects"/> that have no
    /// removal timeout and drops the reference to the list.
    /// </summary>
    /// <param name="disposing">
    /// <see langword="true"/> when called from <see cref="Dispose()"/>; otherwise called during finalization.
    /// </param>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Both branches end in the same release of untimed markers, so finalization and explicit
        // disposal behave the same.
        if (disposing)
        {
            DisposeManagedViewerVisualizationObjects();
        }
        else
        {
            ReleaseTemporaryVisualizationObjects();
        }
    }

    /// <summary>
    /// Releases the temporary viewer objects that have no removal timeout, clears
    /// <see cref="TemporaryVisualizationObjects"/>, and suppresses finalization.
    /// </summary>
    public sealed override void Dispose()
    {
        Dispose(true);
        // Finalization is suppressed only after the release has run, so an exception thrown while
        // disposing markers leaves the finalizer as a fallback.
        System.GC.SuppressFinalize(this);
        System.GC.KeepAlive(this);
    }
}
