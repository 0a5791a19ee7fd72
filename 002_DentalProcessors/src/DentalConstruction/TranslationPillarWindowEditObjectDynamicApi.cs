using System;

namespace DentalConstruction
{
    /// <summary>The functions of the pillar window's offset editor.</summary>
    public static unsafe class TranslationPillarWindowEditObjectDynamicApi
    {
        /// <summary>Sets the offset, kept within the editor's range when it has one.</summary>
        public static void SetEditOffset(TranslationPillarWindowEditObject* editObject, float offset)
        {
            if (editObject == null)
                return;
            editObject->Offset = editObject->HasRange ? Math.Max(editObject->MinOffset, Math.Min(editObject->MaxOffset, offset)) : offset;
        }

        /// <summary>Sets the range the offset may take; the current offset is brought into it.</summary>
        public static void SetEditOffsetRange(TranslationPillarWindowEditObject* editObject, float minOffset, float maxOffset)
        {
            if (editObject == null)
                return;
            editObject->MinOffset = minOffset;
            editObject->MaxOffset = maxOffset;
            editObject->HasRange = true;
            SetEditOffset(editObject, editObject->Offset);
        }
    }
}
