using DentalBase;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows.Media.Media3D;

namespace DentalProcessors
{
    /// <summary>
    /// Describes a reduction mask, as a cube or line.
    /// </summary>
    public partial class ReductionMaskCube : ToothPart
    {
        /// <summary>
        /// Description, e. g. "Buccal Reduction Mask"
        /// </summary>
        public string m_description;

        /// <summary>
        /// Arc that the reduction mask is made for
        /// </summary>
        public unsafe Arc* arc;

        /// <summary>
        /// Representation of this reduction mask's shape as a dot bar in the 3D view
        /// </summary>
        public BasicEditInterface shape;

        public unsafe GingivaMaskEditObject* shapeobj;

        private Scene _scene;

        private bool _isUpperJaw;

        private void ReleaseManaged()
        {
            ReleaseNative();
        }

        /// <summary>
        /// Removes the reduction mask from the scene.
        /// </summary>
        public unsafe void cleanup(Scene scene)
        {
            scene.RemoveObject(shape, true);
            // From here on IsProfileVisible reads false, while set_active and the IsProfileVisible
            // setter need a new shape.
            shape = null;
        }

        /// <summary>
        /// Removes the reduction mask from the scene.
        /// </summary>
        public unsafe void cleanup(IProcessor processor)
        {
            processor.GetScene().RemoveObject(shape, true);
            shape = null;
        }

        public bool IsInvalid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                unsafe
                {
                    return !is_valid();
                }
            }
        }

        public unsafe double get_distance(ref Vec3 viewerpos)
        {
            // Always infinite, whatever the viewer position.
            return Double.PositiveInfinity;
        }

        public unsafe String Description
        {
            get
            {
                unsafe
                {
                    if (IsInvalid)
                    {
                        String valstr = m_description;
                        // For "Buccal Reduction Mask" this returns "⚠ Buccal Reduction Mask";
                        // m_description itself never holds the marker.
                        String modval = "⚠" + " " + valstr;
                        return modval;
                    }
                    else
                    {
                        return m_description;
                    }
                }
            }
            set
            {
                unsafe
                {
                    m_description = value;
                    raise_PropertyChanged(this, new PropertyChangedEventArgs("Description"));
                    // The getter of Description adds a warning marker when the mask is invalid, so
                    // listeners of validity and tooltip are notified in the same step as the text.
                    raise_PropertyChanged(this, new PropertyChangedEventArgs("IsInvalid"));
                    raise_PropertyChanged(this, new PropertyChangedEventArgs("ToolTip"));
                }
            }
        }

        /// <summary>
        /// Specifies whether the profile of the reduction mask is visible.
        /// </summary>
        public unsafe bool IsProfileVisible
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                unsafe
                {
                    // Reports false once cleanup has removed the shape, instead of failing.
                    return shape != null && shape.Visible;
                }
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                unsafe
                {
                    // Requires shape to be non-null, so this must not run after cleanup has
                    // cleared it.
                    shape.Visible = value;
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        // Each opened planning view may hold its own copy of this mask; a view
                        // without one returns null and is skipped.
                        ViewerObject secondshape = ipv.GetSecondary(this);
                        if (secondshape != null)
                        {
                            secondshape.Visible = value;
                        }
                    }
                    raise_PropertyChanged(this, new PropertyChangedEventArgs("IsProfileVisible"));
                }
            }
        }

        public bool IsUpperJaw
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                unsafe
                {
                    return _isUpperJaw;
                }
            }
        }

        public unsafe void set_click_targets(List<ViewerObject> targets)
        {
        }

        public unsafe void update_appearance([MarshalAs(UnmanagedType.U1)] bool editing_enabled)
        {
        }

        /// <summary>
        /// Shows or hides the shape of the reduction mask.
        /// </summary>
        public unsafe void set_active([MarshalAs(UnmanagedType.U1)] bool active)
        {
            shape.Visible = active;
        }

        /// <summary>
        /// Updates the width, height, and depth of the shape visualization (reductionmaskshape
        /// dot bars) of the reduction mask based on the current arc values, e. g. after the
        /// reduction mask has been repositioned in the scene by dragging its handle.
        /// </summary>
        public unsafe void update_arc()
        {
            // shapeobj and arc must point to live native objects; call this after the arc has
            // moved.
            NativeMethods.UpdateReductionMaskShape(shapeobj, arc);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool vanishes()
        {
            bool result = NativeMethods.ReductionMaskVanishes(shapeobj);
            return result;
        }

        protected unsafe override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // ReleaseManaged also calls ReleaseNative, so the native part is released on both
                // paths.
                try
                {
                    ReleaseManaged();
                }
                finally
                {
                    // Sits in finally so the base class is disposed even when releasing throws.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseNative();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
