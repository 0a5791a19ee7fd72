using System;
using System.Drawing;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// groupes common objects needed for editing insertion directions Axis together
    /// </summary>
    public abstract class InsertionDirectionEditor : IAngleEditToothPartCreator
    {
        
        private bool m_colorizeProblematicInsertion = false;
        private bool m_unobstructedViewDuringCameraMovement = false;
        private bool m_showSecondaryArrows = false;
        private Color m_editAxisColor;
        private int m_numberOfAxisDestroyedByOtherCreator;

        protected static System.Drawing.Color OcclusalAxisColor = System.Drawing.Color.Blue;
        protected static System.Drawing.Color ToothAxisColor = System.Drawing.Color.White;

        protected ToothPartTypeCollection VisibilityTypes;
        protected float InsertionDirectionAxisLength = 12f;

        private IAngleEditToothPartCreator _creator;

        #region Properties

        public bool ColorizeProblematicInsertion
        {
            get
            {
                return m_colorizeProblematicInsertion;
            }
            set
            {
                m_colorizeProblematicInsertion = value;
            }
        }

        public bool UnobstructedViewDuringCameraMovement
        {
            get
            {
                return m_unobstructedViewDuringCameraMovement;
            }
            set
            {
                m_unobstructedViewDuringCameraMovement = value;
            }
        }

        /// <summary>
        /// Gets/Sets whether additional arrows are shown throughout the full lengths of the axles
        /// </summary>
        public bool ShowSecondaryArrows
        {
            get
            {
                return m_showSecondaryArrows;
            }
            set
            {
                m_showSecondaryArrows = value;
            }
        }

        /// <summary>
        ///  Gets/Sets the color of the non-interactive part of the axle
        /// </summary>
        public Color EditAxisColor
        {
            get
            {
                return m_editAxisColor;
            }
            set
            {
                m_editAxisColor = value;
            }
        }

        /// <summary>
        /// Gets/Sets the number of axes created by the current creator
        /// and destroyed by another creator
        /// </summary>
        public int AngleEditToothPartsDestroyedByOtherCreator
        {
            get
            {
                return m_numberOfAxisDestroyedByOtherCreator;
            }
            set
            {
                m_numberOfAxisDestroyedByOtherCreator = value;
            }
        }


        protected IAngleEditToothPartCreator Creator
        {
            get
            {
                // A null creator falls back to this instance, so "_creator ?? this" is the
                // identity used to tell whether this editor owns an axis part.
                return _creator ?? this;
            }
            set
            {
                _creator = value;
            }
        }
        #endregion

        /// <summary>
        /// Creates a new instance of the object.
        /// </summary>
        /// <param name="creator">The creator.</param>
        protected InsertionDirectionEditor(IAngleEditToothPartCreator creator, ToothPartTypeCollection visibilityTypes)
        {
            // The count of parts destroyed by other creators starts at zero for every new editor.
            m_numberOfAxisDestroyedByOtherCreator = 0;
            _creator = creator;
            VisibilityTypes = visibilityTypes;
        }

        #region Edit Session methods
        /// <overloads>
        /// <summary>
        /// Updates the InsertionEditAxis in the Session
        /// </summary>
        /// <remarks>
        /// There are various ways to update the InsertionEditAxis.
        /// Additionally, the InsertionDirection of the Tooth is also
        /// updated at the same time.
        /// </remarks>
        /// </overloads>

        /// <summary>
        /// Updates an edit session
        /// </summary>
        /// <param name="teeth">Teeth on which axles of _creator will be updated</param>
        public void UpdateInsertionEditSession(List<Tooth> teeth)
        {
            if (teeth != null)
            {
                foreach (Tooth teeth_loopVariable in teeth)
                {
                    Tooth t = teeth_loopVariable;
                    foreach (AngleEditToothPart at in t.GetAllPartsByType(ToothPartType.InsertionAxis))
                    {
                        if (at != null)
                        {
                            // Only parts whose creator is this editor's identity are updated. Axes
                            // owned by other editors on the same tooth are left unchanged.
                            if (object.ReferenceEquals(at.Creator, _creator ?? this))
                            {
                                at.UpdateReferenceAxis();
                                // For an aggregate, the edit axis is recomputed from its
                                // reference. For a non-aggregate with colouring enabled, only the
                                // colour is refreshed to match the tooth's current insertion risk.
                                if (at.IsAggregate)
                                {
                                    at.UpdateEditAxis();
                                }
                                else if (m_colorizeProblematicInsertion)
                                {
                                    // The colour depends on whether the whole tooth has a
                                    // problematic insertion, not on this axis alone.
                                    at.EditAxis.AxisColor = InsertionDirectionProcessor.GetInsertionColor(InsertionDirectionProcessor.HasProblematicInsertion(t));
                                }
                                at.FinalizeEditionAction();
                            }
                        }
                    }
                    // The axis view is refreshed for every tooth in the list, even when none of
                    // its axes belong to this editor.
                    t.UpdateAxisVisualization();
                }
            }
            // GC.KeepAlive keeps this instance reachable until the end of the method, so it cannot
            // be collected while the parts it owns are still being worked on.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Ends the current edit session
        /// </summary>
        /// <param name="t">Tooth to be edited</param>
        /// <param name="onlyFinishOwnSession">Indicates if only our edit sessions (otherwise all) should be finished</param>
        private void FinishInsertionEditSession(Tooth t, bool onlyFinishOwnSession)
        {
            if (t != null)
            {
                foreach (AngleEditToothPart at in t.GetAllPartsByType(ToothPartType.InsertionAxis))
                {
                    if (at != null)
                    {
                        IAngleEditToothPartCreator creatorUnderTest = at.Creator;
                        if (creatorUnderTest != null)
                        {
                            // When onlyFinishOwnSession is false, every insertion axis on the
                            // tooth is destroyed, whatever its owner. Parts with a null creator
                            // are always skipped.
                            if (object.ReferenceEquals(creatorUnderTest, _creator ?? this) || !onlyFinishOwnSession)
                            {
                                // Destroy is called on the part's own creator, not on this editor,
                                // and this editor is passed as the source. The owning creator then
                                // counts the removal as done by another creator whenever the
                                // source differs from its own identity.
                                creatorUnderTest.Destroy(at, _creator ?? this);
                            }
                        }
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Finishes the ongoing edit
        /// </summary>
        /// <param name="teeth">Teeth on which axles of _creator will be edited</param>
        /// <param name="onlyFinishOwnSession">Indicates if only our edit sessions (otherwise all) should be finished</param>
        public virtual void FinishInsertionEditSession(List<Tooth> teeth, bool onlyFinishOwnSession)
        {
            foreach (Tooth teeth_loopVariable in teeth)
            {
                Tooth t = teeth_loopVariable;
                FinishInsertionEditSession(t, onlyFinishOwnSession);
            }
        }
        #endregion

        /// <summary>
        /// Handles destruction of an InsertionDirectionEditSession
        /// </summary>
        /// <param name="partToDestroy">The part to destroy.</param>
        /// <param name="sourceCreator">The source creator.</param>
        public virtual void Destroy(AngleEditToothPart partToDestroy, IAngleEditToothPartCreator sourceCreator)
        {
            if (partToDestroy != null)
            {
                bool isDestroyedByOtherCreator;
                if (!ReferenceEquals(sourceCreator, _creator ?? this))
                {
                    isDestroyedByOtherCreator = true;
                    // This counter only ever goes up here. It counts parts this creator made that
                    // were removed at another creator's request, and the property setter is the
                    // only way to reset it.
                    m_numberOfAxisDestroyedByOtherCreator += 1;
                }
                else
                {
                    isDestroyedByOtherCreator = false;
                }
                // The part is unhooked from the processor's finished handler before it is removed,
                // so a removed part can no longer report finished edit actions.
                partToDestroy.AngleEditActionFinishedEvent -= InsertionDirectionProcessor.OnDirectionEditActionFinished;
                RemoveFromTooth(partToDestroy, isDestroyedByOtherCreator);
            }
        }

        #region Helper methods

        /// <summary>
        /// Converts ArrayList of Tooth to ArrayList of ToothParts
        /// which either they directly contain or it is an aggregate of
        /// relevant visibilityType.
        /// </summary>
        /// <param name="teeth">Teeth to be converted</param>
        /// <returns>A list of ToothParts that contains its VisibilityType</returns>
        protected abstract List<ToothPart> ConvertToVisibilityParts(List<Tooth> teeth);

        /// <summary>
        /// Inserts an editable InsertionAxis to a Viewer spanning between the base of the tooth chain
        /// and the estimated angle tooth part position
        /// </summary>
        /// <param name="t">Base tooth (what is technically the chain should reflect 
        /// if part of a chain)</param>
        /// <param name="editAxis"></param>
        /// <param name="referenceAxis">Insertion axis representing the upper end of the InsertionAxis</param>
        /// <param name="isEditable">true if the edit axis should be edited</param>
        /// <param name="isShowingAngleNumbers">true if the numbers should be shown on screen</param>
        /// <returns>Axis that was added to the viewer.</returns>
        protected AngleEditToothPart StartInsertionEditSession
            (Tooth t, AxisEditInfo3D editAxis, AxisInfo3D referenceAxis, bool isEditable, bool isShowingAngleNumbers)
        {
            AngleEditToothPart result = null;
            // A null tooth, or a tooth without a bottom part, yields null and adds nothing.
            if (t == null) return result; // no part no fun

            ToothPart asbn = InsertionDirectionProcessor.GetBottomFrom(t);
            if (asbn == null) // no asbn no fun
            {
                GC.KeepAlive(this);
                return result;
            }
            // Determining view for infinite protupsion axis
            var isInDangerlyBadInsertion = InsertionDirectionProcessor.HasProblematicInsertion(t);
            // For a problematic insertion, the view zooms out until the bottom part is fully
            // visible and redraws at once, so that the long axis line can be seen before the part
            // is added.
            if (isInDangerlyBadInsertion) // DangerlyBadInsertion?
            {
                // zoom out to see infinite line
                asbn.ZoomOutUntilCompletelyVisible();
                asbn.Scene.EnforceDrawNow();
            }

            // Create InsertionAxis GameObject
            // we need to connect the AB and Reference axes
            if (referenceAxis != null && editAxis != null)
            {
                bool isInteractable;
                bool hasSameSourceAxis = editAxis.HasSameSource(referenceAxis);
                if (!hasSameSourceAxis)
                {
                    if (m_colorizeProblematicInsertion)
                    {
                        editAxis.AxisColor = InsertionDirectionProcessor.GetInsertionColor(isInDangerlyBadInsertion);
                    }
                    else
                    {
                        editAxis.AxisColor = m_editAxisColor;
                    }
                }
                else
                {
                    editAxis.AxisColor = ToothAxisColor;
                }
                // The initial plane normal is the normalised cross product of the edit axis and
                // the negated reference axis. For example, edit (1,0,0) and reference (0,1,0) give
                // (1,0,0)×(0,-1,0) = (0,0,-1).
                editAxis.InitialPlaneNormal = (editAxis.AxisScaled.Cross(-referenceAxis.AxisScaled)).GetNormalized();
                if (hasSameSourceAxis)
                {
                    // An edit axis with the same source as its reference keeps its initial colour,
                    // which is the tooth-axis white set above.
                    editAxis.IsKeepingInitialColor = true;
                }

                // An axis is interactive only when the caller asks for editing and it has a
                // different source from its reference. An axis sharing its source always stays
                // fixed.
                if (isEditable && !hasSameSourceAxis)
                {
                    editAxis.IsInteractable = true;
                }
                else
                {
                    editAxis.IsInteractable = false;
                }

                editAxis.IsDrawingAngleNumber = isShowingAngleNumbers;

                // The flag passed to the part constructor comes from the unobstructed-view
                // setting, not from whether the edit axis can be edited.
                isInteractable = m_unobstructedViewDuringCameraMovement;

                // and add it to the base tooth part
                result = new AngleEditToothPart(_creator ?? this, asbn.Scene, editAxis, referenceAxis, isInteractable);
                // The part subscribes to the processor's finished handler here. Destroy removes
                // that subscription again.
                result.AngleEditActionFinishedEvent += InsertionDirectionProcessor.OnDirectionEditActionFinished;
                result.IsAddedToViewer = true;
                result.Visible = true;
                t.AddPart(result);
            }
            if (result != null)
            {
                result.UpdateShortName();
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Determines insertionAngle position of a tooth and returns it
        /// </summary>
        /// <remarks>There are currently two options:
        /// 1. A non-aggregate InsertionAxis is defined, which gives us this point
        /// 2. Center of occlusal surface is returned</remarks>
        /// <param name="t">Tooth being evaluated for insertion visible position</param>
        /// <returns>3D position of the insertion visible position</returns>
        protected Vec3 DetermineAngleToothPartPosition(Tooth t)
        {
            Vec3 result = Vec3.NaN;
            //Loop through, if we find any InsertionAxis which are not from aggregate teeth,
            //we will use the estimate from that plane:
            foreach (AngleEditToothPart atp in
                t.GetAllPartsByType(ToothPartType.InsertionAxis))
            {
                if (atp != null)
                {
                    // If there are several non-aggregate axes, the last one enumerated decides the
                    // position. Aggregate axes are never used for it.
                    if (!atp.IsAggregate)
                        result = atp.Origin;
                }
            }

            //No existing TA-InsertionAngle position was found, determine a new one from the surface area and opposition tooth:
            if (result == Vec3.NaN)
            {
                ToothPart tp = InsertionDirectionProcessor.GetBottomFrom(t);
                // When the tooth has no bottom part, NaN is returned instead of a position.
                Vec3 position = tp == null ? result : tp.GetCenter();
                GC.KeepAlive(this);
                return position;
            }
            else
            {
                GC.KeepAlive(this);
                return result;
            }
        }

        #endregion

        #region Finishing Methods

        /// <summary>
        /// Removes from tooth
        /// </summary>
        /// <param name="partToRemove">The part to remove.</param>
        /// <param name="isDestroyedByOtherCreator">true if this object was destroyed by creator different than the one returned by Creator;
        /// otherwise, false.</param>
        protected virtual void RemoveFromTooth(AngleEditToothPart partToRemove, bool isDestroyedByOtherCreator)
        {
            // An aggregate part belongs to each of its source teeth, so it is removed from all of
            // them. A non-aggregate part is removed only from its own tooth.
            if (partToRemove.IsAggregate)
            {
                foreach (Tooth indirectTooth in partToRemove.EditAxis.SourceTeeth)
                {
                    indirectTooth.RemovePart(partToRemove);
                }
            }
            else
            {
                partToRemove.Tooth.RemovePart(partToRemove);
            }
            GC.KeepAlive(this);
        }
        #endregion

    }
}
