using System.Collections.Generic;
using DentalData;
using DentalProcessors.Models.Interface;

namespace DentalProcessors;

/// <summary>
/// The tilt projection step (levelling the jaw) as the alignment steps drive it from inside their own
/// step: created through the processor factory, handed the jaw's teeth, prepared, finalized or undone.
/// </summary>
public interface ITiltProjectProcessor : IIProcessor
{
    /// <summary>The tilt may be projected in ortho mode too.</summary>
    bool AllowTiltProjectWithOrtho { get; set; }

    /// <summary>Set when the model alignment step runs the tilt projection.</summary>
    bool TiltProjectInsideModelAlignment { get; set; }

    List<Tooth> Teeth { get; set; }

    List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority);

    void PrepareAction();

    /// <summary>Brings the parts the tilt projection needs into triangle form.</summary>
    void TriangulateRequiredParts();

    void FinalizeAction();

    void UndoAction();
}
