/*
 * Bundles the inputs and results of one adaptation run for a tooth: the tooth and its parts, a
 * direction, a clearance distance, a watchdog, nullable result flags and a captured exception.
 * Only AdaptMesh and GeneratedThimbleCrownEstimatedSubstructureSurface are released by the object;
 * both are disposed and set to null, so a repeated Dispose finds nothing left to release.
 */
using System;
using DentalBaseDotNet;
using DentalData;

#pragma warning disable CS1591  // übrige nicht dokumentierte öffentliche Bausteine

namespace DentalProcessors
{
	class CreateAdaptGingivaToAllowInsertionOfPossibleThimbleCrownPartArg : IDisposable
	{
		public Tooth t;
		public ToothPart thimbleBottom;
		public bool isBlockedOut;
		public ViewerObject AdaptMesh;
		public Vec3 adaptDirection;
		public AsyncOperationWatchDog wd;
		public ToothPart tpGingiva;
		public ToothPart tpTooth;
		public ToothPart tpThimbleCrown;
		public Exception exc;
		public float clearDist;
		public bool? appliedToGingiva;
		public bool? failedCSG;
		public ToothPart GeneratedThimbleCrownEstimatedSubstructureSurface;

		public CreateAdaptGingivaToAllowInsertionOfPossibleThimbleCrownPartArg()
		{
			// The nullable flags appliedToGingiva and failedCSG stay null until a caller sets
			// them, which lets "not yet decided" differ from false.
			isBlockedOut = false;
			clearDist = 0;
		}

		private void ReleaseResourcesOnFinalize()
		{
			ReleaseResources();
		}

		private void ReleaseResources()
		{
			AdaptMesh?.Dispose();
			AdaptMesh = null;

			GeneratedThimbleCrownEstimatedSubstructureSurface?.Dispose();
			GeneratedThimbleCrownEstimatedSubstructureSurface = null;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
			else
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
