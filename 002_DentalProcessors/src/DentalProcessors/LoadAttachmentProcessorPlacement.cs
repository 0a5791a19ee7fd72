/*
 * The first placement of an attachment the step loaded onto a tooth: the base puts it where its
 * library placed it (its load-time matrix, relative to the jaw); a step with a rule of its own
 * (the ortho brackets) overrides it.
 */
namespace DentalProcessors;

using DentalData;

public partial class LoadAttachmentProcessor
{
	public virtual void DoInitialPlacement(Tooth t, ToothPart p)
	{
		ReloadAttachmentMatrix(p);
	}
}
