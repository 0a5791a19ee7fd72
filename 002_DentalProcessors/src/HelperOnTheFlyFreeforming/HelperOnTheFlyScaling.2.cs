/*
 * Manages the visual decorators of the on-the-fly scaling helper: four colored arrows and a
 * wireframe box that mark scaling axes in a scene, plus two natively allocated axis segments.
 * SetScene must receive a non-null scene before anything can be drawn, because that call builds
 * the decorators; later show and hide calls only change their visibility. Show_ScalingAxes picks a
 * drawing routine from the requested scaling mode and a configuration flag. Ending a scaling
 * action through OnTheFlyCurrentlyAlreadyPerformingScaling clears the chosen axis IDs and hides
 * every decorator. Dispose takes the decorators out of the viewer and frees the native segments,
 * while the finalizer frees only the native segments.
 */
using DentalData;
using DentalBaseDotNet;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using DentalConfig;
using DentalHelperLib;

namespace HelperOnTheFlyFreeforming
{
    public partial class HelperOnTheFlyScaling : IDisposable
    {
        private Scene m_Scene;
        /// <summary>
        /// Starts as ToothOneDimensional, a mode that Show_ScalingAxes leaves undrawn if it is
        /// passed in.
        /// </summary>
        private OnTheFlyMode_Scaling m_OnTheFlyMode_SpecialScaling = OnTheFlyMode_Scaling.ToothOneDimensional;
        private int m_UniformScalingMode = 0;
        private int m_DirectionalScalingMode = 0;
        private bool m_OnTheFlyScalingAxesValid;
        private bool m_OnTheFlyCurrentlyAlreadyPerformingScaling = false;
        /// <summary>
        /// IDs of the currently selected scaling axes; each goes back to -1 whenever scaling ends.
        /// </summary>
        private int m_scalingAxisID_1 = -1; // -1 means none
        /// <summary>
        /// Native segments owned by this instance; ReleaseResourcesUnmanaged is the release path
        /// for them here, and it runs from both Dispose and the finalizer.
        /// </summary>
        private unsafe DentalBase.LineSegment* m_scalingAxisSegment_1 = null;
        private int m_scalingAxisID_2 = -1; // -1 means none
        private unsafe DentalBase.LineSegment* m_scalingAxisSegment_2 = null;
        private float m_minScalingDirLength = 1.35f;

        /// <summary>
        /// Decorators belong to the current scene and are rebuilt for each new one, so they are not
        /// serialized; they stay null until SetScene is given a scene.
        /// </summary>
        [NonSerialized]
        private ArrowObject m_ScalingRefDir_Mes_0_3;
        [NonSerialized]
        private ArrowObject m_ScalingRefDir_Buc_1_4;
        [NonSerialized]
        private ArrowObject m_ScalingRefDir_Occ_2_5;
        [NonSerialized]
        private ArrowObject m_ScalingRefDir_Any;
        [NonSerialized]
        private BoxObject m_ScalingRefBB;

        public OnTheFlyMode_Scaling OnTheFlyMode_SpecialScaling
        {
            get { return m_OnTheFlyMode_SpecialScaling; }
            set { m_OnTheFlyMode_SpecialScaling = value; }
        }
        public bool OnTheFlyScalingAxesValid
        {
            get { return m_OnTheFlyScalingAxesValid; }
            set { m_OnTheFlyScalingAxesValid = value; }
        }
        public bool OnTheFlyCurrentlyAlreadyPerformingScaling
        {
            get { return m_OnTheFlyCurrentlyAlreadyPerformingScaling; }
            // Only the change to false has side effects: both axis IDs return to -1 and all
            // decorators are hidden, so the next scaling action starts with no axis chosen.
            // Setting true leaves IDs and visibility unchanged.
            set
            {
                m_OnTheFlyCurrentlyAlreadyPerformingScaling = value;
                if (false == m_OnTheFlyCurrentlyAlreadyPerformingScaling)
                {
                    m_scalingAxisID_1 = -1;
                    m_scalingAxisID_2 = -1;

                    Hide_ScalingAxes();
                }
            } // end set
        }

