// Stand-in for the CAD host's native module functions (the global Module1); not the host's code.
// Native objects live in memory from Marshal.AllocHGlobal, so deleting frees that memory.
using System;
using System.Runtime.InteropServices;

public static unsafe class Module1
{
    /// <summary>operator delete with the object's size.</summary>
    public static void delete(void* ptr, ulong size)
    {
        if (ptr != null)
            Marshal.FreeHGlobal((IntPtr)ptr);
    }

    /// <summary>Releases the object a reference holder points at and clears the holder.</summary>
    public static void anhz(DentalHelperCPP.ReferenceBase* holder)
    {
        if (holder == null || holder->Reference == null)
            return;
        Marshal.FreeHGlobal((IntPtr)holder->Reference);
        holder->Reference = null;
    }

    /// <summary>Frees a native string made by the string marshalling.</summary>
    public static void aumz(sbyte* str)
    {
        if (str != null)
            Marshal.FreeHGlobal((IntPtr)str);
    }

    /// <summary>
    /// Links a scene-graph node to its parent. The stand-in keeps the parent pointer in the node's
    /// second eight bytes (the node's native layout is not known here); a null node is ignored.
    /// </summary>
    public static void SetNodeParent(void* node, void* parent)
    {
        if (node != null)
            *(void**)((byte*)node + 8) = parent;
    }

    /// <summary>The licence question for a module: handed on to DongleChecks, which refuses.</summary>
    public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
    {
        return DentalHelperLib.DongleChecks.DongleActivatorCheckSyncT(moduleId, flags);
    }

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void OnDongleCheckFailed()
    {
        DentalHelperLib.DongleChecks.ReportMissingLicense(0);
    }

    // The three-state licence checks that processors keep here: 0 not asked yet, 1 being asked
    // (or refused), 2 granted.
    public static int DongleCheckState;

    public static int ApplicableTeethDongleCheckState;

    public static int ApplicableTeethLicenseCheckState;

    public static int ForbiddenPartsDongleCheckState;

    public static int ForbiddenPartsLicenseCheckState;

    // The prosthetic tooth model editor's own two checks (its forbidden parts and its applicable teeth).
    public static int Ok;

    public static int OkApplicableTeeth;

    // The licence check state of the dynamic occlusions (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int sny;

    // The licence check states of the guide merge (native name) and of the guide freeform step.
    public static int aapm;

    public static int SurgicalGuideLicenseCheckState;

    /// <summary>What a failed licence check of the guide freeform step calls: it reports the missing licence and returns.</summary>
    public static void ShowMissingLicenseMessage()
    {
        OnDongleCheckFailed();
    }

    /// <summary>Destructs the native attachment manager of the guide merge (native name) before its memory is freed.</summary>
    public static void aurj(void* manager)
    {
        DestructModelAttachments(manager);
    }

    /// <summary>What a failed licence check calls (the native module's own name): it reports the missing licence and returns.</summary>
    public static void auog()
    {
        OnDongleCheckFailed();
    }

    /// <summary>
    /// The file of the bite decoration (the bite registration's contact areas) of the lower or upper
    /// jaw, or null when the case has none: the host keeps it beside the case; nothing here has one.
    /// </summary>
    public static string GetBiteDecorationFileName(bool lower)
    {
        return null;
    }

    // Three-state licence checks of single processors under the native module's own names: 0 not
    // asked yet, 1 being asked (or refused), 2 granted.
    public static int rkv;

    /// <summary>Switches a symmetry plane's edit object on or off; a null object is ignored.</summary>
    public static void awnp(DentalBase.JawModeling.SymmetryPlaneEditObject* editObject, bool enabled)
    {
        if (editObject != null)
            editObject->Enabled = enabled;
    }

