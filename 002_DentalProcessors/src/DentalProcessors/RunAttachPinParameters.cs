/*
 * Holder pairing an unmanaged support-pin pointer with a success flag.
 */
using DentalConstruction;

namespace DentalProcessors
{
	class RunAttachPinParameters
	{
		unsafe public ModelBuilder.SupportPin* pin;
		public bool success;
	}
}
