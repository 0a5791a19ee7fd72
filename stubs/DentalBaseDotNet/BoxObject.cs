// Stand-in for the CAD host's box shown in the viewer (DentalBaseDotNet.BoxObject); not the host's
// code. Setting the box makes its mesh (eight corners, twelve triangles); nothing is drawn.
namespace DentalBaseDotNet
{
    public unsafe class BoxObject : ViewerObject
    {
        private OBox3 m_Box;

        public BoxObject(DentalData.Scene scene)
        {
            Scene = scene;
        }

        public DentalData.Scene Scene { get; }

        public bool Wireframe { get; set; }

        public string NameShort { get; set; }

        public double LineThickness { get; set; } = 1.0;

        public DrawStyle3D DrawStyle3D { get; set; }

        /// <summary>The box (in the object's coordinates); setting it makes the mesh.</summary>
        public OBox3 Box
        {
            get => m_Box;
            set
            {
                m_Box = value;
                DentalBase.IMesh* mesh = DentalBase.IMesh.Create(8, 12);
                for (int i = 0; i < 8; i++)
                    mesh->SetVertex(i, value.Center + value.HalfAxisX * ((i & 1) == 0 ? -1 : 1) + value.HalfAxisY * ((i & 2) == 0 ? -1 : 1) + value.HalfAxisZ * ((i & 4) == 0 ? -1 : 1));
                int[] triangles = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                for (int i = 0; i < triangles.Length; i++)
                    mesh->Triangles[i] = triangles[i];
                SetMesh(mesh);
            }
        }

        /// <summary>Moves the object by the transformation (applied after its placement).</summary>
        public void Transform(Matrix4 m)
        {
            MatrixToWorld = m * MatrixToWorld;
        }
    }
}
