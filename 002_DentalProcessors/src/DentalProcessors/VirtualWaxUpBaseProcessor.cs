/*
 * Works out which group of neighbouring teeth on a jaw still needs a gum base, ranks the candidate
 * groups, and builds the base for the chosen group on a worker thread.
 * CalculateNextSuggestedBridge does the grouping and ranking. It fills CurrentBridge lazily and
 * also backs GetApplicableTeeth and the static pending check. UpdatePostheticBase starts the
 * worker with a fresh AsyncOperationWatchDog, and Cancel or FinalizeAction must join that thread
 * before the processor's state is reused. Dispose releases the undo information and the margin
 * detector, and MarkProcessorUsed flags crown, abutment and frame parts so their group stops
 * counting as pending on
 * the next ranking.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalData;
using static DentalData.Config;
using System.Threading;
using System.Windows;
using DentalBaseDotNet;

namespace DentalProcessors {
	public partial class VirtualWaxUpBaseProcessor : IProcessor {
		public bool? AskedUserToIgnoreConnectorFlags = null;
        /// <summary>
        /// Disposed and set to null in DisposeManaged, so a second dispose skips it.
        /// </summary>
        private UndoRedoControlInformation m_UndoRedoControlInformation;
        /// <summary>
        /// Hidden in FinalizeAction and disposed through IDisposable in DisposeManaged.
        /// </summary>
        private PreparationMarginDetector m_Detector;
        private String m_BaseBoundaryMetaDataKey;

        /// <summary>
        /// Created on the first call to IsAtLeastOneVirtualGingivaDesignPendingForCurrentJaw and
        /// reused by every later call, so that check never builds a processor per query.
        /// </summary>
        private static VirtualWaxUpBaseProcessor _VirtualWaxUpBaseProcessor = null;

        /// <summary>
        /// Cache behind CurrentBridge; a null or empty value makes the getter recompute it.
        /// </summary>
        private ToothList _CurrentBridge;

		private SplineCurveDrawingInterface m_Sci;

		/// <summary>
		/// Worker thread from the latest UpdatePostheticBase call; Cancel and FinalizeAction join
		/// it.
		/// </summary>
		private Thread m_Thread;
		private AsyncOperationWatchDog m_WatchDog;
		/// <summary>
		/// Volatile so that a thread polling IsRunning or IsSuccess sees the newest write without a
		/// cached copy.
		/// </summary>
		private volatile bool m_IsRunning;
		private volatile bool m_IsSuccess;

		/// <summary>
		/// If any setup step throws, base.Dispose(true) releases what the base class holds before
		/// the exception is rethrown unchanged.
		/// </summary>
		public VirtualWaxUpBaseProcessor() {
			try {
				ControlTypeName = "DentalProcessorControls.VirtualWaxUpBaseProcessorControl";
				MultithreadAction = false;
				JawMovementAllowed = false;
				m_WatchDog = null;
				m_IsRunning = false;
				m_Detector = null;

				m_DongleModuleID = 0;
			} catch {
				base.Dispose(true);
				throw;
			}
		}

        public UndoRedoControlInformation UndoRedoControlInformation { get { return m_UndoRedoControlInformation; } set { m_UndoRedoControlInformation = value; } }
        public PreparationMarginDetector Detector { get { return m_Detector; } set { m_Detector = value; } }
        /// <summary>
        /// Read-only because UpdatePostheticBase replaces and disposes the watchdog on every run,
        /// so a caller holding an old reference may hold a disposed object.
        /// </summary>
        public AsyncOperationWatchDog WatchDog { get { return m_WatchDog; } }
		public bool IsRunning { get { return m_IsRunning; } }
		public bool IsSuccess { get { return m_IsSuccess; } }

        /// <summary>
        /// Collects the crown, abutment and frame parts of the given teeth. A part shared by
        /// several teeth is added once because of the Contains check. A null or empty list gives an
        /// empty result.
        /// </summary>
        public List<ToothPart> CurrentToothModelPartsForSpecialBridge(List<Tooth> CurrentBridge) {
            List<ToothPart> result = new List<ToothPart>();
            if (CurrentBridge != null && CurrentBridge.Count > 0) {
                foreach (Tooth tooth in CurrentBridge) {
                    foreach (ToothPart tp in tooth.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.Crown, ToothPartType.Abutment, ToothPartType.FramePart))) {
                        if (!result.Contains(tp)) {
                            result.Add(tp);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Goes through CurrentBridge, so reading it can trigger a full bridge calculation.
        /// </summary>
        public List<ToothPart> CurrentToothModelParts {
            get {
                return CurrentToothModelPartsForSpecialBridge(CurrentBridge);
            }
        }

        /// <summary>
        /// Returns the Bridge part of the first tooth in bridge order that has one, or null. An
        /// empty CurrentBridge also gives null.
        /// </summary>
        public ToothPart CurrentBridgeBottom {
            get {
                foreach (Tooth tooth in CurrentBridge) {
                    ToothPart res = tooth[ToothPartType.Bridge];
                    if (res != null) {
                        return res;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Distinct Base parts of the current bridge, in tooth order, with duplicates dropped by
        /// reference.
        /// </summary>
        public List<ToothPart> CurrentBridgeBases {
            get {
                ToothPart tp;
                List<ToothPart> tpList = new List<ToothPart>();
                foreach (Tooth t in CurrentBridge) {
                    foreach (ToothPart p in t.GetAllPartsByType(ToothPartType.Base)) {
                        tp = p;
                        if (tp != null && !tpList.Contains(tp)) {
                            tpList.Add(tp);
                        }
                    }
                }
                return tpList;
            }
        }

        /// <summary>
        /// The getter recomputes from all Teeth whenever the cache is null or empty and throws away
        /// the computed priority. An empty result is cached as empty, so every later read
        /// recomputes until a non-empty group appears. Setting null or an empty list forces a
        /// recompute on the next read.
        /// </summary>
        public ToothList CurrentBridge {
            get {
                ToothList stl = _CurrentBridge;
                if (stl == null || stl.Count == 0) {
                    int priority = 0;
                    _CurrentBridge = CalculateNextSuggestedBridge(Teeth, ref priority, null);
                }
                return _CurrentBridge;
            }
            set { 
                _CurrentBridge = value; 
            }
        }

        public String BaseBoundaryMetaDataKey { get { return m_BaseBoundaryMetaDataKey; } set {m_BaseBoundaryMetaDataKey = value;} }

        /// <summary>
        /// Returns null when no teeth are given. Returns true only when GetApplicableTeeth finds
        /// teeth and a priority above zero, and false otherwise.
        /// </summary>
        public static bool? IsAtLeastOneVirtualGingivaDesignPendingForCurrentJaw(List<Tooth> tryTeeth) {
            if (tryTeeth != null && tryTeeth.Count > 0) {
                if (_VirtualWaxUpBaseProcessor == null) {
                    _VirtualWaxUpBaseProcessor = new VirtualWaxUpBaseProcessor();
                    // Marks the shared instance as created by the wizard manager rather than by a
                    // user action.
                    _VirtualWaxUpBaseProcessor._WizardManagerCreatedThisProcessor = true;
                }

                int priority = 0;
                
                List<Tooth> teeth = _VirtualWaxUpBaseProcessor.GetApplicableTeeth(tryTeeth, ref priority);

                if (teeth != null && teeth.Count > 0 && priority > 0) {
                    return true;
                } else {
                    return false;
                }
            } else {
                return null;
            }
        }

		/// <summary>
		/// Static form of CurrentBridgeBases for a caller-supplied bridge, with the same
		/// de-duplication by reference.
		/// </summary>
		private static List<ToothPart> GetCurrentBridgeBases(ToothList currentBridge) {
			List<ToothPart> tpList = new List<ToothPart>();
			foreach (Tooth t in currentBridge) {
				foreach (ToothPart tp in t.GetAllPartsByType(ToothPartType.Base)) {                    
					if (tp != null && !tpList.Contains(tp)) {
						tpList.Add(tp);
					}
				}
			}
			return tpList;
		}

		/// <summary>
		/// Both branches end in DisposeManaged, so the undo information and the detector are
		/// released either way, and only the flag passed to the base differs. The finally blocks
		/// make the base dispose run even when releasing those objects throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				try {
					DisposeUnmanaged();
				} finally {
					base.Dispose(true);
				}
			} else {
				try {
					DisposeManaged();
				} finally {
					base.Dispose(false);
				}
			}
		}

		private void DisposeUnmanaged() {
			DisposeManaged();
		}

		private void DisposeManaged() {

			if (UndoRedoControlInformation != null) {
				UndoRedoControlInformation.Dispose();
				UndoRedoControlInformation = null;
			}

			if (Detector != null) {
				((IDisposable)Detector).Dispose();
				Detector = null;
			}
		}

		/// <summary>
		/// Traced on ProcessorState: 0 is changed to 2 and the normal list is returned; 1 forbids
		/// every part type; any other value returns the normal list unchanged.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts() {
            if (ModuleAccessor.ProcessorState == 0) {
                ModuleAccessor.ProcessorState = 2;
            } else if (ModuleAccessor.ProcessorState == 1) {
                return ToothPartTypeCollection.All;
            }
			ToothPartTypeCollection tptc = new ToothPartTypeCollection(ToothPartType.PreparationFinish);
			// Adds the merged bridge and wax-up types, joined with Gingiva, to PreparationFinish.
			tptc.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.Gingiva));
			return tptc;
		}

		public override ToothPartTypeCollection GetInputParts() {
			return new ToothPartTypeCollection(ToothPartType.Abutment, ToothPartType.Crown, ToothPartType.FramePart);
		}

		/// <summary>
		/// Base is the only part type written directly; the types in GetModifiedPartsIndirectly
		/// change as a side effect of building it.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts() {
			return new ToothPartTypeCollection(ToothPartType.Base);
		}

        public override ToothPartTypeCollection GetModifiedPartsIndirectly() {
            return new ToothPartTypeCollection(ToothPartType.Connector, ToothPartType.Abutment, ToothPartType.Crown, ToothPartType.FramePart);
        }

		public override ToothPartTypeCollection GetRequiredParts() {
			return new ToothPartTypeCollection(ToothPartType.Bridge);
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters() {
			return new ConstructionParamCollection(ConstructionParam.WaxUpBaseTopHeight, ConstructionParam.WaxUpBaseBottomDistanceToOriginalRidgeLine, ConstructionParam.WaxUpBaseBottomHeight, ConstructionParam.CollisionDetectionsOutgoingGumLevelDistanceToPreparationMargin, ConstructionParam.CollisionDetectionsIncomingGumLevelDistanceToPreparationMargin, ConstructionParam.VirtualGingivaThickness, ConstructionParam.VirtualGingivaDesignTopOffset, ConstructionParam.VirtualGingivaDesignBottomOffset);
		}
        /// <summary>
        /// Null or empty input is returned as it is. Otherwise the result is every tooth of every
        /// group that CalculateNextSuggestedBridge evaluated, gathered through its last argument,
        /// not just the teeth of the winning group. The priority is written by that call and may
        /// later be forced to zero.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
			if (tryTeeth != null) {
				if (tryTeeth.Count > 0) {

                    bool baseFound = false;
					foreach (Tooth t in tryTeeth) {
                        // The flag is set by a Bridge part. Without one on any tooth, nothing
                        // applies and no grouping runs.
                        if (t[ToothPartType.Bridge] != null) {
                            baseFound = true;
                            break;
                        }
					}

                    List<Tooth> appTeeth = new List<Tooth>();

                    if (!baseFound) return appTeeth;

					// appTeeth starts empty and is filled as a side effect of this call.
					ToothList stl = CalculateNextSuggestedBridge(tryTeeth, ref priority, appTeeth);
					if (stl != null && stl.Count > 0) {
                        if (Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged) {
                            if (Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst) {
                                if (stl.Count > 0) {
                                    if (priority > 0) {
                                        // A null CalculateApplicableTeethForWizard counts as
                                        // false, so this path runs only in wizard mode.
                                        if (CalculateApplicableTeethForWizard ?? false) {

                                            // Checks every tooth on the jaw of the first tooth in
                                            // the group, not only the group itself, and drops the
                                            // priority to zero while abutment merging is still
                                            // pending anywhere there.
                                            if (AllowSuprastructureProcessor.AreTeethWhereMergePartsIsStillPendingForAbutmentItself(stl[0].Jaw.Teeth)) {
                                                priority = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }

						return appTeeth;
					} else {
						return new List<Tooth>();
					}
				} else {
					return tryTeeth;
				}
			} else {
				return tryTeeth;
			}
		}

        /// <summary>
        /// Groups the applicable teeth into neighbouring lists, splits lists that hold more than
        /// one Bridge part, and scores each list. It returns the best list and writes its score to
        /// priority. When nothing scores, it returns an empty list and priority keeps its incoming
        /// value. If allAppicableTeethFound is not null, it receives the applicable teeth of every
        /// scored list.
        /// </summary>
        public ToothList CalculateNextSuggestedBridge(List<Tooth> tryTeeth, ref int priority, List<Tooth> allAppicableTeethFound) {
            int basePriority = 0;
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref basePriority);
            List<ToothList> bridges;

			// If the base class finds no applicable teeth, an empty list is returned and priority
			// is left unchanged.
			if (applicableTeeth != null && applicableTeeth.Count > 0) {

				bool fullWorkflowActive = false;

                // Any tooth with a Base part anywhere in the input marks the full workflow as
                // active.
                foreach (Tooth t in tryTeeth) {
                    if (t[ToothPartType.Base] != null) {
                        fullWorkflowActive = true;
                    }
                }


                if (Config.ApplicationSettings.PartialFrameworkImportedMergedModelTeethAreIgnoredInOverdentureWorkflow && Config.ApplicationSettings.PartialFrameworkImportedMergedModelTeethAreIgnoredInOverdentureWorkflowAlsoVirtualGingivaDesign) {
                    // Iterates over a copy so that teeth can be removed from applicableTeeth
                    // inside the loop.
                    foreach (Tooth to in new System.Collections.Generic.List<Tooth>(applicableTeeth)) {
                        if (!to.Selected) {
                            if (MergePartsProcessor.PartialFrameworkAlreadyContainsThisTooth(to) ?? false) {
                                applicableTeeth.Remove(to);
                            }
                        }
                    }
                }

                ToothPartTypeCollection partsToConsider = new ToothPartTypeCollection(ToothPartType.PreparationMargin, ToothPartType.TooFarAwayMarginPoints, ToothPartType.PreparationRedMarginLine, ToothPartType.Base, ToothPartType.Connector, ToothPartType.PreparationRotationAxis);

                bridges = ToothSorter.FindBridges(applicableTeeth, false, false, partsToConsider);

                if (bridges != null && bridges.Count > 0) {

                    ToothSorter.SortTeethAlongJaw(bridges);

					// Outside wizard mode, a single selected tooth replaces the found groups with
					// at most two lists: all upper teeth, then all remaining teeth, including
					// those whose IsUpper is null.
					if (!(CalculateApplicableTeethForWizard ?? false)) {
                        foreach (Tooth tp in tryTeeth) {
                            if (tp.Selected) {
                                bridges.Clear();
                                long index = 0;
                                // The do-while runs exactly twice. Pass 0 collects IsUpper == true
                                // and pass 1 the rest. For example, two upper teeth and one lower
                                // tooth give two lists, and only upper teeth give a single list.
                                uint times = 2;
                                do {
                                    ToothList bridge = new ToothList();
                                    foreach (Tooth t in applicableTeeth) {
                                        if (index == 0) {
                                            if (t.IsUpper == true) {
                                                bridge.Add(t);
                                            }
                                        } else {
                                            if (t.IsUpper != true) {
                                                bridge.Add(t);
                                            }
                                        }
                                    }
                                    if (bridge.Count > 0) {
                                        bridges.Add(bridge);
                                    }
                                    index++;
                                } while (--times > 0);

                                // The regrouping uses all applicable teeth, so it runs once no
                                // matter how many teeth are selected.
                                break;
                            }
                        }
					} else {
						if (Config.ApplicationSettings.VirtualGingivaConnectToNextBridgeModeConsiderations) {
							VirtualGingivaDesignHelper.VirtualGingivaConnectToNextBridgeJoinOrCutToothListsDependingOn(bridges);
						} else {
							// An adjacent pair is joined when the last tooth of the left list has
							// a gap threshold above zero. After a join, i and j step back so the
							// enlarged left list is compared with its new neighbour. For example,
							// with lists A, B and C and a positive gap on A's last tooth, B is
							// appended to A, and then A's new last tooth, which came from B,
							// decides whether C joins too.
							for (int i = 0, j = 1; i < bridges.Count - 1; i++, j++) {
								ToothList l = bridges[i];
								ToothList r = bridges[j];
								if (l.Count > 0 && r.Count > 0) {
                                    // An unset parameter becomes NaN, and NaN never causes a join.
                                    double gap = l[l.Count - 1].GetConstructionParamIfSet(ConstructionParam.VirtualGingivaConnectToNextBridgeConnectThresholdGap, false) ?? double.NaN;
									if (!double.IsNaN(gap)) {
										if (gap > 0) {
											l.AddRange(r);
											bridges.RemoveAt(j);
											i--;
											j--;
										}
									}
								}
							}
						}
					}

					// Starts below any possible score, so the first scored list always wins. If no
					// list is scored, the check at the end fails and an empty list is returned.
					int best = int.MinValue;
					ToothList bestList = new ToothList();

                    ToothList longestBottomList = null;


					// bridges.Count is read again on every pass, so a list inserted by a split
					// right after the current one is visited next.
					int index5 = 0;
					if (0 < bridges.Count) {
						do {
							ToothList csl = bridges[index5];
							ToothPart tpLast = null;
							int splitIndex = -1;
							int index2 = 0;
							bool splitNeeded = false;
							// Scans for the first tooth with a Bridge part, kept in tpLast, and
							// stops at the first tooth whose Bridge part is a different object.
							// index2 then points at that tooth.
							for (; index2 < csl.Count; index2++) {
								ToothPart tp = csl[index2][ToothPartType.Bridge];
								if (tp != null) {
									if (tpLast != null) {
										if (!object.ReferenceEquals(tp, tpLast)) {
											splitNeeded = true;
											break;
										}
									} else {
										tpLast = tp;
									}
									if (splitIndex < 0) {
										splitIndex = index2;
									}
								}
							}

							// The tail from the differing tooth onward becomes a new list after
							// the current one. For example, with five teeth where teeth 0 to 2
							// share one Bridge part and tooth 3 has another, the current list
							// keeps 0 to 2 and the new list holds 3 and 4.
							if (splitNeeded) {
								ToothList newBridge = new ToothList();
								for (int index3 = index2; index3 < csl.Count; index3++) {
									newBridge.Add(csl[index3]);
								}

								csl.RemoveRange(index2, csl.Count - index2);

								bridges.Insert(index5 + 1, newBridge);
							}

							// Lists without any Bridge part are skipped entirely: they are not
							// scored, not kept as a fallback and not reported as applicable.
							if (splitIndex >= 0) {
								int currentPriority = 0;
								List<Tooth> applicableTeethCurrent = base.GetApplicableTeeth(csl, ref currentPriority);
								if (applicableTeethCurrent != null && applicableTeethCurrent.Count > 0) {
                                    bool pendingAbutmentConnectors = false;

                                    bool pendingAbutmentBases = false;
                                    bool pendingNonVitalimplant = false;

                                    foreach (Tooth t in csl) {
										VirtualGingivaDesignMode virtualGingivaDesignMode;


                                        // A single tooth that cannot be designed yet because its
                                        // bottom is missing excludes the whole list later, so the
                                        // list is neither scored nor reported.
                                        if (VirtualGingivaDesignHelper.IsDesignNotPossibleRightNowDueToMissingBottoms(t)) {
                                            pendingNonVitalimplant = true;
                                            continue;
                                        }

										virtualGingivaDesignMode = VirtualGingivaDesignHelper.GetDesignMode(t);

										// A tooth with no design mode is promoted to ThimbleCrown
										// in three cases: the full-workflow settings apply and
										// more than one tooth is under consideration; the list's
										// Bridge part has a positive trigger value or the tooth is
										// an implant with a bony base; or the tooth has a
										// substructure and the user started the overdenture
										// workflow. Otherwise the tooth is ignored.
										if (virtualGingivaDesignMode == VirtualGingivaDesignMode.None) {
											if (Config.ApplicationSettings.ThimbleCrownAllowInWizardTriggerVirtualGingivaForAllIfOneExists && fullWorkflowActive && t.GetConstructionParamAsInteger(ConstructionParam.ToothCountUnderConsideration, 0) > 1 && Config.ApplicationSettings.ThimbleCrownAllowInWizard) {
												virtualGingivaDesignMode = VirtualGingivaDesignMode.ThimbleCrown;
											} else {
												if (tpLast == null) {
													continue;
												}

                                                int? triggerGingivaDesign = tpLast.GetMeshData_Int("VirtualWaxupBottomTriggerGingivaDesign");

                                                if (triggerGingivaDesign.GetValueOrDefault() > 0 || t.ReconstructionType == ReconstructionType.ImplantGenericWithBonyBase) {
                                                    virtualGingivaDesignMode = VirtualGingivaDesignMode.ThimbleCrown;
                                                } else if (t[ToothPartType.SubStructure] != null && t.Jaw.OverdentureWorkflowTriggeredByUser == true) {
                                                    virtualGingivaDesignMode = VirtualGingivaDesignMode.ThimbleCrown;
                                                } else {
                                                    continue;
                                                }
											}
										}

										// OnlyTooth teeth always leave connectors pending, and
										// also bases when the tooth has no Base part. ThimbleCrown
										// teeth leave connectors pending while any crown, abutment
										// or frame part of the list has not been flagged as used
										// by this processor type.
										if (virtualGingivaDesignMode > VirtualGingivaDesignMode.None) {
											List<ToothPart> ctmp = CurrentToothModelPartsForSpecialBridge(csl);
                                            if (ctmp != null && ctmp.Count > 0) {
                                                if (virtualGingivaDesignMode == VirtualGingivaDesignMode.OnlyTooth) {
                                                    pendingAbutmentConnectors = true;
                                                    if (t[ToothPartType.Base] == null) {
                                                        pendingAbutmentBases = true;
                                                    }
                                                } else if (virtualGingivaDesignMode == VirtualGingivaDesignMode.ThimbleCrown) {
                                                    foreach (ToothPart tp in ctmp) {
                                                        // MarkProcessorUsed sets this flag on the crown,
                                                        // abutment and frame parts of the current bridge.
                                                        if (!tp.GetProcessorsUsed(this.GetType())) {
                                                            pendingAbutmentConnectors = true;
                                                            break;
                                                        }
                                                    }
                                                }
											}
										}
									}

                                    if (pendingNonVitalimplant) {
                                        continue;
                                    }

									// A list keeps its base-class priority only while connectors
									// are pending. For example, 5 with nothing pending becomes 0.
									// A priority of 0 with a missing base is raised to
									// HighPriority.
									if (currentPriority > 0 && !pendingAbutmentConnectors) {
										currentPriority = 0;
									} else if (currentPriority == 0 && pendingAbutmentBases) {
										currentPriority = HighPriority;
									}


									// The first zero-priority list whose applicable teeth carry no
									// Base part is remembered as a fallback.
									if (currentPriority == 0 && applicableTeethCurrent.Count > 0 && longestBottomList == null) {
										bool baseOnApplicableTooth = false;
										foreach (Tooth t in applicableTeethCurrent) {
											if (t[ToothPartType.Base] != null) {
												baseOnApplicableTooth = true;
												break;
											}
										}
										if (!baseOnApplicableTooth) {
											longestBottomList = csl;
										}
									}

                                    if (allAppicableTeethFound != null) {
                                        foreach (Tooth at in applicableTeethCurrent) {
                                            if (!allAppicableTeethFound.Contains(at)) {
                                                allAppicableTeethFound.Add(at);
                                            }
                                        }
                                    }


									// The strict comparison keeps the earliest list on ties, and
									// the lists are in jaw order after sorting.
									if (currentPriority > best) {
										best = currentPriority;
										bestList = csl;
									}
								}
							}
						} while (++index5 < bridges.Count);
					}

					// A best score of zero returns the fallback list, when one exists, instead of
					// the first zero-scored list.
					if (best >= 0) {
						priority = best;
                        if (best == 0 && longestBottomList != null) {
                            return longestBottomList;
                        }
						return bestList;
					}

				}
			}

			return new ToothList();
		}

		/// <summary>
		/// Disposes the previous watchdog and sizes the new one at two steps per model part plus
		/// seven, so three parts give 13 steps. Reading CurrentToothModelParts can compute the
		/// bridge on the calling thread. The flags are set before Start, so IsRunning is already
		/// true when this method returns.
		/// </summary>
		public void UpdatePostheticBase(SplineCurveDrawingInterface sci) {
			if (m_WatchDog != null) {
				m_WatchDog.Dispose();
			}
			m_WatchDog = new AsyncOperationWatchDog();
			m_WatchDog.MainStepCount = CurrentToothModelParts.Count * 2 + 7;
			m_Sci = sci;
			m_IsRunning = true;
			m_IsSuccess = false;
			m_Thread = new Thread(AsyncUpdateProstheticBase);
			m_Thread.Name = "VirtualWaxUpBaseProcessor";
			m_Thread.Start(this);
		}

		/// <summary>
		/// Runs on the worker thread. It reads the three height parameters combined over the
		/// current bridge's teeth and hands them, with the scene, jaw, bridge, its first Bridge
		/// part and the watchdog, to the overload that builds the base.
		/// </summary>
		private void AsyncUpdateProstheticBase(Object o) {
			float topHeight = (float)GetCombinedParameterForTeethOrDefaultValue(CurrentBridge, ConstructionParam.WaxUpBaseTopHeight);
			float bottomDistanceToOriginalRidgeLine = (float)GetCombinedParameterForTeethOrDefaultValue(CurrentBridge, ConstructionParam.WaxUpBaseBottomDistanceToOriginalRidgeLine);
			float bottomHeight = (float)GetCombinedParameterForTeethOrDefaultValue(CurrentBridge, ConstructionParam.WaxUpBaseBottomHeight);

			// Part types the construction is allowed to change while fitting the base.
			ToothPartTypeCollection modificationAllowedPartTypes = new ToothPartTypeCollection(ToothPartType.Crown, ToothPartType.FramePart, ToothPartType.Abutment, ToothPartType.ImplantAbutment, ToothPartType.ImplantAnchor, ToothPartType.PreparationBase);


			AsyncUpdateProstheticBase(GetScene(), GetJaw(), CurrentBridge, CurrentBridgeBottom, modificationAllowedPartTypes, m_Sci, topHeight, bottomDistanceToOriginalRidgeLine, bottomHeight, m_WatchDog);
		}

		/// <summary>
		/// Does nothing unless a run is active. It signals cancellation through the watchdog and
		/// blocks until the worker ends, and only then disposes the watchdog and clears both flags.
		/// </summary>
		public void Cancel() {
			if (IsRunning) {
				if (m_Thread != null) {
					m_WatchDog.CancelAsync();
					m_Thread.Join();
				}
				if (m_WatchDog != null) {
					m_WatchDog.Dispose();
					m_WatchDog = null;
				}
				m_IsRunning = false;
				m_IsSuccess = false;
			}
		}

		public override void PrepareAction() {
			base.PrepareAction();
		}

		/// <summary>
		/// Joins a running worker first, so the detector's markers are hidden and the base
		/// finalization runs only after construction has stopped.
		/// </summary>
		public override void FinalizeAction() {
			if (IsRunning) {
				m_Thread.Join();
			}
			if (Detector != null) {
				Detector.VisiblePointMarkers = false;
                Detector.IsAddedToViewer = false;
			}
			base.FinalizeAction();
		}

        /// <summary>
        /// Sets the used flag on every crown, abutment and frame part of the current bridge, so the
        /// ThimbleCrown check in CalculateNextSuggestedBridge finds those parts already processed.
        /// </summary>
        public override void MarkProcessorUsed() {
            foreach (Tooth tooth in CurrentBridge) {
                foreach (ToothPart tp in tooth.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.Crown, ToothPartType.Abutment, ToothPartType.FramePart))) {
                    tp.SetProcessorsUsed(this.GetType());
                }
            }
        }
	}
}
