// Stand-in for the CAD host's ModelAttachmentsDotNet.Attachment (an attachment placed on a model base: its placement
// matrix in model space and its manager); not the host's code.
using System;
using DentalBaseDotNet;

namespace ModelAttachmentsDotNet
{
    public abstract class Attachment : IDisposable
    {
        protected IModelAttachmentManager manager;

        /// <summary>The placement in model space.</summary>
        protected Matrix4 matrix;

        protected Attachment(IModelAttachmentManager manager, ModelBase associatedBase, Matrix4 placement)
        {
            this.manager = manager;
            AssociatedBase = associatedBase;
            matrix = placement;
        }

        /// <summary>The model base the attachment is placed on.</summary>
        public ModelBase AssociatedBase { get; }

        /// <summary>The placement in model space.</summary>
        public Matrix4 Matrix => matrix;

        public virtual void Dispose()
        {
        }
    }
}
