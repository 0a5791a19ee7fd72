using System;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class TransferSurfaceGeometryProcessor
    {
        /// <summary>
        /// Releases what the processor holds of its own: the progress mesh of a running transfer,
        /// the visualization object and the handler on the target scan.
        /// </summary>
        private unsafe void LocalDispose()
        {
            DentalBase.IMesh.Release(progressMesh);
            progressMesh = null;
            visualizationObj?.Dispose();
            visualizationObj = null;
            ToothPart target = m_TargetJawScanRef?.Target;
            if (target != null)
            {
                target.OnToothPartMeshModified -= part_MeshModified;
            }
        }

        /// <summary>
        /// The target scan's mesh changed: the progress mesh of the transfer was made from the old
        /// mesh and is dropped.
        /// </summary>
        private unsafe void part_MeshModified(object sender, OnToothPartChangedEventArgs e)
        {
            DentalBase.IMesh.Release(progressMesh);
            progressMesh = null;
        }

        private partial class TextureBackup
        {
            /// <summary>The part's texture state, or null for a part without a texture in slot 0.</summary>
            public static TextureBackup Create(ToothPart part)
            {
                ITexture texture = part.GetTexture(0);
                if (texture == null)
                {
                    return null;
                }
                AdditionalVertexDataFlags flags = part.Backup_AdditionalVertexDataFlagsToStore;
                return new TextureBackup
                {
                    part = part,
                    tex = texture,
                    hasTriangleTextureCoordinates = (flags & AdditionalVertexDataFlags.TriangleTextureCoordinates) != 0,
                    hasVertexColors = (flags & AdditionalVertexDataFlags.VertexColors) != 0,
                };
            }

            /// <summary>Puts the texture back into slot 0 and the backup flags as they were.</summary>
            public void Restore()
            {
                part.SetTexture(0, true, tex);
                AdditionalVertexDataFlags flags = part.Backup_AdditionalVertexDataFlagsToStore
                    & ~(AdditionalVertexDataFlags.TriangleTextureCoordinates | AdditionalVertexDataFlags.VertexColors);
                if (hasTriangleTextureCoordinates)
                {
                    flags |= AdditionalVertexDataFlags.TriangleTextureCoordinates;
                }
                if (hasVertexColors)
                {
                    flags |= AdditionalVertexDataFlags.VertexColors;
                }
                part.Backup_AdditionalVertexDataFlagsToStore = flags;
            }
        }
    }
}
