using System;
using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// The state the sleeve editor keeps in its native block: its angle editor first (so a pointer to the editor is one
    /// to its angle editor), the chosen sleeve position, the focus of its handle, the reference size its measurements
    /// are drawn at, and its measurements (heights along the editor's z axis).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct SurgicalGuideSleeveEditObjectState
    {
        public const int MaxMeasurements = 8;

        public AngleEditObject Angle;

        public int PositionIndex;

        public bool Focused;

        public bool Dragging;

        public float ReferenceSize;

        public fixed float MeasurementFrom[MaxMeasurements];

        public fixed float MeasurementTo[MaxMeasurements];

        public fixed bool MeasurementVisible[MaxMeasurements];
    }

    internal unsafe partial struct SurgicalGuideSleeveEditObject
    {
        private static SurgicalGuideSleeveEditObjectState* State(SurgicalGuideSleeveEditObject* editObject)
        {
            return (SurgicalGuideSleeveEditObjectState*)editObject;
        }

        private static bool IsMeasurement(int index)
        {
            return index >= 0 && index < SurgicalGuideSleeveEditObjectState.MaxMeasurements;
        }

        /// <summary>The size (mm) the measurements are drawn at: the width of the object the sleeve sits on.</summary>
        public static void SetReferenceSize(SurgicalGuideSleeveEditObject* editObject, float size)
        {
            State(editObject)->ReferenceSize = size;
        }

        /// <summary>Chooses the sleeve position (its index among the positions offered).</summary>
        public static void SetPositionIndex(SurgicalGuideSleeveEditObject* editObject, int index)
        {
            State(editObject)->PositionIndex = index;
        }

        /// <summary>The index of the sleeve position chosen.</summary>
        public static int GetPositionIndex(SurgicalGuideSleeveEditObject* editObject)
        {
            return State(editObject)->PositionIndex;
        }

        /// <summary>Sets a measurement: from one height to another along the editor's z axis, shown or not.</summary>
        public static void SetMeasurement(SurgicalGuideSleeveEditObject* editObject, int index, float from, float to, bool visible)
        {
            if (!IsMeasurement(index))
                return;
            SurgicalGuideSleeveEditObjectState* state = State(editObject);
            state->MeasurementFrom[index] = from;
            state->MeasurementTo[index] = to;
            state->MeasurementVisible[index] = visible;
        }

        /// <summary>The measurement's length: signed (from its start up to its end) or not; NaN for no measurement.</summary>
        public static float GetMeasurementValue(SurgicalGuideSleeveEditObject* editObject, int index, bool signed)
        {
            if (!IsMeasurement(index))
                return float.NaN;
            SurgicalGuideSleeveEditObjectState* state = State(editObject);
            float value = state->MeasurementTo[index] - state->MeasurementFrom[index];
            return signed ? value : Math.Abs(value);
        }

        /// <summary>Whether any measurement is shown (anyOfThem), or all of them are.</summary>
        public static bool AreMeasurementsVisible(SurgicalGuideSleeveEditObject* editObject, bool anyOfThem)
        {
            SurgicalGuideSleeveEditObjectState* state = State(editObject);
            bool any = false, all = true;
            for (int i = 0; i < SurgicalGuideSleeveEditObjectState.MaxMeasurements; i++)
            {
                any |= state->MeasurementVisible[i];
                all &= state->MeasurementVisible[i];
            }
            return anyOfThem ? any : all;
        }

        /// <summary>Whether the user is dragging the sleeve's handle (set by the viewer's drag).</summary>
        public static bool IsDragging(SurgicalGuideSleeveEditObject* editObject)
        {
            return State(editObject)->Dragging;
        }

        /// <summary>Whether the mouse is on the sleeve's handle.</summary>
        public static bool IsFocused(SurgicalGuideSleeveEditObject* editObject)
        {
            return State(editObject)->Focused;
        }

        public static void SetFocused(SurgicalGuideSleeveEditObject* editObject)
        {
            State(editObject)->Focused = true;
        }

        public static void ClearFocus(SurgicalGuideSleeveEditObject* editObject)
        {
            State(editObject)->Focused = false;
        }
    }
}
