/*
 * Copies a tooth out of the scan data as its tooth model. The user clicks the tooth on a scan this
 * step copies from (a mouse release over it): the click makes the active segment, the scan's
 * triangles inside the margin line of the applicable tooth that encloses the click, seen along the
 * tooth's insertion axis. Extract copies a segment into a tooth's model, marked as created by copy
 * and paste; with ExtractRemovesFromSource it also cuts the segment out of the scan (the virtual
 * extraction of the derived step). Finishing the step copies the segment still picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class CopyAndPasteToothProcessor : IProcessor
    {
        /// <summary>An option of Extract: the segment is cut out of the scan it is copied from.</summary>
        public const int ExtractRemovesFromSource = 64;

        /// <summary>The part of a scan that shows one tooth.</summary>
        public class ToothSegment
        {
            public ToothSegment(Tooth tooth, ToothPart sourceScan, List<int> triangles)
            {
                Tooth = tooth;
                SourceScan = sourceScan;
                Triangles = triangles ?? new List<int>();
            }

            public Tooth Tooth { get; }

            public ToothPart SourceScan { get; }

            /// <summary>The triangles of the scan that belong to the tooth.</summary>
            public List<int> Triangles { get; }

            public bool IsSegmented => Triangles.Count > 0;
        }

        /// <summary>The segment the user picked last; null when none is picked.</summary>
        public ToothSegment ActiveSegment { get; set; }

        public CopyAndPasteToothProcessor()
        {
            ControlTypeName = "DentalProcessorControls.CopyAndPasteToothProcessorControl";
        }

        /// <summary>The tooth model, made from the scan.</summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.LibraryModel);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        /// <summary>The scans a tooth is copied from.</summary>
        public virtual ToothPartTypeCollection GetSourceInputParts()
        {
            return ToothPartTypeCollection.ScanDataOfJaw;
        }

        /// <summary>Whether the part (a tooth model) was copied from scan data.</summary>
        public static bool WasToothModelCreatedByCopyFromScanData(ToothPart part)
        {
            return part != null && part.GetMeshData_Int("CreatedByCopyAndPaste").GetValueOrDefault() > 0;
        }

        /// <summary>
        /// A click on a scan this step copies from picks the segment of the applicable tooth whose
        /// margin line encloses the click; a click elsewhere on such a scan picks none.
        /// </summary>
        public void OnOnMouseUpObject(ViewerMouseEventArgs args)
        {
            if (!(args?.ObjectPartInfo?.ViewerObject is ToothPart scan) || !GetSourceInputParts().Contains(scan.PartType))
                return;
            Vec3 spot = args.ObjectPartInfo.LocationGlobal;
            ActiveSegment = null;
            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart margin = t[ToothPartType.MarginLine];
                if (margin == null || !t.AxisInsertionDefined || !GenerateCopyAndPasteModelService.IsInsideMargin(margin, t.AxisInsertion, spot))
                    continue;
                ActiveSegment = new ToothSegment(t, scan, GenerateCopyAndPasteModelService.TrianglesInsideMargin(scan, margin, t.AxisInsertion, null));
                break;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Copies the segment's triangles of the source into the model of the tooth numbered (0: the
        /// segment's own tooth), marked as created by copy and paste; with ExtractRemovesFromSource in
        /// the options they are cut out of the source too. The segment is then no longer picked.
        /// </summary>
        public unsafe void Extract(ViewerObject source, int options, int toothNumber, ToothSegment segment)
        {
            Tooth target = toothNumber == 0 ? segment?.Tooth : segment?.Tooth.Jaw?.Teeth.FirstOrDefault(t => t.ToothNumber == toothNumber);
            if (source == null || target == null || !segment.IsSegmented)
                return;
            ToothPart model = target.GetPartByType(GetModifiedParts());
            if (model == null)
            {
                model = new ToothPart(GetModifiedParts()[0], GetScene() ?? (source as ToothPart)?.Scene);
                target.AddPart(model);
            }
            model.MatrixToWorld = Matrix4.Identity;
            model.SetMesh(GenerateCopyAndPasteModelService.CopyTriangles(source, segment.Triangles));
            model.SetMeshData_Int("CreatedByCopyAndPaste", 1);
            model.SetProcessorsUsed(GetType());
            if ((options & ExtractRemovesFromSource) != 0)
            {
                IMesh* mesh = source.GetMesh();
                var cut = new HashSet<int>(segment.Triangles);
                IMesh* rest = IMesh.Create(mesh->VertexCount, mesh->TriangleCount - cut.Count);
                for (int i = 0; i < 3 * mesh->VertexCount; i++)
                    rest->Vertices[i] = mesh->Vertices[i];
                for (int t = 0, n = 0; t < mesh->TriangleCount; t++)
                {
                    if (cut.Contains(t))
                        continue;
                    for (int k = 0; k < 3; k++)
                        rest->Triangles[3 * n + k] = mesh->Triangles[3 * t + k];
                    n++;
                }
                source.SetMesh(rest);
                (source as ToothPart)?.SetProcessorsUsed(GetType());
            }
            if (segment == ActiveSegment)
                ActiveSegment = null;
            GC.KeepAlive(this);
        }

        /// <summary>Finishing the step copies the segment still picked on the tooth.</summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);
            if (ActiveSegment != null && ActiveSegment.Tooth == t)
                Extract(ActiveSegment.SourceScan, 0, 0, ActiveSegment);
        }
    }
}
