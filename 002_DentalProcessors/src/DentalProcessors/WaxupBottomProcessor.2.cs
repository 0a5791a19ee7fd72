/*
 * Builds a crown bottom from a virtual waxup, as a crown bottom processor variant for substructure
 * scans. Whether it applies depends on a substructure-scan switch and on the tooth being covered
 * by its waxup part. Returning null switches off the base reconstruction and implant type
 * requirements. Finalization can rebuild minimum thickness markers once per distinct crown bottom,
 * and a cache of viewer objects keyed by tooth part is cleared when the control closes and on
 * disposal.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class WaxupBottomProcessor : CrownBottomProcessor
	{
		public WaxupBottomProcessor()
		{
			this._bottomCache = new Dictionary<ToothPart, KeyValuePair<ViewerObject, Vec3>>();
			bool success = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
				// The module ID is 10 by default and 9966 when substructure scans are not allowed.
				this.m_DongleModuleID = 10;
				if (!DentalProcessorDLL.ImplantTypeSubstructureScanAllowed)
				{
					this.m_DongleModuleID = 9966;
				}
				base.MultithreadAction = false;
				success = true;
			}
			finally
			{
				if (!success)
				{
					base.Dispose(true);
				}
			}
		}

		public override ToothPart GetPreperationPartToCalculateRelativeCementGaps(Tooth t)
		{
			ToothPart rv = this.GetPreparationPart(t);
			// With the setting on and a preparation part present, an edited cemented line with
			// triangles wins, then the plain cemented line. For example, an edited line with 0
			// triangles and a plain line with 500 gives the plain line. Otherwise the preparation
			// part is returned, even when it is null.
			if (Config.ApplicationSettings.VirtualWaxupOnSubstructureDrawMarginOnVirtualWaxupBottomCementGapRelativeToUnsegmentedJaw && rv != null)
			{
				ToothPart partByType = t.GetPartByType(ToothPartType.CementedLineEdited);
				if (partByType == null || partByType.TriangleCount == 0)
				{
					partByType = t.GetPartByType(ToothPartType.CementedLine);
				}
				if (partByType != null && partByType.TriangleCount > 0)
				{
					GC.KeepAlive(this);
					return partByType;
				}
			}
			GC.KeepAlive(this);
			return rv;
		}

		private void ReleaseBottomCache()
		{
			this.ClearBottomCache();
		}

		private void DisposeCache()
		{
			this.ReleaseBottomCache();
		}

		public override bool MayGenerateMinThickness
		{
			get
			{
				return false;
			}
		}

		public override bool UseUniformAdditionalSpacing
		{
			get
			{
				return false;
			}
		}

		public override bool? CrownAdditionalSpacingLockXY
		{
			get
			{
				return new bool?(true);
			}
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			// Adds seven parameters to the base list, in three groups.
			ConstructionParamCollection rv = base.GetModifiedConstructionParameters();
			ConstructionParamCollection addParams = new ConstructionParamCollection(new ConstructionParam[]
			{
				ConstructionParam.StartAngle,
				ConstructionParam.MinWallThickness,
				ConstructionParam.BorderThickness
			});
			rv.AddRange(addParams);
			ConstructionParamCollection addParams2 = new ConstructionParamCollection(new ConstructionParam[]
			{
				ConstructionParam.MaximumLayerWindingAngle,
				ConstructionParam.OpeningAngle
			});
			rv.AddRange(addParams2);
			ConstructionParamCollection addParams3 = new ConstructionParamCollection(new ConstructionParam[]
			{
				ConstructionParam.DistanceToGingivaFix,
				ConstructionParam.RestorationEndWaveDepth
			});
			rv.AddRange(addParams3);
			GC.KeepAlive(this);
			return rv;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.VirtualWaxup
			});
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.CrownBottom
			});
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.MarginLine,
				ToothPartType.MinThicknessLayer,
				ToothPartType.AbutmentReduced,
				ToothPartType.MillingBlock,
				ToothPartType.EdgeLine,
				ToothPartType.BottomBorder
			});
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.VirtualWaxup
			});
		}

		public override ImplantTypeCollection GetRequiredImplantTypes()
		{
			return null;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection rv = new ToothPartTypeCollection();
			ToothPartTypeCollection mergedBridgesOrWaxups = ToothPartTypeCollection.MergedBridgesOrWaxups;
			// Every merged bridge or waxup part type, plus RestorationRemnant, is forbidden.
			rv.AddRange(mergedBridgesOrWaxups.Join(ToothPartType.RestorationRemnant));
			GC.KeepAlive(this);
			return rv;
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (!DentalProcessorDLL.ImplantTypeSubstructureScanAllowed)
			{
				GC.KeepAlive(this);
				return new bool?(false);
			}
			// The base check is not consulted: a tooth passes with null only when its VirtualWaxup
			// part exists and lists this tooth among its teeth.
			ToothPart partForInput = t.GetPartByType(this.GetInputParts());
			if (partForInput == null)
			{
				GC.KeepAlive(this);
				return new bool?(false);
			}
			if (!partForInput.Teeth.Contains(t))
			{
				GC.KeepAlive(this);
				return new bool?(false);
			}
			return null;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return null;
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
			// The prototype notice is shown after the base preparation, and only when the setting
			// marks the feature as a prototype.
			if (Config.ApplicationSettings.ImplantTypeSubstructurScanIsPrototype)
			{
				ToothProcessorException.ShowPrototypeWarningMessageAsNotification("FeatureDescriptionImplantTypeSubstructureScan");
			}
			GC.KeepAlive(this);
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
			// Each crown bottom is handled once even when several teeth share it. Only the first
			// tooth that reaches it loses its edge line, and also its bottom border if no waxup
			// bottom exists.
			if (base.m_FinalizeActionForceCreateMinThicknessMarkers)
			{
				List<ToothPart> parts = new List<ToothPart>();
				foreach (Tooth t in this.ApplicableTeeth)
				{
					ToothPart cb = this.GetCrownBottom(t);
					if (cb != null && !parts.Contains(cb))
					{
						if (t[ToothPartType.VirtualWaxupBottom] == null)
						{
							t.RemovePartByType(ToothPartType.BottomBorder);
						}
						t.RemovePartByType(ToothPartType.EdgeLine);
						if (!parts.Contains(cb))
						{
							parts.Add(cb);
						}
					}
				}
				if (parts.Count > 0)
				{
					// One marker is made per distinct crown bottom, for the tooth that owns it;
					// three teeth sharing one bottom make one call.
					using (List<ToothPart>.Enumerator enumerator2 = parts.GetEnumerator())
					{
						while (enumerator2.MoveNext())
						{
							ToothPart p = enumerator2.Current;
							AsyncOperationWatchDog watchDog = this.m_WatchDog;
							ToothPartType? toothPartType = new ToothPartType?(ToothPartType.CrownBottom);
							ToothProcessorException processorException = this.ProcessorException;
							MinThicknessMarkerMaker.MakeMarker(p.Tooth, processorException, toothPartType, watchDog);
						}
					}
				}
			}
			GC.KeepAlive(this);
		}

		public override bool BlockoutAndMillingDisabledAtAllAndCannotBeEnabled
		{
			get
			{
				if (!Config.ApplicationSettings.VirtualWaxupOnVirtualGingivaBottomDisableUndercutTab)
				{
					GC.KeepAlive(this);
					return false;
				}
				bool rv = false;
				// Any tooth with an input part but no bottom anatomy forces false and stops the
				// loop. Otherwise the result becomes true once some tooth's bottom anatomy is a
				// merged source of its input. For example, tooth A matching and tooth B not
				// matching give true; adding tooth C without bottom anatomy gives false wherever
				// it appears.
				foreach (Tooth t in this.ApplicableTeeth)
				{
					ToothPart partInput = this.GetPartForInput(t);
					if (partInput != null)
					{
						if (t[ToothPartType.BottomAnatomy] == null)
						{
							rv = false;
							break;
						}
						bool flag;
						if (partInput.MergedPartSourceToothParts.Contains(t[ToothPartType.BottomAnatomy]))
						{
							flag = true;
						}
						else
						{
							flag = rv;
						}
						rv = flag;
					}
				}
				GC.KeepAlive(this);
				return rv;
			}
		}

		public override void CleanUpAfterProcessorControlClosed()
		{
			base.CleanUpAfterProcessorControlClosed();
			this.ClearBottomCache();
		}

		public override double GetConstructionParam(Tooth t, ConstructionParam param)
		{
			// The base value is read, but ConvexityAngle is always reported as -1.0.
			double v = base.GetConstructionParam(t, param);
			if (param == ConstructionParam.ConvexityAngle)
			{
				v = -1.0;
			}
			return v;
		}

		protected override void CreateBottomBorder(Tooth t, ToothPart p)
		{
			// The border is added to the given part only; the base border creation is not run.
			this.AddBorderToWaxupBottom(p);
			GC.KeepAlive(this);
		}

		protected override List<SurfaceType> DonotBlockOutTheseSurfaceTypes
		{
			get
			{
				// A new empty list is returned on each call, so no surface type is exempt from
				// blockout.
				return new List<SurfaceType>();
			}
		}

		private void ClearBottomCache()
		{
			// Each cached viewer object that is not null is disposed before the dictionary is
			// emptied; the Vec3 values are simply dropped.
			IEnumerator<ToothPart> enumerator = this._bottomCache.Keys.GetEnumerator();
			while (enumerator.MoveNext())
			{
				ToothPart tp = enumerator.Current;
				KeyValuePair<ViewerObject, Vec3> cv = this._bottomCache[tp];
				ViewerObject vo = cv.Key;
				if (vo != null)
				{
					vo.Dispose();
				}
			}
			this._bottomCache.Clear();
			GC.KeepAlive(this);
		}

		protected override void Dispose(bool A_0)
		{
			// Both paths clear the cache, and the finally blocks make the base disposal run even
			// if clearing throws.
			if (A_0)
			{
				try
				{
					this.DisposeCache();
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
					this.ReleaseBottomCache();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		/// <summary>
		/// Maps a tooth part to a viewer object and a Vec3; the viewer objects are owned here and
		/// disposed when the cache is cleared.
		/// </summary>
		private readonly Dictionary<ToothPart, KeyValuePair<ViewerObject, Vec3>> _bottomCache;
	}
}
