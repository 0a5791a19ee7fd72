using DentalData;
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// This exception gets thrown when any types of errors relating to abutment design limits got found in AbutmentDesignLimitValidator.
    /// </summary>
    [Serializable]
    public class AbutmentDesignLimitValidatorResult : ToothProcessorException, IDisposable
    {
        /// <summary>
        /// When throwing this error, this variable can be filled with parts of the tooth where the zooming should occur.
        /// </summary>
        public List<ToothPart> PartsToZoomTo;

        /// <summary>
        /// This variable can store any objects that should be temporarily visualized in the tooth viewer.
        /// </summary>
        public List<ViewerObject> TemporaryVisualizationObjects;

        /// <summary>
        /// The type of error.
        /// </summary>
        public AbutmentDesignLimitValidatorType ValidatorType;

        /// <summary>
        /// Initializes new instance of the AbutmentDesignLimitValidatorResult class.
        /// </summary>
        public AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType type)
        {
            // The list starts out null; whoever fills it with objects decides what gets shown.
            TemporaryVisualizationObjects = null;
            ValidatorType = type;
        }

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public sealed override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Disposes managed and unmanaged resources.
        /// </summary>
        /// <param name="disposing">Tells whether the function is being called from Dispose or destructor.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Both branches end up disposing the same temporary objects.
            if(disposing)
            {
                DisposeManagedResources();
            } else {
                DisposeTemporaryVisualizationObjects();
            }
        }

        /// <summary>
        /// Disposes managed resources.
        /// </summary>
        private void DisposeManagedResources()
        {
            DisposeTemporaryVisualizationObjects();
        }

        /// <summary>
        /// Disposes temporary visualization objects.
        /// </summary>
        private void DisposeTemporaryVisualizationObjects()
        {
            if(TemporaryVisualizationObjects != null)
            {
                foreach(var vo in TemporaryVisualizationObjects)
                {
                    // Objects with a positive removal time are left alone, because the viewer
                    // removes them when that time runs out; only objects never given a timeout are
                    // disposed here.
                    if(vo != null && vo.NumberOfMillisecondsUntilObjectIsRemovedFromViewer <= 0)
                    {
                        vo.Dispose();
                    }
                }

                // Clearing the list makes a repeated Dispose do nothing.
                TemporaryVisualizationObjects = null;
            }
        }

        /// <summary>
        /// Sets the disappear time out for temporary visualization objects if there are any.
        /// </summary>
        /// <returns>Tells whether there are any temporary visualization objects.</returns>
        public bool TemporaryVisualizationObjectsSetDisappearTimeout()
        {
            // A null list makes this comparison false, so null and empty both return false.
            if(TemporaryVisualizationObjects?.Count > 0)
            {
                foreach(var vo in TemporaryVisualizationObjects)
                {
                    // Once this is set, disposing the result no longer disposes these objects, so
                    // the viewer owns their lifetime from now on.
                    vo.NumberOfMillisecondsUntilObjectIsRemovedFromViewer = DentalData.Config.ApplicationSettings.AbutmentValidationVisualizationMilliseconds;
                    vo.Viewer.EnforceDrawLater();
                }
                return true;
            }

            return false;
        }
    }
}
