// Stand-in for the CAD host's DentalData.ImplantLibraryManager (loads the parts the implant library's configurations
// name onto a tooth and keeps the tooth's configurations); not the host's code. A configuration's part is read from the
// library file it names (ToothPart reads OBJ, OFF and STL).
using static DentalData.ImplantLibraryUtility;

namespace DentalData
{
    public class ImplantLibraryManager
    {
        public static ImplantLibraryManager Instance { get; } = new ImplantLibraryManager();

        /// <summary>The library file the configuration names for a part of the type; null for a type it has no file for.</summary>
        public static string FileOf(ImplantConfig config, ToothPartType type)
        {
            switch (type)
            {
                case ToothPartType.ImplantForImplantPlanning:
                    return config.SelectedImplantForImplantPlanningFilename;
                case ToothPartType.DummyForImplantPlanning:
                    return config.SelectedDummyForImplantPlanningFilename;
                case ToothPartType.Abutment:
                case ToothPartType.StockAbutment:
                    return config.SelectedStockAbutmentFileName;
                case ToothPartType.AbutmentInterface:
                    return config.SelectedInterfaceFilename;
                case ToothPartType.AbutmentSupport:
                    return config.SelectedAbutmentSupportFilename;
                default:
                    return null;
            }
        }

        /// <summary>The tooth keeps the configuration of the type in its slot (Tooth.ImplantConfigs), for the types it keeps.</summary>
        private static void SetConfigOfTooth(Tooth tooth, ToothPartType type, ImplantConfig config)
        {
            switch (type)
            {
                case ToothPartType.ImplantForImplantPlanning:
                    tooth.ImplantConfigs.ImplantForImplantPlanningConfig = config;
                    break;
                case ToothPartType.Abutment:
                case ToothPartType.StockAbutment:
                    tooth.ImplantConfigs.StockAbutmentConfig = config;
                    break;
                case ToothPartType.AbutmentSupport:
                    tooth.ImplantConfigs.AbutmentSupportConfig = config;
                    break;
                case ToothPartType.AbutmentInterface:
                    tooth.ImplantConfigs.AbutmentInterfaceConfig = config;
                    break;
            }
        }

        /// <summary>
        /// Loads the configuration's part of the type onto the tooth and into the scene (in place of a part of that type the
        /// tooth had) and adds the configuration to the tooth's setup, which gives up the configurations it cannot stand with.
        /// The part loaded is returned.
        /// </summary>
        public ToothPart AddImplantConfigToToothAndSceneAndCheckSetup(ImplantConfig config, ToothPartType type, Tooth tooth, Scene scene)
        {
            var part = new ToothPart(type, scene, FileOf(config, type));
            // The mesh is in the file's coordinates as loaded.
            part.SetMeshData_Matrix4("ImplantMatrixOnFileLoad", DentalBaseDotNet.Matrix4.Identity);
            ToothPart former = tooth[type];
            if (former != null)
                RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(former, tooth, scene);
            tooth.AddPart(part);
            scene?.AddObject(part);
            SetConfigOfTooth(tooth, type, config);
            if (tooth.ImplantConfigSetup == null)
                tooth.ImplantConfigSetup = new ImplantConfigSetup();
            foreach (ImplantConfigSet incompatible in tooth.ImplantConfigSetup.AddConfigToCorrectPositionAndReturnIncompatibleConfigs(new ImplantConfigSet(config, part)))
            {
                if (incompatible.ToothPartLoadedFromThisConfig != null)
                {
                    tooth.RemovePart(incompatible.ToothPartLoadedFromThisConfig);
                    scene?.RemoveObject(incompatible.ToothPartLoadedFromThisConfig);
                }
            }
            return part;
        }

        /// <summary>The part takes the mesh of the new configuration's file (it keeps its placement) and the tooth the configuration; the part is returned.</summary>
        public ToothPart ReplaceConfigAndUpdateToothPart(ImplantConfig config, ToothPart part, Tooth tooth, Scene scene)
        {
            if (part == null)
                return null;
            part.LoadMeshFromFile(FileOf(config, part.PartType));
            SetConfigOfTooth(tooth, part.PartType, config);
            if (tooth.ImplantConfigSetup == null)
                tooth.ImplantConfigSetup = new ImplantConfigSetup();
            tooth.ImplantConfigSetup.CurrentImplantConfigSetup.RemoveAll(s => s.ToothPartLoadedFromThisConfig == part);
            tooth.ImplantConfigSetup.AddConfigToCorrectPositionAndReturnIncompatibleConfigs(new ImplantConfigSet(config, part));
            return part;
        }

        /// <summary>Takes the part off the tooth and out of the scene, with its configuration.</summary>
        public void RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(ToothPart part, Tooth tooth, Scene scene)
        {
            if (part == null)
                return;
            tooth.RemovePart(part);
            scene?.RemoveObject(part);
            tooth.ImplantConfigSetup?.CurrentImplantConfigSetup.RemoveAll(s => s.ToothPartLoadedFromThisConfig == part);
            if (ImplantConfigs.ImplantConfigsSavedInTooth.Contains(part.PartType) && tooth[part.PartType] == null)
                SetConfigOfTooth(tooth, part.PartType, null);
        }

        /// <summary>Takes the configuration off the tooth, with the part loaded from it (off the tooth and out of the scene).</summary>
        public void RemoveImplantConfigAndItsCorrespondingToothPartFromToothAndScene(ImplantConfig config, Tooth tooth, Scene scene)
        {
            if (config == null || tooth.ImplantConfigSetup == null)
                return;
            foreach (ImplantConfigSet set in tooth.ImplantConfigSetup.CurrentImplantConfigSetup.FindAll(s => s.ImplantConfig == config))
            {
                if (set.ToothPartLoadedFromThisConfig != null)
                    RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(set.ToothPartLoadedFromThisConfig, tooth, scene);
                tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Remove(set);
            }
        }
    }
}
