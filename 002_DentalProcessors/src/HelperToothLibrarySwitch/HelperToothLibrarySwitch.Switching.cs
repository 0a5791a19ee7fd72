using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Media3D;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalProcessors;
using JawModelingToothReplacement;
using static DentalConfig.ConfigBase;

namespace HelperToothLibrarySwitch
{
    /// <summary>  
    /// 
    /// Notes:
    /// 
    /// General: This processor / helper is introduced as "it's the first one".
    /// It therefore doesn't depend on a toothmodel process or call any previous processing
    /// stuff anywhere in the code.
    /// 
    /// It mainly focuses on a clear starting point for that processing and not to crash.
    /// Therefore it mainly focuses on the starting conditions of the function calls
    /// and assumes that those have already been prepared correctly.
    /// 
    /// </summary>
    public partial class HelperToothLibrarySwitch : IDisposable
    {
              
        // prototype stuff
        public int m_PrototypeVersion_SingleToothSwitch;
        public int m_PrototypeVersion_BridgeToothSwitch;
        // debug stuff
        public bool m_debug_KeepAllLoadedTeeth;
        public int m_debug_IndividualToothSwitchVersion;
        public List<ToothPart> m_debug_LoadedTeeth;
        public List<BoxObject> m_debug_RefBBTeethInScene;

        /// <summary>
        /// NonSerialized applies only to m_Scene, not to the fields below it.
        /// </summary>
        [NonSerialized]
        private Scene m_Scene;
        private HelperToothLibrarySwitch_Mode m_ToothLibrarySwitchMode;
        /// <summary>
        /// Never set in the code shown here, so it stays null, which the loader handles like false.
        /// </summary>
        private bool? OrthoPlanningMode;
        private bool m_UseInfluencingTeeth;
        private bool m_UseFrontTwoIncisorsAsReference;
        private ToothLibraryBowInfo m_genericLibBowInfo;
        private ToothLibraryBowInfo m_currentLibBowInfo;
        private ToothLibraryBowInfo m_newLibBowInfo;

