/*
 * Turns mouse input into split points and painted vertices. A left press stores the mouse ray, and
 * a press on an object also stores the hit point. A later left release with something under the
 * cursor passes the stored ray and the current ray to AddSplitPoint, then resets both values. A
 * Ctrl-drag over a mesh vertex collects that vertex and paints it with the object's diffuse
 * colour, unless radio option 1 is selected. The processor locks all reconstruction types and
 * parts, requires Sinus, modifies PseudoFissureColor, and PrepareAction always throws.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalConfig;
using System.Windows.Forms;
using DentalConstruction;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Runtime.ExceptionServices;
using System.Drawing;

namespace DentalProcessors
{
    public partial class JawSegmentationProcessor : DentalHelperLib.IProcessor
    {
        public bool m_ToothNumberReversed;

        private readonly Dictionary<int, TextObject> ToothNumberTextObjects = new Dictionary<int, TextObject>();

        private readonly Dictionary<int, int> CuspTipIDToToothNumber = new Dictionary<int, int>();
        private readonly Dictionary<int, int> RegionToToothNumber = new Dictionary<int, int>();
        /// <summary>
        /// Appended to on each qualifying move event, so a vertex crossed twice appears twice.
        /// </summary>
        private readonly List<Vertex> vertsDuringMouseMove = new List<Vertex>();

        unsafe private JawSegmentation_Taltelio* m_pJawSegmentation;

        /// <summary>
        /// Holds the clicked surface point from OnMouseDownObject; Vec3.NaN marks that no point is
        /// held, set after a split or a press over empty space.
        /// </summary>
        private Vec3 prevPoint; // 切片——Splitting
        /// <summary>
        /// Captured on every left press; OnMouseUp acts only when isValid is true, and it is
        /// replaced with new Ray() after each split.
        /// </summary>
        private Ray prevRay;

        /// <summary>
        /// Set from the UI through SetRadioButtonAction; value 1 turns off vertex painting in
        /// OnMouseMoveObject.
        /// </summary>
        private int radioButtonID; // 绑定UI的单选
        private ArrowObject aobj1;
        private ArrowObject aobj2;

        /// <summary>
        /// Marks the processor as changing a single part and running single-threaded, with tooth
        /// numbering not reversed, and sets the dongle module ID.
        /// </summary>
        public JawSegmentationProcessor()
        {
            try
            {
                this.ControlTypeName = "DentalProcessorControls.JawSegmentationProcessorControl";

                ModifiesOnlyOnePart = true;
                MultithreadAction = false;
                m_ToothNumberReversed = false;
                m_DongleModuleID = 9966;
            }
            catch
            {
                // Releases whatever was set up before the exception propagates; throw; keeps the
                // original stack trace.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Both the explicit path and the finalizer path reach ReleaseUnmanagedResources and so
        /// CleanUp; each finally block makes base.Dispose run even if that cleanup throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeUnmanagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// The managed path delegates to the same release the finalizer path uses, so CleanUp is
        /// the single cleanup point.
        /// </summary>
        private void DisposeUnmanagedResources()
        {
            ReleaseUnmanagedResources();
        }

        /// <summary>
        /// 获取操作中禁止改变的ReconstructionType
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // Every reconstruction type stays locked while this processor runs.
            return ReconstructionTypeCollection.All;
        }


        /// <summary>
        /// 获取操作中禁止修改的ToothPartTypeCollection
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.All;
        }


        private void ReleaseUnmanagedResources()
        {
            CleanUp();
        }

        /// <summary>
        /// 鼠标抬起时响应
        /// </summary>
        public void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs args)
        {
            // Needs a left release, at least one object under the cursor and a valid ray from an
            // earlier press, so one press yields at most one split point.
            Scene scene = GetScene();
            // 鼠标抬起
            if (scene != null)
            {
                if (args.Button == System.Windows.Forms.MouseButtons.Left
                                && scene.ObjectsUnderCursorCount > 0)
                {
                    if (prevRay.isValid)
                    {
                        Ray secondRay = scene.MouseRay;
                        AddSplitPoint(prevRay, secondRay);
                        prevPoint = Vec3.NaN;
                        prevRay = new Ray();
                    }
                }
            }
        }

        /// <summary>
        /// 鼠标按下时响应
        /// </summary>
        public void OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs args)
        {
            // A left press over empty space still stores the ray but clears prevPoint, so an old
            // surface point is not reused.
            if (GetScene() == null)
                return;

            if (args.Button == System.Windows.Forms.MouseButtons.Left)
            {
                Ray ray = GetScene().MouseRay;
                prevRay = ray;

                if (GetScene().ObjectsUnderCursorCount == 0)
                {
                    prevPoint = Vec3.NaN;
                }
            }
        }

        /// <summary>
        /// 当对象鼠标抬起时响应
        /// </summary>
        public void OnMouseUpObject(ViewerMouseEventArgs args)
        {

        }

        /// <summary>
        /// 当对象鼠标按下时响应
        /// </summary>
        public void OnMouseDownObject(ViewerMouseEventArgs args)
        {
            if (args != null && args.ObjectPartInfo != null)
            {
                if (args.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    // Uses the global hit location so the stored point matches the scene's ray
                    // space.
                    Vec3 clickedPoint = args.ObjectPartInfo.LocationGlobal;

                    prevPoint = clickedPoint;
                    Ray ray = GetScene().MouseRay;
                    prevRay = ray;
                }
            }
        }

        /// <summary>
        /// 当鼠标移动在Object上方时响应
        /// </summary>
        public void OnMouseMoveObject(ViewerMouseEventArgs args)
        {
            // All conditions must hold: exactly Control as modifier (Ctrl+Shift fails the
            // equality), radio option not 1, and a vertex index of 0 or more.
            if (GetScene() != null
                && args != null
                && args.Button == System.Windows.Forms.MouseButtons.Left
                && args.ModifierKeys == System.Windows.Forms.Keys.Control
                && radioButtonID != 1
                && args.ObjectPartInfo != null
                && args.ObjectPartInfo.VertexID >= 0)
            {
                Vertex v = args.ObjectPartInfo.Vertex;

                vertsDuringMouseMove.Add(v);
                // Each vertex takes the object's diffuse colour but keeps its own alpha, and the
                // refresh shows the stroke during the drag.
                Color color = args.ViewerObject.ColorDiffuse;

                args.ObjectPartInfo.Vertex.SetColorKeepAlpha(color);
                args.ViewerObject.Refresh(false, false, true, false);
            }
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return ConstructionParamCollection.None;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            // Casts the single Sinus part type to a collection, making it the only required part.
            return (ToothPartTypeCollection)(ToothPartType.Sinus);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // PseudoFissureColor is the only part reported as modified, matching the vertex
            // colouring.
            return (ToothPartTypeCollection)(ToothPartType.PseudoFissureColor);
        }

        /// <summary>
        /// 设置单选按钮操作
        /// </summary>
        public void SetRadioButtonAction(int radioButtonID)
        {
            this.radioButtonID = radioButtonID;
        }

        // 生成完成后的清理工作
        public override void FinalizeAction()
        {

        }

        /// <summary>
        /// Always throws, so this processor can never be prepared for a run.
        /// </summary>
        public override void PrepareAction() => throw new Exception("JawSegmentationProcessor not supported in this version!");

        public static void Experiments(ViewerObject obj, Vec3 axisO)
        {
        }
    }
}
