/*
 * Places text on a dental model by extending the shared text-attachment behaviour with
 * forbidden-surface sets for each mode, a fixed opt-in to special bottom handling, and small
 * accessors over inherited state. The constructor fills both forbidden sets once, and
 * GetForbiddenSurfaceTypes returns one of them depending on whether the text is subtractive.
 * EnforceTextOrientationRestriction reorients the text along the occlusal axis when the rotation
 * axis has little z component before alignment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public class ModelTextAttachment : TextAttachment
    {
        private HashSet<SurfaceType> ForbiddenAdditiveSurfaceTypes;
        private HashSet<SurfaceType> ForbiddenSubtractiveSurfaceTypes;

        public ModelTextAttachment(Scene scene, Matrix4 postAlignmentTransform, string str, float height, float thickness, string fontName)
            : base(scene, postAlignmentTransform, str, height, thickness, fontName)
        {
            // Subtractive text avoids only the upper restoration back design surface, while
            // additive text is kept off seven surface types, including view, model base and bite
            // outline.
            ForbiddenAdditiveSurfaceTypes = new HashSet<SurfaceType>();
            HashSet<SurfaceType> hashSet = (ForbiddenSubtractiveSurfaceTypes = new HashSet<SurfaceType>());
            hashSet.Add(SurfaceType.UpperRestorationBackDesignSurface);
            ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.View);
            ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.ModelBase);
            ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.ModelBaseSide);
            ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.UpperRestorationBackDesignSurface);
            ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.OverlayPreparation);
            ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.BackSurfaceOfTheRestorationMargin);
            ForbiddenAdditiveSurfaceTypes.Add(SurfaceType.OutlineOfBite);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the stored set itself rather than a copy, so any change a caller makes persists
        /// for later calls.
        /// </summary>
        public override HashSet<SurfaceType> GetForbiddenSurfaceTypes()
        {
            HashSet<SurfaceType> result;
            if (_isSubtractive)
            {
                result = ForbiddenSubtractiveSurfaceTypes;
            }
            else
            {
                result = ForbiddenAdditiveSurfaceTypes;
            }
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool TreatModelBottomSpecial()
        {
            return true;
        }

        /// <summary>
        /// Gives the widest single glyph in model units as the x extent width times _size, taken as
        /// the maximum over every line, or 0 when there are no characters. For example, extents of
        /// 0.4 and 0.6 at size 2 give 1.2.
        /// </summary>
        public double computeMaxCharacterLength()
        {
            double num = 0.0;
            for (int i = 0; i < _characters.Count; i++)
            {
                List<Character> list = _characters[i];
                for (int j = 0; j < list.Count; j++)
                {
                    double x = (list[j].extent.Item2.x - list[j].extent.Item1.x) * _size;
                    double num2 = ((num > x) ? num : x);
                    num = num2;
                }
            }
            GC.KeepAlive(this);
            return num;
        }

        public double getIntersectionDepth()
        {
            return _interSectionDepth;
        }

        public void setKeepUpDirection([MarshalAs(UnmanagedType.U1)] bool keep)
        {
            _keepUpDirection = keep;
        }

        public float getDescent()
        {
            return (float)((float)_size * (double)_font_descent);
        }

        protected override void EnforceTextOrientationRestriction()
        {
            // TreatModelBottomSpecial returns true here, so this branch runs unless a subclass
            // overrides it.
            if (TreatModelBottomSpecial())
            {
                Vec3 vec = postAlignmentTransformInverse.MultDirMatrix(_rotationAxis);
                // This applies only when the rotation axis, mapped back through the inverse
                // post-alignment transform, has an absolute z below 0.5. If the occlusal axis is
                // NaN or infinite, the earlier up vector is kept, but the direction is still
                // rebuilt from it.
                if (Math.Abs(vec.z) < 0.5)
                {
                    Vec3 axisOcclusal = GetAxisOcclusal(_anchorPoint);
                    if (!axisOcclusal.isNaN_Or_Infinity)
                    {
                        _textUp = axisOcclusal;
                    }
                    Vec3 vec2 = _textUp.Cross(_rotationAxis);
                    _textDir = vec2.GetNormalized();
                }
            }
            GC.KeepAlive(this);
        }
    }
}
