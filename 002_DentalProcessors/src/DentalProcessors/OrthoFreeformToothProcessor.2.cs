/*
 * Freeform processor that edits a tooth's OrthoTooth and ModelMounted parts together, reads the
 * same two parts as input and forbids none.
 */
using DentalHelperLib;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public class OrthoFreeformToothProcessor : FreeformProcessor
	{
		public OrthoFreeformToothProcessor()
		{
			bool flag = false;
			try
			{
				// If setting the filter flag throws, the finally block disposes the base before
				// the exception propagates.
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
			return new ToothPartTypeCollection(ToothPartType.OrthoTooth, ToothPartType.ModelMounted);
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			return ToothPartTypeCollection.None;
		}

		/// <summary>
		/// Calls the virtual GetModifiedParts, so a subclass that overrides only that method gets
		/// matching input parts.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			return this.GetModifiedParts();
		}

		/// <summary>
		/// Both branches end in the base Dispose inside a finally; only the bool passed on differs.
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
