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

        /// <summary>How the text's backplate snaps to the surface.</summary>
        public enum SnapMode
        {
            None,
        }

        public string Text => _text;

        public double Size => _size;

        public double Thickness => _thickness;

        public string FontName => _fontName;

        public bool IsBold { get; set; }

        public bool IsItalic { get; set; }

        public int Alignment { get; set; }

        public int AlignmentCharacter { get; set; }

        /// <summary>The text stands on a plate (the backplate), which it is cut into when BackplateTextIsSubtractive.</summary>
        public bool BackplateEnabled { get; set; }

        public bool BackplateTextIsSubtractive { get; set; }

        /// <summary>How far the backplate reaches out beyond the text (mm).</summary>
        public double BackplateOutwardExtension { get; set; }

        public SnapMode BackplateSnapMode { get; set; }

        /// <summary>The backplate's anchor in the text's frame.</summary>
        public Vec3 BackplateAnchorLocal { get; set; }

        /// <summary>The move the user gave the backplate.</summary>
        public Matrix4 BackplateFreeformPlacementTransform { get; set; } = Matrix4.Identity;

        /// <summary>The objects the backplate may be anchored on.</summary>
        public List<ViewerObject> BackplatePossibleAnchorObjects { get; } = new List<ViewerObject>();

        /// <summary>Where the text is anchored (on the surface, with the normal there).</summary>
        public ObjectPartInfo AnchorPoint => new ObjectPartInfo(null, !_anchorPoint.isNaN_Or_Infinity, _anchorPoint, _rotationAxis, -1, -1);

        public Vec3 TextDirForSaving => _textDir;

        public Vec3 TextUpForSaving => _textUp;

        /// <summary>Placed: the text is anchored on a surface (no surface type here forbids a place).</summary>
        public bool Valid => !_anchorPoint.isNaN_Or_Infinity;

        private ViewerObject _adaptedMesh;

        /// <summary>
        /// The text's mesh at its anchor, or null before it is anchored. Laying out the font's outlines on the surface
        /// is the host's: here each character is a flat cell of its extent, size high, along the text's direction and up.
        /// </summary>
        public unsafe ViewerObject AdaptedMesh
        {
            get
            {
                if (_adaptedMesh == null && Valid)
                {
                    var cells = new List<Tuple<Vec3, Vec3>>();
                    for (int line = 0; line < _characters.Count; line++)
                        foreach (Character c in _characters[line])
                            cells.Add(Tuple.Create(c.extent.Item1 - new Vec3(0, line, 0), c.extent.Item2 - new Vec3(0, line, 0)));
                    DentalBase.IMesh* mesh = DentalBase.IMesh.Create(4 * cells.Count, 2 * cells.Count);
                    for (int i = 0; i < cells.Count; i++)
                    {
                        Vec3 lo = cells[i].Item1 * _size, hi = cells[i].Item2 * _size;
                        Vec3[] corners = { new Vec3(lo.x, lo.y, 0), new Vec3(hi.x, lo.y, 0), new Vec3(hi.x, hi.y, 0), new Vec3(lo.x, hi.y, 0) };
                        for (int k = 0; k < 4; k++)
                            mesh->SetVertex(4 * i + k, _anchorPoint + _textDir * corners[k].x + _textUp * corners[k].y);
                        int[] triangles = { 0, 1, 2, 0, 2, 3 };
                        for (int k = 0; k < 6; k++)
                            mesh->Triangles[6 * i + k] = 4 * i + triangles[k];
                    }
                    _adaptedMesh = new ViewerObject();
                    _adaptedMesh.SetMesh(mesh);
                    _scene?.AddObject(_adaptedMesh);
                }
                return _adaptedMesh;
            }
        }

        /// <summary>Whether the object is the text's mesh.</summary>
        public bool Owns(ViewerObject obj)
        {
            return obj != null && obj == _adaptedMesh;
        }

        public void SetVisible(bool visible)
        {
            if (AdaptedMesh != null)
                AdaptedMesh.Visible = visible;
        }

        /// <summary>Takes the text's mesh out of the scene.</summary>
        public void Remove()
        {
            if (_adaptedMesh != null)
            {
                _scene?.RemoveObject(_adaptedMesh);
                _adaptedMesh = null;
            }
        }

        /// <summary>Anchors the text anew at the target, keeping its up direction; its mesh is made anew.</summary>
        public void UpdateTextPosition(ObjectPartInfo target, ModelBuilderSettings settings)
        {
            Remove();
            SetAnchorPoint(target, _textUp.isNaN_Or_Infinity ? new Vec3(0, 0, 1) : _textUp);
        }

        /// <summary>The text as saved, anchored at the part's point; the saved up direction goes through the alignment (model space to the scene).</summary>
        public void Restore(ObjectPartInfo anchor, ModelBuilderSettings.TextAttachment saved, Matrix4? alignment)
        {
            _isSubtractive = saved.IsSubtractive;
            BackplateTextIsSubtractive = saved.BackplateTextIsSubtractive;
            BackplateEnabled = saved.BackplateEnabled;
            BackplateAnchorLocal = saved.BackplateAnchorLocal;
            BackplateOutwardExtension = saved.BackplateOutwardExtension;
            BackplateSnapMode = (SnapMode)saved.BackplateSnapMode;
            BackplateFreeformPlacementTransform = saved.BackplateFreeformPlacementTransform;
            Alignment = saved.Alignment;
            AlignmentCharacter = saved.AlignmentCharacter;
            Remove();
            SetAnchorPoint(anchor, (alignment ?? Matrix4.Identity).MultDirMatrix(saved.textUp));
        }
    }
}
