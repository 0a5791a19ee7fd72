/*
 * Bundles the inputs of an implant alignment: type, parameter, an optional reference implant and
 * the implants to process. Both constructors set the axis and point to Vec3.NaN until a caller
 * assigns them.
 */
using System.Collections.Generic;

using DentalBaseDotNet;

using DentalData.ImplantPlanning;

namespace DentalProcessors;

public class ImplantAlignmentParameterSet
{
	public ImplantAlignmentType AlignmentType;

	public ImplantAlignmentTypeParameter AlignmentParameter;

	public Vec3 AlignmentAxis;

	public Vec3 AlignmentPoint;

	public PlanningImplant ReferenceImplant;

	public List<PlanningImplant> ImplantsToProcess;

	public ImplantAlignmentParameterSet(ImplantAlignmentType alignmentType, ImplantAlignmentTypeParameter alignmentTypeParameter, PlanningImplant referenceImplant, List<PlanningImplant> implantsToProcess)
	{
		AlignmentType = alignmentType;
		AlignmentParameter = alignmentTypeParameter;
		AlignmentAxis = Vec3.NaN;
		AlignmentPoint = Vec3.NaN;
		ReferenceImplant = referenceImplant;
		ImplantsToProcess = implantsToProcess;
	}

	/// <summary>
	/// Only the type is given, so the parameter is Undefined and both the reference implant and the
	/// implant list are null.
	/// </summary>
	public ImplantAlignmentParameterSet(ImplantAlignmentType alignmentType)
	{
		AlignmentType = alignmentType;
		AlignmentParameter = ImplantAlignmentTypeParameter.Undefined;
		AlignmentAxis = Vec3.NaN;
		AlignmentPoint = Vec3.NaN;
		ReferenceImplant = null;
		ImplantsToProcess = null;
	}
}
