/*
 * Decides which teeth get a virtual preparation in restorative planning, sets their priority, and
 * keeps the insertion axis and construction parameters tied to each preparation type. The two
 * subclasses at the end supply the single input and modified part type that the shared logic
 * reads: GetPreparationPart looks up the input type, and GetShrunkResultToothPartType takes the
 * first modified type, which then selects the thickness, shrinking and mode parameters. The axis
 * getter and setter read and write the same mesh-data keys on the input part, its ortho part and
 * the root. FinalizeAction fans the per-tooth work out over threads. Two static helpers pick out
 * the teeth or parts whose derived pulpa-protection and mass-loss parts must be built, and batch
 * that work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using DentalData;
using DentalConfig;
using DentalConfig.UserSettingsTypes;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalHelperLib.Alphafs;
using DentalHelperLib.Database;
using DentalHelperLib.License;
using DentalHelperLib.Mesh;
using DentalHelperLib.Serialization;
using DentalHelperLib.VS;


namespace DentalProcessors
{
	public partial class VirtualPreparationProcessor : DentalHelperLib.IProcessor, DentalHelperLib.IProcessorWithWatchDog
	{
		/// <summary>
		/// Built once in the constructor and returned as-is by GetModifiedPartsIndirectly, so every
		/// caller gets this same collection instance.
		/// </summary>
		public DentalData.ToothPartTypeCollection ModifiedPartTypesIndirectly;
		
		public VirtualPreparationProcessor()
		{
			// If any setup step throws, Dispose(true) runs before the exception is rethrown, so a
			// half-built processor is disposed before the caller sees the error.
			try {
				m_DongleModuleID = 43;
				ControlTypeName = "DentalProcessorControls.VirtualPreparation.VirtualPreparationProcessorControl";

				// Starts from the pulpa protection zone and root canal, then joins the mass-loss
				// visualization helpers and the values of both maps keyed by virtual preparation
				// type (minimum-thickness parts and adapted tooth models); the next line adds
				// three more types.
				ModifiedPartTypesIndirectly = new ToothPartTypeCollection(ToothPartType.PulpaProtectionZone, ToothPartType.RootCanal).Join(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts).Join(ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values).Join(ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
				ModifiedPartTypesIndirectly.AddRange(new ToothPartTypeCollection(ToothPartType.ToothMassLoss, ToothPartType.MassLossArea, ToothPartType.ToothOcclusal_Virtual));
				
				TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
			
			}
			catch
			{
				Dispose(true);
				throw;
			}

		}

		#region derived functions

		/// <summary>
		/// The result depends only on the planning-support flag; activatedModules is not consulted.
		/// </summary>
		public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
		{
			if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
			{
				GC.KeepAlive(this);
				return false;
			}
			return true;
		}
		
		
		// for input/modified parts
		public override DentalData.ToothPartTypeCollection GetInputParts() 
		{
			// Empty in the base class; each subclass returns its one virtual preparation type,
			// which GetPreparationPart uses as the lookup key.
			return new DentalData.ToothPartTypeCollection();
		}

		/// <summary>
		/// Empty in the base class; GetShrunkResultToothPartType reads element 0 of this
		/// collection, so that method depends on a subclass override.
		/// </summary>
		public override DentalData.ToothPartTypeCollection GetModifiedParts() 
		{
			return new DentalData.ToothPartTypeCollection();
		}

		public override DentalData.ToothPartTypeCollection GetModifiedPartsIndirectly() 
		{
			return ModifiedPartTypesIndirectly;
		}
		
		public override DentalData.ToothPart GetPartForInput(DentalData.Tooth t) 
		{
			return GetPreparationPart(t);			
		}

		/// <summary>
		/// Ignores t and returns the first modified type, e.g. VirtualPreparationForCrown for the
		/// crown subclass.
		/// </summary>
		public virtual DentalData.ToothPartType? GetShrunkResultToothPartType(DentalData.Tooth t) 
		{
			DentalData.ToothPartType? tempReturn = GetModifiedParts()[0];
			GC.KeepAlive(this);
			return tempReturn;
		}

		/// <summary>
		/// Maps the shrink result type to its minimum-thickness parameter; for the veneer subclass,
		/// VirtualPreparationForVeneer gives MinThicknessForVeneer, while null or an unlisted type
		/// falls back to MinThicknessTooth.
		/// </summary>
		public virtual ConstructionParam GetMinThicknessConstructionParam(DentalData.Tooth t) 
		{
			DentalData.ToothPartType? tpt = GetShrunkResultToothPartType(t);
			if (tpt != null)
			{
				switch (tpt)
				{
					case DentalData.ToothPartType.VirtualPreparationForVeneer: GC.KeepAlive(this); return ConstructionParam.MinThicknessForVeneer;
					case DentalData.ToothPartType.VirtualPreparationForCrown: GC.KeepAlive(this); return ConstructionParam.MinThicknessForCrown;
					case DentalData.ToothPartType.VirtualPreparationForImplantCrown: GC.KeepAlive(this); return ConstructionParam.MinThicknessForImplantCrown;
					case DentalData.ToothPartType.VirtualPreparationForImplantVeneer: GC.KeepAlive(this); return ConstructionParam.MinThicknessForImplantVeneer;
				}
			}

			return ConstructionParam.MinThicknessTooth;
		}

		/// <summary>
		/// Same mapping pattern as the thickness lookup, falling back to ShrinkingTooth; both
		/// subclasses override this with a fixed constant equal to what the mapping would give
		/// them.
		/// </summary>
		public virtual ConstructionParam GetShrinkingConstructionParam(DentalData.Tooth t) 
		{
			DentalData.ToothPartType? tpt = GetShrunkResultToothPartType(t);
			if (tpt != null)
			{
				switch (tpt)
				{
					case DentalData.ToothPartType.VirtualPreparationForVeneer: GC.KeepAlive(this); return ConstructionParam.ShrinkingForVeneer;
					case DentalData.ToothPartType.VirtualPreparationForCrown: GC.KeepAlive(this); return ConstructionParam.ShrinkingForCrown;
					case DentalData.ToothPartType.VirtualPreparationForImplantCrown: GC.KeepAlive(this); return ConstructionParam.ShrinkingForImplantCrown;
					case DentalData.ToothPartType.VirtualPreparationForImplantVeneer: GC.KeepAlive(this); return ConstructionParam.ShrinkingForImplantVeneer;
				}
			}

			return ConstructionParam.ShrinkingTooth;
		}

		/// <summary>
		/// Unlike the two lookups above, the fallback here is the crown mode parameter rather than
		/// a tooth-wide one.
		/// </summary>
		public virtual ConstructionParam GetVirtualPreparationModeConstructionParam(DentalData.Tooth t) 
		{
			DentalData.ToothPartType? tpt = GetShrunkResultToothPartType(t);
			if (tpt != null)
			{
				switch (tpt)
				{
					case DentalData.ToothPartType.VirtualPreparationForVeneer: GC.KeepAlive(this); return ConstructionParam.VirtualPreparationModeForVeneer;
					case DentalData.ToothPartType.VirtualPreparationForCrown: GC.KeepAlive(this); return ConstructionParam.VirtualPreparationModeForCrown;
					case DentalData.ToothPartType.VirtualPreparationForImplantCrown: GC.KeepAlive(this); return ConstructionParam.VirtualPreparationModeForImplantCrown;
					case DentalData.ToothPartType.VirtualPreparationForImplantVeneer: GC.KeepAlive(this); return ConstructionParam.VirtualPreparationModeForImplantVeneer;
				}
			}
			return ConstructionParam.VirtualPreparationModeForCrown;
		}

		public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters() 
		{
			return new ConstructionParamCollection(ConstructionParam.ShrinkingForVeneer, ConstructionParam.ShrinkingForCrown, ConstructionParam.ShrinkingForImplantCrown, ConstructionParam.ShrinkingForImplantVeneer, ConstructionParam.MinThicknessForVeneer, ConstructionParam.MinThicknessForImplantCrown, ConstructionParam.MinThicknessForCrown, ConstructionParam.MinThicknessForImplantVeneer, ConstructionParam.VirtualPreparationModeForCrown, ConstructionParam.VirtualPreparationModeForVeneer, ConstructionParam.VirtualPreparationModeForImplantVeneer, ConstructionParam.VirtualPreparationModeForImplantCrown, ConstructionParam.MinThicknessTooth, ConstructionParam.MinThicknessForTestConstruction, ConstructionParam.ChangeShrinkModeAutoManual, ConstructionParam.ChangeShrinkModeUserSelectTooth);
		}

		/// <summary>
		/// If planning is unsupported, returns an empty list; a null or empty tryTeeth is returned
		/// unchanged, so null stays null. Otherwise the base selection is kept and only the
		/// priority is adjusted.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority) 
		{
			if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			if (tryTeeth?.Count > 0)
			{
				List<DentalData.Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
				
				// do not move in user interactive session within restorative treatment plan automatically 
				// unless defined in user preferences
				if (Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
				{
					// Only the first tooth's jaw is checked for the user trigger. The priority
					// from the base call survives only in planning mode when the trigger-only
					// setting is off or that jaw was triggered by the user; in every other case it
					// is forced to 0.
					if ((!Config.ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser) || tryTeeth[0].Jaw.VirtualPreparationWorkflowTriggeredByUser == true)
					{
						// do nothing
					}
					else // by default, move within restorative plans not automatically unless user switches 
					{
						priority = 0;
					}
				}
				else
				{
					priority = 0;
				}
				
				GC.KeepAlive(this);
				return teeth;
			}
			GC.KeepAlive(this);
			return tryTeeth;
		}
		
		public virtual DentalData.ToothPart GetPreparationPart(DentalData.Tooth t) 
		{
			// Finds the part on t whose type is in GetInputParts, so the result depends on the
			// subclass's input type.
			ToothPart tempReturn = t.GetPartByType(GetInputParts());
			GC.KeepAlive(this);
			return tempReturn;
		}
		
		public override bool? IsApplicableTooth(DentalData.Tooth t, List<DentalData.Tooth> tryTeeth, ref int toothPriority) 
		{
			// Rejects a null tooth and a tooth without a preparation part; the remaining checks
			// run in order, and the first one that fails returns false.
			if (t != null)
			{
				DentalData.TreatmentPlanOptions tpo = null;
				var p = GetPreparationPart(t);
				if (p != null)
				{
					// Parts belonging to an ortho plan need an ortho-restorative tooth; any other
					// part needs a tooth whose reconstruction type is in TeethWithReconstructions.
					if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(p.PartType))
					{
						if (Ortho.DataManager.IsOrthoRestorativeTooth(t) == false)
						{
							GC.KeepAlive(this);
							return false;
						}
					}
					else if (!ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType))
					{
						GC.KeepAlive(this);
						return false;
					}

					// With no jaw or no plan options, every interactive-session filter below is
					// skipped.
					tpo = t.Jaw?.TreatmentPlanOptions;
					if (tpo != null)
					{
						if ((tpo.InteractiveSessionIncludeOrthoPlans == false) && ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(p.PartType))
						{
							GC.KeepAlive(this);
							return false;
						}
						
						if ((tpo.InteractiveSessionIncludeInitialSituation == false) && !ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(p.PartType))
						{
							GC.KeepAlive(this);
							return false;
						}

						if ((tpo.InteractiveSessionIncludeRestorations == false) && ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan.Contains(p.PartType))
						{
							GC.KeepAlive(this);
							return false;
						}

						// Crown preparation parts are excluded when either crowns or restorations
						// are switched off; the veneer check below works the same way.
						if (((tpo.InteractiveSessionIncludeCrown == false) || (tpo.InteractiveSessionIncludeRestorations == false)) && ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns.Contains(p.PartType))
						{
							GC.KeepAlive(this);
							return false;
						}
							
						if (((tpo.InteractiveSessionIncludeVeneer == false) || (tpo.InteractiveSessionIncludeRestorations == false)) && ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers.Contains(p.PartType))
						{
							GC.KeepAlive(this);
							return false;
						}
					}

					// do not move in user interactive session within restorative treatment plan automatically 
					// unless defined in user preferences
					if (Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
					{
						// Under the same rule as GetApplicableTeeth, the tooth gets HighPriority
						// only while its shrink result part does not yet exist; if that part
						// exists, toothPriority keeps the value passed in. Outside that case the
						// priority becomes 0.
						if ((!Config.ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser) || t.Jaw.VirtualPreparationWorkflowTriggeredByUser == true)
						{
							var restorationHelperPart = t[this.GetShrunkResultToothPartType(t).Value];
							if (restorationHelperPart == null)
							{
								toothPriority = HighPriority;
							}
						}
						else // by default, move within restorative plans not automatically unless user switches 
						{
							toothPriority = 0;
						}
					}
					else
					{
						toothPriority = 0;
					}

					GC.KeepAlive(this);
					return true;
				}
			}

			GC.KeepAlive(this);
			return false;
		}

		/// <summary>
		/// Tries each candidate in order and accepts the first that exists, is finite and is
		/// non-zero: the type-specific axis on the input part, then "AxisOcclusal", then the ortho
		/// axis on the linked ortho part, then the type-specific axis on the Root (only for parts
		/// not in an ortho plan). Returns Vec3.NaN if none qualifies or there is no input part.
		/// </summary>
		public virtual DentalBaseDotNet.Vec3 GetAxisInsertionForTooth(DentalData.Tooth t) 
		{
			var p = GetPartForInput(t);
			if (p != null)
			{
				DentalBaseDotNet.Vec3? ax;

				// For the crown subclass, the key becomes
				// "VirtualPreparationAxis_VirtualPreparation_Crown".
				ax = p.GetMeshData_Direction("VirtualPreparationAxis_" + p.PartType.ToString(), true);
				if (ax != null && !ax.Value.isNaN_Or_Infinity && !ax.Value.isZeroVector)
				{
					GC.KeepAlive(this);
					return ax.Value;
				}
 
				ax = p.GetMeshData_Direction("AxisOcclusal", true);
				if (ax != null && !ax.Value.isNaN_Or_Infinity && !ax.Value.isZeroVector)
				{
					GC.KeepAlive(this);
					return ax.Value;
				}
				
				ToothPart orthoPart = Ortho.DataManager.GetOrthoPartOfVirtualPreparationPart(p);
				if (orthoPart != null)
				{
					ax = orthoPart.GetMeshData_Direction("OrthoVirtualPreparationAxis_" + p.PartType.ToString(), true);
					if (ax != null && !ax.Value.isNaN_Or_Infinity && !ax.Value.isZeroVector)
					{
						GC.KeepAlive(this);
						return ax.Value;
					}
				}

				if (!ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(p.PartType)) // ortho plan, no freedom in setting axis (fixed data)
				{
					var rootAxPart = t[ToothPartType.Root];
					if (rootAxPart != null)
					{
						ax = rootAxPart.GetMeshData_Direction("VirtualPreparationAxis_" + p.PartType.ToString(), true);
						if (ax != null && !ax.Value.isNaN_Or_Infinity && !ax.Value.isZeroVector)
						{
							GC.KeepAlive(this);
							return ax.Value;
						}
					}
				}
			}

			return Vec3.NaN;
		}
		/// <summary>
		/// Writes a to each place the getter reads, so a later Get finds it at the first lookup; it
		/// does nothing when the tooth has no input part.
		/// </summary>
		public virtual void SetAxisInsertionForTooth(DentalData.Tooth t, DentalBaseDotNet.Vec3 a) 
		{
			var p = GetPartForInput(t);
			if (p != null)
			{
				p.SetMeshData_Direction("VirtualPreparationAxis_" + p.PartType.ToString(), a, true, true);
				p.SetMeshData_Direction("AxisOcclusal", a, true, true);

				if (!ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(p.PartType)) // ortho plan, no freedom in setting axis (fixed data)
				{
					var rootAxPart = t[ToothPartType.Root];
					if (rootAxPart != null)
					{
						rootAxPart.SetMeshData_Direction("VirtualPreparationAxis_" + p.PartType.ToString(), a, true, true);
					}
				}

				ToothPart orthoPart = Ortho.DataManager.GetOrthoPartOfVirtualPreparationPart(p);
				if (orthoPart != null)
				{
					orthoPart.SetMeshData_Direction("OrthoVirtualPreparationAxis_" + p.PartType.ToString(), a, true, true);
				}
			}
			GC.KeepAlive(this);
		}
		
		/// <summary>
		/// The threaded path runs only when the hang-avoiding path reports that it did not run.
		/// ApplicableTeeth and the per-tooth delegate go to RunOnTeeth, with
		/// NumberOfMaximumThreadsIgnoringCPUCount threads when multithreaded and 0 otherwise.
		/// </summary>
		public override void FinalizeAction()
		{
			if (!TryRunFinalizeActionAvoidWindowsHangDetection())
			{
				int i;
				if (MultithreadAction)
					i = NumberOfMaximumThreadsIgnoringCPUCount;
				else
					i = 0;
				ParameterizedThreadStart s = new ParameterizedThreadStart(LaunchFinalizeActionForTooth);
				IProcessor.RunOnTeeth(ApplicableTeeth, s, i);
				// A collected error is rethrown only when a watchdog is set and not cancelling;
				// without a watchdog, errors are not rethrown here.
				if (ProcessorException.Error && WatchDog != null && !WatchDog.CancellationPending)
					throw ProcessorException;
			}
		}

		/// <summary>
		/// Returns null unless restoration-as-limit is on or when there is no preparation part. The
		/// ortho reduced target part is preferred. For a non-ortho part without one, ToothMassLoss
		/// is used, or Crown if that is missing; an ortho-plan part without a target yields null.
		/// </summary>
		public virtual DentalData.ToothPart GetAdditionalOuterSurfaceLimitingPart(DentalData.Tooth t) 
		{
			if (Config.ApplicationSettings.VirtualPreparationRestorationAsLimit)
			{
				var p = GetPreparationPart(t);
				if (p == null)
				{
					return null;
				}
				bool? g = true;
				var virtualT = Ortho.DataManager.GetOrthoReducedToothTargetRestorativePart(t, p, g);
				if (virtualT == null)
				{
					if (!ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(p.PartType))
					{
						virtualT = t[ToothPartType.ToothMassLoss] ?? t[ToothPartType.Crown];
						GC.KeepAlive(this);
						return virtualT;
					}
				}
				return virtualT;
			}
			return null;
		}
		
		#endregion 
		
		#region work without UI
		
		public virtual DentalBaseDotNet.AsyncOperationWatchDog WatchDog { get; set; } = null;

		/// <summary>
		/// Null teeth give null, and an empty list is returned when nothing needs work. A tooth is
		/// queued if it has a mass-loss area (or, failing that, a Root) and its RootCanal is
		/// missing or forceUpdate is set, or if it has Pulpa and its RootCanalVitalPulpa is missing
		/// or forceUpdate is set.
		/// </summary>
		public static List<DentalData.ToothPart> CreateOrUpdateGenerateVirtualPulpaProtectionZone(List<DentalData.Tooth> teeth, bool forceUpdate, DentalBaseDotNet.AsyncOperationWatchDog wd)
		{
			if (teeth == null)
				return null;
			List<ToothPart> workerParts = new List<ToothPart>();
			List<Tooth> neededTeeth = new List<Tooth>();
			
			foreach (Tooth t in teeth) 
			{
				var toothPart = t[ToothPartType.MassLossAreaWithoutVirtualPreparationIfApplicable];
				if (toothPart == null)
					toothPart = t[ToothPartType.Root];
				var pulpa = t[ToothPartType.Pulpa];
				if ((toothPart != null && (t[ToothPartType.RootCanal] == null || forceUpdate)) || (pulpa != null && (t[ToothPartType.RootCanalVitalPulpa] == null || forceUpdate)))
				{
					neededTeeth.Add(t);
					continue;
				}
				else
				{
					// Teeth not queued lose any canal part whose source is gone. Example: a tooth
					// with Root and RootCanal, no Pulpa and no forceUpdate keeps its RootCanal but
					// has RootCanalVitalPulpa removed.
					if (toothPart == null)
						t.RemovePartByType(ToothPartType.RootCanal);
					if (pulpa == null)
						t.RemovePartByType(ToothPartType.RootCanalVitalPulpa);
				}
			}
			
			if (neededTeeth.Count == 0)
			{
				return workerParts;
			}

			// The method group resolves to the per-tooth overload of the same name, which is given
			// forceUpdate and wd; cancellation is checked only after the whole batch returns.
			workerParts = IProcessor.RunFunctionOnObjects2<Tooth, bool, AsyncOperationWatchDog, ToothPart>(neededTeeth, CreateOrUpdateGenerateVirtualPulpaProtectionZone, forceUpdate, wd);
			
			if (wd != null && wd.CancellationPending)
				throw new UserBreakException();

			return workerParts;
		}
		
		/// <summary>
		/// Works per part rather than per tooth. Only teeth with Pulpa, a mass-loss area or a Root
		/// are examined; the rest go straight to removing their ortho reduced parts.
		/// </summary>
		public static List<DentalData.ToothPart> CreateOrUpdateEstimatedToothMassLossParts(List<DentalData.Tooth> teeth, DentalBaseDotNet.AsyncOperationWatchDog wd)
		{
			if (teeth == null)
				return null;
			List<ToothPart> workerParts = new List<ToothPart>();
			List<ToothPart> neededParts = new List<ToothPart>();
			
			foreach (Tooth t in teeth)
			{
				var changed = false;
				if (t[ToothPartType.Pulpa] != null || t[ToothPartType.MassLossAreaWithoutVirtualPreparationIfApplicable] != null || t[ToothPartType.Root] != null)
				{
					// A virtual preparation part is queued when it has an ortho reduced target
					// part, or when it is not in an ortho plan, has an adapted-model mapping and
					// the tooth has a Root; the continue keeps a part from being added twice.
					foreach (var orthoPart in t.GetAllPartsByType(ToothPartTypeCollection.VirtualPreparations))
					{
						bool? g = null;
						if (Ortho.DataManager.GetOrthoReducedToothTargetRestorativePart(t, orthoPart, g) != null)
						{
							changed = true;
							neededParts.Add(orthoPart);
							continue;
						}
						if (!ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(orthoPart.PartType))
						{
							if (ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.ContainsKey(orthoPart.PartType) && t[ToothPartType.Root] != null)
							{
								changed = true;
								neededParts.Add(orthoPart);
							}
						}
					}
					// VitalPulpa is queued even when no preparation part was, and the tooth then
					// keeps its ortho reduced parts.
					if (t[ToothPartType.VitalPulpa] != null)
					{
						neededParts.Add(t[ToothPartType.VitalPulpa]);
						continue;
					}
					if (changed)
					{
						continue;
					}
				}

				// Reached by teeth that lack all source parts, or by teeth that queued nothing, so
				// stale ortho reduced parts are cleared.
				t.RemovePartByType(ToothPartTypeCollection.OrthoReducedParts);
				t.RemovePartByType(ToothPartTypeCollection.OrthoReducedCutAwayParts);
			}
			
			if (neededParts.Count == 0)
			{
				return workerParts;
			}

			workerParts = IProcessor.RunFunctionOnObjects1<ToothPart, AsyncOperationWatchDog, ToothPart>(neededParts, CreateOrUpdateEstimatedToothMassLossParts, wd);
			
			if (wd != null && wd.CancellationPending)
				throw new UserBreakException();

			return workerParts;
		}
		
		#endregion
	}
	/// <summary>
	/// Fixes the veneer input and result part types; GetShrunkResultToothPartType then yields
	/// VirtualPreparationForVeneer, which selects the veneer thickness and mode parameters.
	/// </summary>
	public class VirtualPreparationForVeneerProcessor : VirtualPreparationProcessor
	{
        public override DentalData.ToothPartTypeCollection GetInputParts() 
		{ 
			return new ToothPartTypeCollection(ToothPartType.VirtualPreparation_Veneer); 
		}
        public override DentalData.ToothPartTypeCollection GetModifiedParts()
		{ 
			return new ToothPartTypeCollection(ToothPartType.VirtualPreparationForVeneer); 
		}
        
        public override ConstructionParam GetShrinkingConstructionParam(DentalData.Tooth t) 
		{ 
			return ConstructionParam.ShrinkingForVeneer;
		}
	}
	/// <summary>
	/// Crown counterpart: input VirtualPreparation_Crown, with result VirtualPreparationForCrown
	/// selecting the crown parameters.
	/// </summary>
	public class VirtualPreparationForCrownProcessor : VirtualPreparationProcessor
	{ 
         public override DentalData.ToothPartTypeCollection GetInputParts() 
		{
			return new ToothPartTypeCollection(ToothPartType.VirtualPreparation_Crown);
		}
		public override ConstructionParam GetShrinkingConstructionParam(DentalData.Tooth t) 
		{
			return ConstructionParam.ShrinkingForCrown;
		}
		public override DentalData.ToothPartTypeCollection GetModifiedParts()
		{ 
			return new ToothPartTypeCollection(ToothPartType.VirtualPreparationForCrown); 
		}
	}
}
