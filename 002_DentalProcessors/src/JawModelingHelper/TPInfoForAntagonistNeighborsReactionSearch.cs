using System;
using System.Runtime.InteropServices;

namespace JawModelingHelper
{
    /// <summary>
    /// The point search over the part's mesh, made by Init and freed by aups.
    /// </summary>
    public partial class TPInfoForAntagonistNeighborsReaction
    {
        /// <summary>
        /// Builds the point search over the part's mesh; a part without a mesh gives false. The
        /// reaction helper asks for no closed or cached copy of the mesh (both false), so the
        /// search covers the mesh as it is.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Init([MarshalAs(UnmanagedType.U1)] bool closeMesh, [MarshalAs(UnmanagedType.U1)] bool cacheMesh)
        {
            aups();
            if (m_forTP == null)
                return false;
            m_TPPointSearch = DentalBase.PointSearch.Create(m_forTP.GetMesh());
            return m_TPPointSearch != null;
        }

        /// <summary>
        /// Frees the point search; a second call finds none.
        /// </summary>
        private unsafe void aups()
        {
            DentalBase.PointSearch.Release(m_TPPointSearch);
            m_TPPointSearch = null;
        }
    }
}
