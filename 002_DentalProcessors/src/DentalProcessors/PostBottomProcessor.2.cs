/*
 * Specialises CrownBottomProcessor. It reuses the crown bottom control, turns off
 * minimum-thickness generation, applies uniform additional spacing and exempts surface type 121
 * from block-out. The Get* overrides declare part type 150 as both input and required and 151 as
 * modified, list the construction parameters it changes, and restrict it to reconstruction types 3
 * and 4 and implant type 9. The PermitEndoCrownDesign setting decides whether every part is
 * forbidden. IsApplicableTooth rejects teeth whose AxisEndoCrownPost is NaN or infinite.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DentalProcessors;

public class PostBottomProcessor : CrownBottomProcessor
{
	public override bool MayGenerateMinThickness => false;

	public override bool UseUniformAdditionalSpacing => true;

	protected override List<SurfaceType> DonotBlockOutTheseSurfaceTypes => new List<SurfaceType>
	{
		(SurfaceType)121
	};

	public PostBottomProcessor()
	{
		bool flag = false;
		try
		{
			base.ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
			m_DongleModuleID = 32;
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				// flag is set only after both assignments succeed; if one throws, the object is
				// disposed before the exception propagates.
				base.Dispose(true);
			}
		}
	}

	public override ConstructionParamCollection GetModifiedConstructionParameters()
	{
		ConstructionParamCollection constructionParamCollection = new ConstructionParamCollection();
		// Builds 17 entries in a fixed order: three grouped collections of 3, 2 and 1 parameters
		// are appended through the List base type, followed by eleven single Add calls. Nothing
		// here removes duplicates, so order and repeats follow these calls exactly.
		ConstructionParamCollection collection = new ConstructionParamCollection((ConstructionParam)3, (ConstructionParam)4, (ConstructionParam)5);
		((List<ConstructionParam>)constructionParamCollection).AddRange((IEnumerable<ConstructionParam>)collection);
		ConstructionParamCollection collection2 = new ConstructionParamCollection((ConstructionParam)10, (ConstructionParam)49);
		((List<ConstructionParam>)constructionParamCollection).AddRange((IEnumerable<ConstructionParam>)collection2);
		ConstructionParamCollection collection3 = new ConstructionParamCollection((ConstructionParam)91);
		((List<ConstructionParam>)constructionParamCollection).AddRange((IEnumerable<ConstructionParam>)collection3);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)180);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)14);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)15);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)68);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)226);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)217);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)54);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)104);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)358);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)359);
		((List<ConstructionParam>)constructionParamCollection).Add((ConstructionParam)132);
		GC.KeepAlive(this);
		return constructionParamCollection;
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		return new ToothPartTypeCollection((ToothPartType)150);
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		return new ToothPartTypeCollection((ToothPartType)151);
	}

	public override ToothPartTypeCollection GetModifiedPartsIndirectly()
	{
		return new ToothPartTypeCollection();
	}

	public override ToothPartTypeCollection GetRequiredParts()
	{
		// Relies on a conversion from a single ToothPartType to a collection, so the only required
		// part is type 150, the same as GetInputParts.
		return (ToothPartTypeCollection)(ToothPartType)150;
	}

	public override ReconstructionTypeCollection GetRequiredReconstructionType()
	{
		return new ReconstructionTypeCollection((ReconstructionType)3, (ReconstructionType)4);
	}

	public override ImplantTypeCollection GetRequiredImplantTypes()
	{
		return new ImplantTypeCollection((ImplantType)9);
	}

	public override ToothPartTypeCollection GetForbiddenParts()
	{
		// With the setting off every part is forbidden; with it on, only type 152 is.
		if (!Config.ApplicationSettings.PermitEndoCrownDesign)
		{
			ToothPartTypeCollection all = ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return all;
		}
		GC.KeepAlive(this);
		return new ToothPartTypeCollection((ToothPartType)152);
	}

	public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
	{
		Vec3 axisEndoCrownPost = t.AxisEndoCrownPost;
		// A non-finite post axis rules the tooth out. Any other tooth gets null rather than true
		// or false, and toothPriority is left as passed in.
		if (axisEndoCrownPost.isNaN_Or_Infinity)
		{
			GC.KeepAlive(this);
			return false;
		}
		bool? result = default(bool?);
		return result;
	}
}
