namespace DentalProcessors;

public partial class OrthoArchAnimationProcessor
{
	/// <summary>
	/// Gives back the 120-byte native animation block of the constructor, once: the field is cleared
	/// before the block is freed, so a second call (dispose after finalize) does nothing.
	/// </summary>
	private unsafe void OnFinalize()
	{
		OrthoArchAnimationInternal* archAnimation = @internal;
		@internal = null;
		if (archAnimation != null)
		{
			Module1.delete(archAnimation, 120uL);
		}
	}
}
