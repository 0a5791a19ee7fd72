/*
 * Callback raised when an insertion direction edit is done, given the interface and the tooth.
 */
using DentalData;
using System;

namespace DentalProcessors;

[Serializable]
public delegate void OnInsertionDirectionEditInterfaceModificationDoneEvent(InsertionDirectionEditInterface itfs, Tooth tooth);
