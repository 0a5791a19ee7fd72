/*
 * Repositions a face scan, with the Face part as both the input and the only modified part. Jaw
 * movement is allowed, and undo backups are stored only for applicable teeth. PrepareAction and
 * FinalizeAction each call the base first and then apply the jaw-matrix transformation to the face
 * parts, skipping missing ones. Finalizing also stamps each part with this processor and removes
 * its stored direction data. The undo information created in the constructor is released on
 * dispose.
 */
using System;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	[DentalData.ProcessorTypeMightNotExistInOlderVersions]
	[DentalHelperLib.ProcessorIsCompatibleWithTheseOtherProcessors(new Type[] { typeof(AddRemoveMeshProcessor) })]
	public class FaceCorrectPlacementProcessor : IProcessor
	{
		// Created in the constructor and released by _DestructorAction.
		public UndoRedoControlInformation m_UndoRedoControlInformation;

		public FaceCorrectPlacementProcessor()
		{
			bool constructed = false;
			try
			{
				m_DongleModuleID = 35;
				ControlTypeName = "DentalProcessorControls.FaceScanCorrectPlacementProcessorControl";
				ModifiesOnlyOnePart = true;
				MultithreadAction = false;
				m_UndoRedoControlInformation = new UndoRedoControlInformation();
				JawMovementAllowed = true;
				UndoActionStoreBackupForApplicableTeethOnly = true;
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
			// Setting the field to null before cleanup makes a second dispose call do nothing;
			// backups are removed before the object itself is disposed.
			UndoRedoControlInformation undoRedoControlInformation = m_UndoRedoControlInformation;
			m_UndoRedoControlInformation = null;
			if (undoRedoControlInformation != null)
			{
				undoRedoControlInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();
				undoRedoControlInformation.Dispose();
			}
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Face);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return GetModifiedParts();
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
			foreach (ToothPart item in GetAllPartsToModify(false))
			{
				// Missing parts come back as null, because throwing is turned off, and are
				// skipped.
				item?.ApplyTransformationToMeshUsingJawMatrix();
			}
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
			foreach (ToothPart item in GetAllPartsToModify(false))
			{
				if (item != null)
				{
					item.ApplyTransformationToMeshUsingJawMatrix();
					item.SetProcessorsUsed(typeof(FaceCorrectPlacementProcessor));
					// Both direction entries are removed after the transformation of every
					// processed part.
					item.ClearMeshData("MesialDirection");
					item.ClearMeshData("OcclusalDirection");
				}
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
