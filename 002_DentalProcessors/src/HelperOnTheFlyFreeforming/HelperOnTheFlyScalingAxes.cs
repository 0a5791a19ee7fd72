using DentalBaseDotNet;
using DentalData;

namespace HelperOnTheFlyFreeforming
{
    /// <summary>
    /// Where the scaling visuals go: the tooth's box (mesial, buccal and occlusal axes) and the
    /// arrows along its axes, or along the one box axis that lies most across the view.
    /// </summary>
    public partial class HelperOnTheFlyScaling
    {
        public HelperOnTheFlyScaling(Scene scene)
        {
            m_scalingAxisID_1 = -1;
            m_scalingAxisID_2 = -1;
            m_OnTheFlyMode_SpecialScaling = OnTheFlyMode_Scaling.UniformScaling;
            SetScene(scene);
        }

        /// <summary>The tooth's box with its axes along the stored (else the part's) occlusal and mesial directions.</summary>
        private static OBox3 ToothBox(ToothPart forTP, FeatureLabel include, FeatureLabel exclude)
        {
            Vec3 occlusal = (forTP.GetMeshData_Direction("OcclusalDirection", true) ?? forTP.AxisOcclusal).GetNormalized();
            Vec3 mesial = (forTP.GetMeshData_Direction("MesialDirection", true) ?? forTP.AxisMesial).GetNormalized();
            return forTP.GetBoundingBoxO_XY(occlusal, mesial, include, exclude);
        }

        private static void ShowArrow(ArrowObject arrow, Vec3 center, Vec3 halfAxis)
        {
            if (arrow == null)
                return;
            arrow.Segment = new LineSegment(center - halfAxis, center + halfAxis);
            arrow.Visible = true;
        }

        private void ShowBox(OBox3 box)
        {
            if (m_ScalingRefBB == null)
                return;
            m_ScalingRefBB.Box = box;
            m_ScalingRefBB.Visible = true;
        }

        /// <summary>Shows the tooth's box and an arrow along each of its three axes (mesial, buccal, occlusal).</summary>
        private void Show_ScalingAxes_ToothAlongMainAxes(ToothPart forTP, FeatureLabel include, FeatureLabel exclude)
        {
            m_OnTheFlyScalingAxesValid = false;
            if (forTP == null || forTP.VertexCount == 0)
                return;
            OBox3 box = ToothBox(forTP, include, exclude);
            ShowBox(box);
            ShowArrow(m_ScalingRefDir_Mes_0_3, box.Center, box.GetAxis(0));
            ShowArrow(m_ScalingRefDir_Buc_1_4, box.Center, box.GetAxis(1));
            ShowArrow(m_ScalingRefDir_Occ_2_5, box.Center, box.GetAxis(2));
            m_OnTheFlyScalingAxesValid = true;
        }

        /// <summary>
        /// Shows the tooth's box and one arrow: along the box axis that lies most across the view
        /// (the last mouse ray), made to lie in the plane across the view.
        /// </summary>
        private void Show_ScalingAxes_ToothAnyAxesNormalToViewDir(ToothPart forTP, FeatureLabel include, FeatureLabel exclude)
        {
            m_OnTheFlyScalingAxesValid = false;
            if (forTP == null || forTP.VertexCount == 0)
                return;
            OBox3 box = ToothBox(forTP, include, exclude);
            ShowBox(box);
            Viewer viewer = Viewer.ViewerWithLastMouseEvents;
            Vec3 view = viewer == null ? Vec3.AxisZ : viewer.MouseRay.Direction.GetNormalized();
            Vec3 best = box.GetAxis(0);
            for (int i = 1; i < 3; i++)
            {
                Vec3 axis = box.GetAxis(i);
                if (System.Math.Abs(axis.GetNormalized().Dot(view)) < System.Math.Abs(best.GetNormalized().Dot(view)))
                    best = axis;
            }
            Vec3 across = best - view * best.Dot(view);
            ShowArrow(m_ScalingRefDir_Any, box.Center, across);
            m_OnTheFlyScalingAxesValid = !across.isZeroVector;
        }

        /// <summary>
        /// While Shift is down the tooth's scaling axes are previewed: its main axes, or with Ctrl
        /// the axis across the view; otherwise they are hidden.
        /// </summary>
        public void IdentifyAndPreviewReferenceAxes(ToothPart forTP, bool shiftPressed, bool ctrlPressed)
        {
            if (!shiftPressed || forTP == null)
            {
                Hide_ScalingAxes();
                return;
            }
            m_OnTheFlyMode_SpecialScaling = ctrlPressed ? OnTheFlyMode_Scaling.DirectionalScaling : OnTheFlyMode_Scaling.UniformScaling;
            Show_ScalingAxes(forTP, m_OnTheFlyMode_SpecialScaling);
        }
    }
}
