/*
 * Performs freeform editing of a bite splint and requires an antagonist splint and a dongle check
 * for module 15. While the viewer deforms the splint, OnViewerFreeformDeformation forwards the
 * moved vertices to collision detection unless IgnoreCollisionDetection is set. FinalizeAction
 * runs the base finalization and cuts contact point holes into the first splint that has a
 * non-empty bottom part. It then calls DestroyCollisionHelper, which dispose also calls.
 */
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public partial class FreeformBiteSplintProcessor : FreeformProcessor, IOnViewerFreeformDeformationHandlerManaged
	{
		/// <summary>
		/// Null after construction; DestroyCollisionHelper is called on finalize and on dispose.
		/// </summary>
		private unsafe OnViewerFreeformDeformationHandlerNative* m_biteSplintCollisionHelper;

		private bool m_ignoreCollisionDetection;

		public unsafe FreeformBiteSplintProcessor()
		{
			bool constructed = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";
				ModifiesOnlyOnePart = true;
				MultithreadAction = false;
				JawMovementAllowed = true;
				m_UndoRedoControlInformation = new UndoRedoControlInformation();
				m_biteSplintCollisionHelper = null;
				m_DongleModuleID = 15;
				m_ignoreCollisionDetection = false;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		private void _ExtraDestructorAction()
		{
			_DestructorAction();
		}

		private void _DestructorAction()
		{
			DestroyCollisionHelper();
		}

		public override unsafe ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// If the dongle check fails, every reconstruction type is forbidden; otherwise null is
			// returned.
			if (!NativeMethods.DongleActivatorCheckSyncT(15, null))
			{
				return ReconstructionTypeCollection.All;
			}
			return null;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.BiteSplint);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return GetModifiedParts();
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = GetModifiedParts().Join(ToothPartType.AntagonistSplint);
			return toothPartTypeCollection;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			return base.GetApplicableTeeth(tryTeeth, ref priority);
		}

		public override void MarkProcessorUsed()
		{
			foreach (ToothPart item in GetAllPartsToModify(false))
			{
				// GetType() gives the runtime type, so a derived processor marks parts with its
				// own type.
				item.SetProcessorsUsed(GetType());
			}
		}

		public unsafe virtual void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
		{
			if (!m_ignoreCollisionDetection)
			{
				// viewerObject is cast to ToothPart; any other viewer object makes the cast throw.
				DoCollisionDetection((ToothPart)viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
			}
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
			// Here a missing part makes the call throw instead of being skipped.
			foreach (ToothPart item in GetAllPartsToModify(true))
			{
				if (item.PartType == ToothPartType.BiteSplint)
				{
					ToothPart biteSplintBottom = BiteSplintBottomProcessor.GetBiteSplintBottom(item);
					if (biteSplintBottom != null && biteSplintBottom.TriangleCount > 0)
					{
						// The hole width is combined over the teeth of the bottom part and
						// narrowed to float for the native call.
						double value = IProcessor.GetCombinedParameterForTeeth(biteSplintBottom.Teeth, ConstructionParam.BiteSplintContactPointHoleWidth).Value;
						float radius = (float)value;
						unsafe
						{
							IMesh* bottomMesh = (IMesh*)biteSplintBottom.GetMesh();
							NativeMethods.ApplyContactPointHoles((IMesh*)item.GetMesh(), bottomMesh, radius);
						}
						// Only the first splint with a non-empty bottom gets holes.
						break;
					}
				}
			}
			// Runs after the hole cutting, so the helper is gone once the action is finalized.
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
			try
			{
				if (disposing)
				{
					_ExtraDestructorAction();
				}
				else
				{
					_DestructorAction();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
