// Stand-in for the CAD host's ModelAttachmentsDotNet.Component (one mesh of an attachment: its viewer object in the
// scene, its mesh source and its native part); not the host's code.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace ModelAttachmentsDotNet
{
    public abstract class Component : ModelPart, IDisposable
    {
        protected IModelAttachmentManager manager;

        /// <summary>The component's mesh in the scene, or null before it was made.</summary>
        protected ViewerObject vobj;

        /// <summary>What makes the component's mesh, or null.</summary>
        protected MeshProvider meshprovider;

        /// <summary>The component's native part (DentalConstruction.ModelAttachments.Component), or zero.</summary>
        protected IntPtr native;

        protected Component(IModelAttachmentManager manager, ModelBase associated_base, string Id)
        {
            this.manager = manager;
            AssociatedBase = associated_base;
            this.Id = Id;
        }

        public string Id { get; }

        /// <summary>The model base the component's attachment is placed on.</summary>
        public ModelBase AssociatedBase { get; }

        public override ViewerObject Object => vobj;

        /// <summary>Brings the component's mesh to its placement (the parameters named in dirty changed; null: all).</summary>
        public virtual void Update(SortedSet<string> dirty)
        {
            if (vobj != null && meshprovider != null)
            {
                Matrix4 matrixToWorld = vobj.MatrixToWorld;
                meshprovider.UpdateMesh(vobj, ref matrixToWorld, dirty);
            }
        }

        /// <summary>Takes the component out of the scene and frees its native part.</summary>
        protected void ayav()
        {
            if (vobj != null)
            {
                manager?.Viewer?.RemoveObject(vobj, true);
                vobj = null;
            }
            if (native != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(native);
                native = IntPtr.Zero;
            }
            meshprovider = null;
        }

        public virtual void Dispose()
        {
            ayav();
        }
    }
}
