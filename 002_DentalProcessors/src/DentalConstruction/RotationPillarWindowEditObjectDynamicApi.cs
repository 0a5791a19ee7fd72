using System;

namespace DentalConstruction
{
    /// <summary>The functions of the pillar window's rotation editor.</summary>
    public static unsafe class RotationPillarWindowEditObjectDynamicApi
    {
        /// <summary>Sets the angle, kept within the editor's range when it has one.</summary>
        public static void SetEditAngle(AngleEditObject* editObject, double angle)
        {
            if (editObject == null)
                return;
            editObject->Angle = editObject->HasRange ? Math.Max(editObject->MinAngle, Math.Min(editObject->MaxAngle, angle)) : angle;
        }

        /// <summary>Sets the range the angle may take; the current angle is brought into it.</summary>
        public static void SetEditAngleRange(AngleEditObject* editObject, double minAngle, double maxAngle)
        {
            if (editObject == null)
                return;
            editObject->MinAngle = minAngle;
            editObject->MaxAngle = maxAngle;
            editObject->HasRange = true;
            SetEditAngle(editObject, editObject->Angle);
        }
    }
}
