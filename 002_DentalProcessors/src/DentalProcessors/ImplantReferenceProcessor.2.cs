/*
 * Defines a tooth processor for implant parts that is gated by a shared state check, picks the
 * teeth it applies to and ranks them, and keeps each implant's mesial and occlusal axes through
 * the action. GetForbiddenParts runs the check once through the shared Module1.prp value and
 * forbids every part type if the check fails. GetApplicableTeeth limits the teeth from the base
 * class to one jaw side and marks them high priority while an implant on that side is still
 * unprocessed. PrepareAction stores each part's finite axes as mesh data, and FinalizeAction marks
 * the part as processed, reads the axes back and clears the stored keys, so the two must run as a
 * pair on the same parts.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class ImplantReferenceProcessor : IProcessor
    {
        public ImplantReferenceProcessor() : base()
        {
            // If setting any of these properties throws, the object is disposed before the
            // exception is rethrown.
            try
            {
                JawMovementAllowed = false;
                ControlTypeName = "DentalProcessorControls.ImplantReferenceProcessorControl";
                MultithreadAction = true;
                m_DongleModuleID = 2;
            }
            catch (Exception)
            {
                Dispose(true);
                throw;
            }
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Module1.prp is shared state with three values seen here: 0 runs the check once, 1
            // forbids all parts, and any other value forbids none. While the check runs, prp is
            // already 1, and it stays 1 if the check fails, so later calls also return All.
            if (Module1.prp == 0)
            {
                Module1.prp = 1;
                bool bRes = Module1.DongleActivatorCheckSyncT(2, 0);
                if ((bRes == false))
                {
                    Module1.anit();
                    return ToothPartTypeCollection.All;
                }

                Module1.prp = 2;
            }
            else if (Module1.prp == 1)
            {
                return ToothPartTypeCollection.All;
            }

            // Reached when prp was 0 and the check passed (prp is now 2), or when prp was already
            // neither 0 nor 1.
            return new ToothPartTypeCollection();
        }

        #region "Construction and Destruction"

        private void ReleaseManagedResources()
        {
            ReleaseUnmanagedResources();
        }

        private void ReleaseUnmanagedResources()
        {
        }

        /// <summary>
        /// The finally blocks make sure base.Dispose runs even if releasing this class's resources
        /// throws. The managed path also releases unmanaged resources through
        /// ReleaseManagedResources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleaseManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        #endregion

        public override void FinalizeAction()
        {
            base.FinalizeAction();

            // Marking each part with this processor's type is what lets GetApplicableTeeth later
            // treat its implant as processed.
            List<ToothPart> parts = GetAllPartsToModify(false);
            foreach (ToothPart part in parts)
            {
                // First apply all the matrix on the implant mesh
                part.SetProcessorsUsed(GetType());
                part.ApplyTransformationToMeshUsingJawMatrix();

                // Restore the axis information
                var value = part.GetMeshData_Direction("MesialDirection", true);
                Vec3? defaultVec3 = Vec3.NaN;
                // When the key was not stored, the NaN default fails the test below, so the part
                // keeps its current axis.
                Vec3 mesialDirection = value ?? (Vec3)defaultVec3;
                if (!mesialDirection.isNaN_Or_Infinity & !mesialDirection.isZeroVector)
                {
                    part.AxisMesial = mesialDirection;
                }

                // The key is cleared whether or not the value was applied, so a later
                // FinalizeAction cannot restore a stale axis.
                part.ClearMeshData("MesialDirection");

                value = part.GetMeshData_Direction("OcclusalDirection", true);
                defaultVec3 = Vec3.NaN;
                Vec3 occlusalDirection = value ?? (Vec3)defaultVec3;
                if (!occlusalDirection.isNaN_Or_Infinity & !occlusalDirection.isZeroVector)
                {
                    part.AxisOcclusal = occlusalDirection;
                }

                part.ClearMeshData("OcclusalDirection");
            }
        }
        public override void PrepareAction()
        {
            LogPrepareActionCall();

            List<ToothPart> parts = GetAllPartsToModify(false);
            foreach (ToothPart part in parts)
            {
                // First apply all the matrix on the implant mesh
                part.ApplyTransformationToMeshUsingJawMatrix();

                // Store the AxisMesial and AxisOcclusal of the part
                if (part.AxisMesial.isNaN_Or_Infinity == false)
                {
                    Vec3 mesialDirection = part.AxisMesial;
                    part.SetMeshData_Direction("MesialDirection", mesialDirection, true, true);
                }
                else
                    part.ClearMeshData("MesialDirection");

                if (part.AxisOcclusal.isNaN_Or_Infinity == false)
                {
                    Vec3 occlusalDirection = part.AxisOcclusal;
                    part.SetMeshData_Direction("OcclusalDirection", occlusalDirection, true, true);
                }
                else
                    part.ClearMeshData("OcclusalDirection");
            }
        }

        //All the part types needed to make the process to work
        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection inputParts;
            inputParts = (ToothPartTypeCollection)ToothPartType.Implant;
            return inputParts;
        }

        // This is the list of all parts that are required in the tooth parts collection to enable the processor
        public override ToothPartTypeCollection GetRequiredParts()
        {
            ToothPartTypeCollection requiredParts = new ToothPartTypeCollection(ToothPartType.Margincurve, ToothPartType.Implant);
            return requiredParts;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The result lists Implant at index 0, then the implant decorators, then the abutment
            // parts, then ToothModel.
            ToothPartTypeCollection parts = ToothPartTypeCollection.ImplantDecorators.Join(ToothPartTypeCollection.AbutmentParts).Join(ToothPartType.ToothModel);
            parts.Insert(0, ToothPartType.Implant);
            return parts;
        }

        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            List<DentalData.Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // A null or empty base result is returned unchanged, and priority keeps the value the
            // base call gave it.
            if (((teeth != null)) && (teeth.Count != 0))
            {
                // We found the first tooth to add
                bool firstTooth = false;
                bool? isUpperJaw = null;
                // The side of the first tooth with a usable, unprocessed implant, a known side and
                // a margin curve fixes isUpperJaw. If no tooth matches, it stays null and neither
                // side is excluded.
                foreach (DentalData.Tooth itTooth in teeth)
                {
                    ToothPart dummyTP = itTooth[ToothPartType.Implant];
                    if (((dummyTP != null) && (itTooth.ImplantType != ImplantType.None && itTooth.ImplantType != ImplantType.Undefined) && !dummyTP.GetProcessorsUsed(GetType()) && (dummyTP.IsUpper != null && itTooth[ToothPartType.Margincurve] != null)))
                    {
                        isUpperJaw = dummyTP.IsUpper;
                        break;
                    }
                }

                bool bAble = false;
                bool bUpper = false;
                bool bLower = false;
                bool bLowerPreferred = false;
                priority = 0;
                foreach (DentalData.Tooth itTooth in teeth)
                {
                    ToothPart dummyTP = itTooth[ToothPartType.Implant];
                    if (dummyTP != null)
                    {
                        // A tooth whose IsUpper is null never equals a bool value, so once
                        // isUpperJaw is set, such teeth are skipped as well.
                        if ((isUpperJaw.HasValue && isUpperJaw.Value != itTooth.IsUpper))
                            continue;
                        if ((itTooth.ImplantType != ImplantType.None && itTooth.ImplantType != ImplantType.Undefined))
                            bAble = bAble || true;
                        else
                            bAble = bAble || false;
                        // These two flags accumulate over all implant teeth in the considered jaws.
                        firstTooth |= itTooth.IsUpper ?? false;
                        bLower |= itTooth.IsLower ?? false;

                        // No priority for the preferred tooth
                        if (!dummyTP.GetProcessorsUsed(GetType()))
                        {
                            priority = HighPriority;
                            bUpper = itTooth.IsUpper ?? false;
                            bLowerPreferred = itTooth.IsLower ?? false;
                        }
                    }
                }

                // Without any tooth of a usable implant type, the result is empty with priority 0.
                if ((bAble))
                {
                    if (teeth.Count > 0)
                    {
                        // If an implant of the jaw has no margin curve, the processor is not applicable
                        if (bLower || firstTooth)
                        {
                            var referenceJaw = teeth[0].Jaw;
                            IEnumerable<Tooth> implantCandidateTeeth;

                            // Upper and lower implants together select every tooth of the jaw.
                            // Only lower implants select LowerTeeth, and only upper implants
                            // select UpperTeeth.
                            if (bLower)
                            {
                                if (!firstTooth)
                                    implantCandidateTeeth = referenceJaw.LowerTeeth;
                                else
                                    implantCandidateTeeth = referenceJaw.Teeth;
                            }
                            else if (firstTooth)
                                implantCandidateTeeth = referenceJaw.UpperTeeth;
                            else
                                implantCandidateTeeth = referenceJaw.LowerTeeth;

                            foreach (Tooth impTooth in implantCandidateTeeth)
                            {
                                // A single usable implant without a margin curve among these
                                // candidates rejects the whole request.
                                if (((impTooth[ToothPartType.Implant] != null) && (impTooth.ImplantType != ImplantType.None && impTooth.ImplantType != ImplantType.Undefined) && impTooth[ToothPartType.Margincurve] == null))
                                {
                                    priority = 0;
                                    return new List<DentalData.Tooth>();
                                }
                            }
                        }

                        if ((firstTooth && bLower) || isUpperJaw.HasValue)
                        {
                            // If no unprocessed tooth gave a side, the teeth come back unfiltered
                            // with priority 0.
                            if (!bLowerPreferred && !bUpper)
                            {
                                priority = 0;
                                return teeth;
                            }

                            // Example: with isUpperJaw true, addUpper is true, so every tooth with
                            // IsLower true or unknown is removed and only upper teeth remain. With
                            // addUpper false, only teeth with IsLower false are removed.
                            bool addUpper = isUpperJaw ?? bUpper;
                            int i = 0;
                            while (( i < teeth.Count))
                            {
                                if ((teeth[i].IsLower ?? true) == addUpper)
                                {
                                    // Removal changes the list returned by the base call in place.
                                    // Lowering i by one keeps the index on the element that moved
                                    // into the removed slot.
                                    teeth.RemoveAt(i);
                                    i = i - 1;
                                }

                                i = i + 1;
                            }
                        }
                    }

                    return teeth;
                }

                priority = 0;
                return new List<DentalData.Tooth>();
            }

            return teeth;
        }
    }
}
