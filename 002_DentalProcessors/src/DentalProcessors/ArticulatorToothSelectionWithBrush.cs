/*
 * Lets articulator tooth parts be marked either by brushing or by clicking whole parts, building
 * on the brush-based occlusion selection. The selection lives on each ToothPart as mesh
 * deformation weights plus the brush feature label. Static helpers set, test, back up and restore
 * that state, and the instance overloads pass the texture channel held by the base class. Click
 * marking hooks each part's mouse-down event and hides the brush, and disabling it unhooks the
 * event and shows the brush again. DestroyBrush turns click marking off, tears down the base brush
 * and then rolls the parts back from their backups.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

#nullable enable

namespace DentalProcessors
{
    /*****************************************************************************************************
         * Selection for articulator teeth data only
         * Selection can be made by clicking or by select marking
         **************************************************************************************************/

    public partial class ArticulatorToothSelectionWithBrush : OcclusionsSelectionWithBrush
    {
        /// <summary>
        /// Values are 0, 1 and 2 in declaration order; the explicit int base fixes that mapping.
        /// </summary>
        public enum SelectionCompletenessMetaData : int { SELECTED_REGIONS = 0, SELECTED_ALL, SELECTED_NONE };
        private static string MeshBackupBeforeDeformationMetadataLabel = "MeshBackupBeforeDeformation";
        /// <summary>
        /// Read by OnMouseMoveOverObject: while it is SelectByTeeth, brush moves are not passed to
        /// the base class. It is set back to TrySelectStumpPart whenever click marking is disabled.
        /// </summary>
        private ClickSelectionMode mClickSelectionMode;

        /// <summary>
        /// Default occlusal directions along the Z axis, +Z for the upper jaw and -Z for the lower
        /// jaw.
        /// </summary>
        private Vec3 mDefaultOclusalVectorUpperJaw;
        private Vec3 mDefaultOclusalVectorLowerJaw;

        // --------------------------------------------
        public ArticulatorToothSelectionWithBrush(List<ToothPart?>? allPartsToModify, [MarshalAs(UnmanagedType.U1)] bool createDistanceToAntagonistTemporaryDisabledLock, int selectedPartsOnlyTextureChannel)
            : base(createDistanceToAntagonistTemporaryDisabledLock, selectedPartsOnlyTextureChannel)
        {
            mClickSelectionMode = ClickSelectionMode.TrySelectStumpPart;

            mDefaultOclusalVectorUpperJaw = new Vec3(0, 0, 1);
            mDefaultOclusalVectorLowerJaw = new Vec3(0, 0, -1);
            if (allPartsToModify != null)
            {
                foreach (ToothPart? tp in allPartsToModify)
                {
                    // Each part with a finite, non-zero AxisOcclusal overwrites the lower-jaw
                    // vector, so the last valid part in the list wins. The upper-jaw vector always
                    // keeps its default.
                    if (
                        !tp!.AxisOcclusal.isNaN_Or_Infinity &&
                        !tp!.AxisOcclusal.isZeroVector
                        )
                    {
                        mDefaultOclusalVectorLowerJaw = tp!.AxisOcclusal; // same for all tooth parts
                    }
                }
            }

            // Keeps this instance reachable up to this point, as the other instance members here
            // do before they return.
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool StoreOrRestoreTempValuesBackups(List<ToothPart?>? allPartsToModify, [MarshalAs(UnmanagedType.U1)] bool store)
        {
            // Instance overload that passes the channel held by the base class to the static
            // version.
            bool retVal = StoreOrRestoreTempValuesBackups(allPartsToModify, store, SelectedPartsOnlyTextureChannel);

            GC.KeepAlive(this);
            return retVal;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool StoreOrRestoreTempValuesBackups(List<ToothPart?>? allPartsToModify, [MarshalAs(UnmanagedType.U1)] bool store, int selectedPartsOnlyTextureChannel)
        {
            // A null list does nothing and reports failure.
            if (allPartsToModify == null)
            {
                return false;
            }
            // Only the restore path sets the result, so storing always returns false. Restoring
            // returns true if at least one part was rolled back.
            bool retVal = false;
            foreach (ToothPart? tp in allPartsToModify)
            {
                if (tp != null)
                {
                    if (store)
                    {
                        // The backup key must match the one used on restore below, or the standard
                        // rollback will find nothing.
                        StoreTempValuesBackup(tp, "ArticulatorToothSelectionWithBrushBackup");
                        BackupMarkingsToMetaDataPointList(tp);
                    }
                    else
                    {
                        // try standard rollback
                        bool ret = RestoreTempValuesBackup(tp, "ArticulatorToothSelectionWithBrushBackup");
                        // success?
                        if (!ret)
                        {
                            // back up markings stored by us?...
                            // also disables texture
                            ret = (RetVal.Ok == RestoreMeshMarkingsFromMetaDataPointList(tp, (FeatureLabel)OcclusionsSelectionWithBrush.GetBrushSelectionFeatureLabelMarker()));
                        }
                        // ORed per part, so a single failed part does not hide the success of the
                        // others.
                        retVal |= ret;
                    }
                }
            }

            return retVal;
        }

        // -----------------------------------------
        public void EnableMarkTeethByClick(List<ToothPart?>? allPartsToModify, Scene? scene, ClickSelectionMode clickSelectionMode)
        {
            // Both arguments must be non-null; otherwise the mode and handlers are left untouched.
            if (allPartsToModify != null &&
                scene != null
                )
            {
                this.mClickSelectionMode = clickSelectionMode;

                // Unsubscribing before subscribing keeps one handler per part even when this is
                // called twice. Delegate removal matches on the same target and method.
                foreach (ToothPart? tp in allPartsToModify)
                {
                    if (tp != null)
                    {
                        // always remove first
                        tp.OnMouseDownObject -= new OnMouseDownObjectEvent(this.OnOnMouseDownObject);
                        tp.OnMouseDownObject += new OnMouseDownObjectEvent(this.OnOnMouseDownObject);
                    }
                }

                scene.ShowBrushOnMeshes = false; // Hide brush

                GC.KeepAlive(this);
            }
        }

        // -----------------------------------------
        public void DisableMarkTeethByClick(List<ToothPart?>? allPartsToModify, Scene? scene)
        {
            if (allPartsToModify != null &&
                scene != null
                )
            {
                // Restores the default mode so that brush moves reach the base class again.
                this.mClickSelectionMode = ClickSelectionMode.TrySelectStumpPart;

                foreach (ToothPart? tp in allPartsToModify)
                {
                    if (tp != null)
                    {
                        tp.OnMouseDownObject -= new OnMouseDownObjectEvent(this.OnOnMouseDownObject);
                    }
                }

                scene.ShowBrushOnMeshes = true; // Show brush
                scene.BrushClipValue = 1.0f; // 1.0f is without clip plane

                GC.KeepAlive(this);
            }
        }

        // -----------------------------------------
        public override void DestroyBrush(List<ToothPart?>? allPartsToModify, Scene? scene)
        {
            if (allPartsToModify != null &&
                scene != null
                )
            {
                // Click handlers are removed before the base brush is destroyed. Afterwards, the
                // parts are rolled back from the backups taken by StoreOrRestoreTempValuesBackups
                // with store = true. The result of the rollback is not checked.
                DisableMarkTeethByClick(allPartsToModify, scene);
                base.DestroyBrush(allPartsToModify, scene);

                StoreOrRestoreTempValuesBackups(allPartsToModify, false, SelectedPartsOnlyTextureChannel);

                GC.KeepAlive(this);
            }
        }

        // -----------------------------------------
        public void ShowBrushOnMeshes(List<ToothPart?>? allPartsToModify, Scene? scene, [MarshalAs(UnmanagedType.U1)] bool show)
        {
            if (allPartsToModify != null &&
                scene != null
                )
            {
                // Hiding the brush also unhooks click marking. Showing it does not re-hook the
                // handlers; that needs EnableMarkTeethByClick.
                if (!show)
                {
                    DisableMarkTeethByClick(allPartsToModify, scene);
                }

                scene.ShowBrushOnMeshes = show;
                scene.BrushClipValue = 0.5f; // User cannot mark with this

                // Visible brush gives TrySelectStumpPart, hidden gives SelectByTeeth, which stops
                // OnMouseMoveOverObject from forwarding to the base brush.
                mClickSelectionMode = show == true ? ClickSelectionMode.TrySelectStumpPart : ClickSelectionMode.SelectByTeeth;
            }
        }

        // -----------------------------------------
        public void SelectToothParts(List<ToothPart?>? lst, [MarshalAs(UnmanagedType.U1)] bool select)
        {
            if (lst != null)
            {
                foreach (ToothPart? tp in lst)
                {
                    if (tp != null)
                    {
                        SelectToothPart(tp, select);
                    }
                }

                // Redraws once, after every part's weights and labels have been changed.
                OcclusionsSelectionWithBrush.RevisualizeAccordingDeformWeights(lst, SelectedPartsOnlyTextureChannel);

                GC.KeepAlive(this);
            }
        }

        // -----------------------------------------
        public static void SelectToothPart(ToothPart? tp, [MarshalAs(UnmanagedType.U1)] bool select)
        {
            if (tp != null)
            {
                // A selected part gets deformation weight 0 and the brush label passed first to
                // SetFeatureLabels. A deselected part gets weight 1 and the label passed second.
                // The whole part is changed at once, whatever a brush marked before.
                FeatureLabel fl = (FeatureLabel)OcclusionsSelectionWithBrush.GetBrushSelectionFeatureLabelMarker();
                if (!select)
                {
                    tp.ResetMeshDeformationWeights(1);
                    tp.SetFeatureLabels(FeatureLabel.FEATURE_NONE, fl);
                }
                else
                {
                    tp.ResetMeshDeformationWeights(0);
                    tp.SetFeatureLabels(fl, FeatureLabel.FEATURE_NONE);
                }
            }
        }

        // -----------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsCompletelyMarkedTooth(List<ToothPart?>? lst)
        {
            // A null or empty list counts as completely marked. Null entries are skipped, and the
            // first incompletely marked part returns false.
            if (lst != null && lst.Count > 0)
            {
                foreach (ToothPart? tp in lst)
                {
                    if (tp != null && !OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(tp)
                        )
                    {
                        return false;
                    }
                }
                return true;
            }
            return true;
        }

        // -----------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsCompletelyMarkedUpperOrLower(List<ToothPart?>? lst, [MarshalAs(UnmanagedType.U1)] bool upperElseLower)
        {
            // Unlike the method above, a null or empty list gives false here. Parts of the other
            // jaw, or with unknown IsUpper, are skipped.
            if (lst != null && lst.Count > 0)
            {
                foreach (ToothPart? tp in lst)
                {
                    if (tp != null && tp.Tooth.IsUpper != null && tp.Tooth.IsUpper == upperElseLower
                        )
                    {
                        if (!OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(tp))
                        {
                            return false; // check if single tooth part is selected
                        }
                    }
                }

                // If no part belongs to the requested jaw, nothing is checked and the result is
                // true. For example, a list holding only lower-jaw parts returns true for
                // upperElseLower = true.
                return true;
            }
            return false;
        }

        // -----------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsCompletelyMarkedUpperOrLower(List<ToothPart?>? lst)
        {
            // True when either jaw passes the check above. Because of the empty-jaw case, a
            // non-empty list with parts of only one jaw returns true through the other jaw.
            return IsCompletelyMarkedUpperOrLower(lst, true) || IsCompletelyMarkedUpperOrLower(lst, false);
        }

        // -----------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsBackupExists(List<ToothPart?>? allPartsToModify)
        {
            // True as soon as one part reports a backup through the single-part overload. A null
            // list gives false.
            if (allPartsToModify == null)
            {
                return false;
            }
            foreach (ToothPart? tp in allPartsToModify)
            {
                if (IsBackupExists(tp))
                {
                    return true;
                }
            }

            return false;
        }

        // -----------------------------------------
        public void setClickSelectionMode(ClickSelectionMode clickSelectionMode)
        {
            mClickSelectionMode = clickSelectionMode;
        }

        // -----------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool SetTextures(List<ToothPart?>? allPartsToModify, ref TextureModeBackup? textureModeBackup, int selectedPartsOnlyTextureChannel)
        {
            // With a null list the given backup is kept as it is and false is returned.
            if (allPartsToModify == null)
            {
                return false;
            }

            // Any previous texture backup is disposed and cleared before the parts are rolled
            // back.
            if (textureModeBackup != null)
            {
                textureModeBackup.Dispose();
            }
            textureModeBackup = null;

            bool ret = StoreOrRestoreTempValuesBackups(allPartsToModify, false, selectedPartsOnlyTextureChannel);
            // A new TextureModeBackup is made, and the textures applied, only when the rollback
            // restored at least one part. Otherwise the reference stays null.
            if (ret)
            {
                textureModeBackup = new TextureModeBackup(allPartsToModify, selectedPartsOnlyTextureChannel);
                OcclusionsSelectionWithBrush.SetTextures(allPartsToModify, selectedPartsOnlyTextureChannel);
            }
            return ret;
        }

        // -----------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetTextures(List<ToothPart?>? allPartsToModify, ref TextureModeBackup? textureModeBackup)
        {
            bool retVal = SetTextures(allPartsToModify, ref textureModeBackup, SelectedPartsOnlyTextureChannel);

            GC.KeepAlive(this);
            return retVal;
        }

        // -----------------------------------------
        public static void RemoveTextures(List<ToothPart?>? allPartsToModify, ref TextureModeBackup? textureModeBackup, int selectedPartsOnlyTextureChannel)
        {
            // Does nothing unless a texture backup exists, so it pairs with a successful
            // SetTextures. The backup is disposed and the caller's reference is cleared.
            if (allPartsToModify != null && textureModeBackup != null)
            {
                OcclusionsSelectionWithBrush.RemoveTextures(allPartsToModify, selectedPartsOnlyTextureChannel);

                if (textureModeBackup != null)
                {
                    textureModeBackup.Dispose();
                }
                textureModeBackup = null;
            }
        }

        // -----------------------------------------
        public void RemoveTextures(List<ToothPart?>? allPartsToModify, ref TextureModeBackup? textureModeBackup)
        {
            // Same steps as the static overload, using the channel held by this instance.
            int selectedPartsOnlyTextureChannel = SelectedPartsOnlyTextureChannel;
            if (allPartsToModify != null && textureModeBackup != null)
            {
                OcclusionsSelectionWithBrush.RemoveTextures(allPartsToModify, selectedPartsOnlyTextureChannel);

                if (textureModeBackup != null)
                {
                    textureModeBackup.Dispose();
                }
                textureModeBackup = null;
            }
            GC.KeepAlive(this);
        }

        //------------------------------------------------------------------------------------
        public static void UseModel(List<ToothPart?>? allPartsToModify, [MarshalAs(UnmanagedType.U1)] bool useElseNot, int selectedPartsOnlyTextureChannel, [MarshalAs(UnmanagedType.U1)] bool turnOnOnlyIfBackupExists)
        {
            if (allPartsToModify != null)
            {
                // Collects each part once whose PartType is in ModelBuilderResults. When
                // turnOnOnlyIfBackupExists is set, the part must also have a backup. Only
                // collected parts get FreeformingAllowed changed, and only they take part in the
                // steps below.
                List<ToothPart?> lst = new List<ToothPart?>();
                foreach (ToothPart? tp in allPartsToModify)
                {
                    if (ToothPartTypeCollection.ModelBuilderResults.Contains(tp!.PartType) && !lst.Contains(tp))
                    {
                        if (!turnOnOnlyIfBackupExists || IsBackupExists(tp))
                        {
                            lst.Add(tp);
                            tp.FreeformingAllowed = useElseNot;
                        }
                    }
                }

                if (useElseNot)
                {
                    // If the selected-only textures are already active on these parts, they are
                    // left as they are.
                    bool isSelectedButtonPressedOnly = OcclusionsSelectionWithBrush.AreHereActiveTextures(lst, selectedPartsOnlyTextureChannel);
                    if (!isSelectedButtonPressedOnly)
                    {
                        // Otherwise textures are applied, every part is deselected (weight 1) and
                        // then rolled back from its backup, so any stored marking wins over the
                        // reset. The parts are then redrawn from the resulting weights.
                        OcclusionsSelectionWithBrush.SetTextures(lst, selectedPartsOnlyTextureChannel);
                        foreach (ToothPart? tp in lst)
                        {
                            SelectToothPart(tp, false);
                        }
                        StoreOrRestoreTempValuesBackups(lst, false, selectedPartsOnlyTextureChannel);
                        OcclusionsSelectionWithBrush.RevisualizeAccordingDeformWeights(lst, selectedPartsOnlyTextureChannel);
                    }
                }
                else
                {
                    // Turning the model off removes the textures and deselects the parts without
                    // restoring backups.
                    OcclusionsSelectionWithBrush.RemoveTextures(lst, selectedPartsOnlyTextureChannel);
                    foreach (ToothPart? tp in lst)
                    {
                        SelectToothPart(tp, false);
                    }
                }
            }
        }

        // -----------------------------------------
        protected override void OnMouseMoveOverObject(ViewerMouseEventArgs? argsMayBeNull)
        {
            // Brush moves reach the base class only for objects with FreeformingAllowed, which
            // UseModel sets, and only outside SelectByTeeth mode.
            if (argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
            {
                if (!argsMayBeNull.ViewerObject.FreeformingAllowed)
                {
                    GC.KeepAlive(this);
                    return;
                }

                if (mClickSelectionMode != ClickSelectionMode.SelectByTeeth)
                {
                    base.OnMouseMoveOverObject(argsMayBeNull);
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        // -----------------------------------------
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // No resources of this class are released; both branches pass the disposing flag on to
            // the base class inside finally.
            if (disposing)
            {
                try
                {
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
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
