/*
 * Three variants of AdaptToothmodelToVirtualPreparationProcessor. The first adds nothing to it.
 * The crown and veneer variants let the base constructor run first, then replace its four-type inp
 * with one maxilla trying part, so GetInputParts and GetPreparationPart see only that type.
 */
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.Command;
using DentalHelperLib;

namespace DentalProcessors
{ 
    public class AdaptToothmodelProcessorToVirtualPreparation : AdaptToothmodelToVirtualPreparationProcessor
	{
        #region Constructors (1) 

		public AdaptToothmodelProcessorToVirtualPreparation()
		{
		}

        #endregion Constructors
    }

    public class AdaptToothmodelToVirtualPreparationForCrownProcessor : AdaptToothmodelToVirtualPreparationProcessor
    {
        #region Constructors (1) 

        public AdaptToothmodelToVirtualPreparationForCrownProcessor()
        {
            bool disposeConstructor = false;
            try
            {
                // With inp holding a single type, the base IsApplicableTooth applies the
                // treatment-plan option filters.
                inp = new ToothPartTypeCollection( 
                                                ToothPartType.TryingCrownMaxilla);
                disposeConstructor = true;
            }
            finally
            {
                // The flag is set only after the assignment, so a throw disposes the partially
                // built processor.
                if (!disposeConstructor)
                    base.Dispose(true);
            }
        }

        #endregion Constructors
    }

    public class AdaptToothmodelToVirtualPreparationForVeneerProcessor : AdaptToothmodelToVirtualPreparationProcessor
    {
        #region Constructors (1) 

        public AdaptToothmodelToVirtualPreparationForVeneerProcessor()
        {
            bool disposeConstructor = false;
            try
            {
                // Same as the crown variant, but with the veneer trying part.
                inp = new ToothPartTypeCollection(
                                                ToothPartType.TryingVeneerMaxilla);
                disposeConstructor = true;
            }
            finally
            {
                if (!disposeConstructor)
                    base.Dispose(true);
            }
        }

        #endregion Constructors
    }
}
