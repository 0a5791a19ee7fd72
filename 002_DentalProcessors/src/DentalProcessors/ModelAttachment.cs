/*
 * Keeps a placed dental model attachment as a placement matrix, a dictionary of named double
 * parameters, a list of mesh components and a dictionary of control points, all driven by a
 * library entry. Changes come in through SetParameter, Transform or TransformInObjectSpace, which
 * fix the matrix to the library's placement constraints. They then call Update with a set of dirty
 * names, reaching the control points first and then each component; FinalUpdate later hands the
 * set to each component's mesh provider. Components answer parameter, placement and control-point
 * queries by checking their own data and then deferring to the parent attachment. Validity and
 * selection are worked out per component, combined on the attachment, and drive each component's
 * material. Dependency walks follow the control points' dep parts, so dependent attachments can be
 * ordered after the ones they rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;

using DentalConstruction;
using ModelAttachmentsDotNet;
using DentalBaseDotNet;
using DentalData;
using static DentalData.ModelBuilderSettings;

namespace DentalProcessors
{
  public partial class ModelAttachment : ModelAttachmentsDotNet.Attachment, ModelAttachmentsDotNet.IParameterProvider, IDisposable
  {
    #region Constructors / Destructor
    /// <summary>
    /// Builds from stored surgical-guide data by chaining to the main constructor, which takes the
    /// stored Location by ref.
    /// </summary>
    public ModelAttachment(IModelAttachmentProcessor manager, ModelAttachmentLibraryEntry libentry, SurgicalGuideData.SurgicalGuideModelAttachment attachment, ModelAttachmentsDotNet.ModelBase associatedModelBase)
      : this(manager, libentry, attachment.ModelTypeAttachment, associatedModelBase, ref attachment.Location)
    {
      // Stored values overwrite the defaults key by key. Keys missing from the stored data keep
      // their defaults, and stored keys not yet present are added. Nothing happens if either
      // dictionary is null.
      if (this.@params != null && attachment.Parameters != null)
        foreach (var kvp in attachment.Parameters)
          this.@params[kvp.Key] = kvp.Value;
    }
    #endregion

    #region Storage object
    /// <summary>
    /// Copies the current state into a settings Attachment object. Only the library keyword is
    /// kept, not the library entry itself.
    /// </summary>
    public global::DentalData.ModelBuilderSettings.Attachment get_storage_object_deprecated()
    {
      var att = new global::DentalData.ModelBuilderSettings.Attachment();

      att.library_keyword = this.LibraryEntry.Keyword;
      att.initially_on_upper_jaw = InitiallyOnUpperJaw;
      // The peer is left null because peers point at each other, and storing it would make the
      // stored object refer to itself.
      att.peer = null; // cyclic reference
      att.location = this.matrix;
      att.model_type_attachment_def = mtentry;

      // The dictionary copy constructor takes a separate copy, so later SetParameter calls do not
      // change the stored object.
      att.parameters = new Dictionary<string, double>(this.@params);

      return att;
    }
    #endregion

    #region Public interface
    /// <summary>
    /// Matches by reference on each component's viewer object and returns the first match, or null
    /// when none matches.
    /// </summary>
    public ModelAttachment.Component FindComponent(DentalBaseDotNet.ViewerObject obj)
    {
      foreach (var cobj in components)
        if (cobj.Object == obj)
          return cobj;
      return null;
    }
    /// <summary>
    /// Returns every component with this Id in list order; the list is empty, never null, when none
    /// match.
    /// </summary>
    public List<ModelAttachment.Component> FindComponents(string id)
    {
      var list = new List<ModelAttachment.Component>();
      foreach (var cobj in components)
        if (cobj.Id == id)
          list.Add(cobj);
      return list;
    }
    #endregion

    #region IParameterProvider members
    /// <summary>
    /// A name missing from the dictionary throws instead of returning a default. Callers must only
    /// ask for parameters the library entry defines.
    /// </summary>
    public virtual double GetParameter(string name)
    {
      double value;
      if (!this.@params.TryGetValue(name, out value))
      {
        string msg = "Undefined parameter '" + name + "'";
        throw new Exception(msg);
      }
      return value;
    }
    /// <summary>
    /// Only the changed name is marked dirty, so control points and components that do not depend
    /// on it can skip work in Update.
    /// </summary>
    public void SetParameter(string name, double value)
    {
      this.@params[name] = value;
      var dirty = new System.Collections.Generic.SortedSet<string>();
      dirty.Add(name);
      this.Update(dirty);
    }
    #endregion

    #region IAttachmentScope members
    public virtual DentalBaseDotNet.Matrix4 GetPlacementMatrix()
    {
      return matrix;
    }
    /// <summary>
    /// Returns null both when the name is unknown and when the control point exists but has valid
    /// set to false.
    /// </summary>
    public virtual ModelAttachmentsDotNet.IControlPoint GetControlPoint(string name)
    {
      ModelAttachment.ControlPoint cp = null;
      if (controlpoints != null)
      {
        if (controlpoints.TryGetValue(name, out cp))
          if (cp.valid)
            return cp;
      }
      return null;
    }
    /// <summary>
    /// Defers to the manager; ConstrainPlacementMatrix uses this for the StickToModelTop
    /// constraint.
    /// </summary>
    public virtual CPlane GetBottomPlane(bool upper)
    {
      return manager.GetBottomPlane(upper);
    }
    #endregion

    #region Validity
    /// <summary>
    /// Every component's update_validity runs, because it is called before the &amp;&amp; check.
    /// The result is true only if all components end up valid, and true when there are none. The
    /// field is set directly, not through the Valid setter, so the components' own results are not
    /// overwritten.
    /// </summary>
    public void update_validity()
    {
      this.valid = true;
      foreach (var comp in components)
      {
        comp.update_validity();
        this.valid = this.valid && comp.Valid;
      }
    }
    #endregion

    #region Updating
    /// <summary>
    /// Control points are updated before components, so components read control-point positions
    /// that already reflect the change. A null dirty set is passed on as null.
    /// </summary>
    public void Update(System.Collections.Generic.SortedSet<string> dirty)
    {
      if (controlpoints != null)
        foreach (var item in controlpoints)
          item.Value.Update(dirty, this, this);

      // Each component gets its own copy of the dirty set, so the caller's set and the sets given
      // to the other components stay separate.
      foreach (var comp in components)
        comp.Update((dirty != null) ? new System.Collections.Generic.SortedSet<string>(dirty) : null);
    }
    /// <summary>
    /// Runs after Update and gives each component its own copy of the dirty set in the same way.
    /// </summary>
    public void FinalUpdate(System.Collections.Generic.SortedSet<string> dirty)
    {
      foreach (var comp in components)
        comp.FinalUpdate((dirty != null) ? new System.Collections.Generic.SortedSet<string>(dirty) : null);
    }
    #endregion

    #region Transform methods
    /// <summary>
    /// Wraps Q between the manager's PostAlignmentTransform and its inverse, turning a change given
    /// in the post-alignment frame into one that applies in object space.
    /// </summary>
    public void Transform(ref DentalBaseDotNet.Matrix4 Q)
    {
      var S = this.manager.PostAlignmentTransformInverse;
      var M = this.manager.PostAlignmentTransform * Q * S;
      this.TransformInObjectSpace(ref M);
    }
    public void TransformInObjectSpace(ref DentalBaseDotNet.Matrix4 Q)
    {
      this.matrix = this.matrix * Q;
      this.ConstrainPlacementMatrix();
      var dirty = new System.Collections.Generic.SortedSet<string>();
      dirty.Add("@matrix");
      this.Update(dirty);
    }
    /// <summary>
    /// Applies each library constraint in list order to the matrix, so later constraints work on
    /// the result of earlier ones. Row 3 holds the translation, as the GetRow3(3) and SetRow(3,
    /// ...) calls show. No entry or no constraint list leaves the matrix unchanged.
    /// </summary>
    public void ConstrainPlacementMatrix()
    {
      if (libentry.Placement != null && libentry.Placement.Constraints != null)
      {
        foreach (var con in libentry.Placement.Constraints)
        {
          switch (con.Type)
          {
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.TranslationX:
              matrix._30 = 0.0;
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.TranslationY:
              matrix._31 = 0.0;
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.TranslationZ:
              matrix._32 = 0.0;
              break;
            // Forces the first row and column to the unit axis, then cleans the remaining 2x2
            // block into an exact rotation. What is left is a rotation about the first axis.
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rotation1:
              matrix._00 = 1.0;
              matrix._20 = 0.0;
              matrix._10 = 0.0;

              matrix._02 = 0.0;
              matrix._01 = 0.0;

              // The 2x2 block can drift away from a pure rotation after repeated multiplications;
              // this snaps it back to cos/sin form.
              FixRotationAccuracy2D(ref matrix._11, ref matrix._12, ref matrix._21, ref matrix._22);
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rotation2:
              matrix._11 = 1.0;
              matrix._21 = 0.0;
              matrix._01 = 0.0;

              matrix._12 = 0.0;
              matrix._10 = 0.0;

              FixRotationAccuracy2D(ref matrix._00, ref matrix._02, ref matrix._20, ref matrix._22);
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rotation3:
              matrix._22 = 1.0;
              matrix._21 = 0.0;
              matrix._20 = 0.0;

              matrix._12 = 0.0;
              matrix._02 = 0.0;

              FixRotationAccuracy2D(ref matrix._00, ref matrix._01, ref matrix._10, ref matrix._11);
              break;
            // Same as Rotation1, except the axis element _00 is not forced to 1. The helper keeps
            // its sign as +1 or -1, so a mirror across that axis survives.
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rotation1Flip3D:
              matrix._20 = 0.0;
              matrix._10 = 0.0;

              matrix._02 = 0.0;
              matrix._01 = 0.0;

              FixRotationAccuracy2DFlip3D(ref matrix._11, ref matrix._12, ref matrix._21, ref matrix._22, ref matrix._00);
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rotation2Flip3D:
              matrix._21 = 0.0;
              matrix._01 = 0.0;

              matrix._12 = 0.0;
              matrix._10 = 0.0;

              FixRotationAccuracy2DFlip3D(ref matrix._00, ref matrix._02, ref matrix._20, ref matrix._22, ref matrix._11);
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rotation3Flip3D:
              matrix._21 = 0.0;
              matrix._20 = 0.0;

              matrix._12 = 0.0;
              matrix._02 = 0.0;

              FixRotationAccuracy2DFlip3D(ref matrix._00, ref matrix._01, ref matrix._10, ref matrix._11, ref matrix._22);
              break;
            // Resets the 3x3 linear part to identity, so only the translation in row 3 survives.
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Translation3D:
              matrix._22 = 1.0;
              matrix._21 = 0.0;
              matrix._20 = 0.0;

              matrix._12 = 0.0;
              matrix._11 = 1.0;
              matrix._10 = 0.0;

              matrix._02 = 0.0;
              matrix._01 = 0.0;
              matrix._00 = 1.0;
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rigid3D:
              // Passing false asks for the nearest orthogonal 3x3 part without keeping scale;
              // Rigid3DScale passes true.
              matrix = matrix.GetNearestOrthogonalMatrix3(false);
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rigid3DScale:
              matrix = matrix.GetNearestOrthogonalMatrix3(true);
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rigid3DFlip:
              this.ToNearestFlipOnlyMatrix(ref matrix);
              break;
            // Moves only the position onto the bottom plane of the jaw the attachment started on;
            // the rotation part is left alone.
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.StickToModelTop:
              {
                var plane = GetBottomPlane(InitiallyOnUpperJaw);
                var point_onplane = plane.projectPoint(matrix.GetRow3(3));
                matrix.SetRow(3, point_onplane);
              }
              break;
            case ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.StickToModelSide:
              {
                // Projects the position onto the perimeter of the model base for the starting jaw;
                // only row 3 changes.
                var point_onperimeter = manager.GetModelBase(InitiallyOnUpperJaw).ProjectOntoPerimeter(matrix.GetRow3(3));
                matrix.SetRow(3, point_onperimeter);
              }
              break;
          }
        }
      }
    }
    #endregion

    #region Properties
    public ModelAttachmentLibraryEntry LibraryEntry
    {
      get { return this.libentry; }
    }
    public ModelAttachment Peer
    {
      get { return this.peer; }
      set { this.peer = value; }
    }
    public System.Collections.Generic.List<ModelAttachment.Component> Components
    {
      get { return components; }
    }
    public System.Collections.Generic.Dictionary<string, ModelAttachment.ControlPoint> ControlPoints
    {
      get { return controlpoints; }
    }
    /// <summary>
    /// Setting pushes the same value down to every component. update_validity instead sets the
    /// field from the components.
    /// </summary>
    public bool Valid
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get { return valid; }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        this.valid = value;
        foreach (var cobj in this.components)
          cobj.Valid = value;
      }
    }
    /// <summary>
    /// Components are updated before the field; each component only rebuilds its material when its
    /// own flag actually changes.
    /// </summary>
    public bool Selected
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get { return selected; }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        foreach (var cobj in this.components)
          cobj.Selected = value;
        selected = value;
      }
    }
    /// <summary>
    /// The getter reads only the first component, so an empty component list makes the List indexer
    /// throw. The setter writes every component.
    /// </summary>
    public bool Visible
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return ((ModelAttachmentsDotNet.ModelPart)components[0]).Object.Visible;
      }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        foreach (var cobj in this.components)
          ((ModelAttachmentsDotNet.ModelPart)cobj).Object.Visible = value;
      }
    }
    /// <summary>
    /// Falls back to false (lower jaw) when no model base is associated.
    /// </summary>
    public virtual bool InitiallyOnUpperJaw
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return this.AssociatedBase != null ? this.AssociatedBase.UpperJaw : false;
      }
    }
    public DentalData.ModelType.Attachment ModelTypeAttachmentDefinition
    {
      get { return this.mtentry; }
    }
    public DentalBaseDotNet.Matrix4 MatrixInModelSpace
    {
      get { return this.matrix; }
    }
    public System.Collections.Generic.Dictionary<string, double> Params
    {
      get { return this.@params; }
    }
    #endregion

    #region Attachment-dependency methods
    /// <summary>
    /// True if att is this attachment itself, or if any control point's dep part, whether valid or
    /// not, depends on att (checked recursively).
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool DependsOn(ModelAttachmentsDotNet.Attachment att)
    {
      if (att == this)
        return true;
      if (this.controlpoints != null)
      {
        foreach (var kvp in controlpoints)
        {
          if (kvp.Value.dep != null)
            if (kvp.Value.dep.DependsOn(att))
              return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Adds dependencies before this attachment, so each attachment appears after everything it
    /// relies on. The Contains check stops an attachment from being added twice. For example, if A
    /// has a control point depending on B, calling it on A gives [B, A].
    /// </summary>
    public void AddDependenciesToList(System.Collections.Generic.List<ModelAttachmentsDotNet.Attachment> list)
    {
      if (!list.Contains(this))
      {
        if (this.controlpoints != null)
        {
          foreach (var kvp in controlpoints)
          {
            if (kvp.Value.dep != null)
              kvp.Value.dep.AddDependenciesToList(list);
          }
        }
        list.Add(this);
      }
    }
    #endregion

    #region Disposal
    private void DisposeResources()
    {
      this.ReleaseResources();
    }
    /// <summary>
    /// Disposes each non-null component and control point, then clears both collections, so a
    /// second call finds nothing left to dispose.
    /// </summary>
    private void ReleaseResources()
    {
      if (this.components != null)
      {
        foreach (var cobj in this.components)
          if (cobj != null)
            cobj.Dispose();
        this.components.Clear();
      }

      if (this.controlpoints != null)
      {
        foreach (var kvp in this.controlpoints)
        {
          var cpoint = kvp.Value;
          if (cpoint != null)
            cpoint.Dispose();
        }
        this.controlpoints.Clear();
      }
    }
    /// <summary>
    /// Both branches end in ReleaseResources; DisposeResources only forwards to it.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
        this.DisposeResources();
      else
        this.ReleaseResources();
    }
    public override sealed void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion

    #region Private helpers
    /// <summary>
    /// Rebuilds a 2x2 rotation from a block that has drifted. hxx averages the two diagonal entries
    /// and hxy takes half the difference of the off-diagonals; both are then divided by
    /// Module1.hypot of the pair. The block is written back as [hxx, hxy; -hxy, hxx]. For example,
    /// xx=0.9, yy=1.1, xy=0.2, yx=-0.2 give hxx=1.0 and hxy=0.2 before the division.
    /// </summary>
    private static void FixRotationAccuracy2D(ref double xx, ref double xy, ref double yx, ref double yy)
    {
      double hxx = (xx + yy) * 0.5;
      double hxy = (xy - yx) * 0.5;

      double invdet = Module1.hypot(hxx, hxy);
      hxx /= invdet;
      hxy /= invdet;

      yy = hxx;
      xx = hxx;
      xy = hxy;
      yx = -hxy;
    }
    /// <summary>
    /// A positive zz is treated as a plain rotation. Otherwise the second row is negated so the
    /// mirrored block looks like a rotation, cleaned, and negated back, and zz is snapped to -1.
    /// Any zz at or below zero counts as mirrored.
    /// </summary>
    private static void FixRotationAccuracy2DFlip3D(ref double xx, ref double xy, ref double yx, ref double yy, ref double zz)
    {
      if (zz > 0)
      {
        FixRotationAccuracy2D(ref xx, ref xy, ref yx, ref yy);
        zz = 1;
      }
      else
      {
        yx = -yx;
        yy = -yy;

        FixRotationAccuracy2D(ref xx, ref xy, ref yx, ref yy);

        yx = -yx;
        yy = -yy;
        zz = -1;
      }
    }
    #endregion

    #region Fields
    private ModelAttachment peer;
    private DentalData.ModelAttachmentLibraryEntry libentry;
    /// <summary>
    /// The model-type definition this attachment was built from; get_storage_object_deprecated
    /// stores it as is.
    /// </summary>
    private DentalData.ModelType.Attachment mtentry;
    private System.Collections.Generic.List<ModelAttachment.Component> components;
    /// <summary>
    /// Named parameters; GetParameter, SetParameter and the storage copy all read this same
    /// dictionary.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, double> @params;
    private System.Collections.Generic.Dictionary<string, ModelAttachment.ControlPoint> controlpoints;
    private bool valid;
    private bool selected;
    #endregion

    #region Nested class: ControlPoint
    public partial class ControlPoint : IControlPoint, IDisposable
    {
      #region Constructors / Destructor
      /// <summary>
      /// The library location, if given, is multiplied by Q, so location holds the placed position.
      /// With no library location the field keeps its default value.
      /// </summary>
      public ControlPoint(IModelAttachmentManager manager, ModelAttachmentLibraryEntry.ControlPoint libentry, ModelAttachmentsDotNet.Component comp, ref DentalBaseDotNet.Matrix4 Q)
      {
        this.manager = manager;
        this.libentry = libentry;
        this.component = comp;

        if (libentry.Location != null)
        {
          var libraryLocation = libentry.Location.Value;
          this.location = Q * libraryLocation;
        }
        // A sphere is shown only when the library gives a color string, parsed with
        // ColorTranslator.FromHtml; otherwise vobj_ball stays null.
        if (libentry.Color != null)
        {
          var radius = libentry.Radius;
          this.vobj_ball = new SphereObject(manager.Viewer, location, radius, false);
          this.vobj_ball.ColorDiffuse = System.Drawing.ColorTranslator.FromHtml(libentry.Color);
          this.vobj_ball.IsAddedToViewer = true;
          this.vobj_ball.SerializationDisabled = true;
        }
        else
          this.vobj_ball = null;

        if (libentry.ArrowColor != null)
        {
          // The arrow runs from the location along direction, scaled by 2.5 times the radius. With
          // Radius 0.4 the offset is exactly the direction vector.
          var arrowVector = this.direction * libentry.Radius * 2.5;
          var endpoint = this.location + arrowVector;
          var lineseg = new LineSegment(this.location, endpoint);

          this.vobj_arrow = new ArrowObject(manager.Viewer, lineseg);
          this.vobj_arrow.ColorDiffuse = System.Drawing.ColorTranslator.FromHtml(libentry.ArrowColor);
          this.vobj_arrow.DrawStyle3D = DrawStyle3D.DS3D_FLAT;
          this.vobj_arrow.IsAddedToViewer = true;
          this.vobj_arrow.SerializationDisabled = true;
        }
        else
          this.vobj_arrow = null;

        this.dep = null;
        this.valid = true;
        // "@matrix" is always a dependency, so every placement change marks the control point
        // dirty. Each library transform adds its own dependencies, and the sorted set drops
        // duplicates.
        this.paramdeps = new SortedSet<string>();
        this.paramdeps.Add("@matrix");

        if (libentry.Transforms != null)
        {
          foreach (var lt in libentry.Transforms)
            this.paramdeps.UnionWith(lt.GetDependencies());
        }
      }
      #endregion

      #region Properties
      public virtual System.Collections.Generic.SortedSet<string> ParameterDependencies { get { return this.paramdeps; } }
      /// <summary>
      /// location is kept in global space; this maps it back through PostAlignmentTransformInverse.
      /// </summary>
      public virtual DentalBaseDotNet.Vec3 Location
      {
        get
        {
          var S = this.manager.PostAlignmentTransformInverse;
          return S * this.location;
        }
      }
      public virtual DentalBaseDotNet.Vec3 LocationGlobal { get { return this.location; } }
      /// <summary>
      /// Uses MultDirMatrix rather than plain multiplication to map the stored global direction
      /// through the same inverse.
      /// </summary>
      public virtual DentalBaseDotNet.Vec3 Direction
      {
        get
        {
          var S = this.manager.PostAlignmentTransformInverse;
          return S.MultDirMatrix(this.direction);
        }
      }
      public virtual DentalBaseDotNet.Vec3 DirectionGlobal { get { return this.direction; } }
      /// <summary>
      /// Null when the control point has no dep part.
      /// </summary>
      public virtual DentalBaseDotNet.ViewerObject Part
      {
        get { return dep != null ? dep.Object : null; }
      }
      public ModelAttachmentsDotNet.Component Component
      {
        get { return component; }
      }
      #endregion

      #region Disposal
      /// <summary>
      /// Disposes whichever viewer objects exist and nulls them, so repeated calls are harmless.
      /// </summary>
      private void ReleaseResources()
      {
        if (this.vobj_ball != null)
          this.vobj_ball.Dispose();
        if (this.vobj_arrow != null)
          this.vobj_arrow.Dispose();
        this.vobj_ball = null;
        this.vobj_arrow = null;
      }
      protected virtual void Dispose(bool disposing)
      {
        if (disposing)
          this.ReleaseResources();
        else
          this.ReleaseResources();
      }
      public void Dispose()
      {
        this.Dispose(true);
        GC.SuppressFinalize(this);
      }
      #endregion

      #region Fields
      public IModelAttachmentManager manager;
      public DentalData.ModelAttachmentLibraryEntry.ControlPoint libentry;
      public DentalBaseDotNet.SphereObject vobj_ball;
      public DentalBaseDotNet.ArrowObject vobj_arrow;
      public DentalBaseDotNet.Vec3 location;
      public DentalBaseDotNet.Vec3 direction;
      /// <summary>
      /// The model part this control point relies on; the dependency walks of both classes follow
      /// it.
      /// </summary>
      public ModelAttachmentsDotNet.ModelPart dep;
      public ModelAttachmentsDotNet.Component component;
      /// <summary>
      /// GetControlPoint on both classes skips control points whose valid is false.
      /// </summary>
      public bool valid;
      public System.Collections.Generic.SortedSet<string> paramdeps;
      #endregion
    }
    #endregion

    #region Nested class Component
    public partial class Component : ModelAttachmentsDotNet.Component, ModelAttachmentsDotNet.IAttachmentScope, ModelAttachmentsDotNet.IParameterProvider, IDisposable
    {
      #region Constructors / Destructor
      public Component(
        ModelAttachmentsDotNet.IModelAttachmentManager manager,
        ModelAttachment att,
        ModelAttachmentLibraryEntry.Component libentry,
        ModelAttachmentsDotNet.ModelBase associated_base,
        ref DentalBaseDotNet.Matrix4 position,
        string Id)
        : base(manager, associated_base, Id)
      {
        // Mesh setup happens only when the library component has a mesh. initialize_non_serialized
        // must run first, because it comes before the first read of vobj.
        this.parent = att;
        this.libentry = libentry;
        if (libentry.Mesh != null)
        {
          this.initialize_non_serialized();
          var matrix_to_world = vobj.MatrixToWorld;
          var mesh_controller = this.meshprovider.ObtainMeshController(manager, ref matrix_to_world);
          if (mesh_controller != null)
          {
            manager.AddMeshController(mesh_controller);
            // Called only when the attachment's library entry has more than one component.
            if (att.libentry.Components.Length > 1)
              manager.RequestControllerFocusForMesh(null);
            // Each mesh-controller step runs Update, which passes a null dirty set. Stopping the
            // controller makes the manager recompute validity for all attachments.
            mesh_controller.MeshControllerStep += Update;
            mesh_controller.MeshControllerStop += this.RunAttachmentManagerUpdateValidity;
          }
        }
      }
      #endregion

      #region Updating
      /// <summary>
      /// Hides the base Update and forwards to the overload with a null dirty set.
      /// </summary>
      public new void Update()
      {
        this.Update(null);
      }
      /// <summary>
      /// Hands the current world matrix and the dirty names to the mesh provider for its final
      /// pass.
      /// </summary>
      public new void FinalUpdate(System.Collections.Generic.SortedSet<string> dirty)
      {
        var matrix_to_world = vobj.MatrixToWorld;
        this.meshprovider.FinalUpdateMesh(ref matrix_to_world, dirty);
      }
      #endregion

      #region Properties
      public string UniqueId
      {
        get { return libentry.UniqueId; }
      }
      /// <summary>
      /// The material is rebuilt only when the value changes, so setting the same value again costs
      /// nothing.
      /// </summary>
      public bool Valid
      {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return valid; }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
          if (value != this.valid)
          {
            this.valid = value;
            this.UpdateMaterial();
          }
        }
      }
      public bool Selected
      {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return selected; }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
          if (value != this.selected)
          {
            this.selected = value;
            this.UpdateMaterial();
          }
        }
      }
      public bool OnUpperJaw
      {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return onupper; }
      }
      public bool OnLowerJaw
      {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return onlower; }
      }
      public bool Subtractive
      {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return this.libentry.Method == DentalData.ModelAttachmentLibraryEntry.Component.MethodType.Subtractive; }
      }
      public DentalData.ModelAttachmentLibraryEntry.Component LibEntry
      {
        get { return libentry; }
      }
      public virtual DentalBaseDotNet.Matrix4 Matrix
      {
        get { return vobj.MatrixToWorld; }
      }
      /// <summary>
      /// When the mesh data holds "AttachmentMatrixOnLoad", that matrix is multiplied in front of
      /// the world matrix; otherwise the world matrix is returned alone.
      /// </summary>
      public DentalBaseDotNet.Matrix4 MatrixFromMeshSource
      {
        get
        {
          var matrix_on_load = vobj.GetMeshData_Matrix4("AttachmentMatrixOnLoad");
          return matrix_on_load.HasValue
            ? matrix_on_load.Value * vobj.MatrixToWorld
            : vobj.MatrixToWorld;
        }
      }
      public virtual ModelAttachmentsDotNet.Attachment TheAttachment
      {
        get { return parent; }
      }
      #endregion

      #region IParameterProvider members
      /// <summary>
      /// Components hold no parameters of their own, so every lookup, including the throw for
      /// unknown names, comes from the parent.
      /// </summary>
      public virtual double GetParameter(string name)
      {
        var value = parent.GetParameter(name);
        return value;
      }
      #endregion

      #region IAttachmentScope members
      public virtual DentalBaseDotNet.Matrix4 GetPlacementMatrix()
      {
        return this.parent.GetPlacementMatrix();
      }
      /// <summary>
      /// Looks in this component's own control points first. A missing or invalid entry, or no
      /// dictionary at all, falls back to the parent's lookup, which may return null.
      /// </summary>
      public virtual ModelAttachmentsDotNet.IControlPoint GetControlPoint(string name)
      {
        ModelAttachment.ControlPoint cp = null;
        if (this.controlpoints == null)
        {
          return this.parent.GetControlPoint(name);
        }
        if (this.controlpoints.TryGetValue(name, out cp))
        {
          if (cp.valid)
          {
            return cp;
          }
        }
        return this.parent.GetControlPoint(name);
      }
      public virtual DentalBaseDotNet.CPlane GetBottomPlane(bool upper)
      {
        return parent.GetBottomPlane(upper);
      }
      public virtual bool InitiallyOnUpperJaw
      {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
          return this.AssociatedBase != null ? this.AssociatedBase.UpperJaw : false;
        }
      }
      #endregion

      #region Attachment-dependency methods
      /// <summary>
      /// True if the parent depends on att, or if any of this component's control points has a dep
      /// part that does.
      /// </summary>
      [return: MarshalAs(UnmanagedType.U1)]
      public override bool DependsOn(ModelAttachmentsDotNet.Attachment att)
      {
        if (this.parent.DependsOn(att))
          return true;
        if (this.controlpoints != null)
        {
          foreach (var kvp in controlpoints)
          {
            if (kvp.Value.dep != null)
              if (kvp.Value.dep.DependsOn(att))
                return true;
          }
        }
        return false;
      }
      /// <summary>
      /// Adds this component's control-point dependencies, then hands over to the parent, which
      /// adds its own dependencies and itself. The duplicate check happens only in the parent.
      /// </summary>
      public override void AddDependenciesToList(System.Collections.Generic.List<ModelAttachmentsDotNet.Attachment> list)
      {
        if (this.controlpoints != null)
        {
          foreach (var kvp in controlpoints)
          {
            if (kvp.Value.dep != null)
              kvp.Value.dep.AddDependenciesToList(list);
          }
        }
        this.parent.AddDependenciesToList(list);
      }
      #endregion

      #region Validity
      /// <summary>
      /// The mesh result counts only when the mesh provider is valid; otherwise the component is
      /// marked invalid straight away. The Valid setter rebuilds the material if the result
      /// changed.
      /// </summary>
      public unsafe void update_validity()
      {
        bool fmesh;
        if (this.meshprovider.Valid)
          fmesh = Module1.auqj((DentalConstruction.ModelAttachments.Component*)this.native);
        else
          fmesh = false;
        this.Valid = fmesh;
        // Jaw flags are recomputed only for components whose library entry forces JawType.Both.
        // Other return values of the call leave the flags as they were.
        if (this.libentry.ForceJaw == DentalData.ModelAttachmentLibraryEntry.JawType.Both)
        {
          switch (Module1.auqi((DentalConstruction.ModelAttachments.ModelPart*)this.native))
          {
            // Leaves onupper set and onlower cleared, writing them only when they differ.
            case 1:
              if (!this.onupper || this.onlower)
              {
                this.onupper = true;
                this.onlower = false;
              }
              break;
            // Leaves onlower set and onupper cleared.
            case 2:
              if (this.onupper || !this.onlower)
              {
                this.onupper = false;
                this.onlower = true;
              }
              break;
            // Sets both flags only for subtractive components; additive ones keep their previous
            // flags.
            case 3:
              if (!this.onupper || !this.onlower)
              {
                if (this.libentry.Method == DentalData.ModelAttachmentLibraryEntry.Component.MethodType.Subtractive)
                {
                  this.onlower = true;
                  this.onupper = true;
                }
              }
              break;
          }
        }
      }
      [return: MarshalAs(UnmanagedType.U1)]
      public bool HasControlPoints()
      {
        return controlpoints != null && controlpoints.Count > 0;
      }
      #endregion

      #region Material methods
      /// <summary>
      /// The material comes from a fixed order. An invalid component always uses the invalid color.
      /// Otherwise the library material is used, its selected variant when selected and present.
      /// With neither, the default color for subtractive or other components, selected or not, is
      /// used.
      /// </summary>
      public void UpdateMaterial()
      {
        DentalConfig.ColorDefinition matcolor;
        DentalConfig.ColorDefinition usedcolor;
        DentalData.ModelAttachmentLibraryEntry.Component comp = libentry;

        var sel = selected;
        if (sel && comp.MaterialSelected != null)
          matcolor = comp.MaterialSelected;
        else
          matcolor = comp.Material;

        if (!this.valid)
          usedcolor = DentalData.Config.ColorParams.GetColorDefinition("ModelPinAttachmentInvalidColor");
        else
        {
          if (matcolor != null)
            usedcolor = matcolor;
          else if (comp.Method == DentalData.ModelAttachmentLibraryEntry.Component.MethodType.Subtractive)
            usedcolor = (sel) ? DentalData.Config.ColorParams.GetColorDefinition("ModelPinAttachmentNegativeColorSelected") : DentalData.Config.ColorParams.GetColorDefinition("ModelPinAttachmentNegativeColor");
          else
            usedcolor = (sel) ? DentalData.Config.ColorParams.GetColorDefinition("ModelPinAttachmentDefaultColorSelected") : DentalData.Config.ColorParams.GetColorDefinition("ModelPinAttachmentDefaultColor");
        }
        if (usedcolor != null)
        {
          vobj.RenderMaterial = DentalData.Config.ColorParams.GetRenderMaterial(usedcolor);
          // Opacity comes from the library material when there is one, even when the invalid color
          // is used. For example, an invalid component with a 0.5-opacity material gets the
          // invalid color at opacity 0.5.
          vobj.Opacity = (matcolor != null) ? (double)matcolor.Opacity : (double)usedcolor.Opacity;
        }

        if (selected)
          vobj.IsMouseCollider = comp.MouseColliderStateWhenSelected;
        else
          vobj.IsMouseCollider = comp.MouseColliderState;

        DentalConfig.RenderEffectSettings.RenderEffectSettings resel;
        if (selected && comp.RenderEffectSelected != null)
          resel = comp.RenderEffectSelected;
        else
          resel = comp.RenderEffect;

        // Render effects are applied only to valid components; an invalid one has its effect
        // cleared.
        if (resel != null && valid)
          DentalHelperLib.RenderEffectSettingsHelper.SetRenderEffectSettings(vobj, resel, false);
        else
          vobj.SetRenderEffect(null);

        // With no stipple value in the library, whatever stipple transparency the viewer object
        // already has is kept.
        if (comp.StippleTransparency.HasValue)
        {
          vobj.StippleTransparency = comp.StippleTransparency.Value;
        }
      }
      #endregion

      #region Disposal
      private void DisposeResources()
      {
        this.ayav();
      }
      /// <summary>
      /// Hooked to MeshControllerStop in the constructor, so validity for every attachment is
      /// recomputed when a mesh edit ends.
      /// </summary>
      private void RunAttachmentManagerUpdateValidity()
      {
        manager.UpdateAttachmentValidity();
      }

      protected virtual void Dispose(bool disposing)
      {
        if (disposing)
          this.DisposeResources();
        else
          this.ayav();
      }
      public sealed override void Dispose()
      {
        this.Dispose(true);
        GC.SuppressFinalize(this);
      }
      #endregion

      #region Fields
      private ModelAttachment parent;
      private DentalData.ModelAttachmentLibraryEntry.Component libentry;
      private System.Collections.Generic.Dictionary<string, ModelAttachment.ControlPoint> controlpoints;
      private DentalBaseDotNet.Matrix4 transform;
      private System.Collections.Generic.SortedSet<string> transform_paramdeps;
      private bool valid;
      private bool selected;
      private bool onupper;
      private bool onlower;
      #endregion
    }
    #endregion

  }
}
