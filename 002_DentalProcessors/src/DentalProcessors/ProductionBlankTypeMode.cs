/*
 * Flag set of production blank types. All is Standard plus Abutments (1+2=3), and
 * AllForReportGeneration adds ReportGeneration (3+4=7).
 */
using System;

namespace DentalProcessors;

[Flags]
public enum ProductionBlankTypeMode
{
    None = 0,
    Standard = 1,
    Abutments = 2,
    ReportGeneration = 4,
    All = 3,
    AllForReportGeneration = 7
}