        /// <summary>
        /// Hides any previous decorators first so only the axes for the requested mode can remain
        /// visible. Only ToothMainAxes and ToothAnyDirectionNormalToViewDir draw anything; any
        /// other mode, such as ToothOneDimensional, ends with everything hidden.
        /// </summary>
        public void Show_ScalingAxes(ToothPart forTP, OnTheFlyMode_Scaling scalingType)
        {
            Hide_ScalingAxes();

            if (scalingType == OnTheFlyMode_Scaling.ToothMainAxes)
            {
                // With OnTheFlyScalingUseToothBBOnly set, the first feature label passed is
                // int.MinValue cast to FeatureLabel instead of DecidedGreyIncisalEdge; the second
                // label is the same in both cases.
                if (Config.ApplicationSettings.OnTheFlyScalingUseToothBBOnly)
                {
                    Show_ScalingAxes_ToothAlongMainAxes(forTP, (FeatureLabel)int.MinValue, FeatureLabel.DecidedGreyIncisalEdge);
                }
                else
                {
                    Show_ScalingAxes_ToothAlongMainAxes(forTP, FeatureLabel.DecidedGreyIncisalEdge, FeatureLabel.DecidedGreyIncisalEdge);
                }
            }
            else if (scalingType == OnTheFlyMode_Scaling.ToothAnyDirectionNormalToViewDir)
            {
                if (Config.ApplicationSettings.OnTheFlyScalingUseToothBBOnly)
                {
                    Show_ScalingAxes_ToothAnyAxesNormalToViewDir(forTP, (FeatureLabel)int.MinValue, FeatureLabel.DecidedGreyIncisalEdge);
                }
                else
                {
                    Show_ScalingAxes_ToothAnyAxesNormalToViewDir(forTP, FeatureLabel.DecidedGreyIncisalEdge, FeatureLabel.DecidedGreyIncisalEdge);
                }
            }
        } // end method Show_ScalingAxes




        /// <summary>
        /// Each decorator is null-checked because the decorators exist only after SetScene has
        /// received a non-null scene, and Dispose sets them back to null.
        /// </summary>
        public void Hide_ScalingAxes()
        {
            if (null != m_ScalingRefDir_Mes_0_3)
                m_ScalingRefDir_Mes_0_3.Visible = false;


            if (null != m_ScalingRefDir_Buc_1_4)
                m_ScalingRefDir_Buc_1_4.Visible = false;


            if (null != m_ScalingRefDir_Occ_2_5)
                m_ScalingRefDir_Occ_2_5.Visible = false;



            if (null != m_ScalingRefDir_Any)
                m_ScalingRefDir_Any.Visible = false;


            if (null != m_ScalingRefBB)
                m_ScalingRefBB.Visible = false;


            // Keeps the instance reachable up to this point, so the finalizer, which frees native
            // memory, cannot run while the method is still working with fields.
            GC.KeepAlive(this);
        }


        /// <summary>
        /// A null scene or the scene already held is ignored, so repeated calls do not tear down
        /// and rebuild the decorators. A different scene disposes the old decorators and creates
        /// new ones bound to it.
        /// </summary>
        public void SetScene(Scene scene)  // possibly redefining
        {
            if (null != scene && !object.ReferenceEquals(m_Scene, scene))
            {
                m_Scene = scene;
                InitScalingDecorators();
            }
            else
            {
                GC.KeepAlive(this);
            }
        } // end method SetScene

        /// <summary>
        /// Returns null when no scene is set. The arrow is built on a placeholder unit segment from
        /// the origin to (0,0,1), hidden, not serialized and ignored by mouse picking, so it has no
        /// effect until it is positioned and shown.
        /// </summary>
        private ArrowObject GenerateDecorator_ScalingAxis(Color color, bool lightingOn)
        {
            if (m_Scene == null)
            {
                return null;
            }

            Vec3 dummyEnd = new Vec3(0, 0, 1);
            Vec3 dummyStart = new Vec3(0, 0, 0);
            LineSegment dummy = new LineSegment(dummyStart, dummyEnd);
            ArrowObject refDir = new ArrowObject(m_Scene, dummy);
            refDir.IsAddedToViewer = true;
            refDir.DrawStyle3D = DrawStyle3D.eSmooth;
            refDir.BodyHeadLengthRatio = 0.2;
            refDir.BodyRadiusToLengthRatio = -0.1;
            refDir.HeadRadiusToBodyRadiusRatio = 2.0;
            refDir.Bidirectional = false;
            refDir.SerializationDisabled = true;
            refDir.IsMouseCollider = MouseColliderState.None;

            RenderMaterial renderMaterial = RenderMaterial.GetDefaultRenderMaterial(color);
            refDir.RenderMaterial = renderMaterial;

            refDir.Visible = false;
            refDir.Lighting = lightingOn;
            // Opacity is read from configuration at creation time, so a changed setting reaches
            // only decorators built at the next scene change.
            refDir.Opacity = Config.ApplicationSettings.OnTheFlyScalingVisArrowOpacity;
            refDir.TriangleBackfaceCulling = true;
            refDir.AlwaysDrawUnclipped = true;


            GC.KeepAlive(this);

            return refDir;
        } // end method GenerateDecorator_ScalingAxis

