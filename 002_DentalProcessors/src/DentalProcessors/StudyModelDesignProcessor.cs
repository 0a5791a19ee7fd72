/*
 * Ortho design processor that instead requires jaw scans already processed by the study model
 * alignment processor.
 */
using System;
using DentalData;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class StudyModelDesignProcessor : OrthoModelDesignProcessor
    {
        protected override System.Type GetProcessorUsedRequired()
        {
            return typeof(StudyModelAlignmentProcessor);
        }
    }
}
