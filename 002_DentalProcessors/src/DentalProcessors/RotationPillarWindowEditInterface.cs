/*
 * Wraps a native rotation edit object held by raw pointer and forwards an angle and a symmetric
 * angle range to RotationPillarWindowEditObjectDynamicApi. Both disposal paths detach the
 * edit-finished handler and clear IsAddedToViewer before the base class disposes.
 */
using System;
using DentalBaseDotNet;
using DentalData;
using DentalConstruction;
using System.Security.Cryptography;
using System.CodeDom;

namespace DentalProcessors
{
    public class RotationPillarWindowEditInterface : BasicEditInterface
    {
        /// <summary>
        /// Each setter below passes this pointer to the native API as it stands.
        /// </summary>
        public unsafe RotationPillarWindowEditObject* _rotationPillarWindowEditObject;

        private Tooth _tooth;


        private void connect_removeConnections()
        {
            this.EditActionFinishedEvent -= new EditActionEventHandler(OnEditActionFinished);

            IsAddedToViewer = false;
        }

        private void disposeManaged()
        {
            this.connect_removeConnections();
        }

        /// <summary>
        /// Both branches unsubscribe first and call base.Dispose in a finally block, so base
        /// cleanup still runs if unsubscribing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                try
                {
                    this.disposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    this.connect_removeConnections();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }


        public Tooth getTooth()
        {
            return _tooth;
        }

        public unsafe void setAngleFromRotationPillarWindowEditObject(double angle)
        {
            // The pointer is cast to AngleEditObject* for the API, and KeepAlive keeps this
            // wrapper reachable until the native call returns, so its finalizer cannot run
            // mid-call.
            RotationPillarWindowEditObjectDynamicApi.SetEditAngle((AngleEditObject*)_rotationPillarWindowEditObject, angle);
            GC.KeepAlive(this);
        }

        public unsafe void setMaxAngle(double maxAngle)
        {
            // The range is symmetric about zero: maxAngle 30 gives -30 to 30.
            RotationPillarWindowEditObjectDynamicApi.SetEditAngleRange((AngleEditObject*)_rotationPillarWindowEditObject, -maxAngle, maxAngle);
            GC.KeepAlive(this);
        }

        private void OnEditActionFinished(BasicEditInterface sender) { }
    }
}
