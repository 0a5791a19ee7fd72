/*
 * Places orthodontic brackets on teeth and keeps them moving with the teeth. PrepareAction runs
 * first and resets the shared DoLingualPlacement flag from the placements stored on each tooth's
 * bracket or plan-device part. DoInitialPlacement then uses that flag to put each bracket on the
 * cheek or tongue surface of the tooth's antagonist-delta model, and it writes the choice back to
 * the part so the next preparation counts it. TrimToTeeth collects one bracket or plan-device part
 * per tooth, backs those parts up and trims each tooth. MoveBracketWithTooth stores an undo backup
 * and then applies a tooth's motion to its bracket.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using Config = DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class OrthoBracketProcessor : LoadAttachmentProcessor
    {
        /// <summary>
        /// Picks the tongue-side placement when true. It starts from the application default,
        /// PrepareAction may override it, and DoInitialPlacement reads it.
        /// </summary>
        public bool DoLingualPlacement;

        public OrthoBracketProcessor()
        {
            m_DongleModuleID = 37;
            MultithreadAction = true;
            ControlTypeName = "DentalProcessorControls.OrthoBracketProcessorControl";
            DoLingualPlacement = Config.ApplicationSettings.OrthoBracketsLingualPlacementDefault;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // When the dongle check for the same ID that the constructor stores fails, every
            // reconstruction type is forbidden; otherwise null is returned.
            if (!Module1.DongleActivatorCheckSyncT(37, 0))
                return ReconstructionTypeCollection.All;
            else
                return null;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection((ToothPartTypeCollection)ToothPartType.OrthoPlanDevice, (ToothPartTypeCollection)ToothPartType.OrthoBracket);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Only the antagonist-delta tooth model is read; DoInitialPlacement takes its geometry
            // from it, and MoveBracketWithTooth takes its matrix and stored reference matrix from
            // it.
            return new ToothPartTypeCollection(ToothPartType.ToothModelAntagonistDelta);
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Scan);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> ApplicableTeeth = base.GetApplicableTeeth(tryTeeth, priority: ref priority);
            // A null from the base is passed on unchanged, while each rejection below returns an
            // empty list instead of null.
            if (ApplicableTeeth == null)
                return null;

            if (Config.ApplicationSettings.OrthoMode || Config.ApplicationSettings.StudyModelMode)
            {
                // Teeth are kept only in ortho or study-model mode, when the base found at least
                // one tooth and brackets are allowed.
                if (ApplicableTeeth.Count > 0 && DentalProcessorDLL.OrthoBracketsAllowed)
                    return ApplicableTeeth;
            }
            return new List<Tooth>();
        }

        #region Processor type specific methods

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override void PrepareAction()
        {
            // Throws before any base preparation runs when brackets are not allowed.
            if (!DentalProcessorDLL.OrthoBracketsAllowed)
                throw new Exception();

            base.PrepareAction();

            //Pre-action the lingual placement based on input teeth - else users toggling the lingual placemnent will not see any changes when the toggle the orther way and then back
            int AllowedCount_NonLingual = 0;
            int AllowedCount_Lingual = 0;

            // Each tooth votes with the placement stored on its bracket, or on its plan device if
            // it has no bracket. Teeth with neither part, or with no stored value (read as -1), do
            // not vote.
            foreach (Tooth ApplicableTooth in ApplicableTeeth)
            {
                ToothPart toothPart = null;
                if (toothPart == null)
                {
                    toothPart = ApplicableTooth[ToothPartType.OrthoBracket];
                    if (toothPart == null)
                    {
                        toothPart = ApplicableTooth[ToothPartType.OrthoPlanDevice];
                        if (toothPart == null)
                            continue;
                    }
                }

                var storedPlacement = toothPart.GetMeshData_Int("OrthoDoLingualPlacement");
                int placement = storedPlacement ?? -1;

                if (placement < 0)
                {
                    //Do not count
                }
                else if (placement == 1)
                    AllowedCount_Lingual += 1;
                else
                    AllowedCount_NonLingual += 1;
            }

            if (AllowedCount_Lingual > 0 || AllowedCount_NonLingual > 0)
            {
                // Lingual wins ties: 2 lingual votes against 3 non-lingual give false, and 2
                // against 2 give true. With no votes the flag keeps its current value.
                DoLingualPlacement = AllowedCount_Lingual < AllowedCount_NonLingual ? false : true;
            }
        }

        public static void TrimToTeeth(List<Tooth> teeth)
        {
            List<ToothPart> Parts = GetTrimToTeethParts(teeth);
            if (Parts != null && Parts.Count > 0)
            {
                // Only when there is something to trim are the collected parts wrapped in a backup
                // scope before every tooth is trimmed; the scope is disposed once trimming
                // returns.
                using (var backup = new BackupUpcomingChangesSynchronizer(Parts))
                    IProcessor.RunOnTeeth(teeth, new System.Threading.ParameterizedThreadStart(TrimToToothDel));
            }
        }

        public void TrimToTeeth()
        {
            TrimToTeeth(ApplicableTeeth);
        }

        public List<ToothPart> GetTrimToTeethParts()
        {
            return GetTrimToTeethParts(ApplicableTeeth);
        }

        public static List<ToothPart> GetTrimToTeethParts(List<Tooth> teeth)
        {
            if (teeth == null)
                return null;

            List<ToothPart> Parts = new List<ToothPart>();
            // Unlike PrepareAction, this method prefers the plan device over the bracket. Each
            // tooth adds at most one part and teeth with neither are skipped, so a null list gives
            // null and an empty list gives an empty result.
            foreach (Tooth ApplicableTooth in teeth)
            {
                ToothPart TP = null;
                if (TP == null)
                {
                    TP = ApplicableTooth[ToothPartType.OrthoPlanDevice];
                    if (TP == null)
                    {
                        TP = ApplicableTooth[ToothPartType.OrthoBracket];
                        if (TP == null)
                            continue;
                    }
                }
                Parts.Add(TP);
            }
            return Parts;
        }

        public override void DoInitialPlacement(Tooth t, ToothPart p)
        {
            ToothPart model = t[ToothPartType.ToothModelAntagonistDelta]; //No need to load the actual tooth model
            // The occlusal axis falls back to +Z if it cannot be normalized. The buccal axis is
            // flattened into the plane normal to it before normalizing and falls back to +X, so
            // when it can be computed it lies at right angles to Z.
            Vec3 ZDirection = t.AxisOcclusal.GetNormalized();
            if(ZDirection.isNaN_Or_Infinity || ZDirection.isZeroVector)
                ZDirection = new Vec3(0, 0, 1);            
            CPlane ZPlane = new CPlane(ZDirection, 0);
            Vec3 buccalProjected = ZPlane.projectVector(t.AxisBuccal);
            Vec3 XDirection = buccalProjected.GetNormalized();            
            if(XDirection.isNaN_Or_Infinity || XDirection.isZeroVector)
                XDirection = new Vec3(1, 0, 0);
            // The box is oriented by the buccal direction before any lingual flip, so the flip
            // only selects the opposite face of the same box.
            OBox3 modelBox = model.GetBoundingBoxO_XY(ZDirection, XDirection, FeatureLabel.FromTool, FeatureLabel.Undefined);
            if (DoLingualPlacement)
                XDirection = -XDirection;

            CPlane XZPlane = modelBox.GetPlane(XDirection);
            Vec3 boxCenter = modelBox.Center;
            // The box centre is projected onto the chosen face, and a ray from there finds the
            // tooth surface. If it misses, a ray in the opposite direction is tried, and if both
            // miss, the bracket sits on the box face itself.
            Vec3 pos = XZPlane.projectPoint(boxCenter);
            Ray r = new Ray(pos, XDirection);
            ObjectPartInfo intersection = model.findRayIntersection(r);
            if (intersection == null)
            {
                Ray opposite = new Ray(pos, -XDirection);
                intersection = model.findRayIntersection(opposite);
                if (intersection != null)
                    pos = intersection.LocationGlobal;
            }
            else
                pos = intersection.LocationGlobal;

            // The bracket's own frame is read from its mesh data as it was recorded on load, with
            // fixed defaults when a value is absent.
            var loadedAxisX = p.GetMeshData_Direction("AttachmentAxisXOnLoad");
            Vec3 axisX = loadedAxisX ?? new Vec3(1, 0, 0);

            var loadedAxisZ = p.GetMeshData_Direction("AttachmentAxisZOnLoad");
            Vec3 axisZ = loadedAxisZ ?? new Vec3(0, 0, 1);

            var loadedZero = p.GetMeshData_Point("AttachmentZeroOnLoad");
            Vec3 zero = loadedZero ?? new Vec3(0, 0, 0);

            Vec3 currentAxisZ = ZDirection;
            Vec3 currentAxisX = new Vec3(0, 0, 0);
            // The placement frame has its first axis opposite the ray direction and its Z along
            // the occlusal axis at pos. Composing it with the bracket's load frame maps the
            // bracket's zero point and axes onto that frame.
            Matrix4 currentMatrix = Matrix4.TransformationToCoordinateSystem(-XDirection, currentAxisX, currentAxisZ, pos);

            Vec3 newAxisX = new Vec3(0, 0, 0);
            Matrix4 newMatrix = Matrix4.TransformationFromCoordinateSystem(axisX, newAxisX, axisZ, zero) * currentMatrix;

            p.MatrixToWorld = newMatrix;

            // Stores 1 for lingual and 0 otherwise, which is the value PrepareAction counts on its
            // next run.
            int? t_new_int = DoLingualPlacement ? 1 : 0;
            p.SetMeshData_Int("OrthoDoLingualPlacement", t_new_int);
        }
        public static bool MoveBracketWithTooth(IProcessor m_processor, Tooth t)
        {
            // A tooth without a bracket, or without an antagonist-delta model, returns false and
            // nothing is changed.
            ToothPart bracket = t[ToothPartType.OrthoBracket];
            if (bracket != null)
            {
                ToothPart additionalpart = t[ToothPartType.ToothModelAntagonistDelta];
                if (additionalpart == null)
                    return false;

                // The bracket is added to the tooth's existing undo backup before its matrix is
                // changed.
                m_processor.UndoActionStoreBackupForAdditionalPartInExistingToothBackup(additionalpart.Tooth, bracket);

                Matrix4 bracketMatrix = bracket.MatrixToWorld;
                Matrix4 attchmentStartMatrix2 = bracket.GetMeshData_Matrix4("OrthoToothAttachmentReferenceMatrix") ?? Matrix4.Zero;
                Matrix4 bracketMatrixAdapted = attchmentStartMatrix2 * bracketMatrix;
                Matrix4 toothMatrix2 = additionalpart.MatrixToWorld;
                Matrix4 attchmentStartMatrix1 = additionalpart.GetMeshData_Matrix4("OrthoToothAttachmentReferenceMatrix") ?? Matrix4.Zero;
                Matrix4 toothMatrix2Adapted = attchmentStartMatrix1 * toothMatrix2;
                // A missing reference matrix defaults to zero, which makes its product zero, so
                // the bracket is left in place and false is returned; this check also guards the
                // inverse below.
                if (!bracketMatrixAdapted.isZero && !toothMatrix2Adapted.isZero)
                {
                    // The bracket matrix is right-multiplied by the inverse of the adapted bracket
                    // matrix times the adapted tooth matrix, which moves it by the relative
                    // transform between the two.
                    Matrix4 toothDiff = bracketMatrixAdapted.Inverse() * toothMatrix2Adapted;
                    Matrix4 bracketAdapted = bracket.MatrixToWorld * toothDiff;
                    bracket.MatrixToWorld = bracketAdapted;
                    return true;
                }
            }
            return false;
        }
        public bool MoveBracketWithTooth(Tooth t)
        {
            return MoveBracketWithTooth(this, t);
        }
        #endregion

        private static void TrimToToothDel(object t)
        {
            TrimToTooth((Tooth)t);
        }
    }
}