    /// <summary>Sets the size of a symmetry plane's disk; a null object is ignored.</summary>
    public static void awno(DentalBase.JawModeling.SymmetryPlaneEditObject* editObject, float x, float y)
    {
        if (editObject == null)
            return;
        editObject->DiskDimensionX = x;
        editObject->DiskDimensionY = y;
    }

    /// <summary>Sets the opacity of a symmetry plane's occluded controls; a null object is ignored.</summary>
    public static void awnn(DentalBase.JawModeling.SymmetryPlaneEditObject* editObject, float opacity)
    {
        if (editObject != null)
            editObject->OccludedControlsOpacity = opacity;
    }

    public static int wxy;

    // The three-state licence checks of the freeform steps (0 not asked yet, 1 refused, 2 granted):
    // adapted prosthetic base, prosthetic base (two modules), gingiva.
    public static int wxv;

    public static int wxw;

    public static int wxx;

    public static int wjs;

    public static bool DongleActivatorCheckSyncT(int moduleId, long flags)
    {
        return DongleActivatorCheckSyncT(moduleId, (int)flags);
    }

    // The three-state licence checks of the bone reduction and reference object steps (0 not
    // asked yet, 1 being asked or refused, 2 granted).
    public static int BoneReductionLicenseCheckState;

    public static int ReferenceObjectsLicenseCheckState;

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void ReportMissingLicense()
    {
        OnDongleCheckFailed();
    }

    /// <summary>What the tooth model editor's failed check calls: it reports the missing licence and returns.</summary>
    public static void KillMe()
    {
        OnDongleCheckFailed();
    }

    /// <summary>operator new: a zeroed native block of the size.</summary>
    public static void* @new(ulong size)
    {
        IntPtr block = Marshal.AllocHGlobal((IntPtr)(long)size);
        for (ulong i = 0; i < size; i++)
            ((byte*)block)[i] = 0;
        return (void*)block;
    }

    private static void* s_IdManager;

    private static void* s_IdAllocator;

    /// <summary>The host's native id manager (one per process; opaque here).</summary>
    public static void* GetIdManager()
    {
        if (s_IdManager == null)
            s_IdManager = @new(8);
        return s_IdManager;
    }

    /// <summary>The host's native id allocator (one per process; opaque here).</summary>
    public static void* GetIdAllocator()
    {
        if (s_IdAllocator == null)
            s_IdAllocator = @new(8);
        return s_IdAllocator;
    }

    /// <summary>Constructs the native ortho arch animation in its block; the stand-in keeps nothing in it (it animates nothing).</summary>
    public static void OrthoArchAnimationInternal_Construct(void* archAnimation, int stepsPerSecond, void* idAllocator, void* idManager)
    {
    }

    /// <summary>Prepares the native arch animation's viewer objects: the stand-in draws nothing.</summary>
    public static void OrthoArchAnimationInternal_Prepare(void* archAnimation, bool show)
    {
    }

    /// <summary>Ortho model edit object: computes the preview (viewer only: draws nothing).</summary>
    public static void awdi(void* orthoModelEditObject)
    {
    }

    /// <summary>Ortho model edit object: adjusts the margin to the scan data; the stand-in leaves it where it is.</summary>
    public static void awdg(void* orthoModelEditObject)
    {
    }

    /// <summary>Ortho model edit object: the estimated model height; the stand-in's edit object holds no model, so 0.</summary>
    public static float awdf(void* orthoModelEditObject)
    {
        return 0f;
    }

    /// <summary>The height of a pair of ortho models (upper and lower); the stand-in's edit objects hold no model, so 0.</summary>
    public static float awde(void* orthoModelEditObject, void* otherOrthoModelEditObject)
    {
        return 0f;
    }

    /// <summary>Ortho model edit object: draw the scan data (viewer only: draws nothing).</summary>
    public static void awdd(void* orthoModelEditObject)
    {
    }

    /// <summary>Ortho model edit object: draw the model (viewer only: draws nothing).</summary>
    public static void awdc(void* orthoModelEditObject)
    {
    }

