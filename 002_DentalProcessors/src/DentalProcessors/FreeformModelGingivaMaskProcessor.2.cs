/*
 * Configures freeform editing of gingiva and model parts. PrepareAction hides every part of the
 * jaw and then shows only the parts to modify. FinalizeAction tags each of those parts with the
 * mesh data value ModelFreeformedSinceAttachments = 1. GetPartToModify prefers the part under the
 * start location when it is a gingiva or model part with triangles. The input parts are the same
 * two types, and no part or reconstruction type is forbidden.
 */
namespace DentalProcessors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalHelperLib;

    public class FreeformModelGingivaMaskProcessor : DentalProcessors.FreeformProcessor, DentalProcessors.IFreeformModelGingivaMaskProcessor
    {
        private static FeatureLabel TemporaryPreparationFeatureLabel
        {
            get { return FeatureLabel.NOTICABLE; }
        }

        /// <summary>
        /// Turns off the inherited m_assureMinThickness setting; if that throws, the finally block
        /// disposes the base.
        /// </summary>
        public FreeformModelGingivaMaskProcessor()
        {
            bool _initSuccess = false;
            try
            {
                m_assureMinThickness = false;
                _initSuccess = true;
            }
            finally
            {
                if (!_initSuccess)
                {
                    base.Dispose(true);
                }
            }

        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    DisposeManaged();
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
                    DisposeReferences();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            DisposeReferences();
        }

        private void DisposeReferences()
        {
        }

        /// <summary>
        /// For tooth t, when the start location hits a gingiva or model part with at least one
        /// triangle, returns that part if it belongs to t and null otherwise, so each tooth gets
        /// only the clicked part. In every other case, such as no start location or an empty part,
        /// the base choice is used.
        /// </summary>
        public override DentalData.ToothPart GetPartToModify( DentalData.Tooth t )
        {
            if ( StartLocationInfo != null )
            {
                DentalData.ToothPart part = StartLocationInfo.ViewerObject as DentalData.ToothPart;
                if ( part != null )
                {
                    DentalData.ToothPartTypeCollection toDivide = GetModifiedParts();
                    var temp1 = part.PartType;
                    if ( toDivide.Contains( temp1 ) )
                    {
                        var temp2 = part.TriangleCount;
                        if ( temp2 > 0 )
                        {
                            if (part.Teeth.Contains(t) == false)
                            {
                                GC.KeepAlive(this);
                                return null;
                            }
                            return part;
                        }
                    }
                }
            }
            return base.GetPartToModify( t );
        }

        /// <summary>
        /// Builds a new collection on every call, so a caller can change it without affecting later
        /// calls.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            DentalData.ToothPartTypeCollection parts = new DentalData.ToothPartTypeCollection();
            parts.Add( DentalData.ToothPartType.Gingiva );
            parts.Add( DentalData.ToothPartType.Model );

            GC.KeepAlive( this );
            return parts;
        }

        public override List<Tooth> GetApplicableTeeth( List<Tooth> tryTeeth, ref int priority )
        {
            return base.GetApplicableTeeth( tryTeeth, ref priority );
        }

        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            // None means no part type blocks this processor.
            DentalData.ToothPartTypeCollection forbidden = DentalData.ToothPartTypeCollection.None;

            GC.KeepAlive( this );
            return forbidden;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        public override void FinalizeAction()
        {
            foreach ( ToothPart tp in GetAllPartsToModify( false) )
            {
                tp.SetMeshData_Int( "ModelFreeformedSinceAttachments", 1);
            }

            GC.KeepAlive( this );
        }

        /// <summary>
        /// Hides every part first and then re-shows the parts to modify; in the reverse order those
        /// parts would end up hidden.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            foreach ( ToothPart current in GetJaw().AllParts )
            {
                current.Visible = false;
            }
            foreach ( ToothPart currentMod in GetAllPartsToModify( true ) )
            {
                currentMod.Visible = true;
            }

            GC.KeepAlive( this );
        }

        /// <summary>
        /// Suggests SelectNextStepProcessor as the next step and advises against
        /// MergePartsProcessor.
        /// </summary>
        public override void GetFavoredDisfavoredNextProcessors( out Type favoredProcessor, out Type disfavoredProcessor )
        {
            favoredProcessor = typeof( SelectNextStepProcessor );
            disfavoredProcessor = typeof( MergePartsProcessor );

            GC.KeepAlive( this );
        }

    }
}
