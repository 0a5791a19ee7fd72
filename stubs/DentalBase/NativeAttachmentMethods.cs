// Stand-in for the CAD host's native attachment functions (DentalBase.NativeAttachmentMethods: the attachments merged
// into a mesh, which the mesh records in its data); not the host's code. A mesh's record here holds, per merged
// attachment, its centre, its reach (half its bounding box's diagonal) and whether it was cut out.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalBase
{
    public static unsafe class NativeAttachmentMethods
    {
        private struct MergedAttachment
        {
            public Vec3 Centre;
            public double Reach;
            public bool Subtracted;
        }

        private static readonly Dictionary<IntPtr, List<MergedAttachment>> s_Records = new Dictionary<IntPtr, List<MergedAttachment>>();

        /// <summary>
        /// The target takes over the attachments the other mesh records; with includeNonMergedInformation the other mesh
        /// itself is recorded as merged too (cut out when includeNonMergedInformationWasSubtract). 0 (OK), or
        /// InvalidArguments without both meshes.
        /// </summary>
        public static int StoreMergedAttachmentInformation(IMesh* target, IMesh* other, bool includeNonMergedInformation, bool includeNonMergedInformationWasSubtract)
        {
            if (target == null || other == null)
                return (int)RetVal.InvalidArguments;
            lock (s_Records)
            {
                List<MergedAttachment> record;
                if (!s_Records.TryGetValue((IntPtr)target, out record))
                    s_Records[(IntPtr)target] = record = new List<MergedAttachment>();
                List<MergedAttachment> others;
                if (target != other && s_Records.TryGetValue((IntPtr)other, out others))
                    record.AddRange(others);
                if (includeNonMergedInformation && other->VertexCount > 0)
                {
                    Vec3 min = other->GetVertex(0), max = min;
                    for (int i = 1; i < other->VertexCount; i++)
                    {
                        Vec3 v = other->GetVertex(i);
                        min = new Vec3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                        max = new Vec3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                    }
                    record.Add(new MergedAttachment { Centre = (min + max) / 2, Reach = (max - min).GetLength() / 2, Subtracted = includeNonMergedInformationWasSubtract });
                }
            }
            return (int)RetVal.OK;
        }

        /// <summary>Drops the recorded attachments that no longer reach the mesh (no vertex within their reach of their centre); how many were dropped.</summary>
        public static int RemoveMergedAttachmentInformationTooFarAway(IMesh* target)
        {
            if (target == null)
                return 0;
            lock (s_Records)
            {
                List<MergedAttachment> record;
                if (!s_Records.TryGetValue((IntPtr)target, out record))
                    return 0;
                int dropped = 0;
                for (int k = record.Count - 1; k >= 0; k--)
                {
                    bool reaches = false;
                    for (int i = 0; i < target->VertexCount && !reaches; i++)
                        reaches = (target->GetVertex(i) - record[k].Centre).GetLength() <= record[k].Reach;
                    if (!reaches)
                    {
                        record.RemoveAt(k);
                        dropped++;
                    }
                }
                return dropped;
            }
        }
    }
}
