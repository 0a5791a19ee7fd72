/*
 * Screw-hole editing interface for a tooth. It builds on the abutment edit base using the tooth's
 * ScrewHole part, snaps that part to a tooth surface and reports the axis the hole is oriented
 * along. CurrentSnapPart chooses the surface part from the parts present, their processor history
 * and the prefer-reduced flag. That flag can be switched on by the constructor, by the property
 * setter and by the getter itself. The axis comes from the screw channel axis when it is usable,
 * otherwise from the crown's occlusal axis. After a screw angulation change,
 * DoesScrewHoleEditInterfaceNeedUpdateAfterScrewAngulationChange detects the mismatch and
 * ReupdateAfterAngulationShape reloads the mesh, re-snaps it and restores the visibility.
 */
using System;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using Config = DentalData.Config;

namespace DentalProcessors
{
    [Serializable]
    public partial class ScrewHoleEditInterface : AbutmentEditInterfaceBase
    {
        /// <summary>
        /// Passes the tooth's current ScrewHole part to the base so editing starts from that mesh.
        /// </summary>
        public ScrewHoleEditInterface(Scene sc, Tooth t)
            : base(sc, t, ToothPartType.ScrewHole, t[ToothPartType.ScrewHole])
        {
            // If any setup step throws, the partly built interface is disposed before the
            // exception is rethrown, so its resources are released and the caller never receives
            // it.
            try
            {
                UseEmergenceEditInterface = false;
                // Starts from the default of false; the construction parameter below can only
                // switch the preference on, never off.
                _PreferSnapToReducedParts = PreferSnapToReducedParts_Default;
                // A NaN result is skipped. Otherwise the value is truncated to int and only 1 or
                // -1 enables the preference: 1.7 becomes 1 and enables it, while 0.5 becomes 0 and
                // leaves it off.
                var n = t.GetConstructionParam(ConstructionParam.ReverseMergePartsDirection, false);
                if (!double.IsNaN(n))
                {
                    int snapUp = (int)n;
                    if (Math.Abs(snapUp) == 1)
                    {
                        _PreferSnapToReducedParts = true;
                    }
                }

                // Snapping is switched on before the first snap update runs, so that update
                // already uses the preference settled above.
                SetSnapToSurfaceAll(true);
                UpdateSnapToSurface();
            }
            catch
            {
                this.Dispose(true);
                throw;
            }
        }

        #region AbutmentEditInterfaceBase overrides

        /// <summary>
        /// Returns NaN without a tooth, or when the tooth has neither an anatomic nor a reduced
        /// crown, even if a screw channel axis exists.
        /// </summary>
        public override Vec3 GetAxisO()
        {
            Tooth t = this.Tooth;
            if (t == null) return Vec3.NaN;

            ToothPart occlusionPart = t[ToothPartType.AnatomicCrown];
            if (occlusionPart == null)
            {
                occlusionPart = t[ToothPartType.ReducedCrown];
                if (occlusionPart == null) return Vec3.NaN;
            }

            {

                // A finite, non-zero screw channel axis wins. Otherwise the occlusal axis of the
                // anatomic crown is used, or that of the reduced crown when no anatomic crown
                // exists.
                Vec3 rotationAxis = AbutmentBottomProcessor.GetOrCreateScrewChannelAxis(t);
                if (!rotationAxis.isNaN_Or_Infinity && !rotationAxis.isZeroVector) return rotationAxis;

                Vec3 axisOcclusal = occlusionPart.AxisOcclusal;
                return axisOcclusal;

            }

        }



        #endregion


        #region Prefer snap to reduced parts

        private bool _PreferSnapToReducedParts;
        /// <summary>
        /// Decides whether reduced parts are preferred over anatomic parts when snapping to the surface.
        /// </summary>
        public bool PreferSnapToReducedParts
        {
            get
            {
                return _PreferSnapToReducedParts;
            }
            set
            {
                // Re-snapping happens only on an actual change, so assigning the current value
                // does no work.
                if (_PreferSnapToReducedParts != value)
                {
                    _PreferSnapToReducedParts = value;
                    UpdateSnapToSurface();
                }
            }
        }

