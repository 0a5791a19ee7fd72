using System.Collections.Generic;
using DentalHelperLib;
using DentalConfig;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// This Processor exports a ToothPart.
    /// </summary>
    public class ExportToothPartProcessor: IProcessor
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ExportToothPartProcessor()
        {
            // On failure the half-built instance is disposed before the exception goes on to the
            // caller.
            try
            {
                ControlTypeName = "DentalProcessorControls.ExportToothPartProcessorControl";
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Writes the mesh to path as ASCII STL, one facet per triangle with its normal, where it stands (its MatrixToWorld).
        /// </summary>
        public unsafe void SaveMesh(ViewerObject mesh, string path)
        {
            DentalBase.IMesh* m = mesh.GetMesh();
            using (var writer = new System.IO.StreamWriter(path))
            {
                writer.WriteLine("solid " + mesh.Name);
                for (int i = 0; m != null && i < m->TriangleCount; i++)
                {
                    Vec3 a = mesh.MatrixToWorld.Mult(m->GetVertex(m->Triangles[3 * i]));
                    Vec3 b = mesh.MatrixToWorld.Mult(m->GetVertex(m->Triangles[3 * i + 1]));
                    Vec3 c = mesh.MatrixToWorld.Mult(m->GetVertex(m->Triangles[3 * i + 2]));
                    Vec3 n = (b - a).Cross(c - a).GetNormalized();
                    writer.WriteLine(System.FormattableString.Invariant($"facet normal {n.x} {n.y} {n.z}"));
                    writer.WriteLine("outer loop");
                    foreach (Vec3 p in new[] { a, b, c })
                        writer.WriteLine(System.FormattableString.Invariant($"vertex {p.x} {p.y} {p.z}"));
                    writer.WriteLine("endloop");
                    writer.WriteLine("endfacet");
                }
                writer.WriteLine("endsolid " + mesh.Name);
            }
        }

        /// <summary>
        /// Prepare this Processor when the Processor gets triggered by the user.
        /// </summary>
        public override void PrepareAction()
        {
            // Clears any exception state left over from an earlier run before this run starts.
            ProcessorExceptionReset();

            UndoActionStoreBackup(false);
        }

        /// <summary>
        /// Return the teeth this Processor can be applied to.
        /// </summary>
        /// <param name="tryTeeth">The target teeth to check.</param>
        /// <param name="priority">Variable is set by Processor if highlighted</param>
        /// <returns>The target teeth this Processor can be applied to.</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Every target tooth is accepted unchanged and priority is left as passed in. A null
            // or empty list comes back as it was given.
            return tryTeeth;
        }

        /// <summary>
        /// Finalize this Processor.
        /// </summary>
        public override void FinalizeAction()
        {
        }
    }
}
