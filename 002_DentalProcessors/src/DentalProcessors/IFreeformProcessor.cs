/*
 * Freeform processor contract: gingiva thickness display, updating temporary feature labels from
 * surface types, undo and redo, and the last block-out choice.
 */
using DentalData;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
using System.Collections.Generic;

namespace DentalProcessors;

public interface IFreeformProcessor : IIProcessor
{
    /// <summary>
    /// This nullable bool has an unset state besides true and false.
    /// </summary>
    bool? GingivaThicknessVisualizationEnabled { get; set; }

    void UpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired(List<ToothPart> restrictToThisToothPartListOrNullptrForPrepareActionOrAll);

    IUndoRedoControlInformation UndoRedo { get; }

    bool? LastUsedBlockOutNeighborCheckbox { get; set; }
}
