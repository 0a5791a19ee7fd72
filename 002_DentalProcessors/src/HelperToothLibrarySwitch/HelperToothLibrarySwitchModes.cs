using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalProcessors;
using JawModelingToothReplacement;

namespace HelperToothLibrarySwitch
{
    public partial class HelperToothLibrarySwitch
    {
        /// <summary>One part of CheckAndMarkIfRequired_TeethBelowCervical: a part not marked yet gets its part below the cervical line labelled; false when it was marked already or has no cervical line.</summary>
        static bool CheckAndMarkIfRequired_ToothBelowCervical(ToothPart tp)
        {
            if ((tp.GetMeshData_Int("ToothMarkedBelowCervical") ?? 0) != 0)
                return false;
            return LoadToothmodelProcessor.Mark_ToothBelowCervical(tp, (int)FeatureLabel.CervicalMargin, int.MinValue, true);
        }

        /// <summary>The new library's models of the teeth, index-aligned, placed by its bow of the first tooth's jaw; null (or empty) when one is missing.</summary>
        private List<ToothPart> LoadNewLibraryModels(List<Tooth> teeth, string switchToLibName)
        {
            if (teeth.Count == 0)
                return null;
            List<ToothPart> loaded = LoadAndPlace_CorrespondingToothParts(teeth, GetToothBow(switchToLibName, teeth[0]), switchToLibName, m_Scene, OrthoPlanningMode);
            if (loaded == null || loaded.Count != teeth.Count)
                return null;
            CheckAndMarkIfRequired_TeethBelowCervical(loaded);
            if (m_debug_KeepAllLoadedTeeth)
                (m_debug_LoadedTeeth ??= new List<ToothPart>()).AddRange(loaded);
            return loaded;
        }

        /// <summary>The existing model of the tooth among the reference parts, or null.</summary>
        private static ToothPart ReferenceOf(Tooth t, List<ToothPart> referenceTPsInScene)
        {
            return referenceTPsInScene.Find(tp => tp.Teeth.Contains(t));
        }

        /// <summary>The new model takes the existing model's type and tooth; the existing model leaves the tooth and the scene. Without an existing model the new one leaves the scene.</summary>
        private void ReplaceModel(Tooth t, ToothPart existing, ToothPart newTP)
        {
            if (existing == null)
            {
                m_Scene.RemoveObject(newTP, true);
                return;
            }
            newTP.PartType = existing.PartType;
            t.RemovePart(existing);
            m_Scene.RemoveObject(existing, true);
            t.AddPart(newTP);
        }

        /// <summary>As the custom tooth model step: each new model is put where the tooth's existing model is (its matrix) and replaces it.</summary>
        private void SwitchLibrary_LoadAsCustomToothmodelProcessor(List<Tooth> applicableTeethToConsider, List<ToothPart> referenceTPsInScene, string switchToLibName)
        {
            List<ToothPart> loaded = LoadNewLibraryModels(applicableTeethToConsider, switchToLibName);
            for (int i = 0; loaded != null && i < loaded.Count; i++)
            {
                ToothPart existing = ReferenceOf(applicableTeethToConsider[i], referenceTPsInScene);
                if (existing != null)
                    loaded[i].MatrixToWorld = existing.MatrixToWorld;
                ReplaceModel(applicableTeethToConsider[i], existing, loaded[i]);
            }
        }

        /// <summary>Bridge by bridge (the teeth joined by connectors): a bridge of several teeth is fitted to the new library as one piece, a single tooth on its own; the new models then replace the existing ones.</summary>
        private void SwitchLibrary_ForEachIndividualBridgeSeparately(List<Tooth> applicableTeethToConsider, List<ToothPart> referenceTPsInScene, string switchToLibName)
        {
            List<ToothPart> loaded = LoadNewLibraryModels(applicableTeethToConsider, switchToLibName);
            if (loaded == null)
                return;
            var done = new List<Tooth>();
            foreach (Tooth t in applicableTeethToConsider)
            {
                if (done.Contains(t))
                    continue;
                List<Tooth> bridge = t.GetBridge(false).FindAll(applicableTeethToConsider.Contains);
                done.AddRange(bridge);
                var existingRTIs = new List<ReplaceToothInfo>();
                var newLoadedRTIs = new List<ReplaceToothInfo>();
                foreach (Tooth b in bridge)
                {
                    ToothPart existing = ReferenceOf(b, referenceTPsInScene), newTP = loaded[applicableTeethToConsider.IndexOf(b)];
                    if (existing == null)
                    {
                        ReplaceModel(b, null, newTP);
                        continue;
                    }
                    existingRTIs.Add(ReplaceInfoFor(b, existing));
                    newLoadedRTIs.Add(ReplaceInfoFor(b, newTP));
                }
                if (existingRTIs.Count >= 2)
                    SwitchLibrary_PerBridgeOld(existingRTIs, newLoadedRTIs, bridge);
                else if (existingRTIs.Count == 1)
                    SwitchLibrary_PerTooth(existingRTIs[0], newLoadedRTIs[0]);
                for (int i = 0; i < existingRTIs.Count; i++)
                {
                    ToothPart existing = existingRTIs[i].GeneratedForTP;
                    ReplaceModel(existing.Tooth, existing, newLoadedRTIs[i].GeneratedForTP);
                    existingRTIs[i].Dispose();
                    newLoadedRTIs[i].Dispose();
                }
            }
        }

        /// <summary>The replace information of the tooth's kind (incisor, premolar, molar) for the part, with its feature points.</summary>
        private static ReplaceToothInfo ReplaceInfoFor(Tooth t, ToothPart tp)
        {
            using (var any = new ReplaceToothInfo())
            {
                ReplaceToothInfo info = any.GetReplaceInfoAccordingToTooth(t);
                info.GeneratedForTP = tp;
                string error = null;
                info.ComputeFeaturePoints(t, tp, ref error);
                return info;
            }
        }

        /// <summary>Each new model is carried from the existing model's place in the current library's bow into the new library's bow (the new bow's place with the existing model's offset from its old bow place) and replaces it.</summary>
        private void SwitchLibrary_FitEachIndividualToothSeparately(List<Tooth> applicableTeethToConsider, List<ToothPart> referenceTPsInScene, string switchToLibName)
        {
            List<ToothPart> loaded = LoadNewLibraryModels(applicableTeethToConsider, switchToLibName);
            if (loaded == null)
                return;
            Tooth first = applicableTeethToConsider[0];
            bool lower = first.Quadrant >= 3;
            if (m_currentLibBowInfo == null)
            {
                m_currentLibBowInfo = new ToothLibraryBowInfo(m_Scene, first.Jaw?.ToothLibrary, lower, OrthoPlanningMode);
                m_currentLibBowInfo.Init(false);
            }
            m_newLibBowInfo?.Dispose();
            m_newLibBowInfo = new ToothLibraryBowInfo(m_Scene, switchToLibName, lower, OrthoPlanningMode);
            m_newLibBowInfo.Init(false);
            for (int i = 0; i < loaded.Count; i++)
            {
                ToothPart existing = ReferenceOf(applicableTeethToConsider[i], referenceTPsInScene);
                if (existing != null)
                    loaded[i].MatrixToWorld = existing.MatrixToWorld * ToothLibraryBowInfo.ComputeTransformationForFromTo(ToothLibraryBowInfo.GetIDForTooth(applicableTeethToConsider[i]), m_currentLibBowInfo, m_newLibBowInfo);
                ReplaceModel(applicableTeethToConsider[i], existing, loaded[i]);
            }
        }
    }
}
