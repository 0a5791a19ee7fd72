/*
 * Model text attachment for surgical guides that keeps the inherited forbidden-surface sets but
 * turns off the model-bottom case, so EnforceTextOrientationRestriction leaves the text
 * orientation unchanged.
 */
using System;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public class SurgicalGuideTextAttachment : ModelTextAttachment
	{
		public SurgicalGuideTextAttachment(Scene scene, Matrix4 postAlignmentTransform, String str, float height, float thickness, String fontName)
			: base(scene, postAlignmentTransform, str, height, thickness, fontName)
		{
		}
		
		[return : MarshalAsAttribute(UnmanagedType.U1)]
		public override bool TreatModelBottomSpecial()
		{
			return false;
		}
	}
}
