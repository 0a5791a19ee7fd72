using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The model analysis of a denture case: it analyses the jaw scans of the applicable teeth and
    /// keeps the result with the case's analysis storage part (ProstheticModelAnalysisData): the
    /// insertion direction of the jaw and its occlusal plane. The denture steps after it (base
    /// bottom, occlusal rim) ask whether a jaw scan was analysed by it.
    /// </summary>
    public class ProstheticModelAnalysisProcessor : IProcessor
    {
        public override ToothPartTypeCollection GetInputParts()
        {
            return ToothPartTypeCollection.ScanDataOfJaw;
        }

        /// <summary>
        /// The insertion direction of the analysed jaw is the direction its scans face overall (the
        /// sum of their triangles' area normals); the occlusal plane lies across it through the
        /// scans' centre. Both go, in world coordinates, to the storage part ("InsertionDirection
        /// LowerJaw" or "...UpperJaw"; the occlusal plane's normal and point).
        /// </summary>
        public override unsafe void FinalizeAction()
        {
            List<ToothPart> scans = GetAllPartsForInput(false).Where(p => p.VertexCount > 0).ToList();
            ToothPart storage = ProstheticModelAnalysisData.GetToothPartForStorage(GetJaw());
            if (scans.Count == 0 || storage == null)
                return;
            Vec3 direction = Vec3.Zero, centre = Vec3.Zero;
            int count = 0;
            foreach (ToothPart scan in scans)
            {
                Vec3[] p = scan.GetVerticesInWorld();
                DentalBase.IMesh* mesh = scan.GetMesh();
                for (int i = 0; i < mesh->TriangleCount; i++)
                {
                    Vec3 a = p[mesh->Triangles[3 * i]];
                    direction += (p[mesh->Triangles[3 * i + 1]] - a).Cross(p[mesh->Triangles[3 * i + 2]] - a);
                }
                foreach (Vec3 v in p)
                    centre += v;
                count += p.Length;
            }
            direction = direction.GetNormalized();
            storage.SetMeshData_Direction(ApplicapleTeethAreLowerOrUpper == true ? "InsertionDirectionLowerJaw" : "InsertionDirectionUpperJaw", direction, true, true);
            storage.SetMeshData_Direction(ProstheticModelAnalysisData.OcclusalPlaneNormalName, direction, true, true);
            storage.SetMeshData_Point(ProstheticModelAnalysisData.OcclusalPlanePointName, centre * (1.0 / count), true);
        }

        /// <summary>The analysed jaw scans are marked as worked on by the analysis.</summary>
        public override void MarkProcessorUsed()
        {
            foreach (ToothPart scan in GetAllPartsForInput(false))
                scan.SetProcessorsUsed(GetType());
        }
    }
}
