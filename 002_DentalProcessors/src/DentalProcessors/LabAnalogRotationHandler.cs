/*
 * Extends the base discrete rotation handling so that, after each move, the analog object takes on
 * the world matrix of the base handler's vobjOriginal.
 */
using System;
using DentalBaseDotNet;
using DentalProcessors;


namespace DentalProcessors {
  internal class LabAnalogRotationHandler:FreeFormSettingsChanger.DiscreteRotationHandler {
        protected ViewerObject analog;

        public LabAnalogRotationHandler(ViewerObject retention, ViewerObject analog, int rotationalSymmetry)
            : base( retention, rotationalSymmetry) {
            this.analog = analog;
        }

        public override void FFMoving(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMoved) {
            try {
                base.FFMoving(vobj, relativeMatrix, vobjThatWasOriginallyMoved);

                // Runs after the base call, so the analog copies whatever matrix vobjOriginal
                // holds once that step is done.
                analog.MatrixToWorld = vobjOriginal.MatrixToWorld;
            }
            finally {
                // Keeps this handler reachable until the method ends, even when the base call
                // throws.
                GC.KeepAlive(this);
            }
        }
  }
}
