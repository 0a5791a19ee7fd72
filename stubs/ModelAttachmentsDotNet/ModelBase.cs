// Stand-in for the CAD host's ModelAttachmentsDotNet.ModelBase (the model of one jaw that attachments are placed
// on: its base model part); not the host's code.
using System;
using DentalBaseDotNet;

namespace ModelAttachmentsDotNet
{
    public class ModelBase : ModelPart, IDisposable
    {
        private ViewerObject m_Object;

        /// <summary>The model base of the part (the base model of one jaw), known by its id.</summary>
        public ModelBase(ViewerObject baseModel, bool upperJaw, string id)
        {
            m_Object = baseModel;
            UpperJaw = upperJaw;
            Id = id;
        }

        public override ViewerObject Object => m_Object;

        public string Id { get; }

        public bool UpperJaw { get; }

        public bool LowerJaw => !UpperJaw;

        /// <summary>The nearest point of the base model's surface; false without a surface.</summary>
        public bool ProjectPoint(Vec3 point, ref Vec3 projected)
        {
            ObjectPartInfo info = m_Object?.findNearestPoint(point);
            if (info == null)
                return false;
            projected = info.LocationGlobal;
            return true;
        }

        /// <summary>The point moved onto the model's side: the nearest point of its surface (the point itself without one).</summary>
        public Vec3 ProjectOntoPerimeter(Vec3 point)
        {
            Vec3 projected = point;
            ProjectPoint(point, ref projected);
            return projected;
        }

        public void Dispose()
        {
            m_Object = null;
        }
    }
}
