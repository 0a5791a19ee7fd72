// Stand-in for the CAD host's DentalData.EmergenceProfileObject (the native edit object of an emergence profile part:
// its control points, global form, offsets and flags); not the host's code.
// An unmanaged struct (a part holds it in memory from Marshal.AllocHGlobal); it keeps what it is given; draws nothing.
using System.Runtime.InteropServices;
using DentalBase;

namespace DentalData
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct EmergenceProfileObject
    {
        /// <summary>The most control points a profile holds.</summary>
        public const int MaxPoints = 64;

        private bool m_EditEnabled;
        private int m_ActivePoint;
        private int m_ActivePointDirectionRestriction;
        private int m_PointCount;
        private fixed double m_Points[MaxPoints * 3];
        private fixed bool m_PointSnapsToGingiva[MaxPoints];
        private float m_Height, m_Radius, m_Obecity, m_TopBottomRatio, m_ObecityTop, m_ObecityBottom;
        private bool m_UseExistingEmergenceProfileForSnapping;
        private float m_AdditionalMaterialHeightOnGingiva, m_AbutmentSupportOffsetAngle, m_AbutmentSupportOffsetRadius;
        private bool m_AllowBelowImplantBorder;
        private bool m_CurrentMeshWasCreatedFastForInteractivity;
        private bool m_VisualsOutdated;

        /// <summary>A new profile in unmanaged memory: no control points, none active.</summary>
        public static EmergenceProfileObject* Create()
        {
            EmergenceProfileObject* profile = (EmergenceProfileObject*)Marshal.AllocHGlobal(sizeof(EmergenceProfileObject));
            *profile = default(EmergenceProfileObject);
            profile->m_ActivePoint = -1;
            profile->m_ActivePointDirectionRestriction = -1;
            profile->m_TopBottomRatio = 1;
            return profile;
        }

        public static void Free(EmergenceProfileObject* profile)
        {
            if (profile != null)
                Marshal.FreeHGlobal((System.IntPtr)profile);
        }

        public void SetEditEnabled(bool enabled)
        {
            m_EditEnabled = enabled;
        }

        public bool GetEditEnabled()
        {
            return m_EditEnabled;
        }

        /// <summary>Rebuilds the shown mesh, fast (coarse, while the user drags) or in full.</summary>
        public void UpdateVisuals(bool onlyIfOutdated, bool fastForInteractivity)
        {
            if (onlyIfOutdated && !m_VisualsOutdated)
                return;
            m_CurrentMeshWasCreatedFastForInteractivity = fastForInteractivity;
            m_VisualsOutdated = false;
        }

        public bool GetCurrentMeshWasCreatedFastForInteractivity()
        {
            return m_CurrentMeshWasCreatedFastForInteractivity;
        }

        /// <summary>Makes the point (-1: none; an id the profile does not have is none) the active one, moved only in the direction given (-1: any).</summary>
        public void SetActivePoint(int id, int directionRestriction, long reserved1, long reserved2)
        {
            m_ActivePoint = id >= 0 && id < m_PointCount ? id : -1;
            m_ActivePointDirectionRestriction = m_ActivePoint >= 0 ? directionRestriction : -1;
        }

        public int GetActivePoint()
        {
            return m_ActivePoint;
        }

        public int GetActivePointDirectionRestriction()
        {
            return m_ActivePointDirectionRestriction;
        }

        /// <summary>Takes the control point out of the profile (an id it does not have changes nothing); the shown mesh is outdated.</summary>
        public void DeletePoint(int id)
        {
            if (id < 0 || id >= m_PointCount)
                return;
            for (int i = id; i < m_PointCount - 1; i++)
            {
                m_PointSnapsToGingiva[i] = m_PointSnapsToGingiva[i + 1];
                for (int c = 0; c < 3; c++)
                    m_Points[3 * i + c] = m_Points[3 * i + 3 + c];
            }
            m_PointCount--;
            if (m_ActivePoint == id)
                SetActivePoint(-1, -1, 0, 0);
            else if (m_ActivePoint > id)
                m_ActivePoint--;
            m_VisualsOutdated = true;
        }

        /// <summary>Every control point keeps to the gingiva (or no longer does); false when the profile has no point.</summary>
        public bool SnapToGingivaControlPoints(bool enabled)
        {
            for (int i = 0; i < m_PointCount; i++)
                m_PointSnapsToGingiva[i] = enabled;
            m_VisualsOutdated = true;
            return m_PointCount > 0;
        }

        public bool IsSnapToGingivaActiveForAtLeastOnePoint()
        {
            for (int i = 0; i < m_PointCount; i++)
                if (m_PointSnapsToGingiva[i])
                    return true;
            return false;
        }

        /// <summary>Changes the global form by the differences (the top to bottom ratio is set) and rebuilds the mesh.</summary>
        public void DeformInputGlobal(float heightDifference, float radDifference, float obecityDifference, float topBottomRatio, bool fastForInteractivity)
        {
            m_Height += heightDifference;
            m_Radius += radDifference;
            m_Obecity += obecityDifference;
            m_TopBottomRatio = topBottomRatio;
            m_VisualsOutdated = true;
            UpdateVisuals(false, fastForInteractivity);
        }

        /// <summary>Sets the global form; the mesh is rebuilt at the next update.</summary>
        public void SetFormGlobal(float height, float rad, float obecity, float topBottomRatio)
        {
            m_Height = height;
            m_Radius = rad;
            m_Obecity = obecity;
            m_TopBottomRatio = topBottomRatio;
            m_VisualsOutdated = true;
        }

        public void SetObecityTopBottom(float obecityTop, float obecityBottom)
        {
            m_ObecityTop = obecityTop;
            m_ObecityBottom = obecityBottom;
            m_VisualsOutdated = true;
        }

        public bool GetUseExistingEmergenceProfileForSnapping()
        {
            return m_UseExistingEmergenceProfileForSnapping;
        }

        public void SetUseExistingEmergenceProfileForSnapping(bool use)
        {
            m_UseExistingEmergenceProfileForSnapping = use;
        }

        /// <summary>
        /// The edit information a saved profile keeps in its mesh: its corners are the control points (at most MaxPoints).
        /// False for no mesh or one without corners; else the mesh is rebuilt unless told not to.
        /// </summary>
        public bool RestoreEditInformationFromMesh(IMesh* mesh, bool dontUpdateVisualsNow)
        {
            if (mesh == null || mesh->VertexCount == 0)
                return false;
            m_PointCount = mesh->VertexCount < MaxPoints ? mesh->VertexCount : MaxPoints;
            for (int i = 0; i < m_PointCount * 3; i++)
                m_Points[i] = mesh->Vertices[i];
            for (int i = 0; i < m_PointCount; i++)
                m_PointSnapsToGingiva[i] = false;
            SetActivePoint(-1, -1, 0, 0);
            m_VisualsOutdated = true;
            if (!dontUpdateVisualsNow)
                UpdateVisuals(false, false);
            return true;
        }

        public float GetAdditionalMaterialHeightOnGingiva()
        {
            return m_AdditionalMaterialHeightOnGingiva;
        }

        /// <summary>Sets the height; the mesh is rebuilt now unless the update is left for later.</summary>
        public void SetAdditionalMaterialHeightOnGingiva(float height, bool updateLater)
        {
            m_AdditionalMaterialHeightOnGingiva = height;
            m_VisualsOutdated = true;
            if (!updateLater)
                UpdateVisuals(false, false);
        }

        public void SetAbutmentSupportOffsetAngle(float angle)
        {
            m_AbutmentSupportOffsetAngle = angle;
            m_VisualsOutdated = true;
        }

        /// <summary>Sets the radius; the mesh is rebuilt now unless the update is left for later.</summary>
        public void SetAbutmentSupportOffsetRadius(float radius, bool updateLater)
        {
            m_AbutmentSupportOffsetRadius = radius;
            m_VisualsOutdated = true;
            if (!updateLater)
                UpdateVisuals(false, false);
        }

        public bool GetAllowBelowImplantBorder()
        {
            return m_AllowBelowImplantBorder;
        }

        public void SetAllowBelowImplantBorder(bool allow)
        {
            m_AllowBelowImplantBorder = allow;
            m_VisualsOutdated = true;
        }

        /// <summary>
        /// Fits the model's mesh below the profile's border; the border is not computed here, so the mesh keeps its
        /// shape (the simplest result of the fitting).
        /// </summary>
        public void AdaptMeshToBorder(IMesh* mesh, bool cutBelow)
        {
        }
    }
}
