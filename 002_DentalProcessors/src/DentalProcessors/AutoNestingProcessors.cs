/*
 * Declares an exception for denture-teeth nesting configuration problems, in the global namespace,
 * with or without an inner exception. It also declares a processor whose constructor only sets
 * defaults: no control type, one modified part, tooth number zero allowed, dongle module 3 and no
 * jaw movement.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;

/// <summary>
/// Exception for nesting configuration problems with denture teeth
/// </summary>
public class NestingProcessorDentureTeethNestingConfigurationProblem : Exception {
    public NestingProcessorDentureTeethNestingConfigurationProblem(string message, Exception innerException) : base(message, innerException) { }
    public NestingProcessorDentureTeethNestingConfigurationProblem(string message) : base(message) { }
}

namespace DentalProcessors {
    public class NestingImportExternalFilesProcessor : IProcessor {

        /// <summary>
        /// Standard-Konstruktor
        /// </summary>
        public NestingImportExternalFilesProcessor() {
            ControlTypeName = null;
            ModifiesOnlyOnePart = true;
            AllowZeroToothNumber = true;
            m_DongleModuleID = 3;
            JawMovementAllowed = false;
        }
    }

}
