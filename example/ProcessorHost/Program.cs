// The start: does the CAD host's part for one processor or service, as the host does it.
//
//   mono ProcessorHost.exe <ProcessorOrServiceClassName> <case file> [--undo] [--out <dir>] [--model <file>]
//                          [--click <x,y,z> [--key <key>]]
//
// It reads the case, creates the processor by its class name, asks its licence question (the
// processor's own DongleModuleCheckDirect, else its m_DongleModuleID against the activated licence
// modules), finds the applicable teeth, calls PrepareAction and FinalizeAction (which finalizes each
// applicable tooth: FinalizeActionForTooth) (and UndoAction with --undo), and prints the teeth's parts
// afterwards. A service factory is created by its class name too and asked for each service; a
// service of DentalProcessors.Service is handed the teeth. --model names the model file the user
// picks in the step's control (handed to the processor's SetOverrideFilename). --click and --key are
// what the user does in the viewer while the step is open (after PrepareAction).
// Exit codes: 0 done, 1 the processor failed (also in GetApplicableTeeth), 2 wrong call or case, or a class it
// cannot create, 3 licence refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DentalData;
using DentalHelperLib;
using DentalProcessors;
using DentalServices;

namespace ProcessorHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Run(args, Console.Out);
        }

        public static int Run(string[] args, TextWriter output)
        {
            if (args.Length < 2)
            {
                output.WriteLine("usage: ProcessorHost <ProcessorOrServiceClassName> <case file> [--undo] [--out <dir>] [--model <file>]");
                return 2;
            }
            bool undo = args.Contains("--undo");
            int outIndex = Array.IndexOf(args, "--out");
            string outDir = outIndex >= 0 && outIndex + 1 < args.Length ? args[outIndex + 1] : Path.GetTempPath();
            Type type = FindType(args[0]);
            if (type == null)
            {
                output.WriteLine($"No processor or service class named '{args[0]}'.");
                return 2;
            }
            Scene scene;
            try
            {
                CaseFile.ResetSettings();
                scene = CaseFile.Load(args[1]);
            }
            catch (Exception e) when (e is IOException || e is FormatException)
            {
                output.WriteLine($"Cannot read the case: {e.Message}");
                return 2;
            }
            // The host's save function, which the save step calls through SaveSceneProcessor.SaveHandler.
            SaveSceneProcessor.SaveHandler = file =>
            {
                CaseFile.Save(scene.Jaw, file ?? Path.Combine(outDir, scene.Jaw.ProjectName + ".saved.case"));
                return true;
            };
            // The host's services that processors look up.
            DentalConfig.Ioc.DependencyLocator.Register<IEndoCrownService>(new EndoCrownService());
            DentalConfig.Ioc.DependencyLocator.Register<DentalProcessors.Models.Interface.Services.IDentalProcessorFactoryService>(new DentalProcessors.Models.Interface.Services.DentalProcessorFactoryService());
            if (type == typeof(CollisionDetectionService))
                return RunCollisionDetection(scene, output);
            if (type.IsAbstract || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null && type.GetConstructors().Length == 0)
            {
                output.WriteLine($"{type.FullName} cannot be created by its name alone (abstract, or no constructor without arguments): the host creates it from another step.");
                return 2;
            }
            object instance;
            try
            {
                instance = Create(type);
            }
            catch (TypeLoadException e)
            {
                // A class that uses WPF types in its signatures (e.g. a dialog interface) cannot be loaded without WPF.
                output.WriteLine($"{type.FullName} cannot be loaded here (it needs WPF): {e.Message}");
                return 2;
            }
            catch (TargetInvocationException e)
            {
                // Its constructor failed: the host creates it otherwise (e.g. from another step, with its arguments).
                output.WriteLine($"{type.FullName} cannot be created: {e.InnerException?.GetType().Name}: {e.InnerException?.Message}");
                return 2;
            }
            int modelIndex = Array.IndexOf(args, "--model");
            if (modelIndex >= 0 && modelIndex + 1 < args.Length)
                type.GetMethod("SetOverrideFilename", new[] { typeof(string) })?.Invoke(instance, new object[] { Path.GetFullPath(args[modelIndex + 1]) });
            if (instance is IProcessor processor)
            {
                using (processor)
                    return RunProcessor(processor, scene, undo, outDir, output, args);
            }
            if (instance is IDentalServiceFactory factory)
                return RunServiceFactory(factory, output);
            if (type.Namespace == "DentalProcessors.Service")
                return RunToothService(instance, scene, output);
            output.WriteLine($"{type.FullName} is no processor or service factory.");
            return 2;
        }

        /// <summary>
        /// Creates the class as the host does: with its parameterless constructor, else with the
        /// services its constructor asks for, from the host's service locator (the host registers
        /// its crown and bridge information there).
        /// </summary>
        private static object Create(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            DentalConfig.Ioc.DependencyLocator.Register<DentalProcessors.Models.Interface.Services.ICrownAndBridgeInfoService>(new CrownAndBridgeInfoService());
            ConstructorInfo constructor = type.GetConstructors()[0];
            MethodInfo get = typeof(DentalConfig.Ioc.DependencyLocator).GetMethod("GetDependency");
            return constructor.Invoke(constructor.GetParameters().Select(p => get.MakeGenericMethod(p.ParameterType).Invoke(null, null)).ToArray());
        }

        /// <summary>Finds the class as the host does: by its full name, else in the processors' (or their services') namespace.</summary>
        public static Type FindType(string name)
        {
            Assembly processors = typeof(SaveSceneProcessor).Assembly;
            return processors.GetType(name) ?? processors.GetType("DentalProcessors." + name) ?? processors.GetType("DentalProcessors.Service." + name);
        }

        private static int RunProcessor(IProcessor processor, Scene scene, bool undo, string outDir, TextWriter output, string[] args)
        {
            Jaw jaw = scene.Jaw;
            output.WriteLine($"Processor {processor.GetType().FullName} on case {jaw.ProjectName}");
            HashSet<int> activated = DongleChecks.ActivatedModules;
            bool? direct = processor.DongleModuleCheckDirect(activated);
            bool licensed = direct ?? (processor.m_DongleModuleID == 0 || activated.Contains((int)processor.m_DongleModuleID));
            if (!licensed)
            {
                DongleChecks.ReportMissingLicense((int)processor.m_DongleModuleID);
                output.WriteLine(direct.HasValue
                    ? "Refused: the processor's licence check refuses it."
                    : $"Refused: licence module {processor.m_DongleModuleID} is not activated.");
                return 3;
            }
            // Where the user started the step (the part clicked in the viewer).
            if (scene.ObjectsUnderCursor.Count > 0)
                processor.StartLocationInfo = new DentalBaseDotNet.ObjectPartInfo(scene.ObjectsUnderCursor[0].obj);
            int priority = 0;
            try
            {
                processor.ApplicableTeeth = processor.GetApplicableTeeth(jaw.Teeth, ref priority);
            }
            catch (Exception e)
            {
                output.WriteLine($"The processor failed: {e.GetType().Name}: {e.Message}");
                return 1;
            }
            output.WriteLine($"Applicable teeth (priority {priority}): {string.Join(" ", processor.ApplicableTeeth.Select(t => t.ToothNumber))}");
            if (processor.ApplicableTeeth.Count == 0)
            {
                // The host offers no step without applicable teeth.
                output.WriteLine("Not applicable to this case.");
                return 0;
            }
            string before = Describe(jaw);
            try
            {
                processor.PrepareAction();
                // A margin step's control shows the first applicable tooth when the step chose none.
                // It makes the part of the margin it shows when the user accepts it (before the step is finalized).
                if (processor is PreparationMarginProcessor margin && margin.CurrentTooth == null)
                    margin.CurrentTooth = processor.ApplicableTeeth[0];
                if (processor is PreparationMarginProcessor shown && shown.m_PreparationMargin != null)
                    shown.GenerateToothPart(shown.CurrentTooth, shown.m_PreparationMargin, true);
                RunUserPart(processor, scene, args, output);
                // The situation step's control: its button adjusts the teeth (run here, without a watchdog of its own);
                // the minimal thickness step's control has the markers rebuilt.
                (processor as AdjustingSituProcessor)?.ExecuteAdjustingTeeth(null);
                if (processor is MinThicknessProcessor minThickness)
                    minThickness.UpdateThicknessMarker = true;
                // The registration control stores the step's backup before the registration runs.
                (processor as JawRegistrationProcessor)?.UndoActionStoreBackup(false);
                // FinalizeAction finalizes each tooth (the processor base's, or the step's own).
                processor.FinalizeAction();
                processor.MarkProcessorUsed();
                RunHostPart(processor, jaw, outDir, output);
                if (undo)
                {
                    processor.UndoAction();
                    output.WriteLine("Undone.");
                }
            }
            catch (Exception e)
            {
                output.WriteLine($"The processor failed: {e.GetType().Name}: {e.Message}");
                return 1;
            }
            string after = Describe(jaw);
            output.WriteLine(after);
            output.WriteLine(before == after ? "Nothing changed." : "Changed.");
            // The host shows the errors the step collected for its teeth.
            if (processor.ProcessorException?.Error == true)
                output.WriteLine("Errors: " + string.Join("; ", processor.ProcessorException.Reasons));
            foreach (var queued in processor.QueuedToothPartMeshModifiedEvents)
                output.WriteLine($"Mesh-modified event queued for {(queued.Key == null ? "no part" : queued.Key.PartType.ToString())}.");
            return 0;
        }

        /// <summary>
        /// The user in the viewer: --click x,y,z releases the mouse over the part corner nearest to the
        /// point (a step with a no-GUI mode is put in it and hooks the viewer itself; the copy-and-paste
        /// control hands the click on to its step), then --key releases that key.
        /// </summary>
        private static void RunUserPart(IProcessor processor, Scene scene, string[] args, TextWriter output)
        {
            int click = Array.IndexOf(args, "--click");
            if (click < 0 || click + 1 >= args.Length)
                return;
            var viewer = (DentalBaseDotNet.Viewer)scene;
            PropertyInfo noGuiMode = processor.GetType().GetProperty("NoGUIMode");
            if (noGuiMode != null)
                noGuiMode.SetValue(processor, true);
            else if (processor is CopyAndPasteToothProcessor copy)
                viewer.OnMouseUpObject += copy.OnOnMouseUpObject;
            double[] c = args[click + 1].Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var point = new DentalBaseDotNet.Vec3(c[0], c[1], c[2]);
            var spot = scene.Jaw.AllParts.Where(p => p.TriangleCount > 0)
                .SelectMany(p => p.GetVerticesInWorld().Select((v, i) => new { Part = p, Corner = v, Index = i }))
                .OrderBy(x => (x.Corner - point).Length).First();
            viewer.MouseUpOnObject(new DentalBaseDotNet.ObjectPartInfo(spot.Part, true, spot.Corner, DentalBaseDotNet.Vec3.NaN, spot.Index, -1));
            output.WriteLine($"Clicked {spot.Part.PartType} at {spot.Corner}.");
            int key = Array.IndexOf(args, "--key");
            if (key >= 0 && key + 1 < args.Length)
            {
                viewer.KeyUp((System.Windows.Forms.Keys)Enum.Parse(typeof(System.Windows.Forms.Keys), args[key + 1]));
                output.WriteLine($"Key {args[key + 1]} released.");
            }
        }

        /// <summary>What the host (or the processor's control) does with a step's result.</summary>
        private static void RunHostPart(IProcessor processor, Jaw jaw, string outDir, TextWriter output)
        {
            if (processor is SaveSceneProcessor)
            {
                string proposed = Path.Combine(outDir, jaw.ProjectName + ".saved.case");
                string file = SaveSceneProcessor.GetCustomBackupFileNameHandler?.Invoke(jaw, proposed) ?? proposed;
                bool saved = SaveSceneProcessor.SaveHandler(file);
                output.WriteLine(saved ? $"Scene saved to {file}." : "The scene was not saved.");
            }
            else if (processor is InsertionDirectionProcessor insertion)
            {
                foreach (Tooth t in processor.ApplicableTeeth)
                    output.WriteLine($"Insertion axis of tooth {t.ToothNumber}: {(insertion.IsAxisInsertionDefined(t) ? insertion.GetAxisInsertion(t).ToString() : "none")}");
            }
            else if (processor is IAdjustingOcclusionsProcessor occlusions)
            {
                // The step's control: it has the step find the jaw of the restorations (a member of the
                // step's class, not of its interface), then the user adjusts the occlusion and adapts the
                // restorations to their neighbours.
                (processor as AdjustingOcclusionsProcessor)?.InitAdaptRestorationsOnUpper();
                if (occlusions.adjustingToOcclusionsIsExecutable)
                {
                    occlusions.AutoAdjustOcclusions(false);
                    output.WriteLine($"Occlusion adjusted on the {(occlusions.isAdaptRestorationsOnUpper(false) ? "upper" : "lower")} jaw.");
                }
                if (occlusions.adjustingToNeighborsIsExecutable)
                    output.WriteLine($"Adapted to the neighbours: {string.Join(" ", occlusions.AdaptApproximal(false, true, false).Select(p => $"{p.PartType} of {p.ToothNumberString}"))}.");
            }
            else if (processor is ExportToothPartProcessor export)
            {
                Directory.CreateDirectory(outDir);
                foreach (Tooth t in processor.ApplicableTeeth)
                    foreach (ToothPart part in t.Parts)
                    {
                        string file = Path.Combine(outDir, $"{jaw.ProjectName}.{t.ToothNumber}.{part.PartType}.stl");
                        export.SaveMesh(part, file);
                        output.WriteLine($"Exported {part.PartType} of tooth {t.ToothNumber} to {file}.");
                    }
            }
            else if (processor is CloudBackendCrownGenerationProcessor)
            {
                // The host sends the teeth the step marked to the cloud backend; the local crown step skips them.
                foreach (Tooth t in processor.ApplicableTeeth)
                    if (processor.GetPartForInput(t)?.GetMeshData_Int("CloudCrownGenerationSkipCrownGenerationProcessor_" + t.ToothNumber) == 1
                        || t.GetPartByType(processor.GetModifiedParts())?.GetMeshData_Int("CloudCrownGenerationSkipCrownGenerationProcessor") == 1)
                        output.WriteLine($"Crown of tooth {t.ToothNumber} handed to the cloud backend.");
            }
            else if (processor is JawRegistrationProcessor registration)
            {
                // The registration control shows which scans were registered onto which.
                output.WriteLine($"Registration: {string.Join(", ", registration.CurrentFromParts.Select(p => p.PartType))} onto {string.Join(", ", registration.CurrentToParts.Select(p => p.PartType))}.");
                foreach (ToothPart p in registration.CurrentFromParts)
                    output.WriteLine($"  {p.PartType}: {(p.IsUnregistered == true ? "unregistered" : "registered")}, file {Path.GetFileName(p.FileName)}");
            }
            else if (processor is MeshEditProcessor meshEdit)
            {
                // The mesh editor's control edits these parts.
                output.WriteLine("Parts to edit: " + string.Join(", ", meshEdit.GetAllPartsToModify(false).Select(p => p.PartType).Distinct()) + ".");
            }
            else if (processor is MultiDieRegistrationProcessor multiDie && multiDie.ExtraMultiDieScan != null)
            {
                // The registration control places the multi-die scan onto the jaw scan.
                output.WriteLine($"Multi-die scan to register: {Path.GetFileName(multiDie.ExtraMultiDieScan.FileName)}, dies of teeth {string.Join(" ", multiDie.ExtraMultiDieScanTeethBeforeProcessor.Select(t => t.ToothNumber))}.");
            }
            else if (processor is ReviewScanDataProcessor review)
            {
                // The review control offers the follow-up steps that apply.
                output.WriteLine("Steps offered: " + (review.ProcessorsToDisplay.Count == 0 ? "none" : string.Join(", ", review.ProcessorsToDisplay.Select(p => p.Type.Name))) + ".");
            }
            else if (processor is MultiToothSegmentationProcessor segmentation)
            {
                // The segmentation control shows the margin of each segmented tooth.
                foreach (Tooth t in processor.ApplicableTeeth)
                {
                    var margin = segmentation.GetOrCreateSegmentedMarginDrawingInterface(t, jaw.Scene.Viewer, true, false);
                    if (margin != null)
                        output.WriteLine($"Margin of tooth {t.ToothNumber}: {margin.ControlPointCount} points.");
                }
            }
            else if (processor is MergePartsProcessor merge)
            {
                // The merge control: it stores the step's backup, shows the bridges to merge and has the step's worker merge each tooth that is in no bridge.
                merge.UndoActionStoreBackup(false);
                List<ToothList> bridges = merge.FindBridgesToMerge(processor.ApplicableTeeth, false) ?? new List<ToothList>();
                foreach (ToothList bridge in bridges)
                    output.WriteLine("Bridge to merge: " + string.Join(" ", bridge.Select(t => t.ToothNumber)) + ".");
                foreach (Tooth t in processor.ApplicableTeeth.Where(t => !bridges.Any(b => b.Contains(t))))
                    merge.InvokeRunInternalOnSingleTooth(t);
            }
            else if (processor is ProductionBlankProcessor blanks)
            {
                // The processor's control places one production blank around each production unit.
                foreach (List<ToothPart> unit in blanks.GetProductionUnits())
                    output.WriteLine("Production unit: " + string.Join(", ", unit.Select(p => $"{p.PartType} of tooth {string.Join("/", p.Teeth.Select(t => t.ToothNumber))}")));
            }
        }

        private static int RunServiceFactory(IDentalServiceFactory factory, TextWriter output)
        {
            output.WriteLine($"Service factory {factory.GetType().FullName}");
            foreach (MethodInfo create in typeof(IDentalServiceFactory).GetMethods())
            {
                try
                {
                    object service = create.Invoke(factory, null);
                    output.WriteLine($"{create.Name}: {(service == null ? "none" : service.GetType().Name)}");
                }
                catch (TargetInvocationException e)
                {
                    output.WriteLine($"{create.Name}: {e.InnerException.GetType().Name}: {e.InnerException.Message}");
                }
            }
            (factory as IDisposable)?.Dispose();
            return 0;
        }

        /// <summary>
        /// A service that processors hand the teeth on to: each of its own public methods that takes a
        /// tooth (called for every tooth) or the list of teeth first is called, the other arguments
        /// left at their defaults; the teeth's parts are printed afterwards.
        /// </summary>
        private static int RunToothService(object service, Scene scene, TextWriter output)
        {
            output.WriteLine($"Service {service.GetType().FullName} on case {scene.Jaw.ProjectName}");
            string before = Describe(scene.Jaw);
            foreach (MethodInfo method in service.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 0 || (parameters[0].ParameterType != typeof(Tooth) && parameters[0].ParameterType != typeof(List<Tooth>)))
                    continue;
                object[] args = parameters.Select(p => p.ParameterType.IsValueType && Nullable.GetUnderlyingType(p.ParameterType) == null ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                try
                {
                    foreach (object teeth in parameters[0].ParameterType == typeof(Tooth) ? scene.Jaw.Teeth.Cast<object>() : new object[] { scene.Jaw.Teeth.ToList() })
                    {
                        args[0] = teeth;
                        method.Invoke(service, args);
                    }
                    output.WriteLine($"{method.Name}: done");
                }
                catch (TargetInvocationException e)
                {
                    output.WriteLine($"{method.Name}: {e.InnerException.GetType().Name}: {e.InnerException.Message}");
                    return 1;
                }
            }
            string after = Describe(scene.Jaw);
            output.WriteLine(after);
            output.WriteLine(before == after ? "Nothing changed." : "Changed.");
            return 0;
        }

        /// <summary>
        /// The collision check as the implant planning steps make and ask it (every check on): the parts
        /// found colliding, those not acceptable, and how the planning is judged.
        /// </summary>
        private static int RunCollisionDetection(Scene scene, TextWriter output)
        {
            Jaw jaw = scene.Jaw;
            output.WriteLine($"Service {typeof(CollisionDetectionService).FullName} on case {jaw.ProjectName}");
            var service = new CollisionDetectionService(jaw, scene, true, true, true, true);
            Func<IEnumerable<ToothPart>, string> names = parts => string.Join(", ", parts.Distinct().Select(p => $"{p.PartType} of {p.ToothNumberString}"));
            output.WriteLine($"Colliding: {names(CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene))}");
            output.WriteLine($"Unacceptable: {names(service.GetUnacceptableCollisions())}");
            output.WriteLine($"Result: {CollisionDetectionService.GetCollisionDetectionResult(jaw, scene, ToothPartTypeCollection.TestForCollisionsInImplantPlanning)}");
            return 0;
        }

        /// <summary>Each tooth with its reconstruction and its parts (type, vertices, triangles).</summary>
        public static string Describe(Jaw jaw)
        {
            var lines = new List<string>();
            foreach (Tooth t in jaw.Teeth)
            {
                lines.Add($"Tooth {t.ToothNumber} ({t.ReconstructionType}):");
                foreach (ToothPart p in t.Parts)
                    lines.Add($"  {p.PartType}: {p.VertexCount} vertices, {p.TriangleCount} triangles{Centre(p)}{(p.Visible ? "" : ", hidden")}");
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>The mean of the part's mesh corners (where its mesh moves show), and whether the part is placed elsewhere by its matrix.</summary>
        private static unsafe string Centre(ToothPart p)
        {
            DentalBase.IMesh* mesh = p.GetMesh();
            if (mesh == null || mesh->VertexCount == 0)
                return "";
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < mesh->VertexCount; i++)
            {
                x += mesh->Vertices[3 * i];
                y += mesh->Vertices[3 * i + 1];
                z += mesh->Vertices[3 * i + 2];
            }
            int n = mesh->VertexCount;
            bool moved = p.MatrixToWorld.ToString() != DentalBaseDotNet.Matrix4.Identity.ToString();
            return FormattableString.Invariant($", centre ({x / n:0.###}, {y / n:0.###}, {z / n:0.###})") + (moved ? ", moved" : "");
        }
    }
}
