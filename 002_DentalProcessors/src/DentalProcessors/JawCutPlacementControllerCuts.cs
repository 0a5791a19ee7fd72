using System;
using System.Drawing;
using DentalBaseDotNet;

namespace DentalProcessors
{
    /// <summary>
    /// The cuts across the jaw curve: each lies between two teeth (a number of 0 or less: no tooth on that
    /// side) at a parameter of the curve, and is shown as a rectangle across the curve that the user drags
    /// along it.
    /// </summary>
    public partial class JawCutPlacementController
    {
        /// <summary>
        /// Saves the viewer's free-form settings (Dispose puts them back), sets those of the cut placement
        /// and follows the rectangles the user moves. Cut changes are allowed until told otherwise.
        /// </summary>
        public JawCutPlacementController(Viewer viewer, IJawCurve jawCurve)
        {
            _viewer = viewer;
            m_jawCurve = jawCurve;
            m_cuts = new aqg();
            JawTransform = Matrix4.Identity;
            _originalFreeFormSettings = viewer.FreeformSettings;
            _originalViewerMouseButtons = viewer.FreeformButtons;
            freeFormSettingsChanger = new FreeFormSettingsChanger(viewer);
            _cutChangesAllowed = true;
            InitializeFreeformSettings();
            AddDelegates();
        }

        /// <summary>
        /// The cut between the two teeth, in either order; null when there is none.
        /// </summary>
        protected aqg.Cut FindCut(int tooth1, int tooth2)
        {
            return m_cuts.Cuts.Find(c => (c.Tooth1 == tooth1 && c.Tooth2 == tooth2) || (c.Tooth1 == tooth2 && c.Tooth2 == tooth1));
        }

        public bool ContainsCut(int tooth1, int tooth2)
        {
            return FindCut(tooth1, tooth2) != null;
        }

        public void RemoveCut(int tooth1, int tooth2)
        {
            aqg.Cut cut = FindCut(tooth1, tooth2);
            if (cut != null)
            {
                RemoveCutObject(cut);
                m_cuts.Cuts.Remove(cut);
            }
        }

        public virtual void ClearCuts()
        {
            foreach (aqg.Cut cut in m_cuts.Cuts)
            {
                RemoveCutObject(cut);
            }
            m_cuts.Cuts.Clear();
        }

        /// <summary>
        /// Without teeth to measure, the cut goes midway between the bounds FindBound gives (the whole curve
        /// when it finds none).
        /// </summary>
        public virtual unsafe void SetCut(int tooth1, int tooth2)
        {
            float lower = 0f, upper = 1f;
            FindBound(tooth1, tooth2, false, &lower);
            FindBound(tooth1, tooth2, true, &upper);
            PlaceCut(tooth1, tooth2, (lower + upper) * 0.5f);
        }

        /// <summary>
        /// Sets the cut between the two teeth (adds it when there is none) at the parameter t of the curve.
        /// </summary>
        protected void PlaceCut(int tooth1, int tooth2, float t)
        {
            aqg.Cut cut = FindCut(tooth1, tooth2);
            if (cut == null)
            {
                cut = new aqg.Cut { Tooth1 = tooth1, Tooth2 = tooth2 };
                m_cuts.Cuts.Add(cut);
            }
            cut.T = Math.Max(0f, Math.Min(1f, t));
            UpdateCutObject(cut);
        }

        /// <summary>
        /// The centre of the cut's rectangle in jaw coordinates: the curve's point, raised by the z offset.
        /// </summary>
        private unsafe Vec3 CutCenter(float t, out Vec3 normal)
        {
            DentalBase.yv p, d;
            m_jawCurve.eval(&p, t);
            m_jawCurve.evald(&d, t);
            normal = new Vec3(d.x, d.y, d.z).GetNormalized();
            return new Vec3(p.x, p.y, p.z + _rectangleZOffset);
        }

        /// <summary>
        /// The cut's rectangle: across the curve (its normal is the curve's direction at the cut),
        /// m_rectangleWidth wide and _rectangleHeight high, in the jaw's placement (JawTransform).
        /// </summary>
        private unsafe void UpdateCutObject(aqg.Cut cut)
        {
            Vec3 center = CutCenter(cut.T, out Vec3 normal);
            Vec3 across = normal.Cross(Vec3.AxisZ).GetNormalized() * (m_rectangleWidth * 0.5);
            Vec3 up = across.Cross(normal).GetNormalized() * (_rectangleHeight * 0.5);
            DentalBase.IMesh* mesh = DentalBase.IMesh.Create(4, 2);
            mesh->SetVertex(0, center - across - up);
            mesh->SetVertex(1, center + across - up);
            mesh->SetVertex(2, center + across + up);
            mesh->SetVertex(3, center - across + up);
            int[] triangles = { 0, 1, 2, 0, 2, 3 };
            for (int i = 0; i < triangles.Length; i++)
            {
                mesh->Triangles[i] = triangles[i];
            }
            if (cut.Object == null)
            {
                DentalBase.ColorRGBA color;
                DefaultCutColor(&color, cut.Tooth1, cut.Tooth2);
                cut.Object = new ViewerObject
                {
                    Name = "Cut " + cut.Tooth1 + "-" + cut.Tooth2,
                    ColorDiffuse = Color.FromArgb(color.a, color.r, color.g, color.b),
                    FreeformingAllowed = true
                };
                _viewer.AddObject(cut.Object);
            }
            cut.Object.SetMesh(mesh);
            cut.Object.MatrixToWorld = m_jawTransform;
        }

        private void RemoveCutObject(aqg.Cut cut)
        {
            if (cut.Object != null)
            {
                _viewer.RemoveObject(cut.Object, true);
                cut.Object = null;
            }
        }

        /// <summary>
        /// A cut's rectangle the user moved (the viewer has moved it): the cut takes the curve's parameter
        /// nearest to the rectangle's centre and its rectangle goes back onto the curve there. Other objects,
        /// and moves while cut changes are not allowed, are left alone.
        /// </summary>
        private unsafe void OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            aqg.Cut cut = m_cuts.Cuts.Find(c => c.Object != null && c.Object == vobj);
            if (cut == null || !_cutChangesAllowed)
            {
                return;
            }
            Vec3 center = m_jawTransformInverse.Mult(vobj.MatrixToWorld.Mult(CutCenter(cut.T, out _)));
            DentalBase.yv p = new DentalBase.yv { x = (float)center.x, y = (float)center.y, z = (float)(center.z - _rectangleZOffset) };
            PlaceCut(cut.Tooth1, cut.Tooth2, m_jawCurve.find_nearest_point(&p));
            raise_OnCutWasMoved();
        }

        /// <summary>
        /// The rectangles become the default width times the factor.
        /// </summary>
        public void ResizeRectangleWidth(float factor)
        {
            m_rectangleWidth = m_defaultWidth * factor;
            foreach (aqg.Cut cut in m_cuts.Cuts)
            {
                UpdateCutObject(cut);
            }
        }
    }
}
