/*
 * Specialises the situ adjustment for abutments: only OrigAbutmentModel is input and modified, and
 * SoftHardTissueSplitter, which the base processor leaves allowed, is forbidden; all other
 * behaviour is inherited.
 */
using System.Windows;
using DentalHelperLib;
using DentalData;
using DentalProcessors;
using DentalGUIHelper;
using DentalBaseDotNet;
using DentalConfig;



namespace DentalProcessors
{
public class AdjustingSituForAbutmentsProcessor : AdjustingSituProcessor
{

	public override ToothPartTypeCollection GetModifiedParts()
	{
        return new ToothPartTypeCollection(ToothPartType.OrigAbutmentModel);
	}

    public override ToothPartTypeCollection GetInputParts()
    {
        return new ToothPartTypeCollection(ToothPartType.OrigAbutmentModel);
    
    }

    public override ToothPartTypeCollection GetForbiddenParts()
    {
        return new ToothPartTypeCollection(ToothPartType.SoftHardTissueSplitter);
    }
    }
}
