/*
 * Exception type that carries a reason message and, optionally, the exception that caused it.
 */
using System;
using DentalConfig;
using DentalHelperLib;

namespace DentalProcessors
{
    public class NestingProcessorDentureTeethNestingConfigurationProblem : Exception
    {
        /// <summary>
        /// Keeps the causing exception as InnerException.
        /// </summary>
        public NestingProcessorDentureTeethNestingConfigurationProblem (string reason, Exception ex_) : base (reason, ex_) { }
        public NestingProcessorDentureTeethNestingConfigurationProblem (string reason) : base (reason) { }
    }
}
