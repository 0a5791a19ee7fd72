/*
 * Base for insertion-direction editors that attach angle-edit parts to teeth in the 3D scene, each
 * part pairing an editable axis with a reference axis. The subclasses build the axes and call
 * StartInsertionEditSession for each tooth. UpdateInsertionEditSession later refreshes the parts
 * this editor owns, and FinishInsertionEditSession removes parts through each part's own creator.
 * Ownership is decided by reference against the injected creator, or against this editor when none
 * was given, so several editors can share teeth without removing each other's parts unless asked
 * to. The display flags are read when parts are created, and the colour flag is read again on
 * update.
 */
namespace DentalProcessors
{
    #region

    using System.Collections.Generic;
    using System.Drawing;
    using DentalBaseDotNet;
    using DentalData;

    #endregion

    public abstract class InsertionDirectionEditor : IAngleEditToothPartCreator
    {
        protected static Color OcclusalAxisColor = Color.Blue;
        protected static Color ToothAxisColor = Color.White;
        private bool _colorizeProblematicInsertion;
        private IAngleEditToothPartCreator _creator;
        private bool _unobstructedViewDuringCameraMovement;
        private bool _showSecondaryArrows;
        private Color _editAxisColor;
        private bool _fadeAngleTextOnMouseOver;
        /// <summary>
        /// Incremented in Destroy for each part whose destroy request came from a different
        /// creator. Only the constructor and the public setter reset it.
        /// </summary>
        private int _angleEditToothPartsDestroyedByOtherCreator;

        /// <summary>
        /// The abutment editor passes the negated value, -12 by default, to its axis factories.
        /// </summary>
        protected float InsertionDirectionAxisLength = 12f;

        /// <summary>
        /// Part-type filter that picks each tooth's visibility part. Teeth with no matching part
        /// are skipped when axes are built.
        /// </summary>
        protected ToothPartTypeCollection VisibilityTypes;

        /// <summary>
        /// A null creator is allowed. Ownership checks and new parts then use this editor itself as
        /// the creator.
        /// </summary>
        protected InsertionDirectionEditor(
            IAngleEditToothPartCreator creator,
            ToothPartTypeCollection visibilityTypes)
        {
            _angleEditToothPartsDestroyedByOtherCreator = 0;
            _creator = creator;
            VisibilityTypes = visibilityTypes;
        }

        public bool ColorizeProblematicInsertion
        {
            get => _colorizeProblematicInsertion;
            set => _colorizeProblematicInsertion = value;
        }

        public bool UnobstructedViewDuringCameraMovement
        {
            get => _unobstructedViewDuringCameraMovement;
            set => _unobstructedViewDuringCameraMovement = value;
        }

        public bool ShowSecondaryArrows
        {
            get => _showSecondaryArrows;
            set => _showSecondaryArrows = value;
        }

        public Color EditAxisColor
        {
            get => _editAxisColor;
            set => _editAxisColor = value;
        }

        public bool FadeAngleTextOnMouseOver
        {
            get => _fadeAngleTextOnMouseOver;
            set => _fadeAngleTextOnMouseOver = value;
        }

        public int AngleEditToothPartsDestroyedByOtherCreator
        {
            get => _angleEditToothPartsDestroyedByOtherCreator;
            set => _angleEditToothPartsDestroyedByOtherCreator = value;
        }

        protected abstract List<ToothPart> ConvertToVisibilityParts(
            List<Tooth> teeth);