        /// <summary>
        /// Value the constructor starts from before the construction parameter is considered.
        /// </summary>
        public static bool PreferSnapToReducedParts_Default
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Internal member that is used to select parts to snap to the direction that the user wants
        /// </summary>
        public ToothPart CurrentSnapPart
        {
            get
            {
                // A dominant snap part with triangles always wins and also turns the
                // prefer-reduced flag on for all later calls; an empty dominant part is ignored.
                ToothPart solidPart = Tooth[ToothPartType.ToothPartUseSnapToSurfaceDominantOverWaxup];//Dominant
                if (solidPart != null && solidPart.TriangleCount > 0)
                {
                    _PreferSnapToReducedParts = true;
                    return solidPart;
                }

                // Any negative ReverseMergePartsDirection, for example -2, also forces the flag
                // on. A NaN parameter compares false and has no effect.
                if (!_PreferSnapToReducedParts && Tooth.GetConstructionParam(ConstructionParam.ReverseMergePartsDirection, false) < 0)
                {
                    _PreferSnapToReducedParts = true; // backward compatibility
                }

                // The special routing below applies only when a zircon-optimized or
                // complete-contour waxup exists and merging produced the anatomic tooth model,
                // either directly or through the preparation margin.
                ToothPartTypeCollection waxTypes = new ToothPartTypeCollection(ToothPartType.ZirconOptimizedWaxup, ToothPartType.CompleteContourWaxup);
                ToothPart wax = Tooth.GetPartByType(waxTypes); // zirkonoptimiert or complete profile

                if (wax != null)
                {
                    ToothPart anatomic = Tooth[ToothPartType.AnatomicToothModel];
                    if (anatomic != null)
                    {
                        if (anatomic.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) || (Tooth[ToothPartType.PreparationMargin] != null
                             && Tooth[ToothPartType.PreparationMargin].GetProcessorsUsed(typeof(MergePartsToWaxupProcessor))))
                        {
                            ToothPartTypeCollection parameterizedType = new ToothPartTypeCollection(ToothPartType.EmergenceMeshModel, ToothPartType.FinalizeMeshModel);
                            ToothPart emergence = Tooth.GetPartByType(parameterizedType);
                            ToothPart part4 = Tooth[ToothPartType.ReducedToothModel];
                            // With an emergence or finalize mesh present: prefer-reduced picks the
                            // reduced tooth model; otherwise the config switch picks the waxup
                            // itself; otherwise the anatomic tooth model is used.
                            if (emergence != null)
                            {
                                if (part4 != null)
                                {
                                    if (_PreferSnapToReducedParts)
                                    {
                                        return part4;
                                    }
                                    else if (Config.ApplicationSettings.VirtualWaxupScrewChannelDesignOfWaxupGeneratedFromReducedToothModelsSnapsAnatomicToAnatomicToothModels)
                                    {
                                        return wax;
                                    }
                                    else
                                    {
                                    return anatomic;
                                    }
                                }
                                else
                                {
                                    // No reduced tooth model exists here, so the anatomic model is
                                    // returned even when reduced parts are preferred.
                                    if (_PreferSnapToReducedParts)
                                    {
                                        return anatomic;
                                    }
                                    else if (Config.ApplicationSettings.VirtualWaxupScrewChannelDesignOfWaxupGeneratedFromReducedToothModelsSnapsAnatomicToAnatomicToothModels)
                                    {
                                        return wax;
                                    }
                                    else
                                    {
                                        return anatomic;
                                    }
                                }
                            }
                            else if (part4 != null)
                            {
                                // Without an emergence part the config switch is not consulted:
                                // the reduced model is used when preferred, the anatomic model
                                // otherwise.
                                if (_PreferSnapToReducedParts)
                                {
                                    return part4;
                                }
                                else
                                {
                                return anatomic;
                                }
                            }
                            else
                            {
                                return anatomic;
                            }
                        }
                    }
                }
                // In the general case the collection ordered for the preferred kind is tried
                // first. If it finds nothing, reduced parts and then anatomic parts are tried, so
                // a reduced part can still be returned with the preference off. Null results only
                // when both collections find nothing.
                if (_PreferSnapToReducedParts)
                {
                    solidPart = Tooth.GetPartByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst);
                }
                else
                {
                    solidPart = Tooth.GetPartByType(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                }
                ToothPart retVal = solidPart;
                if (solidPart == null)
                {
                    // fallback to all reduced tooth parts
                    retVal = Tooth.GetPartByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst);
                    if (retVal == null)
                    {
                        // fallback to all anotmic tooth parts
                        retVal = Tooth.GetPartByType(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                    }
                }
                return retVal;
            }
        }

