/*
 * Offers teeth only when the first tooth's jaw takes implant positions from an external source and
 * the application supports HTTP listening; otherwise it returns an empty list. Of the teeth the
 * base accepts, it keeps those that have parts but no front virtual implant part. Front and back
 * implant types are required.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class WaitForImplantPositionProcessor : IProcessor
	{
		public WaitForImplantPositionProcessor()
			: base()
		{
			try
			{
				ControlTypeName = "DentalProcessorControls.WaitForImplantPositionProcessorControl";
			}
			catch
			{
				Dispose(true);
				throw;
			}
		}

		public override ImplantTypeCollection GetRequiredImplantTypes()
		{
			return new ImplantTypeCollection(ImplantType.Front, ImplantType.Back);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> toothList = new List<Tooth>();
			// An empty tryTeeth list returns an empty result without touching tryTeeth[0].
			if (tryTeeth.Count > 0 && tryTeeth[0].Jaw.ImplantPositionsFromExternalSource)
			{
				if (Config.ApplicationSettings.HttpdListenSupported)
				{
					foreach (Tooth tooth in base.GetApplicableTeeth(tryTeeth, ref priority))
					{
						if (tooth.GetAllPartsByType(ToothPartType.VirtualImplantPartFront).Count == 0)
						{
							if (tooth.Parts.Count > 0)
							{
								toothList.Add(tooth);
							}
						}
					}
					GC.KeepAlive(this);
					return toothList;
				}
				GC.KeepAlive(this);
				return toothList;
			}
			GC.KeepAlive(this);
			return toothList;
		}
	}
}
