/*
 * Converts restorations back into tooth models: ExecuteAction and ConvertParts test for this type
 * and take the reverse direction. Only the teeth holding the clicked restoration are applicable,
 * and, unlike the base, the question is also offered when there are several candidates.
 */
using System.Collections.Generic;
using System.Linq;
using ToothPartType = DentalData.ToothPartType;

namespace DentalProcessors
{
    public class ConvertGenericVisualizationMeshFromToothModelProcessor : ConvertGenericVisualizationMeshToToothModelProcessor
    {
        /// <summary>
        /// Returns the teeth holding the clicked part when that part's type is in colToothModels.
        /// Without a clicked part, or with any other type, the list is empty; a null or empty input
        /// is returned unchanged.
        /// </summary>
        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth != null && tryTeeth.Count != 0)
            {
                priority = 0;
                DentalData.ToothPart toothPart = StartLocationInfo?.ViewerObject as DentalData.ToothPart;
                if (toothPart != null)
                {
                    ToothPartType partType = toothPart.PartType;
                    if (((List<ToothPartType>)colToothModels).Contains(partType))
                    {
                        List<DentalData.Tooth> list = new List<DentalData.Tooth>();
                        foreach (DentalData.Tooth tryTeeth2 in tryTeeth)
                        {
                            DentalData.ToothPartTypeCollection inputParts = GetInputParts();
                            // Input types minus ToothModel, the same set ExecuteAction gathers in
                            // this direction; a tooth is added once even if it matches repeatedly.
                            foreach (DentalData.ToothPart item in tryTeeth2.GetPartsOfTypes(inputParts.Minus(ToothPartType.ToothModel)))
                            {
                                if (object.ReferenceEquals(item, toothPart) && !list.Contains(tryTeeth2))
                                {
                                    list.Add(tryTeeth2);
                                }
                            }
                        }
                        return list;
                    }
                }
                return new List<DentalData.Tooth>();
            }
            return tryTeeth;
        }

        public override string IProcessorNonInteractiveAskToDoItKeyword
        {
            get
            {
                // A simulation run; several candidates still produce a question that names all of
                // them.
                List<DentalData.ToothPart> list = ExecuteAction(simulationOnlyToAskUser: true, null);
                if (list == null)
                {
                    return null;
                }
                string userConsolidatedReadableStringForListOfToothParts = DentalData.ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(list, ",", null, useTransactionNumber: true, placeStandardPartsAtBeginning: false);
                string languageConstant = "DentalProcessors.ConvertGenericVisualizationMeshFromToothModelProcessor.DoQuestion";
                object[] args = new object[1] { userConsolidatedReadableStringForListOfToothParts };
                return DentalConfig.ConfigBase.Translation.StringFormat(languageConstant, args);
            }
        }
    }
}
