/*
 * Sets up the scan data mesh editor and decides whether it should run with high priority. The base
 * editor picks the teeth. This class then either hands the project to the duplicate denture
 * editor, or keeps the teeth and drops priority to zero under several conditions, asking a shared
 * abutment marker processor on the way. Preparation keeps the jaw's auto-articulator rerun flag
 * raised once it has been seen.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class ScanDataEditProcessor : MeshEditProcessor
	{
		public override void PrepareAction()
		{
			base.PrepareAction();
			// The flag is sticky: once a prepare has seen the jaw needing a rerun, later prepares
			// set it back to true even if it was cleared in between.
			if (this.AutoArticulatorRerunWasRequired)
			{
				this.GetJaw().AutoArticulatorRerunRequired = true;
			}
			else
			{
				this.AutoArticulatorRerunWasRequired = this.GetJaw().AutoArticulatorRerunRequired;
			}
			GC.KeepAlive(this);
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// No per-tooth verdict is given; every tooth gets null.
			return null;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection rv = ToothPartTypeCollection.ScanData;
			GC.KeepAlive(this);
			return rv;
		}

		public static Type GetBestScanDataEditProcessorTypeForCurrentProject(Jaw jaw)
		{
			// A null jaw, or a workflow answer of null or false, falls back to the plain scan data
			// editor.
			if (jaw != null)
			{
				bool? useDuplicateDentureToothWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(jaw.Teeth);
				if (useDuplicateDentureToothWorkflow.GetValueOrDefault())
				{
					return typeof(DuplicateDentureMeshEditProcessor);
				}
			}
			return typeof(ScanDataEditProcessor);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> rv = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (rv != null && rv.Count != 0)
			{
				bool? useDuplicateDentureToothWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth);
				// In the duplicate denture workflow, only an instance whose type is exactly
				// DuplicateDentureMeshEditProcessor keeps its teeth; any other type gets an empty
				// list.
				if (useDuplicateDentureToothWorkflow.GetValueOrDefault())
				{
					Type alignMouthProcessType = typeof(DuplicateDentureMeshEditProcessor);
					if (base.GetType() != alignMouthProcessType)
					{
						GC.KeepAlive(this);
						return new List<Tooth>();
					}
				}
				Jaw jaw = rv[0].Jaw;
				ModelBuilderSettings modelBuilderSettings = jaw.ModelBuilderSettings;
				// For crown models, any scan data part already used by a mesh edit processor drops
				// the priority to 0.
				if (modelBuilderSettings != null && modelBuilderSettings.ModelType.Class == ModelType.ClassType.Crown)
				{
					foreach (ToothPart part in jaw.AllPartsOfType(this.GetModifiedParts()))
					{
						if (part.GetProcessorsUsed(typeof(MeshEditProcessor)))
						{
							priority = 0;
						}
					}
				}
				if (priority >= base.HighPriority)
				{
					if (ScanDataEditProcessor.AbutmentMarkerProcessorInstance == null)
					{
						ScanDataEditProcessor.AbutmentMarkerProcessorInstance = new AbutmentMarkerProcessor();
					}
					// The marker processor is asked with its own priority variable, so its answer
					// never overwrites this processor's priority directly.
					IProcessor ip = ScanDataEditProcessor.AbutmentMarkerProcessorInstance;
					int amPriority = 0;
					List<Tooth> amApplicableTeeth = ip.GetApplicableTeeth(tryTeeth, ref amPriority);
					bool implantTypeAnkylosisExits = false;
					foreach (Tooth tooth in rv)
					{
						// Finding an Ankylosis tooth ends the loop, so teeth after it are not
						// checked for marker use.
						if (tooth.ImplantType == ImplantType.Ankylosis)
						{
							implantTypeAnkylosisExits = true;
							break;
						}
						if (amPriority > 0 && amApplicableTeeth.Contains(tooth))
						{
							bool markerUsed = false;
							foreach (ToothPart part in ip.GetAllPartsToModify(tooth, false))
							{
								if (part.GetProcessorsUsed(typeof(AbutmentMarkerProcessor)))
								{
									markerUsed = true;
									break;
								}
							}
							// A tooth the marker processor would handle, but whose parts show no
							// marker processor use yet, drops priority to 0.
							if (!markerUsed)
							{
								priority = 0;
							}
						}
					}
					bool flag;
					if (jaw.DigitalImpressionScan)
					{
						flag = Config.ApplicationSettings.ScanDataEditorShowInWizardForDigitalImpressionScan;
					}
					else
					{
						flag = Config.ApplicationSettings.ScanDataEditorAlwaysShowInWizard;
					}
					bool show = flag;
					bool exit = false;
					if (!show)
					{
						bool showInOrthoMode = Config.ApplicationSettings.ScanDataEditorAlwaysShowInWizardInOrthoMode && (Config.ApplicationSettings.OrthoMode || Config.ApplicationSettings.StudyModelMode);
						// If the settings hide the editor, ortho or study-model display does not
						// apply, no Ankylosis tooth exists and the jaw has no model builder
						// settings, the editor is demoted.
						if (!showInOrthoMode && !implantTypeAnkylosisExits && jaw.ModelBuilderSettings == null)
						{
							exit = true;
						}
					}
					if (exit)
					{
						priority = 0;
					}
					else if (!jaw.HasArticulatorDataAlignmentAssumed)
					{
						bool? tiltProjectRequired = jaw.TiltProjectRequired;
						bool projectNeedsTilt = tiltProjectRequired.GetValueOrDefault();
						if (!projectNeedsTilt)
						{
							foreach (Tooth t in jaw.Teeth)
							{
								// A non-missing tooth with scan data but no reconstruction needs a
								// tilt when its occlusal axis is NaN, infinite or zero; a usable
								// axis moves on to the next tooth.
								if (t.ReconstructionType != ReconstructionType.Missing && t.GetPartByType(ToothPartTypeCollection.ScanData) != null && t.GetPartByType(ToothPartTypeCollection.Reconstructions) == null)
								{
									Vec3 axisOcclusal = t.AxisOcclusal;
									bool isNaN_Or_Infinity = axisOcclusal.isNaN_Or_Infinity;
									if (!isNaN_Or_Infinity)
									{
										Vec3 axisOcclusal2 = t.AxisOcclusal;
										bool isZeroVector = axisOcclusal2.isZeroVector;
										if (!isZeroVector)
										{
											continue;
										}
									}
									projectNeedsTilt = true;
								}
							}
						}
						if (projectNeedsTilt)
						{
							priority = 0;
						}
					}
				}
			}
			GC.KeepAlive(this);
			return rv;
		}

		/// <summary>
		/// Shared by all instances and created on first use.
		/// </summary>
		private static IProcessor AbutmentMarkerProcessorInstance = null;

		private bool AutoArticulatorRerunWasRequired;
	}
}
