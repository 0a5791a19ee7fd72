/*
 * Registers an articulator registration scan against the jaw. PrepareAction picks a single source
 * part from the input parts into _CurrentFromParts and records the jaw's antagonist type once.
 * FinalizeAction needs m_RegistrationMatrix to hold a finite, non-zero matrix; it applies that
 * matrix to the source parts and resaves them, then transforms every modifiable part. It then
 * retypes the source parts as registered and flags the articulator model of the other jaw for
 * registration next. GetApplicableTeeth keeps only teeth that carry an input part and raises the
 * priority while any such part is unregistered.
 */
namespace DentalProcessors
{
	using System;
	using System.Collections.Generic;
	using DentalBaseDotNet;
	using DentalData;
	using DentalData.Utils;
	using DentalData.Localization;
	using DentalData.Xml;
	using DentalHelperLib;
	using DentalServices;
	using DentalConstruction;
	using DentalFileSystem;

	public class ArticulatorRegistrationProcessor : AdditionalScanRegistrationProcessor
	{
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartTypeCollection.All;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.TP_ARTICULATOR_REGISTRATION_SCAN);
		}

		public ArticulatorRegistrationProcessor()
		{
		}

		public override void PrepareAction()
		{
			LogPrepareActionCall();
			StoreIsUnregisteredBackup(false);
			// A selection already filled from an earlier call is kept; the logging and the
			// unregistered-state backup still run before this early return.
			if (_CurrentToParts.Count > 0 && _CurrentFromParts.Count > 0)
			{
				return;
			}

			UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;
			_CurrentFromParts.Clear();
			_CurrentToParts.Clear();

			// the part the user clicked on is preferred, if it is an input part
			ToothPart clickedPart = null;
			ObjectPartInfo startLocation = StartLocationInfo;
			if (startLocation != null)
			{
				clickedPart = startLocation.ViewerObject as ToothPart;
				// A clicked part counts only if it is one of the input parts; any other clicked
				// object is ignored.
				if (clickedPart != null && !GetAllPartsForInput(false).Contains(clickedPart))
				{
					clickedPart = null;
				}
			}

			// first pass: unregistered or clicked part, second pass: any part with a known registration state
			for (int pass = 1; pass >= 0; pass--)
			{
				foreach (ToothPart part in GetAllPartsForInput(false))
				{
					if (pass != 0)
					{
						if (part.IsUnregistered.GetValueOrDefault(false) || (clickedPart != null && ReferenceEquals(part, clickedPart)))
						{
							_CurrentFromParts.Add(part);
							break;
						}
					}
					else if (part.IsUnregistered.HasValue)
					{
						_CurrentFromParts.Add(part);
						break;
					}
				}
				if (_CurrentFromParts.Count > 0)
				{
					break;
				}
			}

			// Only the first value is recorded, so repeated PrepareAction calls keep the
			// antagonist type from before the action.
			if (!OldAntagonistType.HasValue)
			{
				OldAntagonistType = GetJaw().AntagonistType;
			}
		}

		public override void FinalizeAction()
		{
			// This check runs before any part is touched, so an invalid matrix leaves every part
			// unchanged.
			if (m_RegistrationMatrix.isNaN_Or_Infinity || m_RegistrationMatrix.isZero)
			{
				throw new ToothProcessorException("m_RegistrationMatrix is invalid");
			}

			ToothPart scanInfoPart = null;
			foreach (ToothPart part in CurrentFromParts)
			{
				part.MatrixToWorld = m_RegistrationMatrix;
				// Only the last jaw scan whose file was resaved gets its scan info file resaved
				// below.
				if (ResaveService.ReSaveFileIfUnregisteredToRegistered(part, false))
				{
					if (part.PartType == ToothPartType.TP_JAW_SCAN || part.PartType == ToothPartType.TP_JAW_SCAN_ADDITIONAL)
					{
						scanInfoPart = part;
					}
				}
			}
			if (scanInfoPart != null)
			{
				JawRegistrationProcessor.ReSaveScanInfoFile(scanInfoPart);
			}
			// The matrix is reset so a later FinalizeAction cannot reapply this registration.
			m_RegistrationMatrix = Matrix4.Identity;

			// If any source part is on the lower jaw, the upper jaw is treated as the other side.
			bool fromLowerJaw = false;
			foreach (ToothPart part in CurrentFromParts)
			{
				if (part.IsLower.GetValueOrDefault(false))
				{
					fromLowerJaw = true;
				}
				part.SetProcessorsUsed(GetType());
				part.IsUnregistered = false;
			}
			foreach (ToothPart part in CurrentToParts)
			{
				part.SetProcessorsUsed(GetType());
			}
			// Each part from GetAllPartsToModify has the jaw matrix baked into its mesh. Jaw
			// scans, situations and antagonists are then marked unregistered again.
			foreach (ToothPart part in GetAllPartsToModify(false))
			{
				part.ApplyTransformationToMeshUsingJawMatrix();
				part.InitMeshAccelerators();
				part.SetColorAndOpacityByType();
				if (part.PartType == ToothPartType.TP_JAW_SCAN || part.PartType == ToothPartType.TP_SITUATION || part.PartType == ToothPartType.TP_ANTAGONIST)
				{
					part.IsUnregistered = true;
				}
			}
			// Retyping comes last, after the loops that test PartType.
			foreach (ToothPart part in CurrentFromParts)
			{
				part.PartType = ToothPartType.TP_ARTICULATOR_REGISTERED;
			}

			// the articulator parts of the other jaw have to be registered next
			ToothPart antagonistPart = null;
			Jaw jaw = GetJaw();
			// Passing !fromLowerJaw selects the opposite jaw. Every model found there is flagged
			// unregistered, but only the last one is kept in antagonistPart.
			foreach (ToothPart part in jaw.AllPartsOfType((ToothPartTypeCollection)ToothPartType.TP_ARTICULATOR_MODEL, !fromLowerJaw))
			{
				antagonistPart = part;
				part.IsUnregistered = true;
			}
			if (antagonistPart != null)
			{
				// The kept model is added to each tooth of the opposite jaw that does not already
				// hold it.
				List<Tooth> teeth = fromLowerJaw ? GetJaw().UpperTeeth : GetJaw().LowerTeeth;
				foreach (Tooth tooth in teeth)
				{
					if (!tooth.IsPart(antagonistPart))
					{
						tooth.AddPart(antagonistPart);
					}
				}
			}
		}

		public override void UndoAction()
		{
			base.UndoAction();
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			// A null or empty result from the base class is returned as is, with the priority it
			// set.
			if (teeth == null || teeth.Count == 0)
			{
				return teeth;
			}
			// The priority starts at 0 and becomes HighPriority if any input part is unregistered
			// or has an unknown state, since null defaults to true here.
			priority = 0;
			for (int i = 0; i < teeth.Count; i++)
			{
				List<ToothPart> inputParts = teeth[i].GetAllPartsByType(GetInputParts());
				if (inputParts.Count == 0)
				{
					teeth.RemoveAt(i);
					// Stepping i back keeps the element that moved into slot i from being skipped.
					i--;
					continue;
				}
				foreach (ToothPart part in inputParts)
				{
					if (part.IsUnregistered.GetValueOrDefault(true))
					{
						priority = HighPriority;
					}
				}
			}
			return teeth;
		}
	}
}
