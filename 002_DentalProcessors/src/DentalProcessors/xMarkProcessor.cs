/*
 * Enums for start and end positions on each axis, and for patient versus prosthesis markers.
 */
using DentalConstruction;
using DentalData;

namespace DentalProcessors
{
	public enum GlobalROIPositionType
	{
		StartX, 
		EndX,
		StartY,
		EndY,
		StartZ,
		EndZ
	}

	public enum RadioOpaqueMarkerType
	{
		Patient,
		Prosthesis,
	}

}
