using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using ModelAttachmentsDotNet;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
  public partial class ModelAttachment
  {
    #region Constructors
    /// <summary>
    /// The attachment of the library entry placed on the model base at Q (model space): its parameters start at
    /// the library's defaults, its control points and the components that have a mesh are made at the placement.
    /// </summary>
    public ModelAttachment(IModelAttachmentProcessor manager, ModelAttachmentLibraryEntry libentry, DentalData.ModelType.Attachment mt, ModelAttachmentsDotNet.ModelBase associatedModelBase, ref DentalBaseDotNet.Matrix4 Q)
      : base(manager, associatedModelBase, Q * DentalBaseDotNet.Matrix4.Identity)
    {
      this.libentry = libentry;
      this.mtentry = mt;
      this.@params = new Dictionary<string, double>(libentry.Parameters ?? new Dictionary<string, double>());
      this.valid = true;

      // Control points and components are placed in the scene: the placement followed by the post-alignment transform.
      var global = this.matrix * manager.PostAlignmentTransform;
      this.controlpoints = new Dictionary<string, ModelAttachment.ControlPoint>();
      if (libentry.ControlPoints != null)
        foreach (var cp in libentry.ControlPoints)
          this.controlpoints[cp.Name] = new ModelAttachment.ControlPoint(manager, cp, null, ref global);

      this.components = new List<ModelAttachment.Component>();
      for (int i = 0; i < libentry.Components.Length; i++)
      {
        var libcomp = libentry.Components[i];
        var comp = new ModelAttachment.Component(manager, this, libcomp, associatedModelBase, ref global, libcomp.UniqueId ?? libentry.Keyword + "." + i);
        this.components.Add(comp);
      }
    }

    /// <summary>The attachment as the model builder saved it, on the model base of its jaw.</summary>
    public ModelAttachment(IModelAttachmentProcessor manager, ModelAttachmentLibraryEntry libentry, DentalData.ModelBuilderSettings.Attachment mb_settings)
      : this(manager, libentry, mb_settings.model_type_attachment_def, manager.GetModelBase(mb_settings.initially_on_upper_jaw), ref mb_settings.location)
    {
      if (mb_settings.parameters != null)
        foreach (var kvp in mb_settings.parameters)
          this.@params[kvp.Key] = kvp.Value;
    }
    #endregion

    #region Storage object
    /// <summary>The attachment as saved with the case, on the model base of the jaw it was saved for.</summary>
    public static ModelAttachment Deserialize(IModelAttachmentProcessor manager, ModelAttachmentLibraryEntry libentry, DentalData.AttachmentSettings settings)
    {
      var location = settings.location;
      var result = new ModelAttachment(manager, libentry, settings.model_type_attachment_def, manager.GetModelBase(settings.initially_on_upper_jaw), ref location);
      if (settings.parameters != null)
        foreach (var kvp in settings.parameters)
          result.@params[kvp.Key] = kvp.Value;
      return result;
    }

    public DentalData.AttachmentSettings get_storage_object()
    {
      var att = new DentalData.AttachmentSettings();
      att.library_keyword = this.LibraryEntry.Keyword;
      att.initially_on_upper_jaw = InitiallyOnUpperJaw;
      att.location = this.matrix;
      att.model_type_attachment_def = mtentry;
      att.parameters = new Dictionary<string, double>(this.@params);
      return att;
    }
    #endregion

    #region Private helpers
    /// <summary>
    /// The linear part becomes the nearest matrix that only flips axes: each diagonal element its sign (+1 for 0),
    /// the others zero. The translation stays.
    /// </summary>
    private void ToNearestFlipOnlyMatrix(ref DentalBaseDotNet.Matrix4 m)
    {
      m._00 = m._00 < 0 ? -1.0 : 1.0;
      m._11 = m._11 < 0 ? -1.0 : 1.0;
      m._22 = m._22 < 0 ? -1.0 : 1.0;
      m._01 = 0.0;
      m._02 = 0.0;
      m._10 = 0.0;
      m._12 = 0.0;
      m._20 = 0.0;
      m._21 = 0.0;
    }
    #endregion

    public partial class ControlPoint
    {
      /// <summary>
      /// Moves the point with its attachment when a parameter it depends on changed (null: all): its library location
      /// moved by its transforms (each direction times its parameter), at the attachment's placement in the scene;
      /// its direction is the placement's z axis.
      /// </summary>
      public void Update(SortedSet<string> dirty, ModelAttachmentsDotNet.Attachment scope, ModelAttachmentsDotNet.IParameterProvider parameters)
      {
        if (dirty != null && !dirty.Overlaps(this.paramdeps))
          return;
        var local = this.libentry.Location ?? DentalBaseDotNet.Vec3.Zero;
        if (this.libentry.Transforms != null)
          foreach (var lt in this.libentry.Transforms)
            local += lt.Direction * parameters.GetParameter(lt.ParameterId);
        var global = scope.Matrix * this.manager.PostAlignmentTransform;
        this.location = global.Mult(local);
        this.direction = global.MultDirMatrix(DentalBaseDotNet.Vec3.AxisZ).GetNormalized();
        this.valid = !this.location.isNaN_Or_Infinity;
        if (this.vobj_ball != null)
          this.vobj_ball.Center = this.location;
      }
    }

    public partial class Component
    {
      /// <summary>
      /// Makes what the component is not saved with: its mesh in the scene at its attachment's placement, the mesh's
      /// maker, and its native part (on the jaw the library forces, else on its model base's jaw; valid).
      /// </summary>
      private unsafe void initialize_non_serialized()
      {
        this.transform = DentalBaseDotNet.Matrix4.Identity;
        this.transform_paramdeps = new SortedSet<string>();
        if (this.libentry.Transforms != null)
          foreach (var lt in this.libentry.Transforms)
            this.transform_paramdeps.UnionWith(lt.GetDependencies());

        bool onBaseUpper = this.AssociatedBase != null && this.AssociatedBase.UpperJaw;
        this.onupper = this.libentry.ForceJaw == ModelAttachmentLibraryEntry.JawType.Upper || (this.libentry.ForceJaw == ModelAttachmentLibraryEntry.JawType.Both && onBaseUpper);
        this.onlower = this.libentry.ForceJaw == ModelAttachmentLibraryEntry.JawType.Lower || (this.libentry.ForceJaw == ModelAttachmentLibraryEntry.JawType.Both && !onBaseUpper);

        var part = (DentalConstruction.ModelAttachments.Component*)Marshal.AllocHGlobal(sizeof(DentalConstruction.ModelAttachments.Component));
        part->Part.Jaws = (this.onupper ? 1 : 0) | (this.onlower ? 2 : 0);
        part->Valid = 1;
        this.native = (IntPtr)part;

        this.meshprovider = new MeshProvider(this.libentry.Mesh);
        this.vobj = this.meshprovider.CreateObject(this.manager.Viewer?.Scene);
        if (this.vobj != null)
        {
          this.vobj.MatrixToWorld = this.parent.GetPlacementMatrix() * this.manager.PostAlignmentTransform;
          this.vobj.FreeformingAllowed = true;
        }
        this.valid = true;
        this.UpdateMaterial();
      }

      /// <summary>
      /// Moves the component's mesh with its attachment when the placement or a parameter its transforms read changed
      /// (null: always): its transforms (each direction times its parameter), then the placement, then the
      /// post-alignment transform.
      /// </summary>
      public override void Update(SortedSet<string> dirty)
      {
        if (this.vobj != null && (dirty == null || dirty.Contains("@matrix") || dirty.Overlaps(this.transform_paramdeps)))
        {
          var shift = DentalBaseDotNet.Vec3.Zero;
          if (this.libentry.Transforms != null)
            foreach (var lt in this.libentry.Transforms)
              shift += lt.Direction * this.parent.GetParameter(lt.ParameterId);
          this.transform = DentalBaseDotNet.Matrix4.Translation(shift);
          this.vobj.MatrixToWorld = this.transform * this.parent.GetPlacementMatrix() * this.manager.PostAlignmentTransform;
        }
        base.Update(dirty);
      }
    }
  }
}
