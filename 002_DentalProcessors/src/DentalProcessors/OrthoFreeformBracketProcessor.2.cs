/*
 * Freeform processor that edits only a tooth's Attachment part, takes that same part as its input
 * and forbids no parts.
 */
using DentalHelperLib;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public class OrthoFreeformBracketProcessor : FreeformProcessor
	{
		public OrthoFreeformBracketProcessor()
		{
			bool flag = false;
			// If setting the filter flag throws, the finally block disposes the base before the
			// exception leaves the constructor.
			try
			{
				this.TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Holds no resources of its own; both Release methods do nothing.
		/// </summary>
		private void ReleaseUnmanagedResources()
		{
		}

		/// <summary>
		/// Called after the action on all teeth has been completed.
		/// </summary>
		public override void FinalizeAction()
		{
			base.FinalizeAction();
		}

		private void ReleaseResources()
		{
			this.ReleaseUnmanagedResources();
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Attachment);
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			return ToothPartTypeCollection.None;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return this.GetModifiedParts();
		}

		/// <summary>
		/// Both branches end in the base Dispose inside a finally, so the base is released even if
		/// the local release step throws; the branches differ only in the bool they pass on.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.ReleaseResources();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
					this.ReleaseUnmanagedResources();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