        /// <summary>
        /// Refreshes only parts whose creator is this editor's owner. The reference axis is always
        /// refreshed, the edit axis only on aggregate parts, and single-tooth parts get the problem
        /// colour when colouring is on. Every tooth's axis visualization is refreshed even if the
        /// tooth holds no part of its own. A null list does nothing.
        /// </summary>
        public void UpdateInsertionEditSession(
            List<Tooth> teeth)
        {
            AngleEditToothPart editToothPart;
            if (teeth != null)
            {
                foreach (var tooth in teeth)
                {
                    foreach (var tpart in tooth.GetAllPartsByType(ToothPartType.AngleEditToothPart))
                    {
                        editToothPart = (AngleEditToothPart)tpart;
                        if (editToothPart != null && ReferenceEquals(editToothPart.Creator, _creator ?? (IAngleEditToothPartCreator)this))
                        {
                            editToothPart.UpdateReferenceAxis();
                            if (editToothPart.IsAggregate)
                            {
                                editToothPart.UpdateEditAxis();
                            }
                            else if (_colorizeProblematicInsertion)
                            {
                                editToothPart.EditAxis.AxisColor =
                                    InsertionDirectionProcessor.GetInsertionColor(InsertionDirectionProcessor.HasProblematicInsertion(tooth));
                            }

                            // Runs for every owned part, aggregate or not, after its axes have
                            // been refreshed.
                            editToothPart.FinalizeEditionAction();
                        }
                    }

                    tooth.UpdateAxisVisualization();
                }
            }
        }

