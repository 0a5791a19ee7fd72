/*
 * Mutable holder pairing an upper flag with a success result.
 */
namespace DentalProcessors
{
	class RunAttachParameters
	{
		public bool upper;
		public bool success;
	}
}
