/*
 * Duplicate-denture margin processor that defines the mesh-data key names for the jaw it creates
 * and sets its input and modified part types. PrepareAction stores the undo backups, logs the
 * call, and then records whether the first applicable tooth is upper, for a later wizard back
 * step.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
namespace DentalProcessors
{
	public class DuplicateDentureMarginProcessor : IProcessor, IProcessorWithWatchDog
	{
		/// <summary>
		/// Mesh-data key names, public so other code can read the markers by the same string.
		/// </summary>
		public const string JawCreatedMeshData = "DuplicateDentureJawCreated";

		public const string JawCreatedFromPartTypeMeshData = "DuplicateDentureJawCreatedFromPartType";

		public Vec3? LastOcclusalAxisForWizardBack;

		private AsyncOperationWatchDog m_WatchDog;

		private bool? _forceRunOnUpperForWizardBack;

		public virtual AsyncOperationWatchDog WatchDog
		{
			get
			{
				return m_WatchDog;
			}
			set
			{
				m_WatchDog = value;
			}
		}

		public DuplicateDentureMarginProcessor()
		{
			base.ControlTypeName = "DentalProcessorControls.DuplicateDenture.DuplicateDentureMarginProcessorControl";
			base.AsyncSettings.RenderCopiesForModifiedParts = false;
		}

		public override void PrepareAction()
		{
			// The backups are stored before anything else in the prepare step.
			UndoActionStoreBackup(false);
			base.UndoActionStoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts();
			base.LogPrepareActionCall();
			// Requires at least one applicable tooth; the stored value may be null if IsUpper is.
			_forceRunOnUpperForWizardBack = ApplicableTeeth[0].IsUpper;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection((ToothPartType)282);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			// The input type 282 is itself listed among the modified parts.
			ToothPartType[] array = new ToothPartType[4] { (ToothPartType)282, (ToothPartType)280, (ToothPartType)277, (ToothPartType)9 };
			return new ToothPartTypeCollection(array);
		}

		public interface SplineGetControlPoints
		{
			List<Vec3> GetControlPoints();
		}
	}
}
