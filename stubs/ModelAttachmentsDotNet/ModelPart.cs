// Stand-in for the CAD host's ModelAttachmentsDotNet.ModelPart (a part of the model an attachment can be placed on or
// depend on: a model base or an attachment's component); not the host's code.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace ModelAttachmentsDotNet
{
    public abstract class ModelPart
    {
        /// <summary>The viewer object of the part, or null.</summary>
        public abstract ViewerObject Object { get; }

        /// <summary>The part's name among the model's parts.</summary>
        public string Id { get; set; }

        /// <summary>Whether the part is placed by the attachment (a plain part is placed by none).</summary>
        public virtual bool DependsOn(Attachment att)
        {
            return false;
        }

        /// <summary>Adds the attachments the part is placed by to the list (a plain part has none).</summary>
        public virtual void AddDependenciesToList(List<Attachment> list)
        {
        }

        /// <summary>Where the ray from the point along the direction first meets the part's surface; false when it misses.</summary>
        public bool ProjectPoint(Vec3 point, Vec3 dir, ref Vec3 hit)
        {
            ObjectPartInfo info = Object?.findRayIntersection(new Ray(point, dir.GetNormalized()), 0, double.MaxValue);
            if (info == null)
                return false;
            hit = info.LocationGlobal;
            return true;
        }
    }
}