        #endregion

        #region reinitliaze with snap labels, which are discarded by a reconstruction vertex labels, so do it after.

        /// <summary>
        /// reCreate from given toothpart meshes
        /// </summary>
        public override void ReInitialize(ToothPart reloadFromThisPart)
        {
            // Nothing happens without a tooth. After the base reloads from the given part, the
            // screw channel material is applied and opacity is set to 0, so a caller that needs
            // the hole visible must restore opacity afterwards.
            if (this.Tooth != null)
            {
                base.ReInitialize(reloadFromThisPart);

                RenderMaterial material = Config.ColorParams.GetRenderMaterial("AbutmentScrewChannel");

                RenderMaterial = material;
                Opacity = 0.0;
            }
        }

        #endregion

        #region AbutmentEditInterface Swap

        /// <summary>
        /// a heuristic to evaluate if the screw hole axis differs from the screw channel axis of the tooth.
        /// </summary>
        public bool DoesScrewHoleEditInterfaceNeedUpdateAfterScrewAngulationChange
        {
            get
            {
                // Returns true only when the interface has triangles and the tooth's screw channel
                // axis is finite and non-zero, and its own occlusal axis is either invalid or
                // farther than 1e-4 from that axis per distanceTo. For example, an axis off by
                // 0.001 in one component reports true.
                var abutment = Tooth;
                if (abutment != null && TriangleCount != 0)
                {
                    Vec3 rotationAxis = AbutmentBottomProcessor.GetOrCreateScrewChannelAxis(abutment);
                    Vec3 screwHoleNeededAxis = this.AxisOcclusal;
                    if (!rotationAxis.isNaN_Or_Infinity && !rotationAxis.isZeroVector)
                    {
                        if (screwHoleNeededAxis.isNaN_Or_Infinity || screwHoleNeededAxis.isZeroVector)
                        {
                            return true;
                        }
                        if (screwHoleNeededAxis.distanceTo(rotationAxis) > 1e-4) return true;
                    }

                }
                return false;
            }
        }

        /// <summary>
        /// reinitializes the screw hole and updates its snap to the surface, keeping the current visibility
        /// </summary>
        public void ReupdateAfterAngulationShape()
        {
            // Saves the signed opacity before ReInitialize sets it to 0, and restores it last so
            // the visibility survives the reload.
            double smooth = this.OpacitySignedWithVisibility;
            UseEmergenceEditInterface = false;
            // Reloads from its own part first and re-snaps afterwards, because the reconstruction
            // discards the snap labels.
            this.ReInitialize(this);
            UpdateSnapToSurface();
            this.OpacitySignedWithVisibility = smooth;
        }

        #endregion

        /// <summary>
        /// Parameterless form called by the constructor, the PreferSnapToReducedParts setter and
        /// ReupdateAfterAngulationShape; it always passes true.
        /// </summary>
        public void UpdateSnapToSurface()
        {
            UpdateSnapToSurface(true);
        }
    }
}
