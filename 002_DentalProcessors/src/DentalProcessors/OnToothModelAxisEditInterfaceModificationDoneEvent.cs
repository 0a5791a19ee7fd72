/*
 * Callback raised when a tooth model axis edit is done, given the interface, the tooth and the
 * axis id.
 */
using DentalData;
using System;

namespace DentalProcessors;

[Serializable]
public delegate void OnToothModelAxisEditInterfaceModificationDoneEvent(ToothModelAxisEditInterface tmif, Tooth tooth, int axisId);