    /// <summary>Ortho model edit object: follows the antagonist's model edit; the stand-in's edit objects hold no model.</summary>
    public static void awdj(void* orthoModelEditObject)
    {
    }

    /// <summary>Tooth segmentation debug: whether the algorithm visualizer recorded nothing (the stand-in's records nothing).</summary>
    public static bool awog(void* algorithmVisualizer)
    {
        return true;
    }

    /// <summary>Tooth segmentation debug: releases what the algorithm visualizer holds (nothing here).</summary>
    public static void awoi(void* algorithmVisualizer)
    {
    }

    /// <summary>Tooth segmentation debug: ends the recording of the algorithm's steps (nothing is recorded here).</summary>
    public static void awoj()
    {
    }

    /// <summary>The three-state licence check of the sinus segmentation step, under the native module's own name.</summary>
    public static int mxa;

    // The licence check states of the surgical guide tops of the static and the moving jaw (0 not
    // asked yet, 1 being asked or refused, 2 granted).
    public static int xhg;

    public static int DongleStateSurgicalGuideTopForMovingJaw;

    /// <summary>What a failed licence check calls (the native module's own name): it reports the missing licence and returns.</summary>
    public static void anit()
    {
        OnDongleCheckFailed();
    }

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void DongleCheckFailed()
    {
        OnDongleCheckFailed();
    }

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void ReportDongleCheckFailure()
    {
        OnDongleCheckFailed();
    }

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void HandleFailedDongleCheck()
    {
        OnDongleCheckFailed();
    }

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void HandleDongleActivationFailure()
    {
        OnDongleCheckFailed();
    }

    // The three-state licence checks of the bite splint top, the prosthetic base plate steps and the
    // prosthetic plane registration (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int BiteSplintForbiddenPartsCheckState;

    public static int BiteSplintApplicableTeethCheckState;

    public static int yxc;

    public static int yxd;

    public static int yxe;

    public static int yxf;

    public static int acbt;

    public static int acbu;

    /// <summary>
    /// Moves the base bottom's vertices by the offset along their normals (the area-weighted mean
    /// of their triangles' normals). The host restricts this to the selection of the feature labels
    /// on the scan; the stand-in's meshes carry no labels, so every vertex moves. Returns RetVal.Ok,
    /// or RetVal.NO_LOADED_MODEL without a mesh, RetVal.UserBreak when the supervisor cancels.
    /// </summary>
    public static int ApplyOffsetToScanDataForSelection(DentalBase.IMesh* bottom, DentalBase.IMesh* scan, float offset, int restrictToTheseFeatureLabels, solveren.threading.IProgressTracker* progress)
    {
        if (bottom == null || scan == null)
            return (int)DentalBaseDotNet.RetVal.NO_LOADED_MODEL;
        if (progress != null && progress->Supervisor != null && progress->Supervisor->CancellationPending != 0)
            return (int)DentalBaseDotNet.RetVal.UserBreak;
        var normals = new DentalBaseDotNet.Vec3[bottom->VertexCount];
        for (int i = 0; i < bottom->TriangleCount; i++)
        {
            int a = bottom->Triangles[3 * i], b = bottom->Triangles[3 * i + 1], c = bottom->Triangles[3 * i + 2];
            DentalBaseDotNet.Vec3 n = (bottom->GetVertex(b) - bottom->GetVertex(a)).Cross(bottom->GetVertex(c) - bottom->GetVertex(a));
            normals[a] += n;
            normals[b] += n;
            normals[c] += n;
        }
        for (int v = 0; v < bottom->VertexCount; v++)
            bottom->SetVertex(v, bottom->GetVertex(v) + normals[v].GetNormalized() * offset);
        return (int)DentalBaseDotNet.RetVal.Ok;
    }

