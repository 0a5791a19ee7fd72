using DentalData;
using DentalHelperLib.Ortho;

namespace DentalProcessors
{
    public partial class OrthoVirtualSetupProcessor
    {
        /// <summary>
        /// How far the ortho plan moves the tooth: the placement of the planned part (by default the
        /// tooth's OrthoPlanModel); null when there is none.
        /// </summary>
        public static ToothDisplacement GetToothDisplacement(Tooth t, ToothPart plannedPart)
        {
            plannedPart = plannedPart ?? t[ToothPartType.OrthoPlanModel];
            return plannedPart == null ? null : new ToothDisplacement(t, plannedPart.MatrixToWorld);
        }

        /// <summary>
        /// Makes a part of the type on the tooth hold the source's copy. A part already generated for it
        /// (<paramref name="created"/>) is taken as it is, else the source is copied (mesh, data, look) into
        /// a new part of the type. An <paramref name="existing"/> part of the type stays and takes over the
        /// copy's mesh and data; it is then the created part. The created part is on the tooth and shown.
        /// </summary>
        private static void CreatePartCopyAsType(ToothPartType type, ToothPart source, ref ToothPart created, ref ToothPart existing, Tooth t)
        {
            if (created == null)
            {
                created = new ToothPart(type, source.Scene);
                created.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(source);
                created.PartType = type;
            }
            if (existing != null && existing != created)
            {
                existing.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(created);
                existing.PartType = type;
                if (created.Teeth.Count > 0)
                {
                    created.RemovePart();
                }
                created = existing;
            }
            if (!t.IsPart(created))
            {
                t.AddPart(created);
            }
            created.IsAddedToViewer = true;
            created.SetColorAndOpacityByType();
            created.Visible = true;
        }
    }
}
