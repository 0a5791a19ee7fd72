/*
 * The point-list forms the curve overloads of EmergenceProfileProcessor hand on to: the border the
 * user drew becomes the tooth's emergence profile part through the preparation-margin workflow
 * (GenerateToothPart makes the part of the type DetermineGenerateToothPartType names).
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class EmergenceProfileProcessor
	{
		/// <summary>
		/// Makes the tooth's emergence profile from the border through the points (in the
		/// coordinates of the part it is drawn on); null when the border is not acceptable or no
		/// part could be made.
		/// </summary>
		public ToothPart GenerateEmergenceProfileBorder(Tooth t, List<Vec3> clickedPositions)
		{
			if (!IsFreeDrawAcceptable(t, clickedPositions))
			{
				return null;
			}
			using (MeshCurveObjectDotNet border = new MeshCurveObjectDotNet(clickedPositions))
			{
				return GenerateToothPart(t, border, true);
			}
		}

		/// <summary>A border needs a tooth and at least three points (a closed line around the profile).</summary>
		public static bool IsFreeDrawAcceptable(Tooth t, List<Vec3> points)
		{
			return t != null && points != null && points.Count >= 3;
		}
	}
}
