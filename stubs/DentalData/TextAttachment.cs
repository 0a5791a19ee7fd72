// Stand-in for the CAD host's text attachment of a model (DentalData.TextAttachment: a text cut into or
// raised on a mesh); not the host's code.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class TextAttachment
    {
        /// <summary>Whether the text on a model's bottom is placed by the model's own rules (not for a plain text).</summary>
        public virtual bool TreatModelBottomSpecial()
        {
            return false;
        }

        /// <summary>A plain text attachment with nothing placed yet.</summary>
        public TextAttachment()
        {
        }

        /// <summary>A text for a scene whose model stands under a post-alignment transform (model to scene),
        /// of the given height and thickness (mm) in the named font. The stand-in lays each line of the text
        /// out in cells of a fixed-width font (extents in font units, one unit high).</summary>
        public TextAttachment(Scene scene, Matrix4 postAlignmentTransform, string str, float height, float thickness, string fontName)
        {
            _scene = scene;
            this.postAlignmentTransform = postAlignmentTransform;
            postAlignmentTransformInverse = postAlignmentTransform.Inverse();
            _text = str ?? "";
            _size = height;
            _thickness = thickness;
            _fontName = fontName;
            foreach (string line in _text.Split('\n'))
            {
                var characters = new List<Character>();
                for (int i = 0; i < line.Length; i++)
                    characters.Add(new Character { extent = Tuple.Create(new Vec3(i * CharacterAdvance, -_font_descent, 0), new Vec3((i + 1) * CharacterAdvance, 1.0 - _font_descent, 0)) });
                _characters.Add(characters);
            }
        }

        /// <summary>One placed character: its extent (lower and upper corner) in font units.</summary>
        public class Character
        {
            public Tuple<Vec3, Vec3> extent;
        }

        /// <summary>The width of a cell of the stand-in's fixed-width font (font units).</summary>
        private const double CharacterAdvance = 0.6;

        protected Scene _scene;
        protected Matrix4 postAlignmentTransform = Matrix4.Identity;
        protected Matrix4 postAlignmentTransformInverse = Matrix4.Identity;
        protected string _text = "";
        protected double _size;
        protected double _thickness;
        protected string _fontName;
        /// <summary>The font's descent below the base line (font units) of the stand-in's font.</summary>
        protected float _font_descent = 0.2f;
        protected List<List<Character>> _characters = new List<List<Character>>();
        protected bool _isSubtractive;
        protected bool _keepUpDirection;
        protected double _interSectionDepth;
        protected Vec3 _anchorPoint = Vec3.NaN;
        protected Vec3 _rotationAxis = Vec3.NaN;
        protected Vec3 _textUp = Vec3.NaN;
        protected Vec3 _textDir = Vec3.NaN;

        /// <summary>Whether the text is cut into the surface (else raised on it).</summary>
        public bool IsSubtractive
        {
            get { return _isSubtractive; }
            set { _isSubtractive = value; }
        }

        /// <summary>The surface types the text may not be placed on (none for a plain text).</summary>
        public virtual HashSet<SurfaceType> GetForbiddenSurfaceTypes()
        {
            return new HashSet<SurfaceType>();
        }

        /// <summary>Places the text at a location: it faces along the surface normal there (its rotation axis),
        /// upright along the given up direction; then the type's orientation rule applies.</summary>
        public void SetAnchorPoint(ObjectPartInfo attachTo, Vec3 up)
        {
            _anchorPoint = attachTo.LocationGlobal;
            _rotationAxis = attachTo.NormalGlobal.GetNormalized();
            _textUp = up.GetNormalized();
            _textDir = _textUp.Cross(_rotationAxis).GetNormalized();
            EnforceTextOrientationRestriction();
        }

        /// <summary>The orientation rule of the text's type; a plain text keeps the orientation it was given.</summary>
        protected virtual void EnforceTextOrientationRestriction()
        {
        }

        /// <summary>The model's occlusal axis (its z axis) in scene coordinates at a point.</summary>
        protected Vec3 GetAxisOcclusal(Vec3 point)
        {
            return postAlignmentTransform.MultDirMatrix(new Vec3(0, 0, 1)).GetNormalized();
        }
    }
}