        /// <summary>
        /// Asks each angle-edit part's own creator to destroy it, passing this editor's owner as
        /// the source so the creator can tell foreign requests apart. With onlyFinishOwnSession
        /// false, parts of other creators are destroyed too. Parts without a creator stay on the
        /// tooth.
        /// </summary>
        private void FinishInsertionEditSession(
            Tooth t,
            bool onlyFinishOwnSession)
        {
            if (t != null)
            {
                foreach (var tpart in t.GetAllPartsByType(ToothPartType.AngleEditToothPart))
                {
                    var editToothPart = (AngleEditToothPart)tpart;
                    if (editToothPart != null)
                    {
                        IAngleEditToothPartCreator creator = editToothPart.Creator;
                        if (creator != null)
                        {
                            if (ReferenceEquals(
                                    creator,
                                    _creator ?? (IAngleEditToothPartCreator)this) || !onlyFinishOwnSession)
                            {
                                creator.Destroy(editToothPart, _creator ?? (IAngleEditToothPartCreator)this);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Precondition: teeth must be non-null. Null entries in the list are skipped by the
        /// per-tooth overload.
        /// </summary>
        public virtual void FinishInsertionEditSession(
            List<Tooth> teeth,
            bool onlyFinishOwnSession)
        {
            foreach (var tooth in teeth)
            {
                FinishInsertionEditSession(tooth, onlyFinishOwnSession);
            }
        }

        /// <summary>
        /// Detaches the finish-event handler before removing the part. Example: editor A finishing
        /// with onlyFinishOwnSession false calls B.Destroy(part, A); B counts the part as foreign
        /// and passes true to RemoveFromTooth.
        /// </summary>
        public virtual void Destroy(AngleEditToothPart partToDestroy, IAngleEditToothPartCreator sourceCreator)
        {
            if (partToDestroy != null)
            {
                var isDestroyedByOtherCreator =
                    !ReferenceEquals(sourceCreator, _creator ?? (IAngleEditToothPartCreator)this);
                if (isDestroyedByOtherCreator)
                {
                    _angleEditToothPartsDestroyedByOtherCreator++;
                }

                partToDestroy.AngleEditActionFinishedEvent -= InsertionDirectionProcessor.OnDirectionEditActionFinished;
                RemoveFromTooth(partToDestroy, isDestroyedByOtherCreator);
            }
        }

        /// <summary>
        /// Resolves to this editor when no creator was injected. Setting null restores that
        /// default.
        /// </summary>
        protected IAngleEditToothPartCreator Creator
        {
            get => _creator ?? this;

            set => _creator = value;
        }

        /// <summary>
        /// Returns null when the tooth is null, has no bottom part, or either axis is missing;
        /// otherwise the new part is already added to the tooth and visible. When the edit axis
        /// shares its source with the reference axis, it is drawn in the tooth-axis colour, keeps
        /// that colour and cannot be dragged. Otherwise its colour comes from the problem check or
        /// from EditAxisColor.
        /// </summary>
        protected AngleEditToothPart StartInsertionEditSession(Tooth t, AxisEditInfo3D editAxis, AxisInfo3D referenceAxis, bool isEditable, bool isShowingAngleNumbers)
        {
            AngleEditToothPart editToothPart = null;
            if (t == null) return editToothPart;

            var basedPart = InsertionDirectionProcessor.GetBottomFrom(t);
            if (basedPart == null) return editToothPart;

            var hasProblematicInsertion = InsertionDirectionProcessor.HasProblematicInsertion(t);
            if (hasProblematicInsertion)
            {
                // A tooth with a problematic insertion is zoomed fully into view and redrawn at
                // once, before its edit part is added.
                basedPart.ZoomOutUntilCompletelyVisible();
                basedPart.Scene.EnforceDrawNow();
            }

            if (referenceAxis != null && editAxis != null)
            {
                var axisEqual = editAxis.HasSameSource(referenceAxis);

                if (axisEqual)
                    editAxis.AxisColor = ToothAxisColor;
                else
                {
                    if (_colorizeProblematicInsertion)
                        editAxis.AxisColor = InsertionDirectionProcessor.GetInsertionColor(hasProblematicInsertion);
                    else
                        editAxis.AxisColor = _editAxisColor;
                }

                // The initial rotation-plane normal is the normalized cross product of the edit
                // axis with the negated reference axis, so it is perpendicular to both scaled
                // axes.
                var normal = (editAxis.AxisScaled.Cross(-referenceAxis.AxisScaled)).GetNormalized();
                editAxis.InitialPlaneNormal = normal;
                if (axisEqual) editAxis.IsKeepingInitialColor = true;
                editAxis.IsInteractable = isEditable && !axisEqual;
                editAxis.IsDrawingAngleNumber = isShowingAngleNumbers;
                var fade = _fadeAngleTextOnMouseOver;
                var urovdcm = _unobstructedViewDuringCameraMovement;
                editToothPart = new AngleEditToothPart(
                    _creator ?? this,
                    basedPart.Scene,
                    editAxis,
                    referenceAxis,
                    urovdcm,
                    fade);
                editToothPart.AngleEditActionFinishedEvent += InsertionDirectionProcessor.OnDirectionEditActionFinished;
                editToothPart.IsAddedToViewer = true;
                editToothPart.Visible = true;
                t.AddPart(editToothPart);
            }

            editToothPart?.UpdateShortName();

            return editToothPart;
        }


        /// <summary>
        /// Returns the origin of the last non-aggregate angle-edit part on the tooth, so a
        /// restarted session reuses the earlier position. Without such a part it returns the bottom
        /// part's centre, or NaN when the tooth has no bottom part.
        /// </summary>
        protected Vec3 DetermineAngleToothPartPosition(Tooth t)
        {
            var angleToothPartPosition = Vec3.NaN;
            foreach (var tpart in t.GetAllPartsByType(ToothPartType.AngleEditToothPart))
            {
                var editToothPart = (AngleEditToothPart)tpart;
                if (editToothPart != null && !editToothPart.IsAggregate)
                {
                    angleToothPartPosition = editToothPart.Origin;
                }
            }

            if (angleToothPartPosition == Vec3.NaN)
            {
                var basedPart = InsertionDirectionProcessor.GetBottomFrom(t);
                return basedPart?.GetCenter() ?? angleToothPartPosition;
            }

            return angleToothPartPosition;
        }

        /// <summary>
        /// Aggregate parts hang on every source tooth of their edit axis, so they are removed from
        /// each of those teeth; single parts are removed only from their own tooth.
        /// </summary>
        protected virtual void RemoveFromTooth(AngleEditToothPart partToRemove, bool isDestroyedByOtherCreator)
        {
            if (partToRemove.IsAggregate)
            {
                foreach (var tooth in partToRemove.EditAxis.SourceTeeth)
                {
                    tooth.RemovePart(partToRemove);
                }
            }
            else
            {
                partToRemove.Tooth.RemovePart(partToRemove);
            }
        }
    }
}
