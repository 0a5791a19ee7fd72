using System.Collections.Generic;
using System.Linq;
using DentalConfig;
using DentalData;
using DentalNesting;

namespace DentalProcessors
{
  public partial class NestingProcessor
  {
    /// <summary>
    /// The queue that reconstructions are enqueued into: the temporary one, else this processor's, else, while
    /// the nesting queue is in use, the process-wide queue in NestingQueuePath (made on first use).
    /// </summary>
    private NestingQueue CurrentNestingQueue
    {
      get
      {
        NestingQueue queue = (m_TemporaryNestingQueue ?? m_NestingQueue) as NestingQueue;
        if (queue == null && NestingQueueProcessor.UseNestingQueue())
        {
          queue = g_NestingQueue ?? (g_NestingQueue = new NestingQueue(NestingQueuePath));
        }
        return queue;
      }
    }

    /// <summary>
    /// Makes one reconstruction of the parts, nested together as one piece. The flag means: true enqueue only,
    /// false nest into the current nesting only, null enqueue and then nest. Parts without a mesh, and parts that
    /// are already in the current nesting or queue unless forceUsePart, are left out. Returns the reconstruction
    /// when it was enqueued or nested, else an empty list (for example when it does not fit into the blank).
    /// </summary>
    public List<Reconstruction> AddReconstructionsAsOneSingleMergedPart(List<ToothPart> parts, bool? enqueue_only_or_nest_only_without_queue, bool forceUsePart)
    {
      List<Reconstruction> ret = new List<Reconstruction>();
      Nesting nesting = m_NestingObject as Nesting;
      NestingQueue queue = CurrentNestingQueue;
      List<ToothPart> used = parts.Where(p => p != null && p.TriangleCount > 0 &&
        (forceUsePart || !((nesting != null && nesting.Contains(p)) || (queue != null && queue.Contains(p))))).Distinct().ToList();
      if (used.Count == 0)
      {
        return ret;
      }

      List<Tooth> teeth = used.SelectMany(p => p.Teeth).Distinct().OrderBy(t => t.ToothNumber).ToList();
      string project = teeth.Count > 0 && teeth[0].Jaw != null ? teeth[0].Jaw.ProjectName : null;
      string name = string.Join("_", new[] { project, string.Join("-", teeth.Select(t => t.ToothNumber)), used[0].PartType.ToString() }.Where(s => !string.IsNullOrEmpty(s)));
      Reconstruction reconstruction = new Reconstruction(used, name);

      bool added = false;
      if (enqueue_only_or_nest_only_without_queue != false && queue != null)
      {
        queue.Enqueue(reconstruction);
        added = true;
      }
      if (enqueue_only_or_nest_only_without_queue != true && nesting != null)
      {
        // A reconstruction that does not fit into the blank is not nested.
        added |= nesting.Add(reconstruction);
      }
      if (added)
      {
        ret.Add(reconstruction);
      }
      return ret;
    }

    /// <summary>
    /// The prosthetic teeth of one jaw are nested together as one set: one reconstruction per jaw.
    /// </summary>
    public List<Reconstruction> AddProstheticTeethReconstructionSets(List<ToothPart> parts, bool? enqueue_only_or_nest_only_without_queue)
    {
      List<Reconstruction> ret = new List<Reconstruction>();
      foreach (var set in parts.GroupBy(p => p.IsUpper))
      {
        ret.AddRange(AddReconstructionsAsOneSingleMergedPart(set.ToList(), enqueue_only_or_nest_only_without_queue, false));
      }
      return ret;
    }

    /// <summary>
    /// Runs on the dispatcher after the preamble: creates the background library once. The finally marks the
    /// step done even when it returns early or fails, so a waiter does not run it again.
    /// </summary>
    protected static void MaterialBlockLibraryLoadingInBackground_Final()
    {
      if (g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone == true)
        return;
      g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = false;
      try
      {
        if (g_MaterialBlockLibrary != null || ConfigBase.HasHardShutdownStarted)
          return;
        g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = false;
        g_MaterialBlockLibraryLoadingInBackground = new MaterialBlockLibrary(MaterialBlockLibraryPath, true, true,
          (sender, e) => g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = true, true);
      }
      finally
      {
        g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = true;
      }
    }
  }
}
