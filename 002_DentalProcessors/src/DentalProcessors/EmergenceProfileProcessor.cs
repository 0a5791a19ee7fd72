/*
 * Reuses the preparation-margin workflow to draw an emergence profile border and requires a merged
 * preparation margin to exist. No initial margin is guessed, so the border comes from drawn
 * curves. The GenerateEmergenceProfileBorder and IsFreeDrawAcceptable overloads turn those curves
 * into point lists and pass them to the point-list versions. Implant teeth are rejected, and so
 * are teeth whose emergence profile is not marked as made by this processor.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class EmergenceProfileProcessor : PreparationMarginProcessor
	{
		public EmergenceProfileProcessor()
		{
			bool constructed = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.EmergenceProfileProcessorControl";
				// The inherited list is cleared first so that only the emergence profile remains
				// in it.
				m_ModifiedParts.Clear();
				m_ModifiedParts.Add(ToothPartType.EmergenceProfile);
				m_DongleModuleID = 2;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		public override MeshCurveObjectDotNet GuessInitialMargin(Tooth t, List<Vec3> clickedPositions)
		{
			// Always null: no initial margin is computed here.
			return null;
		}

		public override ToothPartType DetermineGenerateToothPartType(Tooth t)
		{
			return ToothPartType.EmergenceProfile;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.MergedPreparationMargin);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Restoration, ToothPartType.PreparationMargin, ToothPartType.Preparation, ToothPartType.MergedPreparationMargin);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.EmergenceProfile);
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ImplantAbutment, ToothPartType.GingivaImplantAbutment, ToothPartType.ImplantAbutmentOutline);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return null;
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.MolarOcclusalTable);
		}

		public ToothPart GenerateEmergenceProfileBorder(Tooth t, SplineCurveDrawingInterface prepline)
		{
			// Curves with fewer than 3 points give null; the spline is sampled with step 0.05
			// instead of passing its control points.
			if (prepline != null && prepline.PointCount >= 3)
			{
				List<Vec3> clickedPositions = prepline.SampleCurve(0.05);
				return GenerateEmergenceProfileBorder(t, clickedPositions);
			}
			return null;
		}

		public ToothPart GenerateEmergenceProfileBorder(Tooth t, MeshCurveObjectDotNet prepline)
		{
			if (prepline != null && prepline.PointCount >= 3)
			{
				// Uses local coordinates, while IsFreeDrawAcceptable below reads global ones.
				List<Vec3> clickedPositions = prepline.PointsLocal;
				return GenerateEmergenceProfileBorder(t, clickedPositions);
			}
			return null;
		}

		public override bool UpdateMarginGeodesically => DentalData.Config.ApplicationSettings.PreparationMarginUpDownButtonGeodesicallyForEmergenceProfile;

		public static bool IsFreeDrawAcceptable(Tooth t, MeshCurveObjectDotNet pl)
		{
			if (t != null && pl != null)
			{
				// The points are copied into a new list before the check; a null tooth or curve
				// gives false.
				List<Vec3> points = new List<Vec3>(pl.PointsGlobal);
				return IsFreeDrawAcceptable(t, points);
			}
			return false;
		}

		public static bool IsFreeDrawAcceptable(Tooth t, SplineCurveDrawingInterface tif)
		{
			if (t != null && tif != null)
			{
				List<Vec3> points = new List<Vec3>(tif.RenderPoints);
				return IsFreeDrawAcceptable(t, points);
			}
			return false;
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// Only teeth that are neither ImplantClassic nor ImplantVeneer reach the existing-part
			// check, and an Abutment tooth reaches it only if it has no stock abutment config or a
			// multi-unit one. For example, an Abutment with a single-unit stock abutment gets
			// false. t must not be null.
			if (t.ImplantType != ImplantType.ImplantClassic && t.ImplantType != ImplantType.ImplantVeneer && (t.ImplantType != ImplantType.Abutment || t.ImplantConfigs == null || t.ImplantConfigs.StockAbutmentConfig == null || t.ImplantConfigs.StockAbutmentConfig.IsMultiUnitAbutment))
			{
				ToothPart toothPart = t[ToothPartType.EmergenceProfile];
				// An emergence profile not marked as made by this processor blocks the tooth;
				// otherwise null is returned.
				if (toothPart != null && !toothPart.GetProcessorsUsed(typeof(EmergenceProfileProcessor)))
				{
					return false;
				}
				return null;
			}
			return false;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth != null && applicableTeeth.Count > 0)
			{
				if (CurrentTooth != null)
				{
					// When a current tooth is set, the whole result is dropped unless that tooth
					// is in it and already has a merged preparation margin.
					if (CurrentTooth[ToothPartType.MergedPreparationMargin] == null || !applicableTeeth.Contains(CurrentTooth))
					{
						return new List<Tooth>();
					}
				}
				return applicableTeeth;
			}
			return applicableTeeth;
		}

		private void _ExtraDestructorAction()
		{
			_DestructorAction();
		}

		private void _DestructorAction()
		{
		}

		/// <summary>
		/// Disposing runs _ExtraDestructorAction, which runs the empty _DestructorAction;
		/// base.Dispose runs in finally even if that throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					_ExtraDestructorAction();
				}
				else
				{
					_DestructorAction();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
