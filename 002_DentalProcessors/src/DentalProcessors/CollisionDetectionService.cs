using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalGUIHelper;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace DentalProcessors
{
    public partial class CollisionDetectionService
    {

        public enum ImplantPlanningCollisionDetectionResult
        {
            NoCollision,
            CollisionsDetectedIncludingCollisionsWithNerves,
            /// <summary>
            /// Also returned when only implants or sleeves collide, as long as no nerve and no
            /// anchor pin is among the parts.
            /// </summary>
            CollisionsDetectedWithoutAnyCollisionsWithNerves,
            CollisionsDetectedIncludingCollisionsWithAnchorPins,
            CollisionsDetectedIncludingCollisionsWithAnchorPinsAndImplants,
            /// <summary>
            /// Never returned by GetCollisionDetectionResultBasedOnGivenToothParts.
            /// RunCollisionDetectionAndInformUserAboutResult throws if this value reaches its
            /// switch.
            /// </summary>
            CollisionsDetectedWithoutInvasiveParts
        }

        #region FIELDS

        /// <summary>
        /// Set only by the dialogs in RunCollisionDetectionAndInformUserAboutResult. The instance
        /// Update methods apply an acceptance only while the matching flag is true.
        /// </summary>
        private bool _lastSinusCollisionsAccepted = false;
        private bool _lastInvasivePartFromDifferentJawsCollisionsAccepted = false;
        private bool _lastNerveCollisionsAccepted = false;

        /// <summary>
        /// Item1 is KeepsOriginalColorEvenOnCollision and Item2 is
        /// HasAcceptedIntersectionsWithInvasiveParts. Null means no backup is held.
        /// </summary>
        private Dictionary<ImplantPlanningToothPart, Tuple<bool, bool>> _acceptedCollisionsBackup = null;
        private bool _checkSinusCollisionsWithBoneReductionProfiles = true;
        private bool _checkNerveCollisionsWithBoneReductionProfiles = true;
        private bool _checkGenericCollisionObjectCollisionsWithBoneReductionProfiles = true;

        private Jaw _jaw = null;
        private Scene _scene = null;
        private bool _alsoCheckIfCollisionsWereAlreadyAccepted = false;

        #endregion








        #region CONSTRUCTOR

        /// <summary>
        /// The three bone reduction profile flags affect only the instance dialogs and the instance
        /// GetUnacceptableCollisions, never the static detection methods.
        /// </summary>
        public CollisionDetectionService(Jaw jaw, Scene scene, bool alsoCheckIfCollisionsWereAlreadyAccepted, bool checkSinusCollisionsWithBoneReductionProfiles, bool checkNerveCollisionsWithBoneReductionProfiles, bool checkGenericCollisionObjectCollisionsWithBoneReductionProfiles)
        {
            _jaw = jaw;
            _scene = scene;
            _alsoCheckIfCollisionsWereAlreadyAccepted = alsoCheckIfCollisionsWereAlreadyAccepted;
            _checkSinusCollisionsWithBoneReductionProfiles = checkSinusCollisionsWithBoneReductionProfiles;
            _checkNerveCollisionsWithBoneReductionProfiles = checkNerveCollisionsWithBoneReductionProfiles;
            _checkGenericCollisionObjectCollisionsWithBoneReductionProfiles = checkGenericCollisionObjectCollisionsWithBoneReductionProfiles;
        }
        #endregion

        #region METHODS






        /// <summary>
        /// Stores the information about the alredy accepted collision states of all ImplantPlanningToothParts of the given Jaw.
        /// These objects can be restored by calling RestoreAcceptedCollisionsBackup.
        /// </summary>
        /// <param name="jaw"></param>
        public void StoreAcceptedCollisionsBackup(Jaw jaw)
        {
            // Taking a backup also clears the last dialog answers. The Update methods that check
            // these flags then do nothing until a new dialog run is accepted.
            _lastSinusCollisionsAccepted = false;
            _lastNerveCollisionsAccepted = false;
            _lastInvasivePartFromDifferentJawsCollisionsAccepted = false;

            // A new dictionary replaces any earlier backup that was never restored.
            _acceptedCollisionsBackup = new Dictionary<ImplantPlanningToothPart, Tuple<bool, bool>>();

            // Only parts existing now are stored. Parts created later are not touched by a
            // restore.
            foreach (ToothPart tp in jaw.AllPartsOfTypes(ToothPartTypeCollection.CollisionsCanBeAcceptedOrPostponedBeforeImplantPlanningOutputGeneration))
            {
                if (tp is ImplantPlanningToothPart)
                {
                    _acceptedCollisionsBackup[(ImplantPlanningToothPart)tp] = Tuple.Create(((ImplantPlanningToothPart)tp).KeepsOriginalColorEvenOnCollision, ((ImplantPlanningToothPart)tp).HasAcceptedIntersectionsWithInvasiveParts);
                }
            }
        }

        /// <summary>
        /// Restores the information about the alredy accepted collision states of all ImplantPlanningToothParts that have been
        /// stored before by using StoreAcceptedCollisionsBackup.
        /// </summary>
        public void RestoreAcceptedCollisionsBackup()
        {
            if (_acceptedCollisionsBackup != null)
            {
                foreach (ImplantPlanningToothPart tp in _acceptedCollisionsBackup.Keys)
                {
                    // The dictionary holds references, so parts disposed since the backup are
                    // skipped.
                    if (tp != null && !tp.IsDisposedViewerObject)
                    {
                        bool hasAcceptedIntersectionsWithInvasiveParts = _acceptedCollisionsBackup[tp].Item2;
                        bool keepsOriginalColorEvenOnCollision = _acceptedCollisionsBackup[tp].Item1;

                        // Goes through ApplyAcceptedCollisionValue so the secondaries in opened
                        // views are restored as well.
                        tp.HasAcceptedIntersectionsWithInvasiveParts = hasAcceptedIntersectionsWithInvasiveParts;
                        ApplyAcceptedCollisionValue(tp, keepsOriginalColorEvenOnCollision, false);
                    }
                }

                // Dropping the backup makes a second restore do nothing.
                _acceptedCollisionsBackup.Clear();
                _acceptedCollisionsBackup = null;
            }
        }

        /// <summary>
        /// Same behaviour like RestoreAcceptedCollisionsBackup, but the backup only stores the KeepsOriginalColorEvenOnCollision value.
        /// </summary>
        public void RestoreKeepsOriginalColorEvenOnCollisionBackup()
        {
            // Unlike RestoreAcceptedCollisionsBackup, this keeps the backup. A full restore can
            // still follow, and this call can be repeated.
            if (_acceptedCollisionsBackup != null)
            {
                foreach (ImplantPlanningToothPart tp in _acceptedCollisionsBackup.Keys)
                {
                    if (tp != null && !tp.IsDisposedViewerObject)
                    {
                        // storeAcceptedInformation false leaves the accepted state as it is and
                        // only restores the colour flag.
                        ApplyAcceptedCollisionValue(tp, _acceptedCollisionsBackup[tp].Item1, false);
                    }
                }
            }
        }


        /// <summary>
        /// This method runs a collision detection ONLY for the collisions between invasive parts and nerves.
        /// If the accepted parameter is true, the original part colors will not be set in case of a collision.
        /// This is usefull if already a previous check has assured that the collision is OK.
        /// If the accepted parameter is false, the original part colors will be set in case of a collision.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="scene"></param>
        /// <param name="accepted"></param>
        public static void UpdateNerveAndInvasivePartsCollisions(Jaw jaw, Scene scene, bool accepted)
        {
            ToothPartTypeCollection checkCollidingPartTypes = ToothPartTypeCollection.ImplantPlanningNerveToothParts;

            // includeAccepted true, so parts already accepted are updated again with the given
            // value.
            List<ToothPart> partsToUpdate = CollisionDetectionService.GetNervePartsCollidingWithInvasivePartsAndInvasiveParts(jaw, true);

            UpdatePartsAcceptedCollisions(jaw, scene, partsToUpdate, accepted, checkCollidingPartTypes);
        }

        /// <summary>
        /// Same behaviour as UpdateNerveAndInvasivePartsCollisions, but the user decides if the detected
        /// collisions were acceptable or not.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="scene"></param>
        public void UpdateNerveAndInvasivePartsCollisions(Jaw jaw, Scene scene)
        {
            //no possibility to decline again
            if (_lastNerveCollisionsAccepted)
            {
                UpdateNerveAndInvasivePartsCollisions(jaw, scene, true);
            }
        }

        /// <summary>
        /// This methods returns the ToothParts that do collide with the Invasive parts, taking only the nerves into account.
        /// Works only if the collision detection was run before for all parts.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="includeAccepted"></param>
        /// <returns></returns>
        private static List<ToothPart> GetNervePartsCollidingWithInvasivePartsAndInvasiveParts(Jaw jaw, bool includeAccepted)
        {
            return CollisionDetectionService.GetPartsCollidingWithInvasivePartsAndInvasiveParts(jaw, includeAccepted, ToothPartTypeCollection.ImplantPlanningNerveToothParts);
        }



        /// <summary>
        /// This methods returns the ToothParts that do collide with the Invasive parts, taking only the nerves into account.
        /// Works only if the collision detection was run before for all parts.
        /// </summary>
        /// <param name="jaw"></param>
        /// <returns></returns>
        public static List<ToothPart> GetNervePartsCollidingWithInvasivePartsAndInvasiveParts(Jaw jaw)
        {
            return CollisionDetectionService.GetPartsCollidingWithInvasivePartsAndInvasiveParts(jaw, true, ToothPartTypeCollection.ImplantPlanningNerveToothParts);
        }




        /// <summary>
        /// Same behaviour as UpdateSinusSegmentationAndInvasivePartsCollisions, but only applied if the user
        /// accepted the last detected sinus collisions.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="scene"></param>
        public void UpdateSinusSegmentationAndInvasivePartsCollisions(Jaw jaw, Scene scene)
        {
            //no possibility to decline again
            if (_lastSinusCollisionsAccepted)
            {
                UpdateSinusSegmentationAndInvasivePartsCollisions(jaw, scene, true);
            }
        }

        /// <summary>
        /// This method runs a collision detection ONLY for the collisions between invasive parts and the sinus segmentation objects.
        /// If the accepted parameter is true, the original part colors will not be set in case of a collision.
        /// This is usefull if already a previous check has assured that the collision is OK.
        /// If the accepted parameter is false, the original part colors will be set in case of a collision.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="scene"></param>
        /// <param name="accepted"></param>
        public static void UpdateSinusSegmentationAndInvasivePartsCollisions(Jaw jaw, Scene scene, bool accepted)
        {
            var checkCollidingPartTypes = new ToothPartTypeCollection(ToothPartType.ImplantPlanningSinusSegmentationObject);

            List<ToothPart> partsToUpdate = CollisionDetectionService.GetSinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts(jaw, true);

            UpdatePartsAcceptedCollisions(jaw, scene, partsToUpdate, accepted, checkCollidingPartTypes);
        }

        public static List<ToothPart> RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection partTypes, Jaw jaw, Scene scene)
        {
            List<ToothPart> collidingParts = new List<ToothPart>();

            if (jaw != null && jaw.ImplantPlanningData != null)
            {
                // The bone reduction profile checks run whenever the matching type is requested,
                // whatever the instance flags say, because this method is static. Their results
                // are added without a duplicate check, so a part can appear twice in the returned
                // list.
                if (partTypes.Contains(ToothPartType.ImplantPlanningSinusSegmentationObject))
                {
                    collidingParts.AddRange(CollisionDetectionService.GetSinusSegmentationObjectsCollidingWithBoneReductionProfiles(jaw, scene));
                }

                // One nerve type in partTypes is enough to run the nerve check against bone
                // reduction profiles.
                if (partTypes.Intersection(ToothPartTypeCollection.ImplantPlanningNerveToothParts).Count > 0)
                {
                    collidingParts.AddRange(CollisionDetectionService.GetNervePartsCollidingWithBoneReductionProfiles(jaw, scene));
                }

                if (partTypes.Contains(ToothPartType.ImplantPlanningGenericCollisionObject))
                {
                    collidingParts.AddRange(CollisionDetectionService.GetGenericCollisionObjectsCollidingWithBoneReductionProfiles(jaw, scene));
                }

                List<ToothPart> toothParts = jaw.AllPartsOfTypes(partTypes);
                // Must run before the pair loop. It first sets KeepsOriginalColorEvenOnCollision
                // back to true for every part that already accepted its invasive collisions. The
                // loop then switches it off again for invasive parts that collide with a part that
                // has not accepted. In the reverse order the reset would undo that.
                UpdateKeepsOriginalColorEvenOnCollision(jaw);

                foreach (ToothPart toothPart in toothParts)
                {
                    foreach (ToothPart otherToothPart in toothParts)
                    {
                        //avoid double check - do not test same on objects again! 
                        //and only check if at least one part is an invasive part, no need to check for two non-invasive parts in this special case
                        if (toothPart.ViewerObjectID > otherToothPart.ViewerObjectID && (ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(toothPart.PartType) || (ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(otherToothPart.PartType))))
                        {
                            if (CollisionDetectionService.DoToothPartsCollide(toothPart, otherToothPart, GetAllowedSafetyDistance(toothPart, otherToothPart, jaw)))
                            {
                                if (!collidingParts.Contains(toothPart))
                                {
                                    collidingParts.Add(toothPart);
                                }

                                if (!collidingParts.Contains(otherToothPart))
                                {
                                    collidingParts.Add(otherToothPart);
                                }

                                // Both argument orders are needed because the helper only acts on
                                // its first argument, and only if that one is invasive. Either
                                // part of the pair may be the invasive one.
                                UpdateKeepsOriginalColorEvenOnCollisionForInvasivePart(toothPart, otherToothPart);
                                UpdateKeepsOriginalColorEvenOnCollisionForInvasivePart(otherToothPart, toothPart);

                            }
                        }
                    }
                }

                //color shall not depend on update order, so color entries after collision detection
                foreach (ToothPart toothPart in toothParts)
                {
                    if (toothPart is ImplantPlanningToothPart)
                    {
                        //in this case the object kept his original state
                        ((ImplantPlanningToothPart)toothPart).IsColliding = collidingParts.Contains(toothPart);

                        //if invalid positioned anchorpins and implants are located outside given bonepieces they can still appear invisible
                        //because they where initially invisible - so make them visible!
                        if (((ImplantPlanningToothPart)toothPart).IsColliding)
                        {
                            ((ImplantPlanningToothPart)toothPart).Visible = true;
                        }

                        //apply changes to secondaries of already opened image planning windows
                        foreach (ImplantPlanningView ipwi in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            // Assumes the secondary of an ImplantPlanningToothPart in an opened
                            // view is also an ImplantPlanningToothPart. Otherwise the cast throws.
                            ImplantPlanningToothPart tpwi = (ImplantPlanningToothPart)ipwi.GetSecondary((ImplantPlanningToothPart)toothPart);
                            if (tpwi != null)
                            {
                                tpwi.IsColliding = collidingParts.Contains(toothPart);
                            }
                        }
                    }

                    //get SafetyDistanceObject
                    var safetyDistanceObject = (ImplantPlanningToothPart)null;
                    if (toothPart is PlanningImplant)
                    {
                        safetyDistanceObject = ((PlanningImplant)toothPart).SafetyDistanceObject;
                    }
                    else if (toothPart is AnchorPin)
                    {
                        safetyDistanceObject = ((AnchorPin)toothPart).SafetyDistanceObject;
                    }

                    //color if something has changed
                    if (safetyDistanceObject != null)
                    {
                        //in this case the object kept his original state
                        safetyDistanceObject.IsColliding = collidingParts.Contains(toothPart);

                        //if invalid positioned anchorpins and implants are located outside given bonepieces they can still appear invisible
                        //because they where initially invisible - so make them visible!
                        if (safetyDistanceObject.IsColliding)
                        {
                            safetyDistanceObject.Visible = true;
                        }

                        //apply changes to secondaries of already opened image planning windows
                        foreach (ImplantPlanningView ipwi in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            ImplantPlanningToothPart tpwi = (ImplantPlanningToothPart)ipwi.GetSecondary(safetyDistanceObject);
                            if (tpwi != null)
                            {
                                tpwi.IsColliding = collidingParts.Contains(toothPart);

                                //if invalid positioned anchorpins and implants are located outside given bonepieces they can still appear invisible
                                //because they where initially invisible - so make them visible!
                                if (tpwi.IsColliding)
                                {
                                    tpwi.Visible = true;
                                }
                            }
                        }
                    }

                }

                return collidingParts;
            }





            // A null jaw or a jaw without ImplantPlanningData gives an empty list, and no colours
            // are touched.
            return collidingParts;
        }

        public static List<ToothPart> RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(List<ToothPart> partsToCheck, Jaw jaw)
        {
           List<ToothPart> collidingParts = CollisionDetectionService.RunCollisionDetectionForNonInvasiveParts(partsToCheck, jaw);

            // Runs before colouring so the collision colour applied below sits on top of the
            // refreshed sleeve effects.
            ImplantPlanningHelper.UpdateSleeveRenderEffects();

            foreach (ToothPart tp in collidingParts)
            {
                // Only sleeves are coloured. Other colliding non-invasive parts are returned but
                // keep their look.
                if (tp.PartType == ToothPartType.ImplantPlanningSleeveNonInvasive || tp.PartType == ToothPartType.ImplantPlanningSleeveNonInvasiveMetalFlange)
                {
                    //colorize sleeve
                    var color = DentalData.Config.ColorParams.GetColor("ImplantPlanningCollidingToothPartsColor");

                    ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(tp, color);

                    //color all that do not have default renderEffect
                    foreach (ImplantPlanningView ipw in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        ViewerObject tpw = ipw.GetSecondary(tp);
                        if (tpw != null)
                        {
                            //color ipwView
                            if (!ImplantPlanningViewTypeCollection.Panoramics.Contains(ipw.ImplantPlanningViewType))
                            {
                                tpw.Opacity = 1;
                                tpw.SetRenderEffect("IntersectionLine");
                                tpw.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningCollidingToothPartsColor"));
                            }
                            else
                            {
                                color = DentalData.Config.ColorParams.GetColor("ImplantPlanningCollidingToothPartsColor");
                                ImplantPlanningHelper.ApplyMetalMaterialColorRenderEffect(tpw, color);
                            }
                        }
                    }
                }
            }

            return collidingParts;
        }

        public static List<ToothPart> RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(ToothPartTypeCollection nonInvasivePartTypes, Jaw jaw)
        {
            return RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(jaw.AllPartsOfTypes(nonInvasivePartTypes), jaw);
        }

        public bool RunCollisionDetectionAndInformUserAboutResult(Jaw jaw, Scene scene, ToothPartTypeCollection toothPartsToCheck, bool offerOptionToHandleUnacceptableCollisionsLater)
        {
            List<ViewerObject> madeVisible = new List<ViewerObject>();

            //collisions between invasive parts and between invasive part and nerve are tested here
            ImplantPlanningCollisionDetectionResult collisionResult = GetCollisionDetectionResultBasedOnGivenToothParts(RunCollisionDetectionAndColorToothPartsAccordingly(toothPartsToCheck, jaw, scene));

            //user can only accept, not decline these collisions yet - collected information is stored to button this behaviour later
            var storeData = false;
            // Only the sinus and different-jaw flags are reset here. _lastNerveCollisionsAccepted
            // keeps its earlier value unless one of the nerve dialogs below runs.
            this._lastSinusCollisionsAccepted = false;
            this._lastInvasivePartFromDifferentJawsCollisionsAccepted = false;

            // Accepted flags are ignored here (alsoCheckIfCollisionsWereAlreadyAccepted false), so
            // a collision counts as acceptable by its kind alone.
            var unacceptableCollisions = GetUnacceptableCollisions(jaw, scene, false, false);

            if (collisionResult != CollisionDetectionService.ImplantPlanningCollisionDetectionResult.NoCollision)
            {
                // If every collision is of an acceptable kind, the dialogs below may run.
                // Otherwise the result is rebuilt from the unacceptable parts only, so the switch
                // names the kind that blocks.
                if (unacceptableCollisions.Count == 0)
                {
                    storeData = true;
                }
                else
                {
                    collisionResult = GetCollisionDetectionResultBasedOnGivenToothParts(unacceptableCollisions);
                }
            }

            // With offerOptionToHandleUnacceptableCollisionsLater, unacceptable collisions do not
            // stop the method here. It runs the acceptance dialogs and the non-invasive check
            // instead of the switch, and can still return true.
            if (storeData || offerOptionToHandleUnacceptableCollisionsLater)
            {
                //sinus collisions
                List<ToothPart> collidingSinusSegmentationObjects = CollisionDetectionService.GetPartsCollidingWithInvasivePartsAndInvasiveParts(jaw, false, new ToothPartTypeCollection(ToothPartType.ImplantPlanningSinusSegmentationObject));
                if (collidingSinusSegmentationObjects.Count > 0)
                {
                    // ShowCollidingParts clears madeVisible and fills it with only the parts it
                    // unhid. It must be paired with the RestoreVisibilityOfCollidingParts after
                    // the dialog, or those parts stay visible.
                    CollisionDetectionService.ShowCollidingParts(collidingSinusSegmentationObjects, madeVisible);

                    var data = new List<MultiMessageBoxItemData>();
                    var icon = "Ok.Icon";
                    var desc = "ImplantPositioningProcessor.Collisions.Continue.Description";
                    var title = "ImplantPositioningProcessor.Collisions.Continue.Title";
                    data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));
                    icon = "Cancel.Icon";
                    desc = "ImplantPositioningProcessor.Collisions.Cancel.Description";
                    title = "ImplantPositioningProcessor.Collisions.Cancel.Title";
                    data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));
                    var caption = "ImplantPositioningProcessor.Collisions.Caption";
                    var content = "ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Description";
                    content = ConfigBase.Translation[content];
                    caption = "ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Title";
                    // A result of 0 is taken as the first item added above, continue. Any other
                    // value cancels.
                    int result = MultiMessageBoxMoveable.Show(ConfigBase.Translation[caption], content, data, MessageBoxImage.Warning);
                    RestoreVisibilityOfCollidingParts(madeVisible);
                    this._lastSinusCollisionsAccepted = result == 0;
                    //user has to accept this collision
                    if (this._lastSinusCollisionsAccepted)
                    {
                        caption = "ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Notification.Title";
                        caption = ConfigBase.Translation[caption];
                        content = "ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Notification.Message";
                        ExoNotification.Show(ConfigBase.Translation[content], caption, MessageBoxImage.Warning, true);
                    }
                    else
                    {
                        // Returning here leaves the flag false. Flags set by earlier dialogs in
                        // this run keep their values.
                        return false; //canceled, no further check needed!
                    }
                }

                // includeAccepted false drops a pair unless both invasive parts have not yet
                // accepted.
                List<ToothPart> collidingInvasivePartsFromDifferentJaws = CollisionDetectionService.GetCollidingInvasivePartsFromDifferentJaws(jaw, false);
                if(collidingInvasivePartsFromDifferentJaws.Count > 0)
                {
                    CollisionDetectionService.ShowCollidingParts(collidingInvasivePartsFromDifferentJaws, madeVisible);

                    var data = new List<MultiMessageBoxItemData>();
                    var icon = "Ok.Icon";
                    var desc = "ImplantPositioningProcessor.Collisions.Continue.Description";
                    var title = "ImplantPositioningProcessor.Collisions.Continue.Title";
                    data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));
                    icon = "Cancel.Icon";
                    desc = "ImplantPositioningProcessor.Collisions.Cancel.Description";
                    title = "ImplantPositioningProcessor.Collisions.Cancel.Title";
                    data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));
                    var caption = "ImplantPositioningProcessor.Collisions.Caption";
                    var content = "ImplantPositioningProcessor.InvasivePartsFromDifferentJawsColliding.Description";
                    content = ConfigBase.Translation[content];
                    caption = "ImplantPositioningProcessor.InvasivePartsFromDifferentJawsColliding.Title";
                    int result = MultiMessageBoxMoveable.Show(ConfigBase.Translation[caption], content, data, MessageBoxImage.Warning);
                    RestoreVisibilityOfCollidingParts(madeVisible);
                    this._lastInvasivePartFromDifferentJawsCollisionsAccepted = result == 0;
                    //user has to accept this collision
                    if (this._lastInvasivePartFromDifferentJawsCollisionsAccepted)
                    {
                        caption = "ImplantPositioningProcessor.InvasivePartsFromDifferentJawsColliding.Notification.Title";
                        caption = ConfigBase.Translation[caption];
                        content = "ImplantPositioningProcessor.InvasivePartsFromDifferentJawsColliding.Notification.Message";
                        ExoNotification.Show(ConfigBase.Translation[content], caption, MessageBoxImage.Warning, true);
                    }
                    else
                    {
                        return false; //canceled, no further check needed!
                    }
                }


                // Offers only "accept but resolve later" or cancel. Accepting sets
                // _lastNerveCollisionsAccepted, which UpdateNerveAndInvasivePartsCollisions(jaw,
                // scene) needs before it applies anything.
                List<ToothPart> collidingNerveParts = CollisionDetectionService.GetPartsCollidingWithInvasivePartsAndInvasiveParts(jaw, false, ToothPartTypeCollection.ImplantPlanningNerveToothParts);
                if (collidingNerveParts.Count > 0)
                {
                    CollisionDetectionService.ShowCollidingParts(collidingNerveParts, madeVisible);

                    var data = new List<MultiMessageBoxItemData>();
                    var icon = "Warning.Icon";
                    var desc = "CollisionDetectionService.AcceptableCollisionsButResolveLater.Description";
                    var title = "CollisionDetectionService.AcceptableCollisionsButResolveLater";
                    data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                    icon = "Cancel.Icon";
                    desc = "ImplantPositioningProcessor.Collisions.Cancel.Description";
                    title = "ImplantPositioningProcessor.Collisions.Cancel.Title";
                    data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                    var caption = "ImplantPositioningProcessor.Collisions.Caption";
                    var content = "ImplantPositioningProcessor.NerveCollisions.Description";
                    content = ConfigBase.Translation[content];

                    caption = "ImplantPositioningProcessor.NerveCollisions.Title";
                    int result = MultiMessageBoxMoveable.Show(ConfigBase.Translation[caption], content, data, MessageBoxImage.Warning);
                    RestoreVisibilityOfCollidingParts(madeVisible);
                    this._lastNerveCollisionsAccepted = result == 0;
                    if (!this._lastNerveCollisionsAccepted)
                    {
                        return false;
                    }
                }



                //collisions between nerves and the bonereduction profiles are tested here
                if (this._checkNerveCollisionsWithBoneReductionProfiles)
                {
                    List<ToothPart> collidingNervesWithBoneReductionProfiles = CollisionDetectionService.GetNervePartsCollidingWithBoneReductionProfiles(jaw, scene).ToList();
                    if (collidingNervesWithBoneReductionProfiles.Count > 0)
                    {
                        CollisionDetectionService.ShowCollidingParts(collidingNervesWithBoneReductionProfiles, madeVisible);
                        var data = new List<MultiMessageBoxItemData>();
                        var icon = "Warning.Icon";
                        var desc = "CollisionDetectionService.AcceptableCollisionsButResolveLater.Description";
                        var title = "CollisionDetectionService.AcceptableCollisionsButResolveLater";
                        data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                        icon = "Cancel.Icon";
                        desc = "ImplantPositioningProcessor.Collisions.Cancel.Description";
                        title = "ImplantPositioningProcessor.Collisions.Cancel.Title";
                        data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                        var caption = "ImplantPositioningProcessor.Collisions.Caption";
                        var content = "MandibularCanalDefinitionProcessor.NerveCollisionsWithBoneReductionProfiles.Description";
                        content = ConfigBase.Translation[content];

                        caption = "ImplantPositioningProcessor.NerveCollisions.Title";
                        int result = MultiMessageBoxMoveable.Show(ConfigBase.Translation[caption], content, data, MessageBoxImage.Warning);
                        RestoreVisibilityOfCollidingParts(madeVisible);
                        // Overwrites the flag from the nerve dialog above. Since cancel returns at
                        // once, reaching the next check means it is true.
                        this._lastNerveCollisionsAccepted = result == 0;
                        if (!this._lastNerveCollisionsAccepted)
                        {
                            return false;
                        }
                    }
                }

                if (this._checkSinusCollisionsWithBoneReductionProfiles)
                {
                    List<ToothPart> collidingSinusSegmentationObjectsWithBoneReductionProfiles = CollisionDetectionService.GetSinusSegmentationObjectsCollidingWithBoneReductionProfiles(jaw, scene).ToList();
                    if (collidingSinusSegmentationObjectsWithBoneReductionProfiles.Count > 0)
                    {
                        CollisionDetectionService.ShowCollidingParts(collidingSinusSegmentationObjectsWithBoneReductionProfiles, madeVisible);
                        var data = new List<MultiMessageBoxItemData>();
                        var icon = "Warning.Icon";
                        var desc = "CollisionDetectionService.AcceptableCollisionsButResolveLater.Description";
                        var title = "CollisionDetectionService.AcceptableCollisionsButResolveLater";
                        data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                        icon = "Cancel.Icon";
                        desc = "ImplantPositioningProcessor.Collisions.Cancel.Description";
                        title = "ImplantPositioningProcessor.Collisions.Cancel.Title";
                        data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                        var caption = "ImplantPositioningProcessor.Collisions.Caption";
                        var content = "DicomSinusSegmentationProcessor.SinusCollisionsWithBoneReductionProfiles.Description";
                        content = ConfigBase.Translation[content];

                        caption = "ImplantPlanningInfoGenerationProcessorControl.SinusCollisionsWithBoneReductionProfiles.Title";
                        int result = MultiMessageBoxMoveable.Show(ConfigBase.Translation[caption], content, data, MessageBoxImage.Warning);
                        RestoreVisibilityOfCollidingParts(madeVisible);
                        // Overwrites the flag from the first sinus dialog. As with nerves, cancel
                        // returns, so past this point it is true whenever this dialog was shown.
                        this._lastSinusCollisionsAccepted = result == 0;
                        if (!this._lastSinusCollisionsAccepted)
                        {
                            return false;
                        }
                    }
                }

                if (this._checkGenericCollisionObjectCollisionsWithBoneReductionProfiles)
                {
                    List<ToothPart> collidingGenericCollisionObjectsWithBoneReductionProfiles = CollisionDetectionService.GetGenericCollisionObjectsCollidingWithBoneReductionProfiles(jaw, scene).ToList();
                    if (collidingGenericCollisionObjectsWithBoneReductionProfiles.Count > 0)
                    {
                        CollisionDetectionService.ShowCollidingParts(collidingGenericCollisionObjectsWithBoneReductionProfiles, madeVisible);
                        var data = new List<MultiMessageBoxItemData>();
                        var icon = "Warning.Icon";
                        var desc = "CollisionDetectionService.AcceptableCollisionsButResolveLater.Description";
                        var title = "CollisionDetectionService.AcceptableCollisionsButResolveLater";
                        data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                        icon = "Cancel.Icon";
                        desc = "ImplantPositioningProcessor.Collisions.Cancel.Description";
                        title = "ImplantPositioningProcessor.Collisions.Cancel.Title";
                        data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                        var caption = "ImplantPositioningProcessor.Collisions.Caption";
                        var content = "CollisionDetectionService.GenericCollisionObjectCollisionsWithBoneReductionProfiles.Description";
                        content = ConfigBase.Translation[content];

                        caption = "CollisionDetectionService.GenericCollisionObjectCollisionsWithBoneReductionProfiles.Title";
                        int result = MultiMessageBoxMoveable.Show(ConfigBase.Translation[caption], content, data, MessageBoxImage.Warning);
                        RestoreVisibilityOfCollidingParts(madeVisible);
                        // Generic collision objects have no accepted flag, so accepting here is
                        // not remembered between runs.
                        if (result != 0)
                        {
                            return false;
                        }
                    }
                }

                //all collisions were accepted, check only for non-invasive parts
                return RunCollisionDetectionForNonInvasiveCollisionAndInformUserAboutResult(jaw);
            }
            else if (collisionResult == CollisionDetectionService.ImplantPlanningCollisionDetectionResult.NoCollision)
            {
                //check only for non-invasive parts
                return RunCollisionDetectionForNonInvasiveCollisionAndInformUserAboutResult(jaw);
            }

            // Reached only when unacceptable collisions exist and the option to handle them later
            // is off. collisionResult was rebuilt from those parts, so it is never NoCollision
            // here.
            switch (collisionResult)
            {
                case CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithNerves:
                {
                    CollisionDetectionService.ShowCollidingParts(unacceptableCollisions, madeVisible);
                    var caption = "ImplantPositioningProcessor.CollisionWithCanalMessage_Caption";
                    caption = ConfigBase.Translation[caption];
                    var content = "ImplantPositioningProcessor.CollisionWithCanalMessage_Content";
                    ExoMessageBox.Show(ConfigBase.Translation[content], caption, MessageBoxButton.OK, MessageBoxImage.Hand);
                    RestoreVisibilityOfCollidingParts(madeVisible);
                    return false;
                }
                case CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedWithoutAnyCollisionsWithNerves:
                case CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPins:
                case CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPinsAndImplants:
                    {
                        CollisionDetectionService.ShowCollidingParts(unacceptableCollisions, madeVisible);
                        var caption = "ImplantPositioningProcessor.InvasivePartsFromSameJawColliding.Title";
                        caption = ConfigBase.Translation[caption];
                        var content = "ImplantPositioningProcessor.InvasivePartsFromSameJawColliding.Description";
                        ExoMessageBox.Show(ConfigBase.Translation[content], caption, MessageBoxButton.OK, MessageBoxImage.Hand);
                        RestoreVisibilityOfCollidingParts(madeVisible);
                        return false;
                    }

                // GetCollisionDetectionResultBasedOnGivenToothParts never yields
                // CollisionsDetectedWithoutInvasiveParts, so this branch is reached only if that
                // mapping changes.
                default:
                    var message = collisionResult.ToString();
                    throw new Exception("Unhandled collision detection result: " + message);
            }
        }

        /// <summary>
        /// Same behaviour as RunCollisionDetectionAndInformUserAboutResult, 
        /// but without the option to handle unacceptable collisions later.
        /// </summary>
        /// <returns></returns>
        public bool RunCollisionDetectionAndInformUserAboutResult(Jaw jaw, Scene scene, ToothPartTypeCollection toothPartsToCheck)
        {
            // Unacceptable collisions always end in the blocking message and false.
            var offerOptionToHandleUnacceptableCollisionsLater = false;
            return RunCollisionDetectionAndInformUserAboutResult(jaw, scene, toothPartsToCheck, offerOptionToHandleUnacceptableCollisionsLater);
        }

        /// <summary>
        /// Gets all parts that collide with unacceptable collisions.
        /// Call GetCollisionDetectionForNonInvasivePartsResult seperately to check nonInvasive parts.
        /// </summary>
        /// <param name="jaw">Jaw that contains the parts.</param>
        /// <returns>List of ToothPart that have unacceptable collisions.</returns>
        public static List<ToothPart> GetUnacceptableCollisions(Jaw jaw, Scene scene, bool alsoCheckIfCollisionsWereAlreadyAccepted, bool forOutputGeneration)
        {
            // All parts in TestForCollisionsInImplantPlanning that collide in a pair with at least
            // one invasive part. Each part appears once.
            List<ToothPart> collidingParts = GetCollidingParts(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene);
            //prefilter them:
            //1. filter them in advance to: find parts colliding with invasive parts filter only those that are invasive parts or nerves
            List<ToothPart> collisionsWithNerves = CollisionDetectionService.GetNervePartsCollidingWithInvasivePartsAndInvasiveParts(jaw, true);
            //2. filter them in advance to: find parts colliding between invasive parts filtered only those that are invasive parts
            List<ToothPart> collisionsBetweenInvasiveParts = CollisionDetectionService.GetCollidingInvasivePartsFromDifferentJaws(jaw);

            // These lists hold both sides of each collision, the invasive part as well as the
            // sinus object or nerve. Each invasive part involved therefore starts out as
            // acceptable too.
            List<ToothPart> collisionsWithSinusSegmentationObjects = CollisionDetectionService.GetPartsCollidingWithInvasivePartsAndInvasiveParts(jaw, true, new ToothPartTypeCollection(ToothPartType.ImplantPlanningSinusSegmentationObject));

            List<ToothPart> acceptableCollisions = new List<ToothPart>();

            //all collisions between sinus segmentation objects/nerves and invasive parts are ok
            foreach (ToothPart tp in collisionsWithSinusSegmentationObjects)
            {
                if (!acceptableCollisions.Contains(tp))
                {
                    acceptableCollisions.Add(tp);
                }
            }

            //all collisions between invasive parts are ok
            foreach (ToothPart tp in collisionsBetweenInvasiveParts)
            {
                if (!acceptableCollisions.Contains(tp))
                {
                    acceptableCollisions.Add(tp);
                }
            }

            //all collisions with nerve parts are ok
            foreach (ToothPart tp in collisionsWithNerves)
            {
                if (!acceptableCollisions.Contains(tp))
                {
                    acceptableCollisions.Add(tp);
                }
            }

            // For output generation only the types in
            // CollisionsCanBeAcceptedForImplantPlanningOutputGeneration stay acceptable. All other
            // colliding parts then end up unacceptable.
            if (forOutputGeneration)
            {
                //just for dental content system:
                var filteredParts = new List<ToothPart>();
                foreach (var part in acceptableCollisions)
                {
                    if(ToothPartTypeCollection.CollisionsCanBeAcceptedForImplantPlanningOutputGeneration.Contains(part.PartType))
                    {
                        filteredParts.Add(part);
                    }
                }
                acceptableCollisions = filteredParts;
                //... not considered collision types are no longer treated as acceptable collisions.
            }

            //finally we get a list of parts colliding at all. We have to check which of these collisions where accepted and remove them
            //thus we get all unacceptable collisions
            List<ToothPart> unacceptableCollisions = collidingParts.Except(acceptableCollisions).ToList();


            // Being acceptable for a nerve, sinus or different-jaw collision must not hide a
            // collision between two invasive parts of the same jaw. Such a part and its partner
            // become unacceptable again. For example, an implant touching a nerve and a same-jaw
            // anchor pin is listed, together with the pin.
            foreach(ToothPart tp1 in acceptableCollisions)
            {
                foreach (ToothPart tp2 in collidingParts)
                {
                    if (tp1 != tp2)
                    {
                        if (ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp1.PartType) && ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp2.PartType)
                            && tp1.JawType == tp2.JawType && CollisionDetectionService.DoToothPartsCollide(tp1, tp2, GetAllowedSafetyDistance(tp1, tp2, jaw)))
                        {
                            if (!unacceptableCollisions.Contains(tp1))
                            {
                                unacceptableCollisions.Add(tp1);
                            }

                            if (!unacceptableCollisions.Contains(tp2))
                            {
                                unacceptableCollisions.Add(tp2);
                            }
                        }
                    }
                }
            }




            //collisions that were not accepted yet are unacceptable as well
            if (alsoCheckIfCollisionsWereAlreadyAccepted)
            {
                foreach (var colPart in collisionsWithSinusSegmentationObjects)
                {
                    if (colPart is ImplantPlanningToothPart)
                    {
                        var planningPart = (ImplantPlanningToothPart)colPart;
                        // Only the sinus object itself is checked here. The invasive parts in the
                        // same list are handled by the other loops or stay acceptable.
                        if (planningPart.PartType == ToothPartType.ImplantPlanningSinusSegmentationObject && planningPart.HasAcceptedIntersectionsWithInvasiveParts == false)
                        {
                            if (!unacceptableCollisions.Contains(colPart))
                            {
                                unacceptableCollisions.Add(colPart);
                            }
                        }
                    }
                }

                foreach (var colPart in collisionsWithNerves)
                {
                    if (colPart is ImplantPlanningToothPart)
                    {
                        var planningPart = (ImplantPlanningToothPart)colPart;
                        if (ToothPartTypeCollection.ImplantPlanningNerveToothParts.Contains(planningPart.PartType) && planningPart.HasAcceptedIntersectionsWithInvasiveParts == false)
                        {
                            if (!unacceptableCollisions.Contains(colPart))
                            {
                                unacceptableCollisions.Add(colPart);
                            }
                        }
                    }
                }





                foreach (var colPart in collisionsBetweenInvasiveParts)
                {
                    if (colPart is ImplantPlanningToothPart)
                    {
                        var planningPart = (ImplantPlanningToothPart)colPart;
                        // Checks the invasive parts' own accepted flag, set via
                        // UpdateInvasivePartsFromDifferentJawsCollisions.
                        if (planningPart.HasAcceptedIntersectionsWithInvasiveParts == false)
                        {
                            if (!unacceptableCollisions.Contains(colPart))
                            {
                                unacceptableCollisions.Add(colPart);
                            }
                        }
                    }
                }
            }

            return unacceptableCollisions;
        }

        /// <summary>
        /// Gets all parts that collide with unacceptable collisions.
        /// Call RunCollisionDetectionForNonInvasiveParts seperately to check nonInvasive parts.
        /// </summary>
        /// <returns>List of ToothPart that have unacceptable collisions.</returns>
        public List<ToothPart> GetUnacceptableCollisions()
        {
            // Uses the alsoCheck flag given to the constructor and never the output-generation
            // filter.
            List<ToothPart> unacceptableCollisions = CollisionDetectionService.GetUnacceptableCollisions(this._jaw, this._scene, this._alsoCheckIfCollisionsWereAlreadyAccepted, false);

            if (this._checkNerveCollisionsWithBoneReductionProfiles)
            {
                // Bone reduction profile collisions are added without a duplicate check, so a part
                // can appear twice in the returned list.
                unacceptableCollisions.AddRange(CollisionDetectionService.GetNervePartsCollidingWithBoneReductionProfiles(this._jaw, this._scene));
            }

            if (this._checkSinusCollisionsWithBoneReductionProfiles)
            {
                unacceptableCollisions.AddRange(CollisionDetectionService.GetSinusSegmentationObjectsCollidingWithBoneReductionProfiles(this._jaw, this._scene));
            }

            if (this._checkGenericCollisionObjectCollisionsWithBoneReductionProfiles)
            {
                unacceptableCollisions.AddRange(CollisionDetectionService.GetGenericCollisionObjectsCollidingWithBoneReductionProfiles(this._jaw, this._scene));
            }

            return unacceptableCollisions;
        }

        /// <summary>
        /// Checks for unacceptable collisions.
        /// Call GetCollisionDetectionForNonInvasivePartsResult seperately to check nonInvasive parts.
        /// </summary>
        /// <param name="jaw">Jaw that contains the parts.</param>
        /// <returns>True if there is at least one unacceptable collision.</returns>
        public static bool AreThereAnyUnacceptableCollisions(Jaw jaw, Scene scene, bool alsoCheckIfCollisionsWereAlreadyAccepted)
        {
            return GetUnacceptableCollisions(jaw, scene, alsoCheckIfCollisionsWereAlreadyAccepted, false).Count == 0 ? false : true;
        }

        public static bool AreThereAnyUnacceptableCollisions(Jaw jaw, Scene scene, bool alsoCheckIfCollisionsWereAlreadyAccepted, bool forOutputGeneration)
        {
            return GetUnacceptableCollisions(jaw, scene, alsoCheckIfCollisionsWereAlreadyAccepted, forOutputGeneration).Count == 0 ? false : true;
        }


        public static bool RunCollisionDetectionForNonInvasiveCollisionAndInformUserAboutResult(Jaw jaw)
        {
            ToothPartTypeCollection possibleCollidingPartTypes = null;

            return RunCollisionDetectionForNonInvasiveCollisionAndInformUserAboutResult(jaw, possibleCollidingPartTypes);
        }



        public static bool RunCollisionDetectionForNonInvasiveCollisionAndInformUserAboutResult(Jaw jaw, List<ToothPart> checkOnlyTheseToothParts)
        {
            // Only null falls back to all non-invasive types. An empty list checks nothing and
            // just evaluates an empty result.
            if (checkOnlyTheseToothParts == null)
            {
                return RunCollisionDetectionForNonInvasiveCollisionAndInformUserAboutResult(jaw);
            }

            List<ToothPart> nonInvasiveCollisions = CollisionDetectionService.RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(checkOnlyTheseToothParts, jaw);

            return InformUserAboutResultNonInvasiveCollisionResult(jaw, nonInvasiveCollisions);
        }

        public static bool RunCollisionDetectionForNonInvasiveCollisionAndInformUserAboutResult(Jaw jaw, ToothPartTypeCollection checkOnlyForTheseToothPartTypes)
        {
            ToothPartTypeCollection possibleCollidingPartTypes;

            // A null or empty collection falls back to ImplantPlanningNonInvasivePartCollision.
            if (checkOnlyForTheseToothPartTypes != null && checkOnlyForTheseToothPartTypes.Count > 0)
            {
                possibleCollidingPartTypes = checkOnlyForTheseToothPartTypes;
            }
            else
            {
                possibleCollidingPartTypes = ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollision;
            }

            List<ToothPart> nonInvasiveCollisions = CollisionDetectionService.RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(jaw.AllPartsOfTypes(possibleCollidingPartTypes), jaw);

            return InformUserAboutResultNonInvasiveCollisionResult(jaw, nonInvasiveCollisions);
        }

        //take list of colliding toothparts and set CollisionDetectionResult
        public static ImplantPlanningCollisionDetectionResult GetCollisionDetectionResult(Jaw jaw, Scene scene, ToothPartTypeCollection toothPartsToCheck)
        {
            return GetCollisionDetectionResultBasedOnGivenToothParts(RunCollisionDetectionAndColorToothPartsAccordingly(toothPartsToCheck, jaw, scene));
        }

        /// <summary>
        /// This method runs a collision detection ONLY for the collisions between invasive parts.
        /// If the accepted parameter is true, the original part colors will not be set in case of a collision.
        /// This is useful if already a previous check has assured that the collision is OK.
        /// If the accepted parameter is false, the original part colors will be set in case of a collision.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="scene"></param>
        /// <param name="accepted"></param>
        public void UpdateInvasivePartsFromDifferentJawsCollisions(Jaw jaw, Scene scene, bool accepted)
        {
            ToothPartTypeCollection checkCollidingPartTypes = ToothPartTypeCollection.InvasiveImplantPlanningParts;

            List<ToothPart> partsToUpdate = CollisionDetectionService.GetCollidingInvasivePartsFromDifferentJaws(jaw);

            UpdatePartsAcceptedCollisions(jaw, scene, partsToUpdate, accepted, checkCollidingPartTypes);
        }

        /// <summary>
        /// Same behaviour as UpdateInvasivePartsFromDifferentJawsCollisions, but the user decides if the detected
        /// collisions were acceptable or not.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="scene"></param>
        public void UpdateInvasivePartsFromDifferentJawsCollisions(Jaw jaw, Scene scene)
        {
            //no possibility to decline again
            if (_lastInvasivePartFromDifferentJawsCollisionsAccepted)
            {
                ToothPartTypeCollection checkCollidingPartTypes = ToothPartTypeCollection.InvasiveImplantPlanningParts;

                List<ToothPart> partsToUpdate = CollisionDetectionService.GetCollidingInvasivePartsFromDifferentJaws(jaw);

                UpdatePartsAcceptedCollisions(jaw, scene, partsToUpdate, true, checkCollidingPartTypes);
            }
        }


        /// <summary>
        /// If the accepted parameter is true, the original part colors will not be set in case of a collision.
        /// This is useful if already a previous check has assured that the collision is OK.
        /// If the accepted parameter is false, the original part colors will be set in case of a collision.
        /// </summary>
        /// <param name="iptp"></param>
        /// <param name="value"></param>
        /// <param name="storeAcceptedInformation"></param>
        public static void ApplyAcceptedCollisionValue(ImplantPlanningToothPart iptp, bool value, bool storeAcceptedInformation)
        {
            // Null, disposed or tooth-less parts are skipped entirely, including their
            // secondaries.
            if (iptp != null && !iptp.IsDisposedViewerObject && iptp.Tooth != null)
            {
                // With storeAcceptedInformation false, only the colour flag changes and the
                // accepted state is left alone.
                if (storeAcceptedInformation)
                {
                    iptp.HasAcceptedIntersectionsWithInvasiveParts = value;
                }

                iptp.KeepsOriginalColorEvenOnCollision = value;
                iptp.UpdateVisualization();

                //apply changes to secondaries of already opened image planning windows
                foreach (ImplantPlanningView ipwi in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    ViewerObject tpwi = ipwi.GetSecondary(iptp);
                    if (tpwi != null)
                    {
                        ImplantPlanningToothPart iptpwi = (ImplantPlanningToothPart)tpwi;
                        iptpwi.KeepsOriginalColorEvenOnCollision = value;

                        //update safetyobjects, because the have their own parameters in secondaries
                        PlanningImplant pi = iptpwi as PlanningImplant;
                        if (pi != null && pi.SafetyDistanceObject != null)
                        {
                            pi.SafetyDistanceObject.KeepsOriginalColorEvenOnCollision = value;
                            pi.SafetyDistanceObject.UpdateVisualization();
                        }
                        else
                        {
                            AnchorPin ap = iptpwi as AnchorPin;
                            if (ap != null && ap.SafetyDistanceObject != null)
                            {
                                ap.SafetyDistanceObject.KeepsOriginalColorEvenOnCollision = value;
                                ap.SafetyDistanceObject.UpdateVisualization();
                            }
                        }

                        iptpwi.UpdateVisualization();
                    }
                }
            }
        }

        /// <summary>
        /// If the accepted parameter is true, the original part colors will not be set in case of a collision.
        /// This is usefull if already a previous check has assured that the collision is OK.
        /// If the accepted parameter is false, the original part colors will be set in case of a collision.
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="scene"></param>
        /// <param name="parts"></param>
        /// <param name="accepted"></param>
        /// <param name="toothPartTypesToStoreAcceptedInformationIn"></param>
        private static void UpdatePartsAcceptedCollisions(Jaw jaw, Scene scene, List<ToothPart> parts, bool accepted, ToothPartTypeCollection toothPartTypesToStoreAcceptedInformationIn)
        {
            //this will only work, if collision detection has been released for visible parts

            //if not run collision detection for all
            if (parts.Count == 0)
            {
                parts = jaw.AllPartsOfTypes(toothPartTypesToStoreAcceptedInformationIn);

                //check if any of these elements is already in collision - if yes the collision detection is run again for all parts
                bool allreadyCollisionsDetected = false;
                // Every part of these types must be an ImplantPlanningToothPart, or this foreach
                // cast throws.
                foreach (ImplantPlanningToothPart tp in parts)
                {
                    allreadyCollisionsDetected |= tp.IsColliding;
                }

                if (allreadyCollisionsDetected)
                {
                    // Invasive detection runs before the non-invasive one, matching the order in
                    // RunCollisionDetectionAndInformUserAboutResult.
                    CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.InvasiveImplantPlanningParts, jaw, scene);
                    ToothPartTypeCollection checkCollidingPartTypes = ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollision;
                    CollisionDetectionService.RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(jaw.AllPartsOfTypes(checkCollidingPartTypes), jaw);
                }

            }

            //this will work just for the current part of jaw! Apply changes to the processed (opened) ImplantPlanningView
            foreach (ToothPart tp in parts)
            {
                if (tp is ImplantPlanningToothPart)
                {
                    ImplantPlanningToothPart iptp = (ImplantPlanningToothPart)tp;
                    if (iptp != null)
                    {
                        // Every part in the list gets the colour flag. Only parts of the given
                        // types also get the accepted state. In the nerve update, the nerve gets
                        // HasAcceptedIntersectionsWithInvasiveParts, while the implant it touches
                        // keeps its own.
                        ApplyAcceptedCollisionValue(iptp, accepted, toothPartTypesToStoreAcceptedInformationIn.Contains(tp.PartType));
                    }
                }
            }
        }

        /// <summary>
        /// This methods returns the ToothParts that do collide with the Invasive parts.
        /// Works only if the collision detection was run before for all parts
        /// (call RunCollisionDetectionAndColorToothPartsAccordingly with all invasive parts, before!).
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="includeAccepted"></param>
        /// <param name="partTypes"></param>
        /// <returns></returns>
        private static List<ToothPart> GetPartsCollidingWithInvasivePartsAndInvasiveParts(Jaw jaw, bool includeAccepted, ToothPartTypeCollection partTypes)
        {
            List<ToothPart> partsToCheck = jaw.AllPartsOfTypes(partTypes);

            List<ToothPart> collidingParts = new List<ToothPart>();

            List<ToothPart> invasiveParts = jaw.AllPartsOfTypes(ToothPartTypeCollection.InvasiveImplantPlanningParts);
            foreach (var toothPart in partsToCheck)
            {
                //all parts are already checked to be of type ImplantPlanningToothPart - this can directly be casted.
                if (includeAccepted || ((ImplantPlanningToothPart)toothPart).HasAcceptedIntersectionsWithInvasiveParts == false)
                {
                    foreach (var otherToothPart in invasiveParts)
                    {
                        if (CollisionDetectionService.DoToothPartsCollide(toothPart, otherToothPart, GetAllowedSafetyDistance(toothPart, otherToothPart, jaw)))
                        {
                            // Nothing is de-duplicated. A nerve touching two implants appears
                            // twice, and an implant touching two nerves also appears twice.
                            collidingParts.Add(toothPart);
                            collidingParts.Add(otherToothPart);
                        }
                    }
                }
            }

            return collidingParts;
        }

        /// <summary>
        /// This methods returns the ToothParts that do collide with the Invasive parts.
        /// Works only if the collision detection was run before for all parts
        /// (call RunCollisionDetectionAndColorToothPartsAccordingly with all invasive parts, before!).
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="includeAccepted"></param>
        /// <returns></returns>
        private static List<ToothPart> GetSinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts(Jaw jaw, bool includeAccepted)
        {
            return GetPartsCollidingWithInvasivePartsAndInvasiveParts(jaw, includeAccepted, new ToothPartTypeCollection(ToothPartType.ImplantPlanningSinusSegmentationObject));
        }

        /// <summary>
        /// This methods returns the ToothParts that do collide with the Invasive parts.
        /// Works only if the collision detection was run before for all parts
        /// (call RunCollisionDetectionAndColorToothPartsAccordingly with all invasive parts, before!).
        /// </summary>
        /// <param name="jaw"></param>
        /// <returns></returns>
        private static List<ToothPart> GetSinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts(Jaw jaw)
        {
            return GetPartsCollidingWithInvasivePartsAndInvasiveParts(jaw, true, new ToothPartTypeCollection(ToothPartType.ImplantPlanningSinusSegmentationObject));
        }

        /// <summary>
        /// This methods returns the ToothParts that do collide with the bonereduction profiles.
        /// </summary>
        /// <param name="jaw"></param>
        /// <returns></returns>
        private static List<ToothPart> CheckCollidingPartsWithBoneReductionProfiles(Jaw jaw, Scene scene)
        {
            List<ToothPart> collidingParts = new List<ToothPart>();

            collidingParts.AddRange(CollisionDetectionService.GetSinusSegmentationObjectsCollidingWithBoneReductionProfiles(jaw, scene));
            collidingParts.AddRange(CollisionDetectionService.GetNervePartsCollidingWithBoneReductionProfiles(jaw, scene));
            collidingParts.AddRange(CollisionDetectionService.GetGenericCollisionObjectsCollidingWithBoneReductionProfiles(jaw, scene));

            return collidingParts;
        }

        /// <summary>
        /// This methods returns the Invasive parts that do collide with the parts from different jaws.
        /// Works only if the collision detection was run before for all parts
        /// (call RunCollisionDetectionAndColorToothPartsAccordingly with all invasive parts, before!).
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="includeAccepted"></param>
        /// <returns></returns>
        private static List<ToothPart> GetCollidingInvasivePartsFromDifferentJaws(Jaw jaw, bool includeAccepted)
        {
            List<ToothPart> invasiveParts = jaw.AllPartsOfTypes(ToothPartTypeCollection.InvasiveImplantPlanningParts);

            List<ToothPart> collidingParts = new List<ToothPart>();
            // Every ordered pair is visited, so each colliding pair is added twice. An upper
            // implant A touching a lower implant B gives [A, B, B, A].
            foreach (var toothPart in invasiveParts)
            {
                if (includeAccepted || ((ImplantPlanningToothPart)toothPart).HasAcceptedIntersectionsWithInvasiveParts == false)
                {
                    //all parts are already checked to be "ImplantPlanningToothParts";
                    foreach (var otherToothPart in invasiveParts)
                    {
                        if (includeAccepted || ((ImplantPlanningToothPart)otherToothPart).HasAcceptedIntersectionsWithInvasiveParts == false)
                        {
                            //consider only collision with parts from differnt jaws
                            if (toothPart != otherToothPart && toothPart.JawType != otherToothPart.JawType
                                && CollisionDetectionService.DoToothPartsCollide(toothPart, otherToothPart, GetAllowedSafetyDistance(toothPart, otherToothPart, jaw)))
                            {
                                collidingParts.Add(toothPart);
                                collidingParts.Add(otherToothPart);
                            }
                        }
                    }
                }
            }

            return collidingParts;
        }

        private static List<ToothPart> GetCollidingInvasivePartsFromDifferentJaws(Jaw jaw)
        {
            return GetCollidingInvasivePartsFromDifferentJaws(jaw, true);
        }

        /// <summary>
        /// Maps colliding parts to a result. Nerve beats anchor pin, and anchor pin plus implant
        /// beats anchor pin alone.
        /// </summary>
        private static ImplantPlanningCollisionDetectionResult GetCollisionDetectionResultBasedOnGivenToothParts(List<ToothPart> collidingToothParts)
        {
            if (collidingToothParts.Count > 0)
            {
                var foundNerveCollision = false;
                var foundAnchorPinCollisionDetected = false;
                var foundImplantCollisionDetected = false;

                ToothPart tp;
                for (int i = 0; i < collidingToothParts.Count; i++)
                {
                    tp = collidingToothParts[i];
                    if (ToothPartTypeCollection.ImplantPlanningNerveToothParts.Contains(tp.PartType))
                    {
                        foundNerveCollision = true;
                    }
                    else
                    {
                        if (tp.PartType == ToothPartType.AnchorPin)
                        {
                            foundAnchorPinCollisionDetected = true;
                        }

                        if (tp.PartType == ToothPartType.Implant)
                        {
                            foundImplantCollisionDetected = true;
                        }
                    }
                }


                // Example: [Nerve, AnchorPin, Implant] gives
                // CollisionsDetectedIncludingCollisionsWithNerves.
                if (foundNerveCollision)
                {

                    return CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithNerves;
                }

                // Without any anchor pin the result is
                // CollisionsDetectedWithoutAnyCollisionsWithNerves, even for [Implant, Implant].
                if (foundAnchorPinCollisionDetected == false)
                {
                    return CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedWithoutAnyCollisionsWithNerves;
                }
                else
                {
                    // [AnchorPin, Sleeve] gives
                    // CollisionsDetectedIncludingCollisionsWithAnchorPins. [AnchorPin, Implant]
                    // gives CollisionsDetectedIncludingCollisionsWithAnchorPinsAndImplants.
                    if (!foundImplantCollisionDetected)
                    {
                        return CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPins;
                    }
                    else
                    {

                        return CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPinsAndImplants;
                    }
                }
            }

            // An empty list gives NoCollision. CollisionsDetectedWithoutInvasiveParts is never
            // returned here.
            return CollisionDetectionService.ImplantPlanningCollisionDetectionResult.NoCollision;
        }

        /// <summary>
        /// Returns the distance two parts must keep apart; the first matching rule wins. With
        /// SafetyDistanceAnchorPins 0.5 and SafetyDistanceInvasiveParts 1.0: pin and pin give 1.0,
        /// pin and implant give 1.5, two invasive non-pins give 2.0, one invasive and one
        /// non-invasive non-pin give 1.0, two non-invasive non-pins give 0, and a pin with any
        /// other part gives 0.5.
        /// </summary>
        private static double GetAllowedSafetyDistance(ToothPart tp1, ToothPart tp2, Jaw jaw)
        {
            if (tp1 != null && tp2 != null && jaw != null && jaw.ImplantPlanningData != null)
            {
                //only sleeves, anchorpins and implats can be checked - sleeves, anchorpins and implants can not be invasive parts that are checked to collide with nerves and other invasive parts
                if (tp1.GetType().Equals(typeof(ImplantPlanningNerveObject)) && tp2.GetType().Equals(typeof(ImplantPlanningNerveObject)))
                {
                    //this combination should never be allowed
                    if (Debugger.IsAttached)
                    {
                        // Throws only while a debugger is attached. In normal runs two nerves get
                        // the fixed distance of 1 below.
                        throw new Exception("Usually only invasive parts should be checked for collisions. Nerves should not be invasive parts.");
                    }

                    //this should not occurr! Invasive collisions will not be detected at all - because the collision detection runs between lower and upper jaw only!
                    //a fixed minimum distance is used here, because this should never occurr
                    return 1;
                }

                // Must come before the pin and implant rule and the last return. Otherwise a pin
                // pair would get a single SafetyDistanceAnchorPins instead of double.
                if (tp1.PartType == ToothPartType.AnchorPin && tp2.PartType == ToothPartType.AnchorPin)
                {
                    //distance used for AnchorPins collisions with invasive parts is double the safety zone used for AnchorPins!
                    return jaw.ImplantPlanningData.SafetyDistanceAnchorPins * 2;
                }

                // Symmetric: the sum of both zones, e.g. 0.5 + 1.0 = 1.5.
                if ((tp1.PartType == ToothPartType.AnchorPin && tp2.PartType == ToothPartType.Implant) || (tp2.PartType == ToothPartType.AnchorPin && tp1.PartType == ToothPartType.Implant))
                {
                    return jaw.ImplantPlanningData.SafetyDistanceAnchorPins + jaw.ImplantPlanningData.SafetyDistanceInvasiveParts;
                }

                if (tp1.PartType != ToothPartType.AnchorPin && tp2.PartType != ToothPartType.AnchorPin)
                {
                    if(ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp1.PartType) && ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp2.PartType))
                    {
                        //use allowed lower upper distance, so collisions between invasive parts can be rendered!
                        return jaw.ImplantPlanningData.SafetyDistanceInvasiveParts * 2;

                    }
                    else
                    {
                        if (!ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp1.PartType) && !ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp2.PartType))
                        {
                            return 0; //collision detection NOT used for this parts
                        }
                        else
                        {
                            // Exactly one of the two parts is invasive.
                            return jaw.ImplantPlanningData.SafetyDistanceInvasiveParts;
                        }
                    }
                }

                // Reached only when one part is an anchor pin and the other is neither a pin nor
                // an implant, e.g. a nerve.
                return jaw.ImplantPlanningData.SafetyDistanceAnchorPins; //using planning object as invasive object only anchopins collide to them
            }

            // Null parts, a null jaw or a jaw without planning data give 0.
            return 0;
        }

        //handles also safetydistance object visibility
        private static void ShowCollidingParts(List<ToothPart> collidingParts, List<ViewerObject> madeVisible)
        {
            // Clears the list first, so each dialog restores only what it unhid itself.
            madeVisible.Clear();

            if (collidingParts != null && collidingParts.Count > 0)
            {
                foreach (var part in collidingParts)
                {
                    // Only parts that were hidden are recorded. RestoreVisibilityOfCollidingParts
                    // therefore never hides a part the user had visible.
                    if (!part.Visible)
                    {
                        madeVisible.Add(part);
                        part.Visible = true;
                    }

                    if (part.PartType == ToothPartType.Implant)
                    {
                        // Relies on every part of type Implant being a PlanningImplant, and every
                        // AnchorPin type being an AnchorPin. Otherwise the cast throws.
                        var planningImplant = (PlanningImplant)part;
                        if (planningImplant != null && planningImplant.SafetyDistanceObject != null && !planningImplant.SafetyDistanceObject.Visible)
                        {
                            madeVisible.Add(planningImplant.SafetyDistanceObject);
                            planningImplant.SafetyDistanceObject.Visible = true;
                        }
                    }
                    else
                    {
                        if (part.PartType == ToothPartType.AnchorPin)
                        {
                            var anchorPin = (AnchorPin)part;
                            if (anchorPin != null && anchorPin.SafetyDistanceObject != null && !anchorPin.SafetyDistanceObject.Visible)
                            {
                                madeVisible.Add(anchorPin.SafetyDistanceObject);
                                anchorPin.SafetyDistanceObject.Visible = true;
                            }
                        }
                    }
                }
            }
        }

        private static void RestoreVisibilityOfCollidingParts(List<ViewerObject> madeVisible)
        {
            foreach (var part in madeVisible)
            {
                // Hides every recorded object, whatever happened to it while the dialog was open.
                part.Visible = false;
            }
        }

        //may be managed form "outside":
        private static void UpdateKeepsOriginalColorEvenOnCollision(Jaw jaw)
        {
            foreach (ToothPart tp in jaw.AllPartsOfTypes(ToothPartTypeCollection.CollisionsCanBeAcceptedOrPostponedBeforeImplantPlanningOutputGeneration))
            {
                ImplantPlanningToothPart tpIp = tp as ImplantPlanningToothPart;
                // Only accepted parts are touched, and only their colour flag:
                // storeAcceptedInformation false leaves the accepted state as it is.
                if (tpIp != null && tpIp.HasAcceptedIntersectionsWithInvasiveParts == true)
                {
                    ApplyAcceptedCollisionValue(tpIp, true, false);
                }
            }
        }

        private static void UpdateKeepsOriginalColorEvenOnCollisionForInvasivePart(ToothPart invasivePart, ToothPart otherPart)
        {
            var tpIpINV = invasivePart as ImplantPlanningToothPart;
            var tpIpNONINV = otherPart as ImplantPlanningToothPart;

            //the base-part will always stay visible (it will not be renderd with single jaw at all)
            //that another part colides with a invasive part from the other jaw is ok (the invasive part from the other jaw will be rendered in this case)
            if (tpIpINV != null && ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tpIpINV.PartType) &&
                tpIpNONINV != null && !tpIpNONINV.HasAcceptedIntersectionsWithInvasiveParts)
            {
                ApplyAcceptedCollisionValue(tpIpINV, false, false);
            }
        }

        /// <summary>
        /// Same pair rule as RunCollisionDetectionAndColorToothPartsAccordingly, but without
        /// colouring. Each part appears once in the result.
        /// </summary>
        private static List<ToothPart> GetCollidingParts(ToothPartTypeCollection partTypes, Jaw jaw, Scene scene)
        {
            List<ToothPart> collidingParts = new List<ToothPart>();

            if (jaw != null && jaw.ImplantPlanningData != null)
            {
                List<ToothPart> toothParts = jaw.AllPartsOfTypes(partTypes);
                ToothPart toothPart, otherToothPart;

                foreach (ToothPart oitp in toothParts)
                {
                    foreach (ToothPart oiotp in toothParts)
                    {
                        toothPart = oitp;
                        otherToothPart = oiotp;

                        //avoid double check - do not test same on objects again!
                        //test only collisions with fat invasive parts are considered here - an anchorpin can collide with nerve, but thus the collision will be ignored at this point
                        if (toothPart.ViewerObjectID > otherToothPart.ViewerObjectID && (ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(toothPart.PartType) || ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(otherToothPart.PartType)))
                        {
                            if (CollisionDetectionService.DoToothPartsCollide(toothPart, otherToothPart, GetAllowedSafetyDistance(toothPart, otherToothPart, jaw)))
                            {
                                if (!collidingParts.Contains(toothPart))
                                {
                                    collidingParts.Add(toothPart);
                                }

                                if (!collidingParts.Contains(otherToothPart))
                                {
                                    collidingParts.Add(otherToothPart);
                                }
                            }
                        }
                    }
                }
                return collidingParts;
            }

            return collidingParts;
        }

        private static List<ToothPart> RunCollisionDetectionForNonInvasiveParts(List<ToothPart> partsToCheck, Jaw jaw)
        {
            List<ToothPart> collidingParts = new List<ToothPart>();

            if (jaw != null && jaw.ImplantPlanningData != null)
            {

                ToothPart toothPart, otherToothPart;

                foreach (ToothPart oitp in partsToCheck)
                {
                    foreach (ToothPart oiotp in partsToCheck)
                    {
                        toothPart = oitp;
                        otherToothPart = oiotp;

                        // A part counts only if both are upper or both are lower. A part with
                        // neither flag true never collides here.
                        if ((toothPart.IsUpper == true && otherToothPart.IsUpper == true) || (toothPart.IsLower == true && otherToothPart.IsLower == true))
                        {
                            if (toothPart.ViewerObjectID > otherToothPart.ViewerObjectID && (ToothPartTypeCollection.NonInvasiveImplantPlanningParts.Contains(toothPart.PartType) == true || ToothPartTypeCollection.NonInvasiveImplantPlanningParts.Contains(otherToothPart.PartType) == true))
                            {
                                // Non-invasive collisions use no safety distance at all.
                                if (CollisionDetectionService.DoToothPartsCollide(toothPart, otherToothPart, 0))
                                {
                                    if (!collidingParts.Contains(toothPart))
                                    {
                                        collidingParts.Add(toothPart);
                                    }

                                    if (!collidingParts.Contains(otherToothPart))
                                    {
                                        collidingParts.Add(otherToothPart);
                                    }
                                }
                            }
                        }
                    }
                }
                return collidingParts;
            }

            return collidingParts;
        }


        private static bool InformUserAboutResultNonInvasiveCollisionResult(Jaw jaw, List<ToothPart> nonInvasiveCollisions)
        {
            // Stays true unless a colliding part of a base-mesh type has a mesh checksum that is
            // not stored as accepted. Colliding parts of other types never clear it, so collisions
            // among those alone show no dialog and return true.
            var colorNonInvasivePartsDentalContentWarningAfterUserDecission = true; //will not be colored
            foreach (ToothPart tp in nonInvasiveCollisions)
            {
                if (ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollisionPossibleBaseMeshCollision.Contains(tp.PartType))
                {
                    //if the user does not accept to leave this available as dental content
                    //we have to color it, otherwise not! Notice that this has to be validated later again, because of that
                    var meshChecksum = ImplantPlanningHelper.GetChecksumOfMesh(tp);
                    if (jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds == null ||
                    !jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds.Contains(meshChecksum))
                    {
                        colorNonInvasivePartsDentalContentWarningAfterUserDecission = false;
                    }
                }
            }


            // Recomputed over all non-invasive types, not just the parts given. Pruning therefore
            // never drops the checksum of a part that was outside a narrower check.
            List<ToothPart> collidingParts = CollisionDetectionService.RunCollisionDetectionForNonInvasiveParts(jaw.AllPartsOfTypes(ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollision), jaw);

            //remove all dental content entries that are not more colliding
            if (jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds != null)
            {
                List<string> removeIds = new List<string>();

                // A stored checksum with no colliding part left is removed. If that sleeve
                // collides again later, the user is asked again. This runs before the dialog and
                // on every path.
                foreach (var dentalContentHash in jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds)
                {
                    var foundPart = false;
                    foreach (var notInvasivePart in collidingParts)
                    {
                        if (dentalContentHash == ImplantPlanningHelper.GetChecksumOfMesh(notInvasivePart))
                        {
                            foundPart = true;
                        }
                    }

                    if (!foundPart)
                    {
                        removeIds.Add(dentalContentHash);
                    }
                }

                foreach(var rId  in removeIds)
                {
                    jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds.Remove(rId);
                }
            }




            if (colorNonInvasivePartsDentalContentWarningAfterUserDecission == true)
            {
                ImplantPlanningHelper.UpdateSleeveRenderEffects();
                return true;
            }
            // When the flag is false, at least one part was in nonInvasiveCollisions, so this
            // holds.
            if (nonInvasiveCollisions.Count > 0)
            {
                var data = new List<MultiMessageBoxItemData>();
                var icon = "Ok.Icon";
                var desc = "ImplantPositioningProcessor.CollisionDetectedForNonInvasiveParts.Continue.Description";
                var title = "ImplantPositioningProcessor.CollisionDetectedForNonInvasiveParts.Continue.Title";
                data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));
                icon = "Cancel.Icon";
                desc = "ImplantPositioningProcessor.CollisionDetectedForNonInvasiveParts.Cancel.Description";
                title = "ImplantPositioningProcessor.CollisionDetectedForNonInvasiveParts.Cancel.Title";
                data.Add(new MultiMessageBoxItemData(ConfigBase.Translation[title], ConfigBase.Translation[desc], ConfigBase.Icon[icon]));

                ToothList collidingTeeth = new ToothList();
                foreach (ToothPart tp in nonInvasiveCollisions)
                {
                    // Only ImplantPlanningSleeveNonInvasive parts name a tooth in the message.
                    // Metal flange sleeves are counted but not listed.
                    if (tp.PartType == ToothPartType.ImplantPlanningSleeveNonInvasive)
                    {
                        collidingTeeth.Add(tp.Tooth);
                    }
                }

                var caption = "ImplantPositioningProcessor.Collisions.Caption";
                var content = "ImplantPositioningProcessor.CollisionDetectedForNonInvasiveParts.Description";
                content = ConfigBase.Translation[content] + Environment.NewLine + Environment.NewLine + ConfigBase.Translation["ImplantPositioningProcessorControl.SleeveNonInvasiveCollision.Implant"] + " " + DentalData.ToothList.ToothNumbersCommaseparated(collidingTeeth, true, true);
                caption = "ImplantPositioningProcessor.CollisionDetectedForNonInvasiveParts.Title";
                int result = MultiMessageBoxMoveable.Show(ConfigBase.Translation[caption], content, data, MessageBoxImage.Warning);

                // Accepted entries are keyed by mesh checksum. A part whose checksum differs from
                // every stored one later counts as not accepted.
                if (result == 0)
                {
                    //user wants to proceed, the checksums of the colliding parts are stored so they are
                    //treated as accepted dental content from now on
                    foreach (ToothPart tp in nonInvasiveCollisions)
                    {
                        if (ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollisionPossibleBaseMeshCollision.Contains(tp.PartType))
                        {
                            var meshChecksum = ImplantPlanningHelper.GetChecksumOfMesh(tp);
                            // The list is created lazily. A null list means nothing has been
                            // accepted yet.
                            if (jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds == null)
                            {
                                jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds = new List<string>();
                            }

                            if (!jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds.Contains(meshChecksum))
                            {
                                jaw.ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds.Add(meshChecksum);
                            }
                        }
                    }

                    var caption2 = "ImplantPositioningProcessor.CollisionDetectedForNonInvasiveParts.Notification.Title";
                    caption2 = ConfigBase.Translation[caption2];
                    var content2 = "ImplantPositioningProcessor.CollisionDetectedForNonInvasiveParts.Notification.Message";
                    ExoNotification.Show(ConfigBase.Translation[content2], caption2, MessageBoxImage.Warning, true);
                }
                else
                {
                    //user declines, changes were not applied - the parts stay colored as colliding
                    return false;
                }
                // The sleeves' render effects are refreshed once the collisions count as accepted,
                // the same as on the early-return path.
                ImplantPlanningHelper.UpdateSleeveRenderEffects();

                return true;
            }

            return true;
        }



        #endregion
    }
}
