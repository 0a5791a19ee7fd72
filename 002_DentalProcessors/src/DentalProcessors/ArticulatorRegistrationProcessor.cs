/*
 * Registers articulator scans into the patient's jaw as one processor step. PrepareAction picks a
 * single from-part among the input parts and remembers the jaw's antagonist type. FinalizeAction
 * then applies m_RegistrationMatrix to that part, resaves it as registered, reapplies the jaw
 * matrix to every modifiable part and attaches the library antagonist part to one row of teeth.
 * GetApplicableTeeth keeps only teeth carrying an articulator scan and raises priority while such
 * a scan is unregistered. CurrentFromParts, CurrentToParts and the matrix are base-class state, so
 * Prepare must run before Finalize.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalServices;
using DentalData;
using DentalConfig;
using DentalBaseDotNet;

namespace DentalProcessors
{
	public class ArticulatorRegistrationProcessor : AdditionalScanRegistrationProcessor
	{  

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection parts = ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return parts;
		}
			
		public override ToothPartTypeCollection GetRequiredParts()
		{
			ToothPartTypeCollection parts = new ToothPartTypeCollection();
			return parts;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection parts = new ToothPartTypeCollection(ToothPartType.ArticulatorScan);
			return parts;
		}

		public ArticulatorRegistrationProcessor()
		{
		}

        public override void PrepareAction()
        {
            LogPrepareActionCall();

            // The backup is written even when the early return below is taken.
            StoreIsUnregisteredBackup(false);
            
            if (CurrentToParts.Count > 0 && CurrentFromParts.Count > 0)
            {
				// every thing has been done before.
				GC.KeepAlive(this);
				return;
			}

			UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;

			CurrentFromParts.Clear();
			CurrentToParts.Clear();

			// A clicked start part is kept only if it is one of this step's input parts; otherwise
			// the choice is automatic.
			ToothPart selectedStartPart = null;
			if (base.StartLocationInfo != null)
			{
				selectedStartPart = base.StartLocationInfo.ViewerObject as ToothPart;
				if (selectedStartPart != null && !GetAllPartsForInput(false).Contains(selectedStartPart))
				{
					selectedStartPart = null;
				}
			}
			// Two passes. With pass 1, the first input part that is unregistered or is the clicked
			// part wins. If none matches, pass 0 takes the first part whose IsUnregistered is set
			// at all. At most one from-part is chosen, and a part whose flag is null is never
			// picked.
			int pass = 1;
			do
			{
                foreach (ToothPart allPartsForInput in GetAllPartsForInput(false))
                {
                    if ((pass != 0 && (allPartsForInput.IsUnregistered.GetValueOrDefault() || ((selectedStartPart != null && object.ReferenceEquals(allPartsForInput, selectedStartPart)) ? true : false))) || (pass == 0 && allPartsForInput.IsUnregistered.HasValue))
                    {
                        CurrentFromParts.Add(allPartsForInput);
                        break;
                    }
                }
				if (CurrentFromParts.Count > 0)
				{
					break;
				}
				pass--;
			}
			while (pass >= 0);
			// The antagonist type is captured only once, so a repeated Prepare keeps the value
			// from before the first run.
			if (!OldAntagonistType.HasValue)
			{
				OldAntagonistType = GetJaw().AntagonistType;
			}
			GC.KeepAlive(this);
        }

		// AquireInputParts(): done by base class. 
		// AquireToParts(): no destination parts required

        public override void FinalizeAction()
        {
			// A NaN, infinite or all-zero matrix leads to the exception below before any part is
			// touched.
			if (!m_RegistrationMatrix.isNaN_Or_Infinity && !m_RegistrationMatrix.isZero)
			{
                ToothPart artiPart = null;
				// artiPart ends up as the last from-part that was resaved and has one of the two
				// scan types. Its scan info file is then resaved once.
				foreach (ToothPart cfp in CurrentFromParts)
				{
					cfp.MatrixToWorld = m_RegistrationMatrix;
					if (ResaveService.ReSaveFileIfUnregisteredToRegistered(cfp, false))
					{
						if (cfp.PartType == ToothPartType.AdditionalScan || cfp.PartType == ToothPartType.LowerArticulatorScan)
						{
							artiPart = cfp;
						}
					}
				}
				if (artiPart != null)
				{
					JawRegistrationProcessor.ReSaveScanInfoFile(artiPart);
				}

				// Destroy Matrix
				m_RegistrationMatrix = Matrix4.Identity;

				// check if a upper or lower part has been re-registered
				bool upperJawChanged = false;
				
				foreach (ToothPart part in CurrentFromParts)
				{
					if (part.IsLower.GetValueOrDefault(false))
					{
						upperJawChanged = true;
					}
					
					part.SetProcessorsUsed(GetType());
				
					part.IsUnregistered = false;
				}
				
				foreach (ToothPart to in CurrentToParts)
				{
					to.SetProcessorsUsed(GetType());
				}
				
				foreach (ToothPart part in this.GetAllPartsToModify(false))
				{					
					part.ApplyTransformationToMeshUsingJawMatrix();
					part.InitMeshAccelerators();
					part.SetColorAndOpacityByType();

					if (part.PartType == ToothPartType.AdditionalScan || 
						part.PartType == ToothPartType.InitialLower || 
						part.PartType == ToothPartType.InitialUpper)
					{
                        part.IsUnregistered = true;
					}
				}

				// Retyping comes after the loop above, so the type test there still sees the
				// from-parts' original types.
				foreach (ToothPart part in CurrentFromParts)
				{
					part.PartType = ToothPartType.PreGnathionApproximation;
				}
						

                ToothPart antagonistProtoPart = null;
  				// Every matching library part is marked unregistered, and antagonistProtoPart is
  				// left as the last one enumerated; the flag picks both this set and the tooth row
  				// below.
  				foreach (ToothPart protoAnt in GetJaw().AllPartsOfType(ToothPartType.LibraryPartsForArticulator, upperJawChanged == false))
                {
					antagonistProtoPart = protoAnt;

                    antagonistProtoPart.IsUnregistered = true;
                }
				if (antagonistProtoPart != null)
				{
					List<Tooth> teeth;
					if (upperJawChanged)
					{
						teeth = GetJaw().UpperTeeth;
					}
					else
					{
						teeth = GetJaw().LowerTeeth;
					}

					foreach (Tooth tooth in teeth)
					{
						// The IsPart check stops a repeated finalize from adding the same part to
						// a tooth twice.
						if (!tooth.IsPart(antagonistProtoPart))
						{
							UndoActionStoreBackup(tooth, false);
							tooth.AddPart(antagonistProtoPart);
						}
					}
				}

				GetJaw().SetAxisOcclusalAfterTiltProject();
                GetJaw().TiltProjectRequired = false;
				GC.KeepAlive(this);
			}
            else
            {
                throw new ToothProcessorException("m_RegistrationMatrix is invalid");
			}
		}

		public override void UndoAction()
		{
			base.UndoAction();
		}


		/// <summary>
		/// Get a list of teeth the processor will be applied to
		/// </summary>
		/// <param name="tryTeeth">your teeth to try</param>
		/// <param name="priority">the priority. must be greater than 0</param>
		/// <returns>the teeth the processor will be applied to</returns>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

			// A null or empty base result is returned unchanged, with priority as the base set it.
			if (teeth == null || teeth.Count == 0)
			{
                GC.KeepAlive(this);
				return teeth;
			}

			priority = 0;		// Allow all teeth, but the required parts + the one with the modified type will have a high priority.

			Jaw theJaw = teeth[0].Jaw;

			// Priority becomes HighPriority once any scan on any tooth is unregistered or has no
			// flag, because GetValueOrDefault(true) counts null as unregistered. Teeth without a
			// scan are removed, and --i revisits the index the next tooth moved into.
			for (int i = 0; i < teeth.Count; ++i)
			{
				foreach (ToothPart part in teeth[i].GetAllPartsByType(GetInputParts()))
				{
					if (part.IsUnregistered.GetValueOrDefault(true))
					{
						priority = ProcessorBaseDotNet.HighPriority;
					}
				}

				if (teeth[i].GetAllPartsByType(GetInputParts()).Count == 0)
				{
					teeth.RemoveAt(i);
					--i;
				}

			}
			GC.KeepAlive(this);
			return teeth;
		}
	}
}