        /// <summary>
        /// Builds a hidden cylinder of the given thickness, one unit long along z at the origin. It
        /// follows the same null-scene rule as the arrow decorator, forbids freeforming and sets a
        /// render depth offset of 1000.
        /// </summary>
        private CylinderObject GenerateDecorator_ReferenceSegment(Color color, double lineThickness)
        {
            if (m_Scene == null)
            {
                return null;
            }

            Vec3 dummyDir = new Vec3(0, 0, 1);
            Vec3 dummyCenter = new Vec3(0, 0, 0);
            CylinderObject cylinderObj = new CylinderObject(m_Scene, dummyCenter, lineThickness, dummyDir, 1, false);
            cylinderObj.DrawStyle3D = DrawStyle3D.eSmooth;
            RenderMaterial renderMaterial = RenderMaterial.GetDefaultRenderMaterial(color);
            cylinderObj.RenderMaterial = renderMaterial;
            cylinderObj.IsAddedToViewer = true;

            cylinderObj.Visible = false;
            cylinderObj.FreeformingAllowed = false;
            cylinderObj.SerializationDisabled = true;

            cylinderObj.Opacity = Config.ApplicationSettings.OnTheFlyScalingVisArrowOpacity;
            cylinderObj.IsMouseCollider = MouseColliderState.None;
            cylinderObj.RenderDepthOffset = 1000.0;

            GC.KeepAlive(this);
            return cylinderObj;
        } // end method GenerateDecorator_ReferenceSegment

