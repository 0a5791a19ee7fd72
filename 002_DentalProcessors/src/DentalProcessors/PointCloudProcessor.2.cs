/*
 * Configures a processor with no control type, multithreading and jaw movement off and module ID
 * 6, and forbids every reconstruction type unless Module1.DongleActivatorCheckSyncT(6, 0) returns
 * true.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;

namespace DentalProcessors;

public class PointCloudProcessor : IProcessor
{
	public PointCloudProcessor()
	{
		bool flag = false;
		try
		{
			base.ControlTypeName = null;

			base.ModifiesOnlyOnePart = false;

			base.MultithreadAction = false;

			m_DongleModuleID = 6;
			JawMovementAllowed = false;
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

	public override ReconstructionTypeCollection GetForbiddenReconstructionType()
	{
		int num;
		if (Module1.DongleActivatorCheckSyncT(6, 0))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		// A failed check leaves num at 0 and returns All; a passed check returns null instead of a
		// collection.
		if ((byte)num == 0)
		{
			ReconstructionTypeCollection all = ReconstructionTypeCollection.All;
			GC.KeepAlive(this);
			return all;
		}
		GC.KeepAlive(this);
		return null;
	}
}
