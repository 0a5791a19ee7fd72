/*
 * Callback given the edit interface tooth part whose active control point changed.
 */
using DentalData;

namespace DentalProcessors;

public delegate void OnEditInterfaceActiveControlPointChangedEvent(ToothPart editInterface);
