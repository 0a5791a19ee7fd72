using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using JawModeling;

namespace DentalProcessors
{
    /// <summary>
    /// The jaw modelling step: the teeth of each jaw form a chain (upper and lower jaw) that moves
    /// together while the user moves one of its teeth in the viewer.
    /// </summary>
    public partial class JawModelingProcessor : IProcessor
    {
        public virtual void PrepareJaw(ref ModelingJaw mJaw)
        {
        }

        public virtual void ReactBetweenChains()
        {
        }

        public virtual void ReactToViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
        }
    }
}
