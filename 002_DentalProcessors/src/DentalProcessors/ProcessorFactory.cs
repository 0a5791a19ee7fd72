using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// Creates a processor by its type as the host's wizard does, for steps that offer further
    /// steps: it asks the processor's licence, hands over where the user started and finds the
    /// applicable teeth among the given ones.
    /// </summary>
    public static class ProcessorFactory
    {
        /// <summary>The processor with its applicable teeth, or null when its licence refuses it.</summary>
        public static IProcessor CreateProcessor(Type type, List<Tooth> teeth, ObjectPartInfo startLocationInfo)
        {
            return CreateProcessor(type, teeth, startLocationInfo, false);
        }

        /// <summary>
        /// The processor (in processor) and the view model of its control; both null when the
        /// licence refuses it.
        /// </summary>
        public static IProcessorViewModel CreateControlAndProcessor(ref IProcessor processor, Type type, List<Tooth> teeth, ObjectPartInfo startLocationInfo, bool calculateApplicableTeethForWizard)
        {
            processor = CreateProcessor(type, teeth, startLocationInfo, calculateApplicableTeethForWizard);
            return processor == null ? null : new IProcessorViewModel(processor);
        }

        private static IProcessor CreateProcessor(Type type, List<Tooth> teeth, ObjectPartInfo startLocationInfo, bool calculateApplicableTeethForWizard)
        {
            IProcessor processor = (IProcessor)Activator.CreateInstance(type, true);
            HashSet<int> activated = DongleChecks.ActivatedModules;
            bool? direct = processor.DongleModuleCheckDirect(activated);
            if (!(direct ?? (processor.m_DongleModuleID == 0 || activated.Contains((int)processor.m_DongleModuleID))))
            {
                processor.Dispose();
                return null;
            }
            processor.StartLocationInfo = startLocationInfo;
            processor.CalculateApplicableTeethForWizard = calculateApplicableTeethForWizard;
            int priority = 0;
            processor.ApplicableTeeth = processor.GetApplicableTeeth(teeth, ref priority);
            return processor;
        }
    }
}