    /// <summary>Shows the tooth part's on-the-fly deformed mesh in the viewer (data: the part's native on-the-fly data): nothing is drawn here.</summary>
    public static void awlk(void* onTheFlyData, bool defaultUpdate)
    {
    }

    /// <summary>The jaw plane step's licence check of its applicable teeth: 0 not yet asked, 1 refused (or asking), 2 granted.</summary>
    public static int nug;

    /// <summary>The jaw plane step's licence check of its forbidden parts: 0 not yet asked, 1 refused (or asking), 2 granted.</summary>
    public static int nri;

    /// <summary>The model digital waxup's licence check: 0 not yet asked, 1 refused (or asking), 2 granted.</summary>
    public static int jtq;

    // The anchor pin step's licence check state (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int nrf;

    // The surgical guide info step's two licence check states (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int ocu;

    public static int oct;

    // The surgical guide next-step selection's licence check states (0 not asked yet, 1 being asked
    // or refused, 2 granted).
    public static int _DongleActivatorCheckSync;

    public static int _DongleActivatorCheckSyncG;

    public static int _DongleActivatorCheckSyncParts;

    /// <summary>The licence question for a module given by its unsigned number: handed on to DongleChecks, which refuses.</summary>
    public static bool DongleActivatorCheckSyncT(uint moduleId, int flags)
    {
        return DongleActivatorCheckSyncT((int)moduleId, flags);
    }

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void DongleActivatorCheckFailed()
    {
        OnDongleCheckFailed();
    }

    // The guide base mesh selection's licence check states (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int aasd;

    public static int aalt;

    // The three-state licence check of the DICOM registration step (0 not asked yet, 1 being asked
    // or refused, 2 granted).
    public static int DongleWasChecked;

    /// <summary>What a failed licence check of the DICOM registration calls: it reports the missing licence and returns.</summary>
    public static void CloseProcessorWithoutDongleCheck()
    {
        OnDongleCheckFailed();
    }

    /// <summary>A progress tracker that reports to the supervisor (native memory, like the host's).</summary>
    public static solveren.threading.ProgressTracker* CreateProgressTracker(solveren.threading.Supervisor* supervisor)
    {
        var tracker = (solveren.threading.ProgressTracker*)Marshal.AllocHGlobal(sizeof(solveren.threading.ProgressTracker));
        tracker->Supervisor = supervisor;
        return tracker;
    }

    /// <summary>
    /// Simplifies the mesh down to the tolerance (mm) while it has more than the minimum of triangles. The
    /// simplification is the host's kernel: here the mesh stays as it is. 0 when done, 1 when cancelled.
    /// </summary>
    public static int SimplifyMesh(DentalBase.IMesh* mesh, float tolerance, int minimumTriangleCount, solveren.threading.IProgressTracker* tracker)
    {
        return tracker != null && tracker->Supervisor != null && tracker->Supervisor->CancellationPending != 0 ? 1 : 0;
    }

    /// <summary>Makes the mesh's lists of vertices by surface type be built anew when next asked: the meshes here keep no such lists.</summary>
    public static void InvalidateSurfaceLists(DentalBase.IMesh* mesh, bool now)
    {
    }

    // The guide bottom's licence check state (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int aanp;

    // The implant positioning's licence check states (0 not asked yet, 1 being asked or refused, 2 granted): of its teeth and of its forbidden parts.
    public static int nuf;

    public static int hjy;

    // The virtual stump's licence check state (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int vdx;

    /// <summary>Hands the part on as the viewer object it is.</summary>
    public static DentalBaseDotNet.ViewerObject ToothPartToViewerObject(DentalData.ToothPart part)
    {
        return part;
    }

    /// <summary>
    /// Writes the mesh's deformation weights into its texture coordinates (channels as given). The
    /// meshes here hold positions only (the viewer objects keep weights and texture coordinates), so
    /// there is nothing to copy.
    /// </summary>
    public static void StoreDeformationWeightsToTextureCoordinates(DentalBase.IMesh* mesh, int weightChannel, int textureChannel, int coordinate)
    {
    }

