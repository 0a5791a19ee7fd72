/*
 * Manages the on-the-fly scaling visuals for the mesh editor: three coloured axis arrows, an arrow
 * for any direction and a wireframe bounding box. All of them are created hidden, left out of
 * serialization and excluded from mouse picking. SetScene with a new scene discards any old
 * visuals and rebuilds them for that scene, so a scene must be set before anything can be shown.
 * Show_ScalingAxes always hides everything first, then passes the tooth part to a uniform or a
 * directional drawing routine, chosen by the scaling type and an application setting. Clearing the
 * performing-scaling flag resets both active axis IDs to -1 and hides the visuals. Dispose takes
 * the visuals out of the viewer and releases the two native axis segments.
 */
using System;
using DentalConfig;
using DentalData;
using System;
using System.Windows.Media.Media3D;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Drawing;
using DentalBaseDotNet;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using DentalData;

namespace HelperOnTheFlyFreeforming
{
    public partial class HelperOnTheFlyScaling : IDisposable
    {
        // helper class to handle on the fly scaling switches in mesh editor
        // responsible for all related visuals, even if not processed here

        private DentalData.Scene m_Scene;

        /// <summary>
        /// Backing field for OnTheFlyMode_SpecialScaling, read and written only through that
        /// property in this class.
        /// </summary>
        private OnTheFlyMode_Scaling m_OnTheFlyMode_SpecialScaling;

        private int m_UniformScalingMode;
        private int m_DirectionalScalingMode;


        private bool m_OnTheFlyScalingAxesValid;

        /// <summary>
        /// Setting this back to false through its property also resets both active axis IDs and
        /// hides every visual.
        /// </summary>
        private bool m_OnTheFlyCurrentlyAlreadyPerformingScaling;

        // active scaling axis data        
        private int m_scalingAxisID_1;
        /// <summary>
        /// Both axis segments are native pointers owned by this object. They are released on either
        /// Dispose path, including Dispose(false), and set to null so a second release skips them.
        /// </summary>
        private unsafe DentalBase.LineSegment* m_scalingAxisSegment_1;
        private int m_scalingAxisID_2;
        private unsafe DentalBase.LineSegment* m_scalingAxisSegment_2;

        private float m_minScalingDirLength;

        // visuals
        [NonSerialized] private ArrowObject m_ScalingRefDir_Mes_0_3 = null; // scaling along Mesial-Distal-Vertikal
        [NonSerialized] private ArrowObject m_ScalingRefDir_Buc_1_4 = null; // scaling along Palatal-Buccal-Vertikal
        [NonSerialized] private ArrowObject m_ScalingRefDir_Occ_2_5 = null; // scaling along Antagonist-Occlusal-Vertikal
        [NonSerialized] private ArrowObject m_ScalingRefDir_Any = null; // scaling along arbitraty direction
        /// <summary>
        /// Wireframe bounding box drawn as thick line segments. Like the arrows, it stays null
        /// until InitScalingDecorators has run with a scene.
        /// </summary>
        [NonSerialized] private BoxObject m_ScalingRefBB = null;
        #region Disposing
        /// <summary>
        /// Takes each visual out of the viewer, disposes it and sets the field to null, so a
        /// repeated call finds nothing left to release. It ends by releasing the native segments as
        /// well.
        /// </summary>
        private void ReleaseManagedResources()
        {
        
            if ((bool)(m_ScalingRefDir_Mes_0_3!=(ArrowObject)null))
            {
                m_ScalingRefDir_Mes_0_3.IsAddedToViewer=(false);
                m_ScalingRefDir_Mes_0_3?.Dispose();
                m_ScalingRefDir_Mes_0_3=(null);
            }
            if ((bool)(m_ScalingRefDir_Buc_1_4!=(ArrowObject)null))
            {
                m_ScalingRefDir_Buc_1_4.IsAddedToViewer=(false);
                m_ScalingRefDir_Buc_1_4?.Dispose();
                m_ScalingRefDir_Buc_1_4=(null);
            }
            if ((bool)(m_ScalingRefDir_Occ_2_5!=(ArrowObject)null))
            {
                m_ScalingRefDir_Occ_2_5.IsAddedToViewer=(false);
                m_ScalingRefDir_Occ_2_5?.Dispose();
                m_ScalingRefDir_Occ_2_5=(null);
            }
            if ((bool)(m_ScalingRefDir_Any!=(ArrowObject)null))
            {
                m_ScalingRefDir_Any.IsAddedToViewer=(false);
                m_ScalingRefDir_Any?.Dispose();
                m_ScalingRefDir_Any=(null);
            }

            if ((bool)(m_ScalingRefBB!=(BoxObject)null))
            {
                m_ScalingRefBB.IsAddedToViewer=(false);
                m_ScalingRefBB?.Dispose();
                m_ScalingRefBB=(null);
            }

            // The native segments are released here because the disposing path of Dispose calls
            // only this method, never ReleaseNativeSegments directly.
            ReleaseNativeSegments();
        }
        /// <summary>
        /// This is also the only cleanup on the Dispose(false) path, so it touches the native
        /// pointers alone and none of the managed visuals.
        /// </summary>
        private unsafe void ReleaseNativeSegments()
        {
            if(m_scalingAxisSegment_1!=null)
            {
                Module1.delete(m_scalingAxisSegment_1, 28UL);
                // Setting the pointer to null right after passing it to Module1.delete keeps a
                // later call from handing the same pointer over twice.
                m_scalingAxisSegment_1=(null);
            }
            if(m_scalingAxisSegment_2!=null)
            {
                Module1.delete(m_scalingAxisSegment_2, 28UL);
                m_scalingAxisSegment_2=(null);
            }
        }
        #endregion Disposing
        #region Getters / Setters
        public OnTheFlyMode_Scaling OnTheFlyMode_SpecialScaling
        {
            get
            {
                return m_OnTheFlyMode_SpecialScaling; 
            }
            set
            {
                m_OnTheFlyMode_SpecialScaling = value; 
            }
        }

