// Stand-in for the CAD host's undo/redo state of a processor control (DentalHelperLib.UndoRedoControlInformation); not the host's code.
using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    public class UndoRedoControlInformation : IDisposable, IUndoRedoControlInformation
    {
        public void Dispose()
        {
        }

        /// <summary>How an undo treats the state not yet stored as a step.</summary>
        public enum UndoActionStoreExistingNonSavedStateMode
        {
            Automatic,
        }

        /// <summary>Takes back the last recorded step; false when there is none (the stand-in records no steps).</summary>
        public bool? UndoAction(UndoActionStoreExistingNonSavedStateMode mode)
        {
            return false;
        }

        private readonly List<Tuple<ToothPart, IntPtr>> m_Parts = new List<Tuple<ToothPart, IntPtr>>();

        /// <summary>Which additional vertex data a stored mesh keeps; null until set.</summary>
        public AdditionalVertexDataFlags? AdditionalVertexDataFlagsToStore { get; set; }

        public bool HasPart(ToothPart part)
        {
            return m_Parts.Exists(p => p.Item1 == part);
        }

        /// <summary>Stores the part (with a copy of its mesh when storeMesh is set) as the next undo step.</summary>
        public unsafe void AddPart(ToothPart part, bool storeMesh)
        {
            m_Parts.Add(Tuple.Create(part, storeMesh ? (IntPtr)IMesh.Copy(part.GetMesh()) : IntPtr.Zero));
        }

        /// <summary>Undoes the last step: the part gets its stored mesh back. False when there is nothing to undo; the flag (keep a redo step) changes nothing: there is no redo here.</summary>
        public unsafe bool UndoAction(bool keepForRedo)
        {
            if (m_Parts.Count == 0)
                return false;
            var last = m_Parts[m_Parts.Count - 1];
            m_Parts.RemoveAt(m_Parts.Count - 1);
            if (last.Item2 != IntPtr.Zero)
                last.Item1.SetMesh((IMesh*)last.Item2);
            OnUndoRedoActionSuccessEvent?.Invoke(this, true);
            return true;
        }

        /// <summary>Forgets every undo step (the control is done with them) and frees their stored meshes.</summary>
        public unsafe void RemoveBackupsAfterUndoRedoControlInformationUsage()
        {
            foreach (Tuple<ToothPart, IntPtr> step in m_Parts)
                IMesh.Release((IMesh*)step.Item2);
            m_Parts.Clear();
        }

        /// <summary>Forgets the undo steps of the object (a part or an edit shape).</summary>
        public unsafe void RemovePart(ViewerObject obj)
        {
            foreach (Tuple<ToothPart, IntPtr> step in m_Parts.FindAll(p => p.Item1 == obj))
                IMesh.Release((IMesh*)step.Item2);
            m_Parts.RemoveAll(p => p.Item1 == obj);
        }

        private readonly List<ViewerObject> m_Objects = new List<ViewerObject>();

        /// <summary>Records an edit object (e.g. a spline the user draws) whose changes the control takes back; its mesh is not stored.</summary>
        public void AddPart(ViewerObject obj, bool storeMesh)
        {
            if (!m_Objects.Contains(obj))
                m_Objects.Add(obj);
        }

        public delegate void OnUndoRedoActionSuccessEventHandler(UndoRedoControlInformation sender, bool undoFailed_otherwise_redo_failed);

        /// <summary>Raised when a step was taken back (the flag says it was an undo: there is no redo here).</summary>
        public event UndoRedoActionEventHandler OnUndoRedoActionSuccessEvent;

        /// <summary>Whether the part's mesh differs from the one stored for it last (true when none is stored).</summary>
        public unsafe bool? PartChangedSinceBackup(ToothPart part)
        {
            Tuple<ToothPart, IntPtr> step = m_Parts.FindLast(p => p.Item1 == part && p.Item2 != IntPtr.Zero);
            if (step == null)
                return true;
            IMesh* stored = (IMesh*)step.Item2, now = part.GetMesh();
            if (now == null || now->VertexCount != stored->VertexCount || now->TriangleCount != stored->TriangleCount)
                return true;
            for (int i = 0; i < now->VertexCount * 3; i++)
                if (now->Vertices[i] != stored->Vertices[i])
                    return true;
            return false;
        }

        /// <summary>The parts recorded (each once).</summary>
        public List<ToothPart> Parts => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(m_Parts.ConvertAll(p => p.Item1)));

        /// <summary>Forgets the undo steps of the part; the flag (also of its copies in other views) changes nothing: the stand-in keeps none.</summary>
        public void RemovePart(ViewerObject obj, bool alsoSecondaries)
        {
            RemovePart(obj);
        }

        /// <summary>Adds the part (with a copy of its mesh when storeMesh); the third flag (its shared parts too) changes nothing here.</summary>
        public void AddPart(ToothPart part, bool storeMesh, bool alsoSharedParts)
        {
            AddPart(part, storeMesh);
        }

        /// <summary>Adds a part (as AddPart of a tooth part) or another object (as an edit object) met as a viewer object.</summary>
        public void AddPart(ViewerObject obj, bool storeMesh, bool alsoSharedParts)
        {
            if (obj is ToothPart part)
                AddPart(part, storeMesh, alsoSharedParts);
            else
                AddPart(obj, storeMesh);
        }
    }
}