    /// <summary>Reads the deformation weights back from the texture coordinates: as above, nothing to copy here.</summary>
    public static void RestoreDeformationWeightsFromTextureCoordinates(DentalBase.IMesh* mesh, int weightChannel, int textureChannel, int coordinate)
    {
    }

    /// <summary>The surface type of a tooth of the number: the stand-in's surface types name no kind of tooth, so None.</summary>
    public static DentalBaseDotNet.SurfaceType GetSurfaceTypeOfTooth(int toothNumber)
    {
        return DentalBaseDotNet.SurfaceType.None;
    }

    /// <summary>Whether the mesh may be a tooth's scan of the surface type: here, whether it has triangles.</summary>
    public static bool IsMeshPlausibleForSurfaceType(DentalBase.IMesh* mesh, DentalBaseDotNet.SurfaceType surfaceType)
    {
        return mesh != null && mesh->TriangleCount > 0;
    }

    /// <summary>The native cancellation token of the operation going on: no native operation runs here, so none (null).</summary>
    public static solveren.threading.Supervisor* GetCancellationToken()
    {
        return null;
    }

    /// <summary>Marks the cervical border of a segmented tooth's mesh with the labels (a kernel algorithm: the mesh stays as it is).</summary>
    public static void MarkCervicalBorderOfMesh(DentalBase.IMesh* mesh, int borderLabel, int aboveLabel, int belowLabel, int option1, int option2, solveren.threading.Supervisor* cancellationToken)
    {
    }

    // The guide bottom extraction's licence check states (0 not asked yet, 1 being asked or refused, 2 granted): of the step and of its moving and static jaw variants.
    public static int aals;

    public static int aant;

    public static int aanu;

    // The guide structures step's licence check states (0 not asked yet, 1 being asked or refused, 2 granted) are ApplicableTeethLicenseCheckState and ForbiddenPartsLicenseCheckState.

    /// <summary>What a failed licence check of the guide structures calls: it reports the missing licence and returns.</summary>
    public static void OnMissingLicense()
    {
        OnDongleCheckFailed();
    }

    /// <summary>The length of the vector (a, b) (the C library's hypot).</summary>
    public static double hypot(double a, double b)
    {
        return Math.Sqrt(a * a + b * b);
    }

    /// <summary>Whether the native attachment component's placement is valid: its flag after its part's jaws (two ints: jaws, valid).</summary>
    public static bool auqj(void* component)
    {
        return component != null && ((int*)component)[1] != 0;
    }

    /// <summary>The jaws the native model part lies on (its first int): 1 upper, 2 lower, 3 both, 0 none.</summary>
    public static int auqi(void* part)
    {
        return part != null ? *(int*)part : 0;
    }

    /// <summary>Destructs the native attachment manager before its memory is freed: it holds nothing of its own here.</summary>
    public static void DestructModelAttachments(void* manager)
    {
    }

    /// <summary>Orders teeth in their rows round the mouth (Tooth.ArchPosition: 18 to 28, then 38 to 48).</summary>
    public static int CompareTeeth(DentalData.Tooth a, DentalData.Tooth b)
    {
        return DentalData.Tooth.ArchPosition(a.ToothNumber).CompareTo(DentalData.Tooth.ArchPosition(b.ToothNumber));
    }

    /// <summary>The three-state licence checks of the backward planning bridge loading (0 not asked, 1 refused or asking, 2 granted).</summary>
    public static int nth;

    public static int nrh;

    /// <summary>The licence flag of the wax-up merge: never granted here.</summary>
    public static bool olt => false;

    /// <summary>Prepares the mesh's surface data for a native operation; the stand-in's meshes need nothing.</summary>
    public static void avib(DentalBase.IMesh* mesh, int flags)
    {
    }

