// Stand-in for the CAD host's DentalData.Registration3DVertexPerfomanceFunctions (backups of meshes'
// deformation weights, kept under a number); not the host's code.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class Registration3DVertexPerfomanceFunctions
    {
        private readonly Dictionary<(ViewerObject, int), double[]> m_Backups = new Dictionary<(ViewerObject, int), double[]>();

        public void StoreMeshDeformationWeights(ViewerObject part, int id)
        {
            m_Backups[(part, id)] = part.GetDeformationWeights();
        }

        /// <summary>Puts the weights stored under the id back: ValueNotInizialized when none were stored,
        /// ResultNotCommon when the mesh no longer has as many vertices.</summary>
        public RetVal RestoreMeshDeformationWeights(ViewerObject part, int id)
        {
            double[] weights;
            if (!m_Backups.TryGetValue((part, id), out weights))
                return RetVal.ValueNotInizialized;
            if (weights.Length != part.VertexCount)
                return RetVal.ResultNotCommon;
            part.SetDeformationWeights(weights);
            return RetVal.Ok;
        }

        /// <summary>Stores the weights of all the parts under id 0.</summary>
        public void StoreMeshDeformationWeightsParallel(List<ViewerObject> parts)
        {
            foreach (ViewerObject part in parts)
                StoreMeshDeformationWeights(part, 0);
        }

        /// <summary>Restores the weights of all the parts from id 0: whether all were restored.</summary>
        public bool RestoreMeshDeformationWeightsParallel(List<ViewerObject> parts)
        {
            bool ok = true;
            foreach (ViewerObject part in parts)
                ok &= RestoreMeshDeformationWeights(part, 0) == RetVal.Ok;
            return ok;
        }

        /// <summary>Drops the backups stored under a higher number than the id.</summary>
        public void DeleteBackupsAfterId(int id)
        {
            foreach ((ViewerObject, int) key in new List<(ViewerObject, int)>(m_Backups.Keys))
                if (key.Item2 > id)
                    m_Backups.Remove(key);
        }
    }
}
