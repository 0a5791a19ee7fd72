// Stand-in for the CAD host's DentalData.ProductionBlankEditInterface (the viewer handle that turns a production blank
// with the parts in it); not the host's code. It keeps its children and the state the code reads back; draws nothing.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class ProductionBlankEditInterface : BasicEditInterface
    {
        public ProductionBlankEditInterface(Scene scene, ToothPart blank, List<ViewerObject> children, bool addToViewer)
        {
            Scene = scene;
            Blank = blank;
            Children = children;
            IsAddedToViewer = addToViewer;
        }

        public Scene Scene { get; }

        public ToothPart Blank { get; }

        public List<ViewerObject> Children { get; }

        /// <summary>Only rotation about the blank's axis is allowed when set.</summary>
        public bool ReconstructionContrainsCrowns { get; set; }

        public bool SerializationDisabled { get; set; }

        /// <summary>The centre the blank is turned about: its own origin.</summary>
        public Vec3 RotationCenter { get; private set; }

        /// <summary>Raised when the user starts to drag the handle.</summary>
        public event Action<BasicEditInterface> EditActionStartEvent;

        /// <summary>The handle's frame; a turn of it turns its children with it.</summary>
        public override Matrix4 MatrixToWorld
        {
            get => base.MatrixToWorld;
            set
            {
                Matrix4 turn = base.MatrixToWorld.Inverse() * value;
                foreach (ViewerObject child in Children)
                    child.MatrixToWorld = child.MatrixToWorld * turn;
                base.MatrixToWorld = value;
            }
        }

        /// <summary>The handle carries the child; unless it keeps its world placement, its placement is taken relative to the handle's frame (as ToothPart.ApplyTransformationToMeshRelative leaves it).</summary>
        public void ChildObjectAdd(ViewerObject child, bool keepWorldPlacement)
        {
            if (!Children.Contains(child))
                Children.Add(child);
            if (!keepWorldPlacement)
                child.MatrixToWorld = MatrixToWorld * child.MatrixToWorld;
        }

        public void UpdateRotationCenter()
        {
            RotationCenter = MatrixToWorld.Mult(Vec3.Zero);
        }

        /// <summary>What the viewer does when the user starts to drag the handle.</summary>
        public void RaiseEditActionStartEvent()
        {
            EditActionStartEvent?.Invoke(this);
        }
    }
}
