/*
 * Wraps a native translation edit object held by raw pointer and forwards an offset and an offset
 * range to TranslationPillarWindowEditObjectDynamicApi. Both disposal paths detach the
 * edit-finished handler and clear IsAddedToViewer before the base class disposes.
 */
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;
using System;
using System.Security.Cryptography;

namespace DentalProcessors
{
    public class TranslationPillarWindowEditInterface : BasicEditInterface
    {
        public unsafe TranslationPillarWindowEditObject* _translationPillarWindowEditObject;

        private Tooth _tooth;
        private void connect_removeConnections()
        {
            // A new delegate for the same instance method compares equal to the subscribed one, so
            // this removes it.
            this.EditActionFinishedEvent -= new EditActionEventHandler(OnEditActionFinished);

            IsAddedToViewer = false;
        }
        private void disposeManaged()
        {
            this.connect_removeConnections();
        }
        /// <summary>
        /// base.Dispose sits in finally, so it runs even if unsubscribing throws.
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

        public unsafe void setOffset(float offset)
        {
            // KeepAlive holds this wrapper reachable until the native call returns, so
            // finalization cannot overlap it.
            TranslationPillarWindowEditObjectDynamicApi.SetEditOffset(_translationPillarWindowEditObject, offset);
            GC.KeepAlive(this);
        }

        public unsafe void setOffsetRange(float min_offset, float max_offset)
        {
            // Min and max are passed separately, so unlike the rotation range this one need not be
            // symmetric.
            TranslationPillarWindowEditObjectDynamicApi.SetEditOffsetRange(_translationPillarWindowEditObject, min_offset, max_offset);
            GC.KeepAlive(this);
        }
           
        public Tooth getTooth()
        {
            return _tooth;
        }
        private void OnEditActionFinished(BasicEditInterface sender) { }
    }
}
