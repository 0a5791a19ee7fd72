/*
 * Specializes the insertion-direction processor for teeth with a DR_Treatment part, storing each
 * tooth's axis in AxisHybridCrownBottom instead of the tooth's normal insertion axis.
 * GetApplicableTeeth keeps only teeth with DR_Treatment and drops priority to 0 when every kept
 * tooth already has a finite, non-zero axis. The base class reads and writes axes through the
 * GetAxisInsertion, SetAxisInsertion and IsAxisInsertionDefined overrides, so all of its logic
 * works on AxisHybridCrownBottom.
 */
using System;
using System.Collections.Generic;
using DentalConfig;
using DentalBaseDotNet;
using DentalData;
using System.Windows.Forms;
using DentalHelperLib;

namespace DentalProcessors
{
	public class ThimbleCrownInsertionDirectionProcessor : InsertionDirectionProcessor
	{
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.SecondaryCrownJawSegment
			});
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartType[] partTypes = new ToothPartType[]
			{
				ToothPartType.Core_Caution,
				ToothPartType.BuildupPost,
				ToothPartType.DR_Antagonist,
				ToothPartType.DR_Separating_Comp
			};
			return new ToothPartTypeCollection(partTypes);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartType[] partTypes = new ToothPartType[]
			{
				ToothPartType.SecondaryCrownJawSegment,
				ToothPartType.DR_Treatment
			};
			ToothPartTypeCollection result = new ToothPartTypeCollection(partTypes);
			GC.KeepAlive(this);
			return result;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartType[] partTypes = new ToothPartType[]
			{
				ToothPartType.Mesial_Wing,
				ToothPartType.InplantPolygon
			};
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(partTypes);
			ToothPartTypeCollection mergedBridgesOrWaxups = ToothPartTypeCollection.MergedBridgesOrWaxups;
			ToothPartTypeCollection result = toothPartTypeCollection.Join(mergedBridgesOrWaxups);
			GC.KeepAlive(this);
			return result;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return null;
		}

		public override ToothPartTypeCollection GetPartsForUpdateBottomsBeforeProcessorClose()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.SecondaryCrownJawSegment
			});
		}

		/// <summary>
		/// Returns true as soon as any tooth's AxisHybridCrownBottom is NaN, infinite or zero. A
		/// null or empty list, or a list where every axis is usable, returns false.
		/// </summary>
		public override bool InsertionDirectionDefinitionRequired(List<Tooth> superApplicableTeeth)
		{
			if (superApplicableTeeth != null && superApplicableTeeth.Count != 0)
			{
				List<Tooth>.Enumerator enumerator = superApplicableTeeth.GetEnumerator();
				while (enumerator.MoveNext())
				{
					Tooth tooth = enumerator.Current;
					Vec3 axisHybridCrownBottom = tooth.AxisHybridCrownBottom;
					if (axisHybridCrownBottom.isNaN_Or_Infinity)
					{
						GC.KeepAlive(this);
						return true;
					}
					axisHybridCrownBottom = tooth.AxisHybridCrownBottom;
					if (axisHybridCrownBottom.isZeroVector)
					{
						GC.KeepAlive(this);
						return true;
					}
				}
				return false;
			}
			GC.KeepAlive(this);
			return false;
		}

		public override bool InsertionDirectionDefinitionPossible(Tooth t)
		{
			if (t != null && t[ToothPartType.DR_Treatment] != null)
			{
				return true;
			}
			GC.KeepAlive(this);
			return false;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth == null)
			{
				return null;
			}
			// Iterates backwards so that RemoveAt does not shift indexes still to be visited.
			for (int i = applicableTeeth.Count - 1; i >= 0; i--)
			{
				if (applicableTeeth[i][ToothPartType.DR_Treatment] == null)
				{
					applicableTeeth.RemoveAt(i);
				}
			}
			// A positive priority falls to 0 when no kept tooth needs an axis. A priority of 0 or
			// below is never raised.
			if (priority > 0 && !this.InsertionDirectionDefinitionRequired(applicableTeeth))
			{
				priority = 0;
			}
			return applicableTeeth;
		}

		public override void UpdateBottoms(List<Tooth> teeth)
		{
			base.UpdateBottoms(teeth);
		}

		/// <summary>
		/// Sums the finite axes of the bridge's teeth and normalizes the sum. NaN or infinite axes
		/// are skipped. For example, (1,0,0) and (0,1,0) give about (0.707,0.707,0). Opposite axes
		/// (0,0,1) and (0,0,-1) cancel to zero, and so do all-skipped teeth, which yields NaN, as
		/// does a null or empty bridge.
		/// </summary>
		public override Vec3 AxisInsertionForBridge(List<Tooth> bridge)
		{
			if (bridge != null && bridge.Count != 0)
			{
				Vec3 vec = Vec3.Zero;
				List<Tooth>.Enumerator enumerator = bridge.GetEnumerator();
				if (enumerator.MoveNext())
				{
					do
					{
						Tooth t = enumerator.Current;
						Vec3 axisInsertion = this.GetAxisInsertion(t);
						if (!axisInsertion.isNaN_Or_Infinity)
						{
							vec += axisInsertion;
						}
					}
					while (enumerator.MoveNext());
				}
				if (vec.isZeroVector)
				{
					GC.KeepAlive(this);
					return Vec3.NaN;
				}
				Vec3 normalized = vec.GetNormalized();
				GC.KeepAlive(this);
				return normalized;
			}
			else
			{
				GC.KeepAlive(this);
			}
			return Vec3.NaN;
		}

		/// <summary>
		/// Stores the axis in AxisHybridCrownBottom and then marks the tooth as used by this
		/// processor with that axis.
		/// </summary>
		public override void SetAxisInsertion(Tooth t, Vec3 axis)
		{
			t.AxisHybridCrownBottom = axis;
			this.SetProcessorUsed(t, axis);
		}

		public override Vec3 GetAxisInsertion(Tooth t)
		{
			Vec3 result = t.AxisHybridCrownBottom;
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Defined means finite and non-zero, the same per-tooth test that
		/// InsertionDirectionDefinitionRequired uses.
		/// </summary>
		public override bool IsAxisInsertionDefined(Tooth t)
		{
			Vec3 axisHybridCrownBottom;
			int result;
			if (!t.AxisHybridCrownBottom.isNaN_Or_Infinity)
			{
				axisHybridCrownBottom = t.AxisHybridCrownBottom;
				result = (!axisHybridCrownBottom.isZeroVector ? 1 : 0);
			}
			else
			{
				result = 0;
			}
			GC.KeepAlive(this);
			return result != 0;
		}
	}
}
