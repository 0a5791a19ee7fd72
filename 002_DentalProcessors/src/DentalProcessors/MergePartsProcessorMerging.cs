using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The merging itself (the native half of the merge step that no file of the repo holds): a waxup and the
    /// connectors of its teeth become one merged part, which carries the sub-object records of its source parts.
    /// </summary>
    public unsafe partial class MergePartsProcessor
    {
        /// <summary>
        /// The waxup and the connectors of its teeth, in world coordinates, as one mesh (the union of the meshes
        /// stands in for the boolean merge). A part on several teeth becomes a merged bridge, a waxup of one tooth a
        /// merged anatomic waxup, another part of one tooth (a crown) a merged crown. A guide merge joins the guide's
        /// parts of its teeth instead of the connectors, into the part it names. Null when nothing is left to merge.
        /// </summary>
        protected ToothPart createWaxUpMerge(ToothPart waxUp, bool forVisualizationOnly, ToothProcessorException processorException, AsyncOperationWatchDog watchDog)
        {
            List<ToothPart> sources = new List<ToothPart> { waxUp };
            ToothPartTypeCollection guide = GetGuidePartsToMerge();
            foreach (Tooth t in waxUp.Teeth)
                foreach (ToothPart connector in t.GetAllPartsByType(guide.Count > 0 ? guide : ToothPartTypeCollection.ConnectingParts))
                    if (!sources.Contains(connector) && connector.TriangleCount > 0)
                        sources.Add(connector);
            if (watchDog != null && watchDog.CancellationPending)
                throw new UserBreakException();
            IMesh* mesh = AppendMeshesInWorld(sources);
            if (mesh == null)
                return null;
            ToothPartType type = guide.Count > 0 ? GetModifiedParts()[0] : waxUp.Teeth.Count > 1 ? ToothPartType.MergedBridge : ToothPartTypeCollection.WaxupsAnatomicFirst.Contains(waxUp.PartType) ? ToothPartType.MergedAnatomicWaxup : ToothPartType.MergedCrownsAndAppliances;
            ToothPart merged = new ToothPart(type, waxUp.Scene);
            merged.SetMesh(mesh);
            ClearSubObjectData(merged);
            for (int i = 0; i < sources.Count; i++)
            {
                merged.MergedPartSourceToothPartAdd(sources[i]);
                write_SubObject_ToothModelInformation(merged, sources[i], i);
            }
            merged.SetMeshData_Int("SubObject_Count", sources.Count);
            return merged;
        }

        /// <summary>The meshes of the parts, each moved to world coordinates, one after another in one mesh; null when they hold no triangle.</summary>
        private static IMesh* AppendMeshesInWorld(List<ToothPart> parts)
        {
            int vertexCount = 0, triangleCount = 0;
            foreach (ToothPart p in parts)
            {
                vertexCount += p.VertexCount;
                triangleCount += p.TriangleCount;
            }
            if (triangleCount == 0)
                return null;
            IMesh* mesh = IMesh.Create(vertexCount, triangleCount);
            int v = 0, tri = 0;
            foreach (ToothPart p in parts)
            {
                IMesh* source = p.GetMesh();
                if (source == null)
                    continue;
                for (int i = 0; i < source->VertexCount; i++)
                    mesh->SetVertex(v + i, p.MatrixToWorld.Mult(source->GetVertex(i)));
                for (int i = 0; i < 3 * source->TriangleCount; i++)
                    mesh->Triangles[3 * tri + i] = source->Triangles[i] + v;
                v += source->VertexCount;
                tri += source->TriangleCount;
            }
            return mesh;
        }

        /// <summary>
        /// Writes the source part's record into the target's mesh data: its type, its tooth's number and
        /// reconstruction type, its name, centre and axes. Keys end with "_id"; with -1 they have no suffix.
        /// </summary>
        protected static void write_SubObject_ToothModelInformation(ToothPart target, ToothPart source, int subObjectIDOrMinusOne)
        {
            if (target == null || source == null)
                return;
            string suffix = subObjectIDOrMinusOne < 0 ? "" : "_" + subObjectIDOrMinusOne;
            target.SetMeshData_String("SubObject_TypeString" + suffix, source.PartType.ToString());
            target.SetMeshData_String("SubObject_Name" + suffix, source.Name);
            target.SetMeshData_Point("SubObject_CenterOfGravity" + suffix, source.GetCenter(), true);
            Tooth t = source.Tooth;
            if (t != null)
            {
                target.SetMeshData_Int("SubObject_ToothNumber" + suffix, t.ToothNumber);
                target.SetMeshData_Int("SubObject_ReconstructionType" + suffix, (int)t.ReconstructionType);
                target.SetMeshData_String("SubObject_ReconstructionTypeString" + suffix, t.ReconstructionType.ToString());
                target.SetMeshData_Direction("SubObject_AxisM" + suffix, t.AxisMesial, true, false);
                target.SetMeshData_Direction("SubObject_AxisB" + suffix, t.AxisBuccal, true, false);
                target.SetMeshData_Direction("SubObject_AxisO" + suffix, t.AxisOcclusal, true, false);
                target.SetMeshData_Direction("SubObject_AxisInsertion" + suffix, t.AxisInsertion, true, false);
            }
        }

        /// <summary>The common insertion axis of the part's teeth (the bridge's), for the construction info.</summary>
        protected static void write_SubObject_AxisInsertionForBridge(ToothPart part)
        {
            if (part != null)
                part.SetMeshData_Direction("SubObject_AxisInsertionForBridge", Tooth.AxisInsertionForBridge(part), true, false);
        }

        /// <summary>The jaw's estimated direction of the dental midline; without one the entry is removed.</summary>
        public static void write_SubObject_EstimatedDirectionOfDentalMidline(ToothPart part, Vec3? direction)
        {
            if (part == null)
                return;
            if (direction.HasValue && !direction.Value.isNaN_Or_Infinity)
                part.SetMeshData_Direction("SubObject_EstimatedDirectionOfDentalMidline", direction, true, true);
            else
                part.ClearMeshData("SubObject_EstimatedDirectionOfDentalMidline");
        }

        /// <summary>
        /// The prosthetic base as a merged part of its own: its record (sub-object 0, its own type, which tells a
        /// later run that it is merged already), its surface labels and, when asked, its CAM flags.
        /// </summary>
        public static void RunOnProstheticBase(ToothPart @base, bool bUpdateConstructionCombs, IProcessor processor)
        {
            if (@base == null || @base.TriangleCount == 0)
                return;
            ClearSubObjectData(@base);
            write_SubObject_ToothModelInformation(@base, @base, 0);
            @base.SetMeshData_Int("SubObject_Count", 1);
            ProstheticBaseUpdateSurfaceTypeLabelsFromVertexNumbersAndFeatureLabels(@base);
            if (bUpdateConstructionCombs)
                ProstheticBaseUpdateCAMTriangleFlags(@base);
            @base.SetProcessorsUsed(processor != null ? processor.GetType() : typeof(MergePartsProcessor));
        }

        /// <summary>
        /// Labels each vertex of the base: a vertex with a feature label (a tooth pocket, a margin) belongs to the
        /// restoration's back surface, the others to the base. Returns the number of vertices whose label changed.
        /// </summary>
        public static int ProstheticBaseUpdateSurfaceTypeLabelsFromVertexNumbersAndFeatureLabels(ViewerObject prostheticBase, List<Tooth> teeth)
        {
            int changed = 0;
            for (int i = 0; i < prostheticBase.VertexCount; i++)
            {
                SurfaceType st = prostheticBase.GetVertexFeatureLabel(i) != FeatureLabel.None ? SurfaceType.BackSurfaceOfTheRestorationMargin : SurfaceType.ModelBase;
                Vertex vertex = prostheticBase.GetVertexAt(i);
                if (vertex.SurfaceType != st)
                {
                    vertex.SurfaceType = st;
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// The CAM flags of the base: the triangles with a corner on the restoration's back surface are the ones
        /// milled from the bottom; their indices are kept in the mesh data.
        /// </summary>
        public static void ProstheticBaseUpdateCAMTriangleFlags(ViewerObject prostheticBase, List<Tooth> teeth)
        {
            IMesh* mesh = prostheticBase.GetMesh();
            List<int> flagged = new List<int>();
            for (int i = 0; mesh != null && i < mesh->TriangleCount; i++)
                for (int c = 0; c < 3; c++)
                    if (prostheticBase.GetVertexAt(mesh->Triangles[3 * i + c]).SurfaceType == SurfaceType.BackSurfaceOfTheRestorationMargin)
                    {
                        flagged.Add(i);
                        break;
                    }
            prostheticBase.SetMeshData_IntArray("CAMTriangleFlags", flagged);
        }

        /// <summary>
        /// The stand-in's native mesh keeps no surface labels (they are kept per vertex by its viewer object,
        /// see the ViewerObject overload's callers): there is nothing to relabel on the bare mesh.
        /// </summary>
        public static void SetSurfaceLabelToMeshWithoutOverwritingImportantOnes(IMesh* mesh, SurfaceType stOverwriteAlmostEverything)
        {
        }

        /// <summary>The stand-in's native mesh keeps no metadata: nothing is stored on the bare mesh.</summary>
        protected static void StoreMergePartsProcessorInformationIntoMetaData(IMesh* mesh, int subObjectIDOrMinusOne)
        {
        }

        protected static void StoreMergePartsProcessorInformationIntoMetaData(IntPtr pMesh, int subObjectIDOrMinusOne)
        {
            StoreMergePartsProcessorInformationIntoMetaData((IMesh*)pMesh, subObjectIDOrMinusOne);
        }

        /// <summary>
        /// True when t is another tooth that shares an attachment with tBase (the given one, or any when null).
        /// </summary>
        protected bool IsAttachmentTooth(Tooth tBase, Tooth t, ToothPart attachment)
        {
            if (tBase == null || t == null || tBase == t)
                return false;
            foreach (ToothPart a in tBase.GetAllPartsByType(ToothPartType.Attachment))
                if ((attachment == null || a == attachment) && a.IsInTooth(t))
                    return true;
            return false;
        }

        /// <summary>
        /// The virtual gingivas among the parts are merged into the merged bridges or waxups of their teeth (their
        /// meshes are added to the bridge's). OK when one was merged, else NotSuccessfulNothingToDo.
        /// </summary>
        protected static RetVal AddVirtualGingivasToMergedBridges(List<ToothPart> parts, MergePartsProcessor processor, AsyncOperationWatchDog watchDog, List<ToothPart> results, bool? thimbleCrownGingivaAdaptToCrownsQuestionAnswer, bool adaptOnly)
        {
            RetVal ret = RetVal.NotSuccessfulNothingToDo;
            foreach (ToothPart gingiva in parts)
            {
                if (watchDog != null && watchDog.CancellationPending)
                    throw new UserBreakException();
                foreach (Tooth t in gingiva.Teeth)
                {
                    ToothPart bridge = t.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxups);
                    if (bridge == null || bridge.MergedPartSourceToothPartExists(gingiva))
                        continue;
                    IMesh* mesh = AppendMeshesInWorld(new List<ToothPart> { bridge, gingiva });
                    bridge.MatrixToWorld = Matrix4.Identity;
                    bridge.SetMesh(mesh);
                    bridge.MergedPartSourceToothPartAdd(gingiva);
                    results?.Add(bridge);
                    ret = RetVal.OK;
                }
            }
            return ret;
        }
    }
}
