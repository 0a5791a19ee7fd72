/*
 * Model text attachment that picks which surface types the text must avoid, and reorients the text
 * while the model bottom is treated specially. The constructor builds two fixed sets, and
 * GetForbiddenSurfaceTypes returns one of them depending on _isSubtractive. Helpers scale glyph
 * extents and font descent by _size.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public class ModelTextAttachment : TextAttachment
	{
		public ModelTextAttachment(Scene scene, Matrix4 postAlignmentTransform, String str, float height, float thickness, String fontName)
			: base(scene, postAlignmentTransform, str, height, thickness, fontName)
		{
			// Subtractive text avoids only one surface type, while additive text avoids seven.
			ForbiddenAdditiveSurfaceTypes = new HashSet<SurfaceType>();
			ForbiddenSubtractiveSurfaceTypes = new HashSet<SurfaceType>();
			ForbiddenSubtractiveSurfaceTypes.Add(SurfaceType.STFalse4Lower);
			ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.STAntagonist);
			ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.STStartGingivaPoints);
			ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.STCuttingLine);
			ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.STFalse4Lower);
			ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.STGegenbiss);
			ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.STFalse5Lower);
			ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.STRestraumDistal);
			GC.KeepAlive(this);
		}

		public override HashSet<SurfaceType> GetForbiddenSurfaceTypes()
		{
			// The stored set itself is returned, so changes a caller makes to it persist.
			if (_isSubtractive)
				return ForbiddenSubtractiveSurfaceTypes;
			return ForbiddenAdditiveSurfaceTypes;
		}

		private HashSet<SurfaceType> ForbiddenAdditiveSurfaceTypes;
		private HashSet<SurfaceType> ForbiddenSubtractiveSurfaceTypes;

		[return : MarshalAsAttribute(UnmanagedType.U1)]
		public override bool TreatModelBottomSpecial()
		{
			return true;
		}
		
		public double computeMaxCharacterLength()
		{
			double maxLength = 0.0;
			for (int i = 0; i < _characters.Count; i++)
			{
				List<Character> lineCharacters = _characters[i];
				for (int j = 0; j < lineCharacters.Count; j++)
				{
					// Glyph width is the extent's second x minus its first x, times _size; an
					// extent from 0.1 to 0.6 with _size 10 gives 5.0. With no characters the
					// result stays 0.0.
					double x = (lineCharacters[j].extent.Item2.x - lineCharacters[j].extent.Item1.x) * _size;
					maxLength = ((maxLength > x) ? maxLength : x);
				}
			}
			GC.KeepAlive(this);
			return maxLength;
		}

		public double getIntersectionDepth()
		{
			return _interSectionDepth;
		}

		public void setKeepUpDirection([MarshalAs(UnmanagedType.U1)]bool keep)
		{
			_keepUpDirection = keep;
		}

		public float getDescent()
		{
			// With _font_descent 0.2 and _size 10 this returns 2.
			return _font_descent * (float)_size;
		}

		protected override void EnforceTextOrientationRestriction()
		{
			// Subclasses that return false here skip all reorientation.
			if (TreatModelBottomSpecial())
			{
				Vec3 rotationAxisInModelSpace = postAlignmentTransformInverse.MultDirMatrix(_rotationAxis);
				// Reorients only when the axis's model-space z is under 0.5 in magnitude; z 0.3
				// qualifies, z -0.8 does not.
				if (Math.Abs(rotationAxisInModelSpace.z) < 0.5)
				{
					Vec3 newUp = GetAxisOcclusal(_anchorPoint);
					// A NaN or infinite occlusal axis keeps the old _textUp, yet _textDir is still
					// recomputed from it.
					if (!newUp.isNaN_Or_Infinity)
						_textUp = newUp;
					var dir = _textUp.Cross(_rotationAxis).GetNormalized();
					_textDir = dir;
				}
			}
			GC.KeepAlive(this);
		}
	}
}
