/*
 * Builds the bottom of a restoration: the inner surface that sits on the preparation, made from the
 * preparation's surface moved outward by the cement gap, plus the additional spacing. The derived
 * bottom processors (inlay, post, thimble crown, wax-up ...) change which part is read (the input
 * parts), which part is written (the first modified part type), the insertion axis and the
 * parameters; this class drives the run: PrepareAction stores the undo backup, prepares each tooth
 * and fills in missing derived parameters, UpdateAction and FinalizeActionForTooth (re)build the
 * bottoms, FinalizeAction readapts the models on top when asked to.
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
    public class CrownBottomProcessor : IProcessor, IProcessorWithWatchDog
    {
        /// <summary>Set by a caller that runs the processor to update bottoms: FinalizeAction then readapts the models of each tooth.</summary>
        public bool m_FinalizeActionCallsReadaptModels;

        /// <summary>Set by a caller that wants the minimum-thickness markers made again after the bottoms changed.</summary>
        public bool m_FinalizeActionForceCreateMinThicknessMarkers;

        protected AsyncOperationWatchDog m_WatchDog;

        /// <summary>Set by the insertion direction step that has the bottoms made again: they follow the axis that step keeps for the tooth.</summary>
        public InsertionDirectionProcessor m_InsertionDirectionProcessor;

        public CrownBottomProcessor()
        {
            ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
            m_DongleModuleID = (uint)Dongle.ModuleID.CrownBottomGeneration;
        }

        public virtual AsyncOperationWatchDog WatchDog
        {
            get { return m_WatchDog; }
            set { m_WatchDog = value; }
        }

        #region what is read and written

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Preparation);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return GetInputParts();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.CrownBottom);
        }

        /// <summary>A merged restoration is not rebuilt under its bottom.</summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.MergedParts;
        }

        /// <summary>The type of the bottom part: the first type this processor modifies.</summary>
        public virtual ToothPartType GetCrownBottomType()
        {
            return GetModifiedParts().FirstOrDefault();
        }

        public ToothPart GetCrownBottom(Tooth t)
        {
            return t?[GetCrownBottomType()];
        }

        /// <summary>The surface the bottom is made from: the tooth's input part.</summary>
        public virtual ToothPart GetPreparationPart(Tooth t)
        {
            return GetPartForInput(t);
        }

        /// <summary>The part that relative cement gaps are measured against; the preparation here.</summary>
        public virtual ToothPart GetPreperationPartToCalculateRelativeCementGaps(Tooth t)
        {
            return GetPreparationPart(t);
        }

        #endregion

        #region parameters

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(
                ConstructionParam.CementGapInsertionAxis,
                ConstructionParam.AdditionalSpacingOcclusal,
                ConstructionParam.AdditionalSpacingMargin,
                CrownBorderHorizontalSizeParam(),
                CrownBorderVerticalSizeParam(),
                CrownBorderAngledSizeParam(),
                CrownBorderAngleParam(),
                AdditionalBlockOutAngleAfterCementGapParam());
        }

        public virtual ConstructionParam CrownBorderHorizontalSizeParam()
        {
            return ConstructionParam.CrownBorderHorizontalSize;
        }

        public virtual ConstructionParam CrownBorderVerticalSizeParam()
        {
            return ConstructionParam.CrownBorderVerticalSize;
        }

        public virtual ConstructionParam CrownBorderAngledSizeParam()
        {
            return ConstructionParam.CrownBorderAngledSize;
        }

        public virtual ConstructionParam CrownBorderAngleParam()
        {
            return ConstructionParam.CrownBorderAngle;
        }

        public ConstructionParam AdditionalBlockOutAngleAfterCementGapParam()
        {
            return ConstructionParam.AdditionalBlockOutAngleAfterCementGap;
        }

        /// <summary>
        /// The tooth's value of the parameter; a base parameter that the derived processor replaces
        /// (DerivedProcessorConstructionParamDictionary) is read under the derived one's name.
        /// </summary>
        public virtual double GetConstructionParam(Tooth t, ConstructionParam param)
        {
            ConstructionParam derived;
            IReadOnlyDictionary<ConstructionParam, ConstructionParam> map = DerivedProcessorConstructionParamDictionary;
            if (map != null && map.TryGetValue(param, out derived))
                param = derived;
            return t.GetConstructionParam(param);
        }

        /// <summary>
        /// Gives each tooth (the applicable teeth when teeth is null) the derived processor's
        /// parameters that it does not have yet, from the values of the base parameters they replace.
        /// </summary>
        public virtual void DerivedProcessorGenerateMissingConstructionParams(List<Tooth> teeth)
        {
            IReadOnlyDictionary<ConstructionParam, ConstructionParam> map = DerivedProcessorConstructionParamDictionary;
            if (map == null)
                return;
            foreach (Tooth t in teeth ?? ApplicableTeeth)
            {
                foreach (KeyValuePair<ConstructionParam, ConstructionParam> baseToDerived in map)
                {
                    double? baseValue = t.GetConstructionParamOrNullIfNotDefined(baseToDerived.Key);
                    if (baseToDerived.Key != baseToDerived.Value && baseValue.HasValue && !t.GetConstructionParamOrNullIfNotDefined(baseToDerived.Value).HasValue)
                        t.SetConstructionParam(baseToDerived.Value, baseValue.Value);
                }
            }
        }

        /// <summary>
        /// Teeth that share one input part get one bottom: the first of them hands its values of the
        /// parameters on to the others.
        /// </summary>
        public virtual void SetConstructionParamFromFirstToothToOtherTeethAccordingToGetPartForInput(ConstructionParamCollection paramOrParams)
        {
            foreach (IGrouping<ToothPart, Tooth> sharing in ApplicableTeeth.Where(t => GetPartForInput(t) != null).GroupBy(GetPartForInput))
            {
                Tooth first = sharing.First();
                foreach (Tooth other in sharing.Skip(1))
                    foreach (ConstructionParam param in paramOrParams)
                        other.SetConstructionParam(param, first.GetConstructionParam(param));
            }
        }

        #endregion

        #region what the control offers

        public virtual bool MayGenerateMinThickness => true;

        /// <summary>Whether the additional spacing is added all over the bottom, or only where it faces along the insertion axis.</summary>
        public virtual bool UseUniformAdditionalSpacing => false;

        /// <summary>When true the additional spacing moves the bottom along the insertion axis only; null leaves it to the spacing's own direction.</summary>
        public virtual bool? CrownAdditionalSpacingLockXY => null;

        public virtual bool BlockoutAndMillingDisabledAtAllAndCannotBeEnabled => false;

        protected virtual List<SurfaceType> DonotBlockOutTheseSurfaceTypes => new List<SurfaceType>();

        public virtual void CleanUpAfterProcessorControlClosed()
        {
        }

        #endregion

        #region insertion axis

        /// <summary>
        /// The axis the bottom is made along: the one the insertion direction step keeps for the
        /// tooth, else the tooth's insertion axis when defined, else its occlusal axis.
        /// </summary>
        public virtual Vec3 AxisInsertionForTooth(Tooth t)
        {
            if (t == null)
                return Vec3.NaN;
            if (m_InsertionDirectionProcessor?.IsAxisInsertionDefined(t) == true)
                return m_InsertionDirectionProcessor.GetAxisInsertion(t);
            return IsDefined(t.AxisInsertion) ? t.AxisInsertion : t.AxisOcclusal;
        }

        /// <summary>Mirrors AxisInsertionForTooth: the axis goes back where it was read.</summary>
        public virtual void SetAxisInsertion(Tooth t, Vec3 axis)
        {
            if (m_InsertionDirectionProcessor?.IsAxisInsertionDefined(t) == true)
                m_InsertionDirectionProcessor.SetAxisInsertion(t, axis);
            else
                t.AxisInsertion = axis;
        }

        /// <summary>A bottom that was made along another axis than the tooth's current one has to be made again.</summary>
        public virtual bool CrownBottomProcessorNeedsToBeRunAgain(Tooth t)
        {
            ToothPart bottom = GetCrownBottom(t);
            if (bottom == null)
                return false;
            Vec3 axis = AxisInsertionForTooth(t);
            return IsDefined(axis) && IsDefined(bottom.AxisOcclusal) && (axis.GetNormalized() - bottom.AxisOcclusal.GetNormalized()).GetLength() > 1e-9;
        }

        private static bool IsDefined(Vec3 axis)
        {
            return !axis.isNaN_Or_Infinity && !axis.isZeroVector;
        }

        #endregion

        #region the run

        public override void PrepareAction()
        {
            base.PrepareAction();
            DerivedProcessorGenerateMissingConstructionParams(ApplicableTeeth);
        }

        /// <summary>Builds the bottoms of all teeth with the current parameters.</summary>
        public override void UpdateAction()
        {
            foreach (Tooth t in ApplicableTeeth)
                MakeBottom(t);
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            MakeBottom(t);
        }

        public override void FinalizeAction()
        {
            if (m_FinalizeActionCallsReadaptModels)
            {
                foreach (Tooth t in ApplicableTeeth)
                    ReadaptModels(t, false, IsTemporaryProcessorSoDontStoreBackupsAtAll);
            }
            base.FinalizeAction();
        }

        /// <summary>Prepares and finalizes every applicable tooth without the control.</summary>
        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            PrepareAction();
            foreach (Tooth t in ApplicableTeeth.ToList())
                FinalizeActionForTooth(t);
            FinalizeAction();
        }

        /// <summary>
        /// After its bottom changed, the minimum-thickness markers of the tooth no longer fit it
        /// unless the caller says they are up to date: they are taken off (kept in the undo backup
        /// unless the run is temporary). Returns whether the tooth has a bottom to readapt to.
        /// </summary>
        public virtual bool ReadaptModels(Tooth tooth, bool markerIsUpToDate, bool IsTemporaryProcessorSoDontStoreBackupsAtAll)
        {
            if (GetCrownBottom(tooth) == null)
                return false;
            if (!markerIsUpToDate)
            {
                foreach (ToothPart marker in tooth.GetAllPartsByType(ToothPartType.MinThickness))
                {
                    if (!IsTemporaryProcessorSoDontStoreBackupsAtAll)
                        UndoActionStoreBackupForAdditionalPartInExistingToothBackup(tooth, marker, false);
                    marker.RemovePart();
                }
            }
            return true;
        }

        /// <summary>
        /// Makes (or makes again) the tooth's bottom from its preparation along the insertion axis,
        /// placed where the preparation stands, and records the axis and this processor on it. A
        /// tooth without a preparation mesh keeps what it has.
        /// </summary>
        private unsafe void MakeBottom(Tooth t)
        {
            ToothPart preparation = GetPreparationPart(t);
            if (preparation == null || preparation.TriangleCount == 0)
                return;
            Vec3 axis = AxisInsertionForTooth(t);
            ToothPart bottom = GetCrownBottom(t);
            if (bottom == null)
            {
                bottom = new ToothPart(GetCrownBottomType(), preparation.Scene);
                t.AddPart(bottom);
            }
            bottom.SetMesh(OffsetPreparation(t, preparation.GetMesh(), preparation.MatrixFromWorld.MultDirMatrix(axis)));
            bottom.MatrixToWorld = preparation.MatrixToWorld;
            bottom.AxisOcclusal = axis;
            SetAxisInsertion(t, axis);
            bottom.SetProcessorsUsed(GetType());
        }

        /// <summary>
        /// A copy of the preparation's mesh with each vertex moved outward along its normal (the
        /// area-weighted mean of its triangles' normals) by the cement gap, plus the additional
        /// spacing: the occlusal spacing everywhere when the spacing is uniform, else the occlusal
        /// and the margin spacing in proportion to how far the surface faces along the insertion
        /// axis or across it (occlusal surfaces get the occlusal spacing, walls the margin spacing).
        /// With CrownAdditionalSpacingLockXY the additional spacing moves the vertex along the axis.
        /// The axis is given in the mesh's coordinates.
        /// </summary>
        private unsafe IMesh* OffsetPreparation(Tooth t, IMesh* source, Vec3 axis)
        {
            double cementGap = GetConstructionParam(t, ConstructionParam.CementGapInsertionAxis);
            double occlusalSpacing = GetConstructionParam(t, ConstructionParam.AdditionalSpacingOcclusal);
            double marginSpacing = GetConstructionParam(t, ConstructionParam.AdditionalSpacingMargin);
            bool axisDefined = IsDefined(axis);
            Vec3 a = axisDefined ? axis.GetNormalized() : Vec3.Zero;
            var normals = new Vec3[source->VertexCount];
            for (int i = 0; i < source->TriangleCount; i++)
            {
                int i0 = source->Triangles[3 * i], i1 = source->Triangles[3 * i + 1], i2 = source->Triangles[3 * i + 2];
                Vec3 p0 = source->GetVertex(i0);
                Vec3 areaNormal = (source->GetVertex(i1) - p0).Cross(source->GetVertex(i2) - p0);
                normals[i0] += areaNormal;
                normals[i1] += areaNormal;
                normals[i2] += areaNormal;
            }
            IMesh* mesh = IMesh.Copy(source);
            for (int v = 0; v < source->VertexCount; v++)
            {
                Vec3 n = normals[v].GetNormalized();
                double occlusal = UseUniformAdditionalSpacing ? 1.0 : (axisDefined ? Math.Max(0.0, n.Dot(a)) : 0.0);
                double spacing = occlusalSpacing * occlusal + (UseUniformAdditionalSpacing ? 0.0 : marginSpacing * (1.0 - occlusal));
                Vec3 extra = (CrownAdditionalSpacingLockXY == true && axisDefined ? a : n) * spacing;
                mesh->SetVertex(v, source->GetVertex(v) + n * cementGap + extra);
            }
            return mesh;
        }

        #endregion
    }
}
