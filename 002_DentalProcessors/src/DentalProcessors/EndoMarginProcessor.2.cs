/*
 * Base for processors that work on an endo preparation margin and narrow the teeth they apply to
 * down to one. With endo-crown design off in the application settings, no tooth qualifies.
 * Otherwise the base selection is reduced to the current tooth if it is among them, or else to the
 * first tooth that IsApplicableTooth gives a non-zero priority. It requires the OPTIMIZE and
 * REDUCE__PREPARATION_ENDO reconstruction types and the ENDO implant type.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalData.Conversion;
using DentalData.CRepresentation;
using DentalData.Model;
using DentalData.Model.Collision;
using DentalData.Model.Design.Shape;
using DentalData.Produce;
using DentalHelperLib.Config;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
	public abstract class EndoMarginProcessor : PreparationMarginProcessor
	{
		/// <summary>
		/// Part the margin search works on; null after construction.
		/// </summary>
		protected ToothPart _SearchPart;

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (!ApplicationSettings.PermitEndoCrownDesign)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			// An empty base result is returned as is, so the narrowing below only runs with at
			// least one tooth.
			if (applicableTeeth.Count <= 0)
			{
				GC.KeepAlive(this);
				return applicableTeeth;
			}
			Tooth currentTooth = this._CurrentTooth;
			// The tooth already being worked on wins over any priority, and in that case the
			// caller's priority is left unchanged.
			if (currentTooth != null && applicableTeeth.Contains(currentTooth))
			{
				Tooth[] array = new Tooth[1];
				array[0] = this._CurrentTooth;
				return new List<Tooth>(array);
			}
			Tooth firstHighPrioTooth = this.GetFirstHighPrioTooth(applicableTeeth, ref priority);
			if (firstHighPrioTooth == null)
			{
				return new List<Tooth>();
			}
			Tooth[] array2 = new Tooth[1];
			array2[0] = firstHighPrioTooth;
			return new List<Tooth>(array2);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			ReconstructionType[] array = new ReconstructionType[2];
			array[0] = ReconstructionType.OPTIMIZE;
			array[1] = ReconstructionType.REDUCE__PREPARATION_ENDO;
			return new ReconstructionTypeCollection(array);
		}

		public override ImplantTypeCollection GetRequiredImplantTypes()
		{
			ImplantType[] array = new ImplantType[1];
			array[0] = ImplantType.ENDO;
			return new ImplantTypeCollection(array);
		}

		public bool SearchPartIsATemporarilyGenerated
		{
			get
			{
				int result;
				// True only when a search part is set and it has a mesh.
				if (this._SearchPart != null && this._SearchPart.GetMesh() != null)
				{
					result = 1;
				}
				else
				{
					result = 0;
				}
				GC.KeepAlive(this);
				return (byte)result != 0;
			}
		}

		private Tooth GetFirstHighPrioTooth(List<Tooth> tryTeeth, ref int priority)
		{
			bool flag = false;
			foreach (Tooth tooth in tryTeeth)
			{
				int num = 0;
				bool? flag2 = this.IsApplicableTooth(tooth, tryTeeth, ref num);
				// A null answer from IsApplicableTooth counts as applicable; only an explicit
				// false skips the tooth.
				if (flag2.GetValueOrDefault(true))
				{
					flag = true;
					// The first applicable tooth with a non-zero priority is returned, and its
					// priority is written back to the caller. For example, answers of false, null
					// with 0, and null with 5 for three teeth select the third tooth and set
					// priority to 5.
					if (num != 0)
					{
						priority = num;
						GC.KeepAlive(this);
						return tooth;
					}
				}
			}
			if (!flag)
			{
				return null;
			}
			// Reached when at least one tooth was applicable but none had a non-zero priority: the
			// list's first element is returned and priority keeps its incoming value.
			Tooth result = tryTeeth[0];
			GC.KeepAlive(this);
			return result;
		}

		public EndoMarginProcessor()
		{
			this._SearchPart = null;
		}
	}
}
