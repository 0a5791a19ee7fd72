/*
 * Maps one integer tooth id to another integer tooth id.
 */
namespace DentalProcessors;

internal delegate int NextToothIdF(int toothId);