        /// <summary>
        /// Old decorators are removed from the viewer and disposed before new ones are created, so
        /// a scene switch does not leave arrows behind in the previous viewer. Nothing happens
        /// while m_Scene is null.
        /// </summary>
        private void InitScalingDecorators()
        {
            if (m_Scene != null)
            {
                if (m_ScalingRefDir_Mes_0_3 != null)
                {
                    m_ScalingRefDir_Mes_0_3.IsAddedToViewer = false;
                    m_ScalingRefDir_Mes_0_3.Dispose();
                    m_ScalingRefDir_Mes_0_3 = null;
                }
                if (m_ScalingRefDir_Buc_1_4 != null)
                {
                    m_ScalingRefDir_Buc_1_4.IsAddedToViewer = false;
                    m_ScalingRefDir_Buc_1_4.Dispose();
                    m_ScalingRefDir_Buc_1_4 = null;
                }
                if (m_ScalingRefDir_Occ_2_5 != null)
                {
                    m_ScalingRefDir_Occ_2_5.IsAddedToViewer = false;
                    m_ScalingRefDir_Occ_2_5.Dispose();
                    m_ScalingRefDir_Occ_2_5 = null;
                } 
                if (m_ScalingRefDir_Any != null)
                {
                    m_ScalingRefDir_Any.IsAddedToViewer = false;
                    m_ScalingRefDir_Any.Dispose();
                    m_ScalingRefDir_Any = null;
                }
                if (m_ScalingRefBB != null)
                {
                    m_ScalingRefBB.IsAddedToViewer = false;
                    m_ScalingRefBB.Dispose();
                    m_ScalingRefBB = null;
                }

                // Each color is looked up by name from the color configuration; the cast throws
                // InvalidCastException if Config.ColorParams is not a ColorProvider.
                Color color_Mes = ((ColorProvider)Config.ColorParams).GetColor("OnTheFlyScaling_AxisM");
                m_ScalingRefDir_Mes_0_3 = GenerateDecorator_ScalingAxis(color_Mes, false);
                Color color_Buc = ((ColorProvider)Config.ColorParams).GetColor("OnTheFlyScaling_AxisB");
                m_ScalingRefDir_Buc_1_4 = GenerateDecorator_ScalingAxis(color_Buc, false);
                Color color_Occ = ((ColorProvider)Config.ColorParams).GetColor("OnTheFlyScaling_AxisO");
                m_ScalingRefDir_Occ_2_5 = GenerateDecorator_ScalingAxis(color_Occ, false);
                Color color_Any = ((ColorProvider)Config.ColorParams).GetColor("OnTheFlyScaling_AxisAny");
                m_ScalingRefDir_Any = GenerateDecorator_ScalingAxis(color_Any, false);

                // Wireframe box with 5.0 line thickness and lighting off. Its color is applied
                // both as diffuse and specular color and as a render material built from the same
                // color key.
                m_ScalingRefBB = new BoxObject(m_Scene);
                m_ScalingRefBB.IsAddedToViewer = true;
                Color color_BB = ((ColorProvider)Config.ColorParams).GetColor("OnTheFlyScaling_BB");
                m_ScalingRefBB.SetColorDiffuseAndSpecular(color_BB);
                m_ScalingRefBB.Wireframe = true;
                m_ScalingRefBB.LineThickness = 5.0;
                m_ScalingRefBB.DrawStyle3D = DrawStyle3D.eFlat;
                m_ScalingRefBB.SerializationDisabled = true;
                m_ScalingRefBB.Visible = false;
                m_ScalingRefBB.RenderMaterial = RenderMaterial.GetDefaultRenderMaterial(((ColorProvider)Config.ColorParams).GetColor("OnTheFlyScaling_BB"));
                m_ScalingRefBB.IsMouseCollider = MouseColliderState.None;
                m_ScalingRefBB.Lighting = false;
                m_ScalingRefBB.AlwaysDrawUnclipped = true;

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Releases the decorators and the native segments, then suppresses the finalizer because
        /// nothing is left for it to free.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called, and then passes false.
        /// </summary>
        ~HelperOnTheFlyScaling()
        {
            Dispose(false);
        }

        /// <summary>
        /// With disposing true the decorators are removed from the viewer, disposed and set to
        /// null, and then the native segments are freed. With false, from the finalizer, only the
        /// native segments are freed and the managed decorators are left alone.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                if (m_ScalingRefDir_Mes_0_3 != null)
                {
                    m_ScalingRefDir_Mes_0_3.IsAddedToViewer = false;
                    m_ScalingRefDir_Mes_0_3.Dispose();
                    m_ScalingRefDir_Mes_0_3 = null;
                }
                if (m_ScalingRefDir_Buc_1_4 != null)
                {
                    m_ScalingRefDir_Buc_1_4.IsAddedToViewer = false;
                    m_ScalingRefDir_Buc_1_4.Dispose();
                    m_ScalingRefDir_Buc_1_4 = null;
                }
                if (m_ScalingRefDir_Occ_2_5 != null)
                {
                    m_ScalingRefDir_Occ_2_5.IsAddedToViewer = false;
                    m_ScalingRefDir_Occ_2_5.Dispose();
                    m_ScalingRefDir_Occ_2_5 = null;
                }
                if (m_ScalingRefDir_Any != null)
                {
                    m_ScalingRefDir_Any.IsAddedToViewer = false;
                    m_ScalingRefDir_Any.Dispose();
                    m_ScalingRefDir_Any = null;
                }
                if (m_ScalingRefBB != null)
                {
                    m_ScalingRefBB.IsAddedToViewer = false;
                    m_ScalingRefBB.Dispose();
                    m_ScalingRefBB = null;
                }
                ReleaseResourcesUnmanaged();
                return;
            }
            ReleaseResourcesUnmanaged();
        } // end method Dispose

        /// <summary>
        /// Each pointer is set to null after Module1.delete, so a second Dispose call finds null
        /// and does not release the same block again.
        /// </summary>
        private unsafe void ReleaseResourcesUnmanaged()
        {
            if (m_scalingAxisSegment_1 != null)
            {
                Module1.delete((void*)m_scalingAxisSegment_1, 28ul);
                m_scalingAxisSegment_1 = null;
            }
            if (m_scalingAxisSegment_2 != null)
            {
                Module1.delete((void*)m_scalingAxisSegment_2, 28ul);
                m_scalingAxisSegment_2 = null;
            }
        } // end method ReleaseResourcesUnmanaged

    } // end class HelperOnTheFlyScaling
} // end namespace HelperOnTheFlyFreeforming
