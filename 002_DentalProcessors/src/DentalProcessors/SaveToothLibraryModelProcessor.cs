/*
 * Saves edited tooth library models and has no control type. GetApplicableTeeth keeps teeth whose
 * input part, chosen through GetInputParts, has triangles and a stored initial matrix that is
 * finite and not zero, and then hands these candidates to the base for its own filtering.
 * FinalizeAction gathers the input parts of the applicable teeth into a set and passes them to
 * ToothLibrary.SaveEditedToothLibraryModels in a single call.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors;

public class SaveToothLibraryModelProcessor : DentalHelperLib.IProcessor
{
	public SaveToothLibraryModelProcessor()
	{
		bool constructed = false;
		try
		{
			ControlTypeName = null;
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

	public override DentalData.ReconstructionTypeCollection GetRequiredReconstructionType()
	{
		return new DentalData.ReconstructionTypeCollection((DentalData.ReconstructionType)13);
	}

	public override DentalData.ToothPartTypeCollection GetInputParts()
	{
		DentalData.ToothPartTypeCollection result = new DentalData.ToothPartTypeCollection((DentalData.ToothPartTypeCollection)(DentalData.ToothPartType)11, (DentalData.ToothPartTypeCollection)(DentalData.ToothPartType)14);
		GC.KeepAlive(this);
		return result;
	}

	public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
	{
		// A null or empty list returns empty without calling the base.
		if (tryTeeth == null || tryTeeth.Count == 0)
		{
			GC.KeepAlive(this);
			return new List<DentalData.Tooth>();
		}
		List<DentalData.Tooth> candidates = new List<DentalData.Tooth>();
		foreach (DentalData.Tooth tooth in tryTeeth)
		{
			DentalData.ToothPart part = GetPartForInput(tooth);
			if (part != null && part.TriangleCount != 0)
			{
				// A missing matrix defaults to Zero, which the isZero test rejects, so teeth with
				// no stored matrix drop out in the same way as teeth whose matrix is NaN or
				// infinite.
				DentalBaseDotNet.Matrix4 initialMatrix = part.GetMeshData_Matrix4("ToothModelInitialMatrix").GetValueOrDefault(DentalBaseDotNet.Matrix4.Zero);
				if (!initialMatrix.isNaN_Or_Infinity && !initialMatrix.isZero)
				{
					candidates.Add(tooth);
				}
			}
		}
		GC.KeepAlive(this);
		return base.GetApplicableTeeth(candidates, ref priority);
	}

	public override void FinalizeAction()
	{
		// The set removes duplicates when several teeth share one part.
		HashSet<DentalData.ToothPart> partsToSave = new HashSet<DentalData.ToothPart>();
		foreach (Tooth applicableTooth in ApplicableTeeth)
		{
			DentalData.ToothPart partForInput = GetPartForInput(applicableTooth);
			if (partForInput != null)
			{
				partsToSave.Add(partForInput);
			}
		}
		ToothLibrary.SaveEditedToothLibraryModels(partsToSave);
		GC.KeepAlive(this);
	}
}
