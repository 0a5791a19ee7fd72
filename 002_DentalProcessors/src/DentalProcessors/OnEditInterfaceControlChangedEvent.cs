/*
 * Callback given the edit interface tooth part whose control changed.
 */
using DentalData;

namespace DentalProcessors;

public delegate void OnEditInterfaceControlChangedEvent(ToothPart editInterface);