        /// <summary>
        /// Plain flag: unlike OnTheFlyCurrentlyAlreadyPerformingScaling, setting it has no side
        /// effects.
        /// </summary>
        public bool OnTheFlyScalingAxesValid
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return m_OnTheFlyScalingAxesValid; 
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                m_OnTheFlyScalingAxesValid = value; 
            }
        }

        public bool OnTheFlyCurrentlyAlreadyPerformingScaling
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return m_OnTheFlyCurrentlyAlreadyPerformingScaling;
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                m_OnTheFlyCurrentlyAlreadyPerformingScaling = value;
                // Clearing the flag ends the scaling session: both axis IDs go back to -1 and all
                // visuals are hidden. Setting it to true only stores the value.
                if (!value)
                {
                    m_scalingAxisID_1=(-1);
                    m_scalingAxisID_2=(-1);
                    Hide_ScalingAxes();
                }
            }
        }
        #endregion Getters / Setters
        #region Scaling Axis Handling
        /// <summary>
        /// Hides every visual first, so only the set chosen here can remain visible. A scaling type
        /// other than uniform or directional leaves everything hidden.
        /// </summary>
        public void Show_ScalingAxes(ToothPart forTP, OnTheFlyMode_Scaling scalingType)
        {
            Hide_ScalingAxes();
            if (scalingType== OnTheFlyMode_Scaling.UniformScaling)
            {
                // With the bounding-box-only setting, the first feature label passed is Undefined
                // instead of MeshVertexFeature0. The second label is the same in both branches.
                if (DentalData.Config.ApplicationSettings.OnTheFlyScalingUseToothBBOnly)
                {
                    Show_ScalingAxes_ToothAlongMainAxes(forTP,FeatureLabel.Undefined,FeatureLabel.MeshVertexFeature0);
                }
                else
                {
                    Show_ScalingAxes_ToothAlongMainAxes(forTP,FeatureLabel.MeshVertexFeature0,FeatureLabel.MeshVertexFeature0);
                }
            }
            else if(scalingType==OnTheFlyMode_Scaling.DirectionalScaling)
            {
                // Makes the same label choice as the uniform case; only the directional drawing
                // routine is called instead.
                if (DentalData.Config.ApplicationSettings.OnTheFlyScalingUseToothBBOnly)
                {
                    Show_ScalingAxes_ToothAnyAxesNormalToViewDir(forTP,FeatureLabel.Undefined,FeatureLabel.MeshVertexFeature0);
                }
                else
                {
                    Show_ScalingAxes_ToothAnyAxesNormalToViewDir(forTP,FeatureLabel.MeshVertexFeature0,FeatureLabel.MeshVertexFeature0);
                }
            }
        }

        // show/hides scaling refs
        public void Hide_ScalingAxes()
        {
            // Each visual is still null if no scene has been set, so each one is checked before it
            // is hidden. Hiding leaves IsAddedToViewer unchanged, so the objects stay ready for
            // reuse.
            if((bool)(this.m_ScalingRefDir_Mes_0_3!=(ArrowObject)null))
            {
                this.m_ScalingRefDir_Mes_0_3.Visible=(false);
            }
            if((bool)(this.m_ScalingRefDir_Buc_1_4!=(ArrowObject)null))
            {
                this.m_ScalingRefDir_Buc_1_4.Visible=(false);
            }
            if((bool)(this.m_ScalingRefDir_Occ_2_5!=(ArrowObject)null))
            {
                this.m_ScalingRefDir_Occ_2_5.Visible=(false);
            }
            if((bool)(this.m_ScalingRefDir_Any!=(ArrowObject)null))
            {
                this.m_ScalingRefDir_Any.Visible=(false);
            }
            if((bool)(this.m_ScalingRefBB!=(BoxObject)null))
            {
                this.m_ScalingRefBB.Visible=(false);
            }
            // Keeps this object reachable up to this point. The same call ends most methods in the
            // class.
            GC.KeepAlive(this);
        }
        #endregion Scaling Axis Handling
        #region Scene / Decorators
        /// <summary>
        /// Only a non-null scene that differs from the current one triggers a rebuild. Passing null
        /// or the same scene again leaves the existing visuals untouched.
        /// </summary>
        public void SetScene(DentalData.Scene scene)
        {
            if ((scene!=(Scene)null) && (!object.ReferenceEquals(this.m_Scene,scene)))
            {
                this.m_Scene= scene;
                InitScalingDecorators();
            }
            else
            {
                GC.KeepAlive(this);
            }
        }
        

        /// <summary>
        /// Returns null when there is no scene. Otherwise it creates an arrow that is already added
        /// to the viewer but hidden, running from the origin along +Z until a real direction
        /// replaces it. The arrow gets the given colour and lighting and the configured arrow
        /// opacity.
        /// </summary>
        private ArrowObject GenerateDecorator_ScalingAxis(System.Drawing.Color color, [MarshalAs(UnmanagedType.U1)] bool lightingOn)
        {
            if (m_Scene==(Scene)null)
            {
                return null;
            }
            // create dummy direction, will be overwritten when first valid working direction is computed.
            Vec3 direction=new Vec3(0.0,0.0,1.0);
            Vec3 zero=new Vec3(0.0,0.0,0.0);
            DentalBaseDotNet.LineSegment line=new DentalBaseDotNet.LineSegment(zero,direction);
            ArrowObject arrowObject=new ArrowObject(m_Scene,line);
            arrowObject.IsAddedToViewer=(true);
            arrowObject.DrawStyle3D=(DentalBaseDotNet.DrawStyle3D.Draw3DAsTriangles);
            arrowObject.BodyHeadLengthRatio=(0.2);
            arrowObject.BodyRadiusToLengthRatio=(-0.1);
            arrowObject.HeadRadiusToBodyRadiusRatio=(2.0);
            arrowObject.Bidirectional=(false);
            arrowObject.SerializationDisabled=(true);
            // Excluded from mouse collision, so the arrow never becomes a pick target while the
            // user works on the tooth.
            arrowObject.IsMouseCollider=(MouseColliderState.IsNoMouseCollider);

            // set render material of the _ScalingRef
            RenderMaterial defaultRenderMaterial=RenderMaterial.GetDefaultRenderMaterial(color);
            arrowObject.RenderMaterial=(defaultRenderMaterial);
            arrowObject.Visible=(false);
            arrowObject.Lighting=(lightingOn);
            arrowObject.Opacity=(DentalData.Config.ApplicationSettings.OnTheFlyScalingVisArrowOpacity);
            arrowObject.TriangleBackfaceCulling=(true);
            arrowObject.AlwaysDrawUnclipped=(true);
            GC.KeepAlive(this);
            return arrowObject;
        }
        
        /// <summary>
        /// Returns null when there is no scene. Otherwise it builds a unit-length cylinder along +Z
        /// at the origin with the given thickness. The cylinder is added to the viewer but hidden,
        /// cannot be freeformed, is not serialized, cannot be picked and is drawn with a render
        /// depth offset of 1000.
        /// </summary>
        private CylinderObject GenerateDecorator_ReferenceSegment(System.Drawing.Color color, double lineThickness)
        {
            if (m_Scene==(Scene)null)
            {
                return null;
            }
            Vec3 dir=new Vec3(0.0,0.0,1.0);
            // create dummy direction
            Vec3 center=new Vec3(0.0,0.0,0.0);   
            CylinderObject cylinderObject=new CylinderObject(m_Scene,center,lineThickness,dir,1.0,false);
            cylinderObject.DrawStyle3D=(DentalBaseDotNet.DrawStyle3D.Draw3DAsTriangles);

            // set render material of the _ScalingRef
            RenderMaterial defaultRenderMaterial=RenderMaterial.GetDefaultRenderMaterial(color);
            cylinderObject.RenderMaterial=(defaultRenderMaterial);
            cylinderObject.IsAddedToViewer=(true);
            cylinderObject.Visible=(false);
            cylinderObject.FreeformingAllowed=(false);
            cylinderObject.SerializationDisabled=(true);
            cylinderObject.Opacity=(DentalData.Config.ApplicationSettings.OnTheFlyScalingVisArrowOpacity);
            cylinderObject.IsMouseCollider=(MouseColliderState.IsNoMouseCollider);
            cylinderObject.RenderDepthOffset=(1000.0);
            GC.KeepAlive(this);
            return cylinderObject;
        }

        /// <summary>
        /// Does nothing when there is no scene. It first disposes any existing visuals, so
        /// switching scenes does not leave old objects in the previous viewer. It then creates the
        /// four arrows and the box, all starting hidden.
        /// </summary>
        private void InitScalingDecorators()
        {
            if (m_Scene!=(Scene)null)
            {
                // dispose any old decorators
                if ((bool)(m_ScalingRefDir_Mes_0_3!=(ArrowObject)null))
                {
                    m_ScalingRefDir_Mes_0_3.IsAddedToViewer=(false);
                    m_ScalingRefDir_Mes_0_3?.Dispose();
                    m_ScalingRefDir_Mes_0_3=(null);
                }
                if ((bool)(m_ScalingRefDir_Buc_1_4!=(ArrowObject)null))
                {
                    m_ScalingRefDir_Buc_1_4.IsAddedToViewer=(false);
                    m_ScalingRefDir_Buc_1_4?.Dispose();
                    m_ScalingRefDir_Buc_1_4=(null);
                }
                if ((bool)(m_ScalingRefDir_Occ_2_5!=(ArrowObject)null))
                {
                    m_ScalingRefDir_Occ_2_5.IsAddedToViewer=(false);
                    m_ScalingRefDir_Occ_2_5?.Dispose();
                    m_ScalingRefDir_Occ_2_5=(null);
                }
                if ((bool)(m_ScalingRefDir_Any!=(ArrowObject)null))
                {
                    m_ScalingRefDir_Any.IsAddedToViewer=(false);
                    m_ScalingRefDir_Any?.Dispose();
                    m_ScalingRefDir_Any=(null);
                }
                if ((bool)(m_ScalingRefBB!=(BoxObject)null))
                {
                    m_ScalingRefBB.IsAddedToViewer=(false);
                    m_ScalingRefBB?.Dispose();
                    m_ScalingRefBB=(null);
                }

                // Each arrow takes its colour from its own named colour entry, so the axes can be
                // told apart on screen.
                System.Drawing.Color color=DentalData.Config.ColorParams.GetColor("OnTheFlyScaling_AxisM");
                m_ScalingRefDir_Mes_0_3=GenerateDecorator_ScalingAxis(color,false);
                color=DentalData.Config.ColorParams.GetColor("OnTheFlyScaling_AxisB");
                m_ScalingRefDir_Buc_1_4=GenerateDecorator_ScalingAxis(color,false);
                color=DentalData.Config.ColorParams.GetColor("OnTheFlyScaling_AxisO");
                m_ScalingRefDir_Occ_2_5=GenerateDecorator_ScalingAxis(color,false);
                color=DentalData.Config.ColorParams.GetColor("OnTheFlyScaling_AxisAny");
                m_ScalingRefDir_Any=GenerateDecorator_ScalingAxis(color,false);

                // The box is stored in its field before it is configured. Its colour entry is
                // applied twice: as diffuse and specular colour, and again through its render
                // material.
                BoxObject boxObject=new BoxObject(m_Scene);                     
                m_ScalingRefBB=boxObject;
                boxObject.IsAddedToViewer=(true);
                color=DentalData.Config.ColorParams.GetColor("OnTheFlyScaling_BB");
                m_ScalingRefBB.SetColorDiffuseAndSpecular(color);
                m_ScalingRefBB.Wireframe=(true);
                m_ScalingRefBB.LineThickness=(5.0);
                m_ScalingRefBB.DrawStyle3D=(DrawStyle3D.Draw3DAsLineSegments);
                m_ScalingRefBB.SerializationDisabled=(true);
                m_ScalingRefBB.Visible=(false);
                RenderMaterial defaultRenderMaterial=RenderMaterial.GetDefaultRenderMaterial(DentalData.Config.ColorParams.GetColor("OnTheFlyScaling_BB"));
                m_ScalingRefBB.RenderMaterial=(defaultRenderMaterial);
                m_ScalingRefBB.IsMouseCollider=(MouseColliderState.IsNoMouseCollider);
                m_ScalingRefBB.Lighting=(false);
                m_ScalingRefBB.AlwaysDrawUnclipped=(true);
                GC.KeepAlive(this);
            }
        }
        #endregion Scene / Decorators

        /// <summary>
        /// The managed path also frees the native segments, through ReleaseManagedResources. The
        /// non-disposing path frees only the native segments and never touches the managed visuals.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseManagedResources();
            }
            else
            {
                ReleaseNativeSegments();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed after full disposal. Calling Dispose again does nothing
            // further, because every released field has already been set to null.
            System.GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
