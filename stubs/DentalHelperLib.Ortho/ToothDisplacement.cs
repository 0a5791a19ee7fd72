// Stand-in for the CAD host's DentalHelperLib.Ortho.ToothDisplacement (how far an ortho plan moves a tooth); not the host's code.
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib.Ortho
{
    public class ToothDisplacement
    {
        public ToothDisplacement(Tooth tooth, Matrix4 movement)
        {
            Tooth = tooth;
            Movement = movement;
        }

        public Tooth Tooth { get; }

        /// <summary>The movement from the tooth's initial place to its planned place.</summary>
        public Matrix4 Movement { get; }
    }
}