        public HelperToothLibrarySwitch(Scene scene)
        {
            // init params
            m_Scene = scene;

            // Default mode. Setting None makes SwitchToothLibrary do nothing.
            m_ToothLibrarySwitchMode        = HelperToothLibrarySwitch_Mode.AsLoadCustomToothmodelProcessor;
            m_UseInfluencingTeeth           = false;
            m_UseFrontTwoIncisorsAsReference= false;

            // mainly debug stuff
            m_debug_LoadedTeeth             = null;
            m_debug_RefBBTeethInScene       = null;
            m_debug_KeepAllLoadedTeeth      = false;
            m_PrototypeVersion_SingleToothSwitch    = 4;
            m_PrototypeVersion_BridgeToothSwitch    = 2;

            m_genericLibBowInfo  = null;
            m_currentLibBowInfo  = null;
            m_newLibBowInfo      = null;
        }
        private void DisposeManagedResources()
        {
            if (m_debug_RefBBTeethInScene != null)
            {
                foreach (BoxObject bo in m_debug_RefBBTeethInScene)
                {
                    // Detached from the viewer before disposal, so a viewer torn down with the
                    // scene is not left holding the box.
                    if (bo.IsAddedToViewer == true)
                    {
                        bo.IsAddedToViewer = false; // scene desconstructor might call viewer destructor
                    }
                    bo?.Dispose();
                }

            }

        }
        private void DisposeUnmanagedResources()
        {
            // conform with IDispose pattern
        }        
        /// <summary>
        /// U1 marshals the bool as a single byte for the C++/CLI caller. This always reports
        /// success.
        /// </summary>
        [return:MarshalAs(UnmanagedType.U1)]
        public bool InitHelper(List<ToothPart> applicableToothParts)
        {
            // does currently nothing...
            return true;
        }
        /// <summary>
        /// With mode None nothing runs and no event lock is taken. Otherwise OnChanged events of
        /// the given teeth are held back while the switch runs.
        /// </summary>
        public void SwitchToothLibrary(List<Tooth> applicableTeethToConsider, List<ToothPart> referenceTPsInScene, string switchToLibName)
        {
            // set off the raiseOnChangedEvents for teeth to consider...
            Tooth.RaiseOnChangedEventLock freeze_raise_onchanged_events = null;

            if (m_ToothLibrarySwitchMode != HelperToothLibrarySwitch_Mode.None)
            {

                using (freeze_raise_onchanged_events = new Tooth.RaiseOnChangedEventLock(applicableTeethToConsider))
                {
                    // Unknown modes fall through silently, but the queued events are still raised.
                    switch (m_ToothLibrarySwitchMode)
                    {
                        case HelperToothLibrarySwitch_Mode.AsLoadCustomToothmodelProcessor:
                            SwitchLibrary_LoadAsCustomToothmodelProcessor(applicableTeethToConsider, referenceTPsInScene, switchToLibName);
                            break;
                        case HelperToothLibrarySwitch_Mode.EachIndividualBridgeSeparately:
                            SwitchLibrary_ForEachIndividualBridgeSeparately(applicableTeethToConsider, referenceTPsInScene, switchToLibName);
                            break;
                        case HelperToothLibrarySwitch_Mode.FitEachIndividualToothSeparately:
                            SwitchLibrary_FitEachIndividualToothSeparately(applicableTeethToConsider, referenceTPsInScene, switchToLibName);
                            break;
                        default:
                            break;

                    }
                    // Queued events are raised inside the using block, before the lock is
                    // disposed. If a switch routine throws, this call is skipped and only the
                    // lock's Dispose runs.
                    if (freeze_raise_onchanged_events != null)
                        freeze_raise_onchanged_events.DestroyAndRaiseOnChangedEventQueue(); // raise events in here

                }
            }
        }
        public HelperToothLibrarySwitch_Mode ToothLibrarySwitchMode
        {
            get { return m_ToothLibrarySwitchMode; }
            set { m_ToothLibrarySwitchMode = value; }

        }
        public void PrototypeVersion_SingleToothSwitch(int v)
        {
            m_PrototypeVersion_SingleToothSwitch = v;

        }
        public void PrototypeVersion_BridgeToothSwitch(int v)
        {
            m_PrototypeVersion_BridgeToothSwitch = v;

        }
        public bool UseInfluencingTeeth
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_UseInfluencingTeeth; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { m_UseInfluencingTeeth = value; }

        }
        public bool UseFrontTwoIncisorsAsReference
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_UseFrontTwoIncisorsAsReference; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { m_UseFrontTwoIncisorsAsReference = value; }

        }

        /// <summary>
        /// Removes every kept debug part from the scene and drops the list. If there is no scene,
        /// the list stays as it is.
        /// </summary>
        public void Debug_ClearAllLoaddedTeeth()
        {
            if (m_debug_LoadedTeeth != null && m_Scene != null)
            {
                for (int i = 0; i < m_debug_LoadedTeeth.Count; i++)
                {
                    ToothPart tp = m_debug_LoadedTeeth[i];
                    m_Scene.RemoveObject(tp, true);
                }

                m_debug_LoadedTeeth = null;
            }

        }
        public void Debug_KeepAllLoadedTeeth([MarshalAs(UnmanagedType.U1)] bool keepItOrNot)
        {
            m_debug_KeepAllLoadedTeeth = keepItOrNot;

        }
        public void Debug_IndividualToothSwitchVersion(int v)
        {
            m_debug_IndividualToothSwitchVersion = v;

        }
        /// <summary>
        /// Markers are radius-0.3 spheres: 00 red, 01 green, 10 blue, 11 aqua, 20 yellow, 21
        /// bisque. They are not stored in m_debug_RefBBTeethInScene, so Dispose does not remove
        /// them. A null viewer shows nothing.
        /// </summary>
        public void Debug_ShowReferencePoints(Viewer v, Vec3 refP00, Vec3 refP01, Vec3 refP10, Vec3 refP11, Vec3 refP20, Vec3 refP21)
        {
            if (v != null)
            {
                // show the reference points, each in a different color
                SphereObject ref00Point = new SphereObject(v, refP00, 0.3, false);
                ref00Point.ColorAmbient = Color.Red;
                ref00Point.SetColorDiffuseAndSpecular(Color.Red);
                ref00Point.ColorShininess = 1;
                ref00Point.Opacity = 1;
                // Kept out of mouse picking so the markers do not get in the way of selecting
                // teeth.
                ref00Point.IsMouseCollider = MouseColliderState.NotInMouseCollider;
                ref00Point.IsAddedToViewer = true;
                ref00Point.Visible = true;

                SphereObject ref01Point = new SphereObject(v, refP01, 0.3, false);
                ref01Point.ColorAmbient = Color.Green;
                ref01Point.SetColorDiffuseAndSpecular(Color.Green);
                ref01Point.ColorShininess = 1;
                ref01Point.Opacity = 1;
                ref01Point.IsMouseCollider = MouseColliderState.NotInMouseCollider;
                ref01Point.IsAddedToViewer = true;
                ref01Point.Visible = true;

                SphereObject ref10Point = new SphereObject(v, refP10, 0.3, false);
                ref10Point.ColorAmbient = Color.Blue;
                ref10Point.SetColorDiffuseAndSpecular(Color.Blue);
                ref10Point.ColorShininess = 1;
                ref10Point.Opacity = 1;
                ref10Point.IsMouseCollider = MouseColliderState.NotInMouseCollider;
                ref10Point.IsAddedToViewer = true;
                ref10Point.Visible = true;

                SphereObject ref11Point = new SphereObject(v, refP11, 0.3, false);
                ref11Point.ColorAmbient = Color.Aqua;
                ref11Point.SetColorDiffuseAndSpecular(Color.Aqua);
                ref11Point.ColorShininess = 1;
                ref11Point.Opacity = 1;
                ref11Point.IsMouseCollider = MouseColliderState.NotInMouseCollider;
                ref11Point.IsAddedToViewer = true;
                ref11Point.Visible = true;

                SphereObject ref20Point = new SphereObject(v, refP20, 0.3, false);
                ref20Point.ColorAmbient = Color.Yellow;
                ref20Point.SetColorDiffuseAndSpecular(Color.Yellow);
                ref20Point.ColorShininess = 1;
                ref20Point.Opacity = 1;
                ref20Point.IsMouseCollider = MouseColliderState.NotInMouseCollider;
                ref20Point.IsAddedToViewer = true;
                ref20Point.Visible = true;

                SphereObject ref21Point = new SphereObject(v, refP21, 0.3, false);
                ref21Point.ColorAmbient = Color.Bisque;
                ref21Point.SetColorDiffuseAndSpecular(Color.Bisque);
                ref21Point.ColorShininess = 1;
                ref21Point.Opacity = 1;
                ref21Point.IsMouseCollider = MouseColliderState.NotInMouseCollider;
                ref21Point.IsAddedToViewer = true;
                ref21Point.Visible = true;

            }

        }

        /// <summary>
        /// A null part or a part without a tooth is never a pontic. Otherwise IsPontic decides,
        /// unless it says no.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ConsiderAsRealPontic(ToothPart tp)
        {
            if (tp != null && tp.Tooth != null)
            {
                Tooth tooth = tp.Tooth;
                bool isPontic = LoadToothmodelProcessor.IsPontic(tooth, false);
                if (isPontic == false)
                {
                    // if it's an implant consider it to be pontic (crowns/bridges mostly)
                    if (tooth.ReconstructionType == ReconstructionType.ReconstructionImplant ||
                        tooth.ReconstructionType == ReconstructionType.ReconstructionOral ||
                        tooth.ReconstructionType == ReconstructionType.ReconstructionTooth ||
                        tooth.ReconstructionType == ReconstructionType.ReconstructionTooth2) 
                    {
                        // For these reconstruction types an UNKNOWN implant state also counts, so
                        // missing implant information leans toward treating the tooth as a pontic.
                        isPontic = tooth.ImplantType == ImplantType.IMPLANT_YES || tooth.ImplantType == ImplantType.IMPLANT_UNKNOWN;                        
                    }
                }
                return isPontic;
            }

            return false;
        }
        /// <summary>
        /// Builds a fresh Tooth per ModelTooth number, in the bow's order, so the result is
        /// index-aligned with toothBow.ModelTeeth. Returns null if any argument is null or loading
        /// fails.
        /// </summary>
        static public List<ToothPart> LoadAndPlace_WholeToothBow(ToothBow toothBow, string libName, Scene scene, bool? OrthoPlanningMode)
        {
            if (toothBow != null && libName != null && scene != null)
            { 
                // do it for all the teeth in a list of Tooth (where ToothBow is only a container)
                List<Tooth> teethInJaw = new List<Tooth>();
                foreach (ModelTooth mt in toothBow.ModelTeeth)
                {
                    Tooth tooth = new Tooth(mt.Number);
                    teethInJaw.Add(tooth);

                }
                return HelperToothLibrarySwitch.LoadAndPlace_CorrespondingToothParts(teethInJaw, toothBow, libName, scene, OrthoPlanningMode);
         
            }

            return null;
        }

        static public List<ToothPart> LoadAndPlace_CorrespondingToothParts(List<Tooth> teethInJaw, ToothBow toothBow, string libName, Scene scene, bool? OrthoPlanningMode)
        {
            if (teethInJaw != null && toothBow != null && libName != null && scene != null)
            {
                // start by loading all the models (only attach to the scene in here, so we can later check bounding boxes, transformations etc.)
                List<ToothPart> loadedTPs = LoadFromFileLibraryModelForTeeth(teethInJaw, libName, scene, OrthoPlanningMode);
                if (loadedTPs == null)
                {
                    return null;
                }
                // On a missing, locked or invalid model the loader removes the parts it already
                // added and returns an empty list, not null, so a count mismatch is how such a
                // failure shows up here. An empty teethInJaw gives two empty lists and returns an
                // empty result.
                if (teethInJaw.Count != loadedTPs.Count)
                {
                    return null;
                }

                // place them individually with the specific ToothBow transformation
                for (int i = 0; i < teethInJaw.Count; i++)
                {
                    Tooth tooth = teethInJaw[i];
                    // Each part is placed with the transform of its own tooth from the bow, and
                    // its axes are then stored as mesh data.
                    LoadToothmodelProcessor.PlaceBowModel(loadedTPs[i], tooth, toothBow, false);

                    loadedTPs[i].SetMeshData_Direction("OcclusalDirection", loadedTPs[i].AxisOcclusal, true, true);
                    loadedTPs[i].SetMeshData_Direction("MesialDirection", loadedTPs[i].AxisMesial, true, true);
                }

                return loadedTPs;
            }

            return null;
        }
        /// <summary>
        /// All or nothing: either every tooth gets a loaded part, index-aligned with teeth, or the
        /// list comes back empty with the parts loaded so far removed from the scene. Null
        /// arguments return null instead.
        /// </summary>
        static public List<ToothPart> LoadFromFileLibraryModelForTeeth(List<Tooth> teeth, string libName, Scene scene, bool? OrthoPlanningMode)
        {
            if (teeth != null && scene != null && libName != null)
            {
                List<ToothPart> toAttachToScene = new List<ToothPart>();

                foreach (Tooth tooth in teeth)
                {
                    // get the ToothModel
                    string fileName = LoadToothmodelProcessor.GetDefaultModelFilename(tooth, tooth.ToothNumber, libName);

                    // One missing model file aborts the whole batch, not just this tooth.
                    if (System.IO.File.Exists(fileName) == false)
                    {
                        //Remove and destroy all the ToothParts that were added when we a library model is missing
                        SolverenMessageBox.Show(ConfigBase.Translation["MissingModelFile"] + " : " + fileName + "\n");

                        foreach (ToothPart tp in toAttachToScene)
                        {
                            scene.RemoveObject(tp, true);
                        }
                        toAttachToScene.Clear();

                        return toAttachToScene;
                    }

                    // Pontic teeth load as ImplantPlanRestorationToothModel, all others as
                    // InitialToothModel. The ortho variant is used only when OrthoPlanningMode is
                    // exactly true, so null behaves like false.
                    ToothPartType loaderType = LoadToothmodelProcessor.IsPontic(tooth, true) ? ToothPartType.ImplantPlanRestorationToothModel : ToothPartType.InitialToothModel;
                    ToothPartType myType = loaderType;
                    if (OrthoPlanningMode == true)
                    {
                        myType = ToothPartTypeCollection.GetOrthoPlanRestorativeToothModelTypeFromInitialModelType(loaderType);
                    }

                    ToothPart tp2 = null;
                    // Only ToothLibraryLockedException is caught here. Any other exception from
                    // the loader propagates out of this method.
                    try
                    {
                        tp2 = LoadToothmodelProcessor.LoadLibraryModelFromFile(myType, scene, fileName, tooth.ToothNumber);
                    }
                    catch (ToothLibraryLockedException)
                    {
                        SolverenMessageBox.Show(DentalConfig.ConfigBase.Translation["LibraryLocked"] + ": " + fileName + "\n");
                        foreach (ToothPart tp in toAttachToScene)
                        {
                            scene.RemoveObject(tp, true);
                        }
                        toAttachToScene.Clear();

                        return toAttachToScene;
                    }

                    // A null result from the loader is reported as an invalid model file and
                    // handled like the other failures.
                    if (tp2 == null)
                    {
                        SolverenMessageBox.Show(DentalConfig.ConfigBase.Translation["InvalidModelFile"] + " : " + fileName + "\n");
                        foreach (ToothPart tp in toAttachToScene)
                        {
                            scene.RemoveObject(tp, true);
                        }
                        toAttachToScene.Clear();

                        return toAttachToScene;
                    }

                    // set initial data of the loaded model
                    tp2.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Identity);
                    tp2.SetMeshData_OBox3("ToothModelInitialOBox3", tp2.BoundingBoxO_XY);
                    tp2.SetMeshData_Double("ToothModelInitialExtendsX", tp2.BoundingBox.Extends.GetX());
                    tp2.SetMeshData_Double("ToothModelInitialExtendsY", tp2.BoundingBox.Extends.GetY());
                    tp2.SetMeshData_Double("ToothModelInitialExtendsZ", tp2.BoundingBox.Extends.GetZ());

                    // store some stuff that is useful while moving it (mostly for debug before final move)
                    tp2.SetMeshData_String("ToothModelFileName", tp2.FileName);
                    tp2.SetMeshData_HashSHAFromFile(fileName, "ToothModelFileHashSHA", false, false);

                    // Loaded models are shown semi-transparent, and temporary implants even more
                    // so.
                    tp2.Opacity = 0.6f;
                    if (tooth.ReconstructionType == ReconstructionType.ReconstructionTemporaryImplant)
                    {
                        tp2.Opacity = 0.2f;
                    }

                    // add the loaded ToothPart, to the list that is on loan to be removed if anything
                    // is going wrongly with the library.
                    toAttachToScene.Add(tp2);
                }

                return toAttachToScene;
            }

            return null;
        }
        /// <summary>
        /// Returns null if the library has no bow directory or the tooth is null, but throws if the
        /// bow file itself cannot be loaded.
        /// </summary>
        static public ToothBow GetToothBow(string newlibName, Tooth toothInJaw)
        {
            string archTypesDir = LoadToothmodelProcessor.GetBowDirectory(newlibName);

            if (archTypesDir == null)
            {
                return null;
            }

            if (toothInJaw == null)
            {
                return null;
            }

            // Quadrants 3 and above select the lower jaw, all others the upper jaw. The file name
            // is appended without a separator, so the directory string must already end with one.
            if (toothInJaw.Quadrant >= 3)
            {
                archTypesDir = archTypesDir + "lowerjaw.xml";
            }
            else
            {
                archTypesDir = archTypesDir + "upperjaw.xml";
            }
            ToothBow newLibWholeBow = ToothBow.LoadFromFile(archTypesDir);

            if (newLibWholeBow == null)
            {
                throw new ToothProcessorException("Load/missing bow error: " + archTypesDir);
            }

            return newLibWholeBow;

        }
        /// <summary>
        /// Each part goes in as a one-element tuple, so every tooth is checked on its own. The
        /// per-tooth results are not collected. A null or empty list does nothing.
        /// </summary>
        static public void CheckAndMarkIfRequired_TeethBelowCervical(List<ToothPart> tps)
        {
            if (tps != null)
            {
                if (tps.Count > 0)
                {
                    List<Tuple<ToothPart>> ranges = new List<Tuple<ToothPart>>();
                    foreach (ToothPart tp in tps)
                    {
                        ranges.Add(new Tuple<ToothPart>(tp));
                    }
                    // run it on them as independents (only the tooth is used)
                    Func<ToothPart, bool> fToothBelowCervical = CheckAndMarkIfRequired_ToothBelowCervical;
                    IProcessor.RunFunctionOnObjects1<ToothPart, bool>(ranges, fToothBelowCervical);
                }
            }
        }
        /// <summary>
        /// Returns false, and changes nothing, if any argument is null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool FitEachIndividualToothInToothBowOld1(ToothPart tpInScene, ToothLibraryBowInfo tpInSceneLibBowInfo, ToothPart newLibTP, ToothLibraryBowInfo newLibTPBowInfo)
        {
            // do this if required for the teeth which are loaded...
            if (tpInScene != null && tpInSceneLibBowInfo != null && newLibTP != null && newLibTPBowInfo != null)
            {
                // Assume the same name for bow and model.
                //
                // This works as following:
                // - you go back to the basic pose (bow is coordinate system origin, centered at coordinate system origin as well...)
                // - you place the models in the basic pose
                // - you transfer them from the generic basic shape to the user defined one
                // - you transfer them back from there to the coordinate system origin (bow is at the/coordinate system origin by default)
                // - you place them back individually as they were before (using again the not changed version individual transformations)

                // so for the prototype:
                // - have the scene free of any other occlusion relevant part...
                // - very same transformation for lib teeth model as for the generic teeth model (always have them comparable and transferable)

                // src ToothBow must be generic
                // Later on we might support arbitrary ToothBows (using scaling as well - but not as a priority)

                Matrix4 invSceneMatrix = tpInScene.MatrixToWorld;
                invSceneMatrix = invSceneMatrix.Inverse();

                Matrix4? testTpInSceneBowMatrix = tpInScene.GetMeshData_Matrix4("ToothModelBowMatrix");

                // now use the toothbow of the tooth in scene
                Matrix4 tpInSceneBowMatrix = (testTpInSceneBowMatrix == null ? Matrix4.Identity : (Matrix4)testTpInSceneBowMatrix);
                tpInSceneBowMatrix = tpInSceneBowMatrix.Inverse();

                Tooth tpInSceneTooth = tpInScene.Tooth;
                // Created once and then cached, so its jaw is fixed by the quadrant of the first
                // tooth passed in. Later teeth of the other jaw reuse it.
                if (m_genericLibBowInfo == null)
                {
                    // always set the generic one?
                    byte isLower = (tpInSceneTooth.Quadrant >= 3 ? (byte)1 : (byte)0);
                    ToothLibraryBowInfo newGenericBowInfo = new ToothLibraryBowInfo(m_Scene, "generic", isLower != 0, OrthoPlanningMode);
                    m_genericLibBowInfo = newGenericBowInfo;
                    m_genericLibBowInfo.Init(false);
                }


                // we are assuming only one lib is loaded in total...
                // we could check the scene names...

                ToothLibraryBowInfo tkcLibBowInfo = m_currentLibBowInfo;

                ToothLibraryBowInfo genericLibBowInfo = m_genericLibBowInfo;
                Matrix4 tpInScene_TCS_CurrentLib_to_TCS_Generic = ToothLibraryBowInfo.ComputeTransformationForFromTo(ToothLibraryBowInfo.GetIDForTooth(tpInScene.Tooth), genericLibBowInfo, tkcLibBowInfo);

                ToothLibraryBowInfo newGenericLibBowInfo = m_genericLibBowInfo;
                ToothLibraryBowInfo newLibraryBowInfo = m_newLibBowInfo;
                Matrix4 newLibGeneric_to_newLibCurrent = ToothLibraryBowInfo.ComputeTransformationForFromTo(ToothLibraryBowInfo.GetIDForTooth(tpInScene.Tooth), newLibraryBowInfo, newGenericLibBowInfo);




                Matrix4 transInSceneToWorld = invSceneMatrix;
                Matrix4 invTrafoBackToLocalBowMatrix = tpInSceneBowMatrix;
                Matrix4 trafoInGenericBasePoseToNewBow = newLibGeneric_to_newLibCurrent * tpInScene_TCS_CurrentLib_to_TCS_Generic * invTrafoBackToLocalBowMatrix * transInSceneToWorld;
                // The correction is appended to the new part's current MatrixToWorld, so the part
                // must still carry the placement it got when loaded.
                Matrix4 transModelToNewBow = newLibTP.MatrixToWorld * trafoInGenericBasePoseToNewBow;
                newLibTP.MatrixToWorld = transModelToNewBow;

                // Keeps this instance reachable until the work above is done, including when it is
                // called through the C++/CLI layer.
                GC.KeepAlive(this);
                return true; 
            }

            return false;
        }

        /// <summary>
        /// Returns false if either info is null. The existing info is passed both as the target and
        /// as the first argument.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool SwitchLibrary_PerTooth(ReplaceToothInfo existingRTI, ReplaceToothInfo newLoadedRTI)
        {
            if (existingRTI != null && newLoadedRTI != null)
            {
                // replace all the individual teeth here without adjusting positions by transformation matrix
                existingRTI.FitTeethUsingReplaceToothInfo(existingRTI, newLoadedRTI);

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        bool SwitchLibrary_PerBridgeOld(List<ReplaceToothInfo> existingRTIs, List<ReplaceToothInfo> newLoadedRTIs, List<Tooth> teethInBridge)
        {
            if (existingRTIs != null && newLoadedRTIs != null)
            {
                // A bridge needs at least two infos on each side, and both sides must have the
                // same count. Otherwise nothing is fitted.
                if (existingRTIs.Count >= 2 && newLoadedRTIs.Count >= 2)
                {
                    if (existingRTIs.Count != newLoadedRTIs.Count)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }

                    // fit the existing bridge to the new library:
                    // - puts the exising teeth onto the new ones
                    // - fits an existing bridge (exploring different variants) using
                    // coordinate system of pontic and arch shape applied to new library...
                    ReplaceToothInfo.FitBridgeToNewLibrary_Version1(existingRTIs, newLoadedRTIs, teethInBridge);

                    GC.KeepAlive(this);
                    return true;
                }

                GC.KeepAlive(this);
                return false;
            }


            GC.KeepAlive(this);
            return false;
        }
        /// <summary>
        /// Scales the part per axis toward three pairs of reference points, then rotates it to the
        /// frame those pairs span.
        /// </summary>
        void PlaceToothBetweenControls_V3(ToothPart tp, Vec3 refP00, Vec3 refP01, Vec3 refP10, Vec3 refP11, Vec3 refP20, Vec3 refP21)
        {
            if (tp != null)
            {
                // just that we don't always have to check again
                Vec3 occlusalDir = (Vec3)((tp.GetMeshData_Direction("LibSwitchNewOcclusal", true)) ?? tp.AxisOcclusal);
                Vec3 mesialDir = (Vec3)((tp.GetMeshData_Direction("LibSwitchNewMesial", true)) ?? tp.AxisMesial);
                OBox3 bb_XY_loaded = tp.GetBoundingBoxO_XY(occlusalDir, mesialDir);

                // start in the local coordinate system of the tp which has to be adjusted only
                Vec3 tpCsAxisX = bb_XY_loaded.GetAxis(0);
                Vec3 tpCsAxisY = bb_XY_loaded.GetAxis(1);
                Vec3 tpCsAxisZ = bb_XY_loaded.GetAxis(2);
                Vec3 tpCsOrigin = bb_XY_loaded.Center;

                // first align it with the axes of the loaded model

                Matrix4 loadedLocalTransform = Matrix4.TransformationToCoordinateSystem(tpCsAxisX, tpCsAxisY, tpCsAxisZ, tpCsOrigin);

                // compute the desired tpCsTrafo in reference to that coordinate system:
                Vec3 refVector00to01 = refP01 - refP00;
                Vec3 refVector10to11 = refP11 - refP10;
                Vec3 refVector20to21 = refP21 - refP20;
                Vec3 refCenter = (refP00 + refP01 + refP10 + refP11 + refP20 + refP21) / 6;

                // Now just stretch it towards the reference points
                Vec3 cornerTest000 = -tpCsAxisX * 2;
                Vec3 cornerTest010 = -tpCsAxisY * 2;
                Vec3 cornerTest001 = -tpCsAxisZ * 2;

                double scaleFactorX = refVector20to21.GetLength() / cornerTest001.GetLength();
                double scaleFactorY = refVector10to11.GetLength() / cornerTest010.GetLength();
                double scaleFactorZ = refVector00to01.GetLength() / cornerTest000.GetLength();

                // The first component comes from the X box axis against the 00-01 pair, the second
                // from Y against 10-11, the third from Z against 20-21.
                Vec3 scaling = new Vec3(scaleFactorZ, scaleFactorY, scaleFactorX);
                Matrix4 stretchTrafo = Matrix4.Scaling(scaling);
                Matrix4 newLocalTransform = loadedLocalTransform;

                // Sandwiching the scale between the box frame and its inverse applies it along the
                // box axes around the box center, not around the world origin.
                Matrix4 firstStep = loadedLocalTransform.Inverse() * stretchTrafo * newLocalTransform;

                // apply that first tranformation on it
                Matrix4 newTransform = tp.MatrixToWorld * firstStep;
                tp.MatrixToWorld = newTransform;

                // now it should be strechted to the case
                // now re-use the same coordinate system but set to the new scaled up objects extends...

                // determine an orientation in the new scaled version
                Vec3 newOcclDir = (Vec3)((tp.GetMeshData_Direction("LibSwitchNewOcclusal", true)) ?? tp.AxisOcclusal);
                Vec3 newMesialDir = (Vec3)((tp.GetMeshData_Direction("LibSwitchNewMesial", true)) ?? tp.AxisMesial);

                OBox3 newBB_XY_loaded = tp.GetBoundingBoxO_XY(newOcclDir, newMesialDir);

                // newly obtained axis
                Vec3 newTpCsAxisX = newBB_XY_loaded.GetAxis(0);
                Vec3 newTpCsAxisY = newBB_XY_loaded.GetAxis(1);
                Vec3 newTpCsAxisZ = newBB_XY_loaded.GetAxis(2);
                Vec3 newTpCsOrigin = newBB_XY_loaded.Center;

                Vec3 newTpCsAxisZNormalized = newTpCsAxisZ.GetNormalized();
                Vec3 newTpCsAxisYNormalized = newTpCsAxisY.GetNormalized();
                Vec3 newTpCsAxisXNormalized = newTpCsAxisX.GetNormalized();
                Matrix4 newLocalTransform2 = Matrix4.TransformationFromCoordinateSystem(newTpCsAxisXNormalized, newTpCsAxisYNormalized, newTpCsAxisZNormalized, newTpCsOrigin);
                // Only the orthonormalized 3x3 part is kept, so scale picked up in the step above
                // does not enter the rotation.
                Matrix4 newLocalRotationOnly = newLocalTransform2.GetOrthonormalized3(false);


                Vec3 refAxis_Z_normalized = refVector20to21.GetNormalized();
                Vec3 refAxis_Y_normalized = refVector10to11.GetNormalized();
                Vec3 refAxis_X_normalized = refVector00to01.GetNormalized();
                Matrix4 desiredRotationInRef = Matrix4.TransformationToCoordinateSystem(refAxis_X_normalized, refAxis_Y_normalized, refAxis_Z_normalized, refCenter);
                Matrix4 desiredRotationInRefRotationOnly = desiredRotationInRef.GetOrthonormalized3(false);

                // first transform to local one:
                Matrix4 orientationLocalTransform = newLocalRotationOnly;
                Matrix4 orientationDesiredTransform = desiredRotationInRefRotationOnly;

                // The local rotation is composed with the target rotation and applied on top of
                // the already scaled pose.
                Matrix4 finalTransformToRef = orientationLocalTransform * orientationDesiredTransform;

                // apply aligning to reference point trafo orientation...
                Matrix4 newTransform2 = tp.MatrixToWorld * finalTransformToRef;
                tp.MatrixToWorld = newTransform2;

                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// This version normalizes the directions, honours the LibSwitchFlipMesial flag and scales
        /// uniformly from the 00-01 pair only. Example: refP00 (0,0,0) and refP01 (10,0,0) with a
        /// box X axis of length 2.5 give a corner length of 5 and a factor of 2 on every axis.
        /// </summary>
        void PlaceToothBetweenControls(ToothPart tp, Vec3 refP00, Vec3 refP01, Vec3 refP10, Vec3 refP11, Vec3 refP20, Vec3 refP21)
        {
            if (tp != null)
            {
                Vec3 occlusalDir = ((tp.GetMeshData_Direction("LibSwitchNewOcclusal", true)) ?? tp.AxisOcclusal).GetNormalized();
                Vec3 mesialDir = ((tp.GetMeshData_Direction("LibSwitchNewMesial", true)) ?? tp.AxisMesial).GetNormalized();

                // A missing flag counts as 0, meaning no flip. Any nonzero value reverses the
                // mesial direction before the box is built.
                int? flip = tp.GetMeshData_Int("LibSwitchFlipMesial");
                Vec3 mesialDirFlippedOrNot = (flip.GetValueOrDefault(0) != 0 ? -mesialDir : mesialDir);
                mesialDir = mesialDirFlippedOrNot;

                // start in the local coordinate system of the tp which has to be adjusted only
                OBox3 bb_XY_loaded = tp.GetBoundingBoxO_XY(occlusalDir, mesialDir);
                Vec3 tpCsAxisX = bb_XY_loaded.GetAxis(0);
                Vec3 tpCsAxisY = bb_XY_loaded.GetAxis(1);
                Vec3 tpCsAxisZ = bb_XY_loaded.GetAxis(2);
                Vec3 tpCsOrigin = bb_XY_loaded.Center;

                // first align it with the axes of the loaded model

                // change for consistency with bow
                Matrix4 loadedLocalTransform = Matrix4.TransformationToCoordinateSystem(tpCsAxisX, tpCsAxisY, tpCsAxisZ, tpCsOrigin);

                // compute the desired tpCsTrafo in reference to that coordinate system:
                Vec3 refVector00to01 = refP01 - refP00;
                // The reference center is the midpoint of 00 and 01 only, unlike the six-point
                // average in V3.
                Vec3 refCenter = (refP00 + refP01) * 0.5;
                Vec3 refVector10to11 = refP11 - refP10;
                // Here this vector runs from 21 to 20, the reverse of the other two pairs.
                Vec3 refVector20to21 = refP20 - refP21;

                // Now stretch uniformly towards the reference points
                // would apply only scale as well - no rotation or translation...
                Vec3 cornerTest000 = tpCsAxisX * 2;
                double scaleFactor1 = refVector00to01.GetLength() / cornerTest000.GetLength();
                Vec3 scaling = new Vec3(scaleFactor1, scaleFactor1, scaleFactor1);
                Matrix4 stretchTrafo = Matrix4.Scaling(scaling);
                Matrix4 newLocalTransform = loadedLocalTransform;

                // apply that first tranformation on it
                Matrix4 firstStep = loadedLocalTransform.Inverse() * stretchTrafo * newLocalTransform;

                Matrix4 newTransform = tp.MatrixToWorld * firstStep;
                tp.MatrixToWorld = newTransform;

                // now it should be strechted to the case
                // now re-use the same coordinate system but set to the new scaled up objects extends...

                // determine an orientation in the new scaled version
                Vec3 newOcclDir = ((tp.GetMeshData_Direction("LibSwitchNewOcclusal", true)) ?? tp.AxisOcclusal).GetNormalized();

                Vec3 newMesialDir = ((tp.GetMeshData_Direction("LibSwitchNewMesial", true)) ?? tp.AxisMesial).GetNormalized();
                // The flag is read again after scaling, so the second box uses the same mesial
                // convention as the first.
                int? flip2 = tp.GetMeshData_Int("LibSwitchFlipMesial");
                Vec3 newMesialDirFlippedOrNot = (flip2.GetValueOrDefault(0) != 0 ? -newMesialDir : newMesialDir);
                newMesialDir = newMesialDirFlippedOrNot;
                OBox3 newBB_XY_loaded = tp.GetBoundingBoxO_XY(newOcclDir, newMesialDir);

                // newly obtained axis
                Vec3 newTpCsAxisX = newBB_XY_loaded.GetAxis(0);
                Vec3 newTpCsAxisY = newBB_XY_loaded.GetAxis(1);
                Vec3 newTpCsAxisZ = newBB_XY_loaded.GetAxis(2);
                Vec3 newTpCsOrigin = newBB_XY_loaded.Center;

                Vec3 newTpCsAxisZNormalized = newTpCsAxisZ.GetNormalized();
                Vec3 newTpCsAxisYNormalized = newTpCsAxisY.GetNormalized();
                Vec3 newTpCsAxisXNormalized = newTpCsAxisX.GetNormalized();
                Matrix4 newLocalTransform2 = Matrix4.TransformationFromCoordinateSystem(newTpCsAxisXNormalized, newTpCsAxisYNormalized, newTpCsAxisZNormalized, newTpCsOrigin);
                Matrix4 newLocalRotationOnly = newLocalTransform2.GetOrthonormalized3(false);


                Vec3 refAxis_Z_normalized = refVector20to21.GetNormalized();
                Vec3 refAxis_Y_normalized = refVector10to11.GetNormalized();
                Vec3 refAxis_X_normalized = refVector00to01.GetNormalized();
                Matrix4 desiredRotationInRef = Matrix4.TransformationToCoordinateSystem(refAxis_X_normalized, refAxis_Y_normalized, refAxis_Z_normalized, refCenter);
                Matrix4 desiredRotationInRefRotationOnly = desiredRotationInRef.GetOrthonormalized3(false);

                // first transform to local one:
                Matrix4 orientationLocalTransform = newLocalRotationOnly;
                Matrix4 orientationDesiredTransform = desiredRotationInRefRotationOnly;

                Matrix4 finalTransformToRef = orientationLocalTransform * orientationDesiredTransform;

                // apply aligning to reference point trafo orientation...
                Matrix4 newTransform2 = tp.MatrixToWorld * finalTransformToRef;
                tp.MatrixToWorld = newTransform2;

                GC.KeepAlive(this);
            }
        }
        #region IDisposable Support
        /// <summary>
        /// Only managed debug objects are released, and only when called with disposing set to
        /// true.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeManagedResources();
            }

        }
        /// <summary>
        /// Finalization is suppressed because all cleanup has already run here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }        
        #endregion
    }
}
