/*
 * Specialises AbutmentMarkerProcessor with module ID 32 and offers it only when both
 * PermitEndoCrownScanMarker and PermitEndoCrownDesign are on; otherwise every part is forbidden
 * and no tooth is applicable. GetApplicableTeeth narrows the base result to a single tooth:
 * CurrentTooth if it is in that result, otherwise what GetFirstHighPrioTooth picks.
 * IsApplicableTooth sets the priority to 0 for a tooth whose input parts already carry
 * PostMarkerRunForTooth mesh data for its number.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors;

public class PostMarkerProcessor : AbutmentMarkerProcessor
{
	public PostMarkerProcessor()
	{
		bool flag = false;
		try
		{
			m_DongleModuleID = 32;
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				base.Dispose(true);
			}
		}
	}

	public override ImplantTypeCollection GetForbiddenImplantTypes()
	{
		return new ImplantTypeCollection();
	}

	public override ToothPartTypeCollection GetForbiddenParts()
	{
		if (Config.ApplicationSettings.PermitEndoCrownScanMarker && Config.ApplicationSettings.PermitEndoCrownDesign)
		{
			GC.KeepAlive(this);
			return new ToothPartTypeCollection();
		}
		ToothPartTypeCollection all = ToothPartTypeCollection.All;
		GC.KeepAlive(this);
		return all;
	}

	public override ToothPartTypeCollection GetRequiredParts()
	{
		return new ToothPartTypeCollection((ToothPartType)45);
	}

	public override ImplantTypeCollection GetRequiredImplantTypes()
	{
		return new ImplantTypeCollection((ImplantType)9);
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		ToothPartTypeCollection modifiedParts = base.GetModifiedParts();
		ToothPartTypeCollection other = ToothPartTypeCollection.Unsegmented;
		// Widens the base's modified parts with every unsegmented part type.
		ToothPartTypeCollection result = modifiedParts.Join(other);
		GC.KeepAlive(this);
		return result;
	}

	public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
	{
		// The base call is made for its effect on toothPriority; its return value is discarded and
		// this override always returns null.
		base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
		int? meshData_Int;
		checked
		{
			foreach (ToothPart item in GetAllPartsForInput(t, FrontOnly: false))
			{
				int num = t.ToothNumber;
				// The key appends the tooth number, so tooth 21 gives "PostMarkerRunForTooth21";
				// any stored value, even 0, counts as present.
				meshData_Int = item.GetMeshData_Int("PostMarkerRunForTooth" + num);
				if (meshData_Int.HasValue)
				{
					toothPriority = 0;
					break;
				}
			}
			GC.KeepAlive(this);
			bool? result = default(bool?);
			return result;
		}
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		if (Config.ApplicationSettings.PermitEndoCrownScanMarker && Config.ApplicationSettings.PermitEndoCrownDesign)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth.Count == 0)
			{
				GC.KeepAlive(this);
				return applicableTeeth;
			}
			// Keeps the tooth already being worked on when the base still finds it applicable, so
			// the result never has more than one tooth.
			if (CurrentTooth != null && applicableTeeth.Contains(CurrentTooth))
			{
				Tooth[] array = new Tooth[1] { CurrentTooth };
				return new List<Tooth>(array);
			}
			Tooth firstHighPrioTooth = GetFirstHighPrioTooth(applicableTeeth, ref priority);
			if (firstHighPrioTooth == null)
			{
				return new List<Tooth>();
			}
			Tooth[] array2 = new Tooth[1] { firstHighPrioTooth };
			return new List<Tooth>(array2);
		}
		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	public Tooth GetFirstHighPrioTooth(List<Tooth> tryTeeth, ref int priority)
	{
		int toothPriority = 0;
		bool flag = false;
		foreach (Tooth tryTooth in tryTeeth)
		{
			toothPriority = 0;
			bool? flag2 = IsApplicableTooth(tryTooth, tryTeeth, ref toothPriority);
			// A null answer counts as applicable. Because this class's IsApplicableTooth always
			// returns null, every tooth counts, and only the priority it leaves decides the pick.
			if (flag2.GetValueOrDefault(true))
			{
				flag = true;
				// Returns the first tooth with a nonzero priority and copies that priority out.
				// Example: for teeth A (priority 0) and B (priority 5), B is returned and priority
				// becomes 5.
				if (toothPriority != 0)
				{
					priority = toothPriority;
					GC.KeepAlive(this);
					return tryTooth;
				}
			}
		}
		if (!flag)
		{
			return null;
		}
		// If no tooth had a nonzero priority but some tooth was applicable, the list's first tooth
		// is returned and priority is left unchanged.
		Tooth result = tryTeeth[0];
		GC.KeepAlive(this);
		return result;
	}
}
