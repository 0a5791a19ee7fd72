// Stand-in for the CAD host's DentalData.ImplantPlanningNerveObject (a nerve canal of the implant planning); not the host's code.
namespace DentalData
{
    public class ImplantPlanningNerveObject : ImplantPlanningToothPart
    {
        public ImplantPlanningNerveObject(ToothPartType partType, Scene scene)
            : base(partType, scene)
        {
        }

        /// <summary>The curve the canal runs along (its control points), or null while none is drawn.</summary>
        public DentalBaseDotNet.SplineCurveDrawingInterface NerveSplineCurve { get; set; }

        /// <summary>The canal's radius in mm; a new radius makes the mesh out of date.</summary>
        public double Radius
        {
            get { return m_Radius; }
            set
            {
                m_Radius = value;
                MeshIsUpToDate = false;
            }
        }

        private double m_Radius = 1.0;

        /// <summary>The left canal (the part type says the side).</summary>
        public bool IsLeftNerve => PartType == ToothPartType.MandibularNerveLeft || PartType == ToothPartType.MandibularNerveLowerLeft;

        /// <summary>Whether the mesh follows the curve and radius (see MeshWasUpdated).</summary>
        public bool MeshIsUpToDate { get; private set; }

        public void MeshWasUpdated()
        {
            MeshIsUpToDate = true;
        }

        /// <summary>Whether the canal is shown as its mesh, and as its curve (nothing is drawn here).</summary>
        public bool DrawNerveMesh { get; set; } = true;

        public bool DrawSplineCurve { get; set; }
    }
}