    /// <summary>
    /// The block-out of a tooth or gingiva for its configuration: a kernel step; the stand-in leaves the part
    /// as it is (no result object) and reports success in the info's "rv".
    /// </summary>
    public static void BlockoutProcessorForAnyToothOrGingivaInDifferentConfigurationVariants(object toothInfo)
    {
        toothInfo?.GetType().GetField("rv", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(toothInfo, (DentalBaseDotNet.RetVal?)DentalBaseDotNet.RetVal.OK);
    }

    /// <summary>A native Laplacian mesh deformation state (opaque).</summary>
    public static DentalBase.LaplacianMeshProcessor* CreateLaplacianMeshProcessor()
    {
        return (DentalBase.LaplacianMeshProcessor*)@new((ulong)sizeof(DentalBase.LaplacianMeshProcessor));
    }

    /// <summary>A new empty mesh.</summary>
    public static DentalBase.IMesh* CreateMesh()
    {
        return DentalBase.IMesh.Create(0, 0);
    }

    /// <summary>Makes the mesh a flat square of the size in the XY plane at height z, divided into the given rows and columns of cells (two triangles each).</summary>
    public static void InitializePlaneMesh(DentalBase.IMesh* mesh, float size, int divisionsX, int divisionsY, float z)
    {
        int vertexCount = (divisionsX + 1) * (divisionsY + 1), triangleCount = 2 * divisionsX * divisionsY;
        Marshal.FreeHGlobal((IntPtr)mesh->Vertices);
        Marshal.FreeHGlobal((IntPtr)mesh->Triangles);
        mesh->VertexCount = vertexCount;
        mesh->TriangleCount = triangleCount;
        mesh->Vertices = (double*)Marshal.AllocHGlobal(Math.Max(1, vertexCount) * 3 * sizeof(double));
        mesh->Triangles = (int*)Marshal.AllocHGlobal(Math.Max(1, triangleCount) * 3 * sizeof(int));
        for (int j = 0; j <= divisionsY; j++)
            for (int i = 0; i <= divisionsX; i++)
            {
                int v = j * (divisionsX + 1) + i;
                mesh->Vertices[3 * v] = size * ((double)i / divisionsX - 0.5);
                mesh->Vertices[3 * v + 1] = size * ((double)j / divisionsY - 0.5);
                mesh->Vertices[3 * v + 2] = z;
            }
        int t = 0;
        for (int j = 0; j < divisionsY; j++)
            for (int i = 0; i < divisionsX; i++)
            {
                int a = j * (divisionsX + 1) + i, b = a + 1, c = a + divisionsX + 1, d = c + 1;
                int[] tri = { a, b, d, a, d, c };
                for (int k = 0; k < 6; k++)
                    mesh->Triangles[3 * t + k] = tri[k];
                t += 2;
            }
    }

    /// <summary>Sets up the constrainer for the number of points (all points may move).</summary>
    public static DentalData.ToothChainConstrainer* ConstructToothChainConstrainer(DentalData.ToothChainConstrainer* constrainer, int pointCount)
    {
        constrainer->PointCount = pointCount;
        constrainer->Mask = uint.MaxValue;
        return constrainer;
    }

    public static void DestroyToothChainConstrainer(DentalData.ToothChainConstrainer* constrainer)
    {
    }

    public static void SetConstrainerMask(DentalData.ToothChainConstrainer* constrainer, uint mask)
    {
        constrainer->Mask = mask;
    }

    public static void SetConstrainerFirstWeight(DentalData.ToothChainConstrainer* constrainer, float weight, uint mask)
    {
        constrainer->FirstWeight = weight;
    }

    public static void SetConstrainerSecondWeight(DentalData.ToothChainConstrainer* constrainer, float weight, uint mask)
    {
        constrainer->SecondWeight = weight;
    }

    /// <summary>
    /// Solves for the points' new places within their limits: the kernel's optimisation; the stand-in takes the
    /// limit places as they are (each point moves to its limit, scale factor 1).
    /// </summary>
    public static DentalBaseDotNet.RetVal SolveConstrainer(DentalData.ToothChainConstrainer* constrainer, DentalBase.PointArray* limits, DentalBase.PointArray* results, float* scaleFactors)
    {
        int n = Math.Min(constrainer->PointCount, Math.Min(limits->Count, results->Count));
        for (int i = 0; i < 3 * n; i++)
            results->Coordinates[i] = limits->Coordinates[i];
        for (int i = 0; i < constrainer->PointCount; i++)
            scaleFactors[i] = 1f;
        return DentalBaseDotNet.RetVal.OK;
    }

    /// <summary>The parameter of the jaw curve's point nearest to pt.</summary>
    public static float abkd(DentalBase.xt.xu* curve, DentalBase.yv* pt)
    {
        return DentalBase.xt.xu.NearestParameter(curve, pt);
    }

    /// <summary>Sets the colour from red, green and blue in 0..1 and alpha in 0..255.</summary>
    public static void ykb(DentalBase.ColorRGBA* color, float r, float g, float b, int alpha)
    {
        color->r = (byte)Math.Round(Math.Max(0f, Math.Min(1f, r)) * 255f);
        color->g = (byte)Math.Round(Math.Max(0f, Math.Min(1f, g)) * 255f);
        color->b = (byte)Math.Round(Math.Max(0f, Math.Min(1f, b)) * 255f);
        color->a = (byte)alpha;
    }

    // The licence check states of modules 18 and 2 (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int DongleModule18CheckState;

    public static int DongleModule2CheckState;

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void abortprocess()
    {
        OnDongleCheckFailed();
    }

    /// <summary>The native tooth-to-tooth connector settings (mm): the longest connection, the largest gap between the teeth.</summary>
    public static double ToothToToothMaxConnectionDistance = 1.0;

    public static double ToothToToothMaxDistanceBetweenTeeth = 0.5;

    /// <summary>The native tooth-to-tooth connector switches: debug output, smoothing off.</summary>
    public static bool ToothToToothDebug;

    public static bool ToothToToothDisableSmoothing;

    /// <summary>Hands the tooth-to-tooth connector settings to the native module (kept here).</summary>
    public static void InitToothToToothSettings(double maxConnectionDistance, double maxDistanceBetweenTeeth)
    {
        ToothToToothMaxConnectionDistance = maxConnectionDistance;
        ToothToToothMaxDistanceBetweenTeeth = maxDistanceBetweenTeeth;
    }

    public static void InitToothToToothDebugSettings(bool debug, bool disableSmoothing)
    {
        ToothToToothDebug = debug;
        ToothToToothDisableSmoothing = disableSmoothing;
    }

    /// <summary>Resets the control points the native module keeps with a mesh: the stand-in's meshes keep none.</summary>
    public static void ResetMeshControlPoints(DentalBase.IMesh* mesh)
    {
    }

    /// <summary>What a failed licence check of the provisional crown calls: it reports the missing licence and returns.</summary>
    public static void D_Const_Tail()
    {
        OnDongleCheckFailed();
    }

    // The licence check states of the primary telescope (ywp), the implant planning's delete step (nsg) and the
    // abutment support selection (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int ywp;

    public static int nsg;

    public static int ImplantDongleCheckState;

    /// <summary>What a failed licence check of the abutment support selection calls: it reports the missing licence and returns.</summary>
    public static void ReportMissingDongleModule()
    {
        OnDongleCheckFailed();
    }

    /// <summary>The native tidy-up of a merged post and core's mesh (a native function): the stand-in's mesh stays as it is.</summary>
    public static void anlb(DentalBase.IMesh* mesh)
    {
    }

    // The offset substructure's licence check state under the native module's own name (0 not asked yet, 1 refused, 2 granted).
    public static int yby;
}
