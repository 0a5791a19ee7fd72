using DentalBaseDotNet;
using JawModeling;

namespace HelperOnTheFlySymmetry
{
    /// <summary>The plane itself and the end of a drag on its controls.</summary>
    public partial class SymmetryPlaneWithControls
    {
        /// <summary>
        /// The symmetry plane: through the editor's location, with the editor's z axis as normal;
        /// a NaN plane while there is no editor.
        /// </summary>
        public CPlane SymmetryPlane
        {
            get
            {
                SymmetryPlaneEditInterface spwd = m_SymmetryPlaneWithDecocators;
                if (spwd == null)
                    return CPlane.NaN;
                return new CPlane(spwd.MatrixToWorld.MultDirMatrix(Vec3.AxisZ), spwd.Location);
            }
        }

        /// <summary>
        /// The drag on the plane is over: no step is measured from its placements any more, and the
        /// helper reacts to mouse-ups again.
        /// </summary>
        private void _SymmetryPlaneWithDecocatorsTransformationActionFinishedEvent(BasicEditInterface sender)
        {
            m_startEventRefMat = Matrix4.Zero;
            m_startEventLocation = Vec3.NaN;
            m_prevEventRefMat = Matrix4.Zero;
            m_prevEventLocation = Vec3.NaN;
            if (m_IATM != null)
                m_IATM.OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction = false;
        }
    }
}
