/*
 * Exposes the virtual-preparation adaptation processor unchanged under a second class name.
 */
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;


namespace DentalProcessors
{
    public class AdaptToothmodelProcessorToVirtualPreparation : AdaptToothmodelToVirtualPreparationProcessor
    { 
    }
}
