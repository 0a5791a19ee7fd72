using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors;

/// <summary>
/// This is the processor for editing multi-die
/// </summary>
public class MultiDieRegistrationProcessor : IProcessor
{
    #region variables

    /// <summary>
    /// Index for texture coordinates
    /// </summary>
    public int TextureCoordIndex;

    /// <summary>
    /// undo or redo stuff
    /// </summary>
    public UndoRedoControlInformation m_UndoRedoControlInformation;

    /// <summary>
    /// Jaw scans added but not yet saved to a tooth; this processor owns them and removes and
    /// disposes them on cleanup or disposal.
    /// </summary>
    private readonly List<ToothPart> m_TemporaryExtraJawScans;
    private ToothPart m_ExtraMultiDieScan;
    /// <summary>
    /// Snapshot of the extra scan's teeth taken when the scan is first found, so later edits to the
    /// scan do not change it.
    /// </summary>
    private readonly List<Tooth> m_ExtraMultiDieScanTeeth;

    #endregion
    #region methods

    /// <summary>
    /// constructor
    /// </summary>
    public MultiDieRegistrationProcessor()
    {
        m_TemporaryExtraJawScans = new List<ToothPart>();
        m_ExtraMultiDieScanTeeth = new List<Tooth>();

        // If setup throws, the base is disposed before rethrowing so a half-built processor does
        // not hold base resources.
        try
        {
            m_ExtraMultiDieScan = null;
            ControlTypeName = "DentalProcessorControls.MultiDieRegistrationProcessorControl";
            MultithreadAction = false;
            JawMovementAllowed = false;
            AllowZeroToothNumber = true;

            TextureCoordIndex = 0;
            // Lets input and modify lookups also see parts from this processor's own backup, so
            // the raw multi-die scan stays findable after it has been modified.
            _GetPartForInputShouldIncludePartsFromCurrentProcessorBackup = true;
            _GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup = true;
        }
        catch
        {
            base.Dispose(true);
            throw;
        }
    }

    /// <summary>
    /// free resources
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        try
        {
            if (disposing)
            {
                DisposeManagedResources();
            }
            else
            {
                DisposeUnmanagedResources();
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    private void DisposeManagedResources()
    {
        // Managed and unmanaged cleanup are the same here, so both dispose paths release the scan
        // reference, the temporary jaw scans and the undo information.
        DisposeUnmanagedResources();
    }

    private void DisposeUnmanagedResources()
    {
        m_ExtraMultiDieScan = null;

        TemporaryExtraJawScansCleanup();
        m_TemporaryExtraJawScans.Clear();

        m_UndoRedoControlInformation?.Dispose();
        m_UndoRedoControlInformation = null;
    }

    /// <summary>
    /// undo positions
    /// </summary>
    public override void UndoAction()
    {
        //undo processor changes
        base.UndoAction();
    }

    /// <summary>
    /// finalize processor
    /// </summary>
    public override void FinalizeAction()
    {
        base.FinalizeAction();
    }

    /// <summary>
    /// Gets the parts this processor is modifying
    /// </summary>
    public override ToothPartTypeCollection GetModifiedParts()
    {
        ToothPartTypeCollection result = new(ToothPartType.MultiDieRaw, ToothPartType.Upper, ToothPartType.Lower);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Always fetch the inputs because we need the original, to move the modified to.
    /// </summary>
    public override ToothPartTypeCollection GetInputParts()
    {
        return new ToothPartTypeCollection(ToothPartType.MultiDieRaw);
    }

    /// <summary>
    /// Gets the teeth this processor applies to
    /// </summary>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
        List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);
        if (result is { Count: > 0 })
        {
            // Only the first tooth's jaw is checked; a jaw needing bite registration returns an
            // empty list so this processor is not auto-applied.
            if (result[0].Jaw.BiteRegistrationRequired)
            {
                // do not try to auto-apply this processor for applicable jaws which have new designs to them
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            // Raised priority is set only when there are applicable teeth and no bite registration
            // is required.
            priority = HighPriority;
        }
        else
        {
            GC.KeepAlive(this);
        }

        return result;
    }

    /// <summary>
    /// The additional scan which lets us adjust for spacing from above
    /// and below (during slice registration)
    /// </summary>
    public ToothPart ExtraMultiDieScan
    {
        get
        {
            ToothPart result = m_ExtraMultiDieScan;
            if (result != null)
            {
                return result;
            }

            // The first MultiDieRaw input is cached, and its teeth are copied only at that moment.
            // If no such part exists, null is returned and the lookup runs again on the next call.
            foreach (ToothPart part in GetAllPartsForInput(false))
            {
                if (part is not { PartType: ToothPartType.MultiDieRaw })
                {
                    continue;
                }

                m_ExtraMultiDieScan = part;
                m_ExtraMultiDieScanTeeth.Clear();
                m_ExtraMultiDieScanTeeth.AddRange(m_ExtraMultiDieScan.Teeth);
                break;
            }

            GC.KeepAlive(this);
            return m_ExtraMultiDieScan;
        }
    }

    /// <summary>
    /// The teeth of the additional scan as they were before this processor ran
    /// </summary>
    public List<Tooth> ExtraMultiDieScanTeethBeforeProcessor
    {
        get
        {
            if (ExtraMultiDieScan == null)
            {
                return null;
            }

            // A copy is returned so callers cannot change the stored snapshot.
            return new List<Tooth>(m_ExtraMultiDieScanTeeth);
        }
    }

    /// <summary>
    /// The additional scan which lets us adjust for spacing from above
    /// and below (during slice registration), which is not yet saved
    /// to the tooth.
    /// Used when the case is cached.
    /// </summary>
    public List<ToothPart> TemporaryExtraJawScans => new List<ToothPart>(m_TemporaryExtraJawScans);

    /// <summary>
    /// Cleans up/removes the extra jaw scans, which are not yet saved
    /// to the tooth.
    /// </summary>
    public void TemporaryExtraJawScansCleanup()
    {
        foreach (ToothPart part in m_TemporaryExtraJawScans)
        {
            // Each part is detached before disposing. A null entry would already fail at
            // RemovePart, so the null check only guards Dispose.
            part.RemovePart();
            part?.Dispose();
        }

        m_TemporaryExtraJawScans.Clear();

        GC.KeepAlive(this);
    }

    /// <summary>
    /// Override this so that undo-action can remove the part if it was added.
    /// </summary>
    public override bool? WouldReattachExistingProcessorCallUndoAction()
    {
        // Undo is needed whenever anything was found or added: a cached scan, temporary jaw scans
        // or remembered teeth.
        if (m_ExtraMultiDieScan == null &&
            m_TemporaryExtraJawScans.Count <= 0 &&
            m_ExtraMultiDieScanTeeth.Count <= 0)
        {
            return false;
        }

        GC.KeepAlive(this);
        return true;
    }

    #endregion
}
