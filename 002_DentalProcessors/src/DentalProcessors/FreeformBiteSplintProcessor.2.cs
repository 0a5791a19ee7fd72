/*
 * Adds freeform sculpting of the bite splint bottom part, with optional collision detection during
 * deformation. The viewer reports each deformation through OnViewerFreeformDeformation, which
 * forwards the changed vertices to collision detection unless IgnoreCollisionDetection is set.
 * FinalizeAction first runs the base finalization, then transfers the configured center hole depth
 * onto one bite splint bottom mesh and destroys the native collision helper. Dispose also destroys
 * that helper. When the dongle check fails, every reconstruction type is forbidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalHelperLib;
using DentalData;

using System.Windows;
using DentalBaseDotNet;
using DentalBase;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using System.Windows.Threading;

using System.Windows.Controls;

namespace DentalProcessors
{
    public partial class FreeformBiteSplintProcessor : FreeformProcessor, IOnViewerFreeformDeformationHandlerManaged
    {
        /// <summary>
        /// Native pointer that starts as null; DestroyCollisionHelper is called on it from both
        /// FinalizeAction and Dispose.
        /// </summary>
        unsafe OnViewerFreeformDeformationHandlerNative* m_biteSplintCollisionHelper;
                
        bool m_ignoreCollisionDetection;

        public unsafe FreeformBiteSplintProcessor()
            : base()
        {
            ControlTypeName = @"DentalProcessorControls.FreeformProcessorControl";
            ModifiesOnlyOnePart = true;
            MultithreadAction = false;
            JawMovementAllowed = true;
            m_UndoRedoControlInformation = new UndoRedoControlInformation();
            m_biteSplintCollisionHelper = null;
            m_DongleModuleID = 15;
            m_ignoreCollisionDetection = false;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // The check uses the same module number as m_DongleModuleID. If it fails, all
            // reconstruction types are forbidden; if it passes, nothing is forbidden.
            if (!NativeFunctions.DongleActivatorCheckSyncT(15, 0))
            {
                var coll = ReconstructionTypeCollection.All;
                GC.KeepAlive(this);
                return coll;
            }
            GC.KeepAlive(this);
            return null;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BiteSplintBottom);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            // A total-teeth bite splint part for either jaw is required in addition to the
            // modified bite splint bottom.
            var ret = GetModifiedParts().Join(ToothPartType.TotalTeethBiteSplintMaxillaryOrMandibular);
            GC.KeepAlive(this);
            return ret;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        public override void MarkProcessorUsed()
        {
            foreach (var part in GetAllPartsToModify(false))
            {
                part.SetProcessorsUsed(GetType());
            }

            GC.KeepAlive(this);
        }

        public virtual unsafe void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
        {
            if (!m_ignoreCollisionDetection)
            {
                // The viewer object is cast directly, so a viewer object that is not a ToothPart
                // throws InvalidCastException here.
                DoCollisionDetection((ToothPart)viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
            }
        }

        public override unsafe void FinalizeAction()
        {
            base.FinalizeAction();
            foreach (var biteSplintBottom in GetAllPartsToModify(true))
            {
                if (biteSplintBottom.PartType == ToothPartType.BiteSplintBottom)
                {
                    // The loop stops at the first bite splint bottom whose related part exists and
                    // has triangles, so the depth reaches at most one mesh. The depth is the
                    // combined BiteSplint_CenterHoleDepth over that related part's teeth, narrowed
                    // to float.
                    ToothPart toothBiteSplintBottom = BiteSplintBottomProcessor.GetBiteSplintBottom(biteSplintBottom);

                    if (toothBiteSplintBottom != null && toothBiteSplintBottom.TriangleCount > 0)
                    {
                        var optimalDepth = IProcessor.GetCombinedParameterForTeeth(toothBiteSplintBottom.Teeth, ConstructionParam.BiteSplint_CenterHoleDepth);
                        float depth = (float)optimalDepth.Value;
                        var meshTarget = (IMesh*)toothBiteSplintBottom.GetMesh();
                        NativeFunctions.ApplyCenterHoleDepth((IMesh*)biteSplintBottom.GetMesh(), meshTarget, depth);
                        break;
                    }
                }
            }

            DestroyCollisionHelper();
        }

        public bool IgnoreCollisionDetection
        {
            get
            {
                return m_ignoreCollisionDetection;
            }
            set
            {
                m_ignoreCollisionDetection = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The helper is destroyed inside try so base.Dispose always runs in finally.
            try
            {
                DestroyCollisionHelper();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
