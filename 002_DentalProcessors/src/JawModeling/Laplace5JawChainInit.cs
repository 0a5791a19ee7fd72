using System.Collections.Generic;

namespace JawModeling
{
    public partial class Laplace5JawChain
    {
        /// <summary>
        /// Takes the teeth into the chain in their order and shows the chain as UpdateChain decides; the
        /// Laplace mesh object is made first, since UpdateChain sets its visibility.
        /// </summary>
        public override void InitChain(List<FeatureToothPart> jawFTPs)
        {
            m_JawFTPsInChain = new List<FeatureToothPart>();
            m_JawTPsInChain = new List<DentalData.ToothPart>();
            foreach (FeatureToothPart ftp in jawFTPs)
            {
                m_JawFTPsInChain.Add(ftp);
                m_JawTPsInChain.Add(ftp.BaseToothPart);
            }
            CreateLaplaceMeshObject();
            UpdateChain();
        }
    }
}
