/*
 * Callback for a processor's insertion direction change. It receives the affected teeth and the
 * teeth that receivers have already updated.
 */
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors;

public delegate void InsertionDirectionProcessorChangedEventHandler(IProcessor callingProcessor, List<Tooth> teeth, List<Tooth> teethThatWereUpdatedByEventRecievers);
