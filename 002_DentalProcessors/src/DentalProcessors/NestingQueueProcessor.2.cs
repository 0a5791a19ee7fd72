using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static DentalData.Config;
using DentalHelperLib;
using DentalConfig;
using DentalData;
using DentalNesting;
using DentalServices;

namespace DentalProcessors
{
	/// <summary>
	/// Summary description for NestingQueueProcessor.
	/// </summary>
	public class NestingQueueProcessor : IProcessor
	{
		/// <summary>
		/// One processor is created on first enqueue and shared by all later Enqueue calls; its
		/// nesting object is cleared after each call so nothing carries over.
		/// </summary>
		static private NestingProcessor _NestingProcessorForQueue = null;

		public override bool SetJawNeedSaveSceneFlagAfterAccept
		{
			get
			{
				return false;
			}
		}

		public NestingQueueProcessor()
			: base()
		{
			// If setup throws, the base is disposed in finally so a half-built processor does not
			// hold resources.
			bool ok = false;
			try
			{
				base.ControlTypeName = null;
				base.ModifiesOnlyOnePart = true;

				this.AllowZeroToothNumber = true;     // it is permit to not have selected a tooth in LMS.

				this.m_DongleModuleID = 39;

				base.JawMovementAllowed = false;      // no need to move the jaw. Also enables apply to all teeth when jaw moves are not allowed at all

				ok = true;
			}
			finally
			{
				if (!ok)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// The queue is used only when a directory is configured and nesting queueing is supported.
		/// </summary>
		static public bool UseNestingQueue()
		{
			try
			{
				if (string.IsNullOrWhiteSpace(ApplicationSettings.NestingQueueDir))
				{
					return (false);
				}

				// check also separately that the DLL in dongle is enabled.

				bool ret = DentalProcessorDLL.NestingQueueSupported;

				if (!ret)
				{
					string dir = "";
					ApplicationSettings.NestingQueueDir = dir;
				}

				return (ret);
			}
			catch (Exception)
			{
				return (false);
			}
		}

		public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
		{
			return DentalProcessorDLL.NestingQueueSupported;
		}

		/// <summary>
		/// Called from Restoration-Planning. Send specified parts to Nesting for manufacturing by adding to the queue.
		/// </summary>
		/// <param name="parts">Teeth parts that should be nested</param>
		/// <param name="materialRegExOrNullForAll">A filter regular expression (e.g. ".*" for all) to filter particular type of material,
		/// since nesting is able to nest only specified materials. Eg. ".*Zro.*".*" for all.</param>
		static public void Enqueue(List<ToothPart> parts, string materialRegExOrNullForAll)
		{
			if (UseNestingQueue()&& parts != null && parts.Count > 0)
			{
				List<ToothPart> nestParts = new List<ToothPart>();

				Regex materialRegEx = null;
				// An empty or null expression means no filter; an invalid one is reported and also
				// leaves every material allowed.
				if (materialRegExOrNullForAll != null && materialRegExOrNullForAll != "")
				{
					try
					{
						materialRegEx = new Regex(materialRegExOrNullForAll);
					}
					catch (Exception exc)
					{
						SolverenMessageBox.Show("Invalid RegEx:" + materialRegExOrNullForAll + " (exc:" + exc + ")");
					}
				}

				// Possible parts are looked up over every tooth of the given parts, so merged
				// parts spanning several teeth are found.
				var allSelectedTeeth = new List<Tooth>();
				var outputTeeth = new List<Tooth>();
				foreach (var p in parts)
				{
					foreach (var t in p.Teeth)
					{
						if (!allSelectedTeeth.Contains(t))
						{
							allSelectedTeeth.Add(t);
						}
					}
				}

				var allPossibleParts = NestingProcessor.FindPossiblePartsForNesting(allSelectedTeeth, null, null);

				foreach (ToothPart p in parts)
				{
					// A merged part added for an earlier reconstruction is not added again.
					if (nestParts.Contains(p))
					{
						continue;
					}

					if (!allPossibleParts.Contains(p))
					{
						continue;
					}

					if (materialRegEx != null)
					{
						try
						{
							string material = p.Material;
							// A part with no material, or only whitespace, is never filtered out
							// by the expression.
							if (material != null && material.Trim().Length > 0)
							{
								if (!materialRegEx.Match(material).Success)
								{
									continue;
								}
							}
						}
						catch (Exception exc)
						{
							SolverenMessageBox.Show("Invalid RegEx:" + materialRegExOrNullForAll + " (exc:" + exc + ")");
						}
					}

					// Teeth of a part are collected even when its merge is still missing and the
					// part is skipped below.
					foreach (Tooth tooth in p.Teeth)
					{
						if (!outputTeeth.Contains(tooth))
						{
							outputTeeth.Add(tooth);
						}
					}

					if (ToothPartTypeCollection.MergedParts.Contains(p.PartType) ||
						p.PartType == ToothPartType.KOCLON)
					{
						nestParts.Add(p);
					}
					else if (p.Teeth.Count == 1 && ToothPartTypeCollection.Reconstructions.Contains(p.PartType))
					{
						// Bridge and crowns: prefer merged bridges and crowns. If we do not have them, then we have to add only partial results.
						ToothPart merged = p.Tooth.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxups);

						if ((merged == null))
						{
							merged = p.Tooth.GetPartByType(ToothPartTypeCollection.MergedParts);

							if ((merged == null))
							{
								// part not merged yet, skip it and add it next time
								continue; // the foreach loop on parts
							}
						}

						if (!nestParts.Contains(merged))
						{
							nestParts.Add(merged);
						}
					}
				}

				if (nestParts.Count > 0)
				{
					if (_NestingProcessorForQueue == null)
					{
						_NestingProcessorForQueue = new NestingProcessor();
						_NestingProcessorForQueue.ForNestingQueueProcessorOnly = true;
					}

					// The helper may return fewer parts or none; an empty result sends nothing.
					List<ToothPart> partsToSend = NestingProcessor.CheckMergedPartsProcessorUsedForAllIfNotAskUser(nestParts);

					if (partsToSend != null && partsToSend.Count > 0)
					{

						try
						{
							NestingProcessor proc = _NestingProcessorForQueue;
							proc.Teeth = outputTeeth;
							var nestings = proc.AddReconstructionsSeparatly(partsToSend, true);
							if (nestings == null || nestings.Count == 0)
							{
								SolverenMessageBox.Show(ConfigBase.Translation["Nesting.EnqueueFailed"]);
								return;
							}

							// Parts are marked only when a nesting came back.
							foreach (ToothPart p in partsToSend)
							{
								p.SetProcessorsUsed(typeof(NestingQueueProcessor));
								// The change time is stored with the mark so that
								// GetApplicableTeeth can tell later when a queued part has
								// changed.
								p.SetMeshData_Int64("NestingQueueProcessorLastChangeTime", p.LastChangedTimeInMs);
							}
						}
						finally
						{
							Nesting nesting = _NestingProcessorForQueue.m_NestingObject as Nesting;
							if (nesting != null)
							{
								nesting.Clear(true);
							}

						}
					}
				}
			}
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// Without nesting support every reconstruction type is forbidden, which hides this
			// processor.
			if (this.DongleModuleCheckDirect(null) != true)
			{
				return ReconstructionTypeCollection.All;
			}
			else
			{
				return null;
			}
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return ToothPartTypeCollection.MergedParts.Join(new ToothPartTypeCollection(ToothPartType.KOCLON)).Join(ToothPartTypeCollection.ModelBuilderResults).Join(ToothPartType.Emax0081);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartTypeCollection.None;
		}


		/// <summary>
		/// Finalize the process operation. Executed while the tooth collection and dentist answers/entries still exist
		/// </summary>
		override public void FinalizeAction()
		{
			using (NestingProcessor ret = new NestingProcessor())
			{

				ret.ForNestingQueueProcessorOnly = true;
				ret.Teeth = this.Teeth;
				ret.StartLocationInfo = this.StartLocationInfo;

				// Parts are only marked when at least one reconstruction was written.
				List<ToothPart> parts = NestingProcessor.FindPossiblePartsForNesting(ret.Teeth, null, this.StartLocationInfo);

				if (parts != null && parts.Count > 0)
				{
					List<Reconstruction> rec = ret.AddReconstructions(true);

					if (rec != null && rec.Count > 0)
					{
						string sFiles = "";
						foreach (Reconstruction r in rec)
						{
							sFiles += r.SaveFileNameForDisplay + System.Environment.NewLine;
						}
						SolverenMessageBox.Show(ConfigBase.Translation["Nesting.EnqueueSucessfullyToFollowingFile"] + System.Environment.NewLine + sFiles);

						foreach (ToothPart p in parts)
						{
							p.SetProcessorsUsed(this.GetType());
							p.SetMeshData_Int64("NestingQueueProcessorLastChangeTime", p.LastChangedTimeInMs);
						}
					}
					else
					{
						SolverenMessageBox.Show(ConfigBase.Translation["Nesting.EnqueueFailed"]);
					}
				}
			}
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> ret = base.GetApplicableTeeth(tryTeeth, ref priority);

			if (ret != null && ret.Count > 0)
			{
				List<ToothPart> parts = NestingProcessor.FindPossiblePartsForNesting(ret, null, this.StartLocationInfo);
				// No nestable part on these teeth means there is nothing to queue, so no tooth
				// applies.
				if (parts.Count == 0)
				{
					return new List<Tooth>();
				}

				foreach (ToothPart p in parts)
				{
					if (!p.GetProcessorsUsed(GetType()) ||
						p.GetMeshData_Int64("NestingQueueProcessorLastChangeTime").GetValueOrDefault(-2L) != p.LastChangedTimeInMs)
					{
						// One unsent or changed part is enough to raise the priority for all
						// applicable teeth.
						priority = base.HighPriority;
						return ret;
					}
				}

				// Every part is already queued and unchanged, so the teeth stay applicable but get
				// no priority.
				priority = 0;
			}

			return ret;
		}

	}
}
