/*
 * Loads instructor reference models (pre-op tooth, instructor preparation and optionally pulpa)
 * from STL files for one chosen tooth, and sets up false-colour visualisation of the trainee's
 * preparation against the tooth's insertion axis. GetApplicableTeeth keeps only teeth that have a
 * trainee preparation, and MyTooth picks one of them, preferring teeth this processor has not yet
 * handled. LoadReferenceData then puts the loaded parts in the scene and swaps them into that
 * tooth, rolling the Reference* properties back when a step fails or the user cancels.
 * WasProcessorAppliedForTooth reads the marks set by SetProcessorsUsed to tell finished teeth
 * apart.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using DentalConfig;
using System.Drawing;
using static DentalData.Config;

namespace DentalProcessors
{
	public partial class PreparationAssistProcessor : IProcessor
	{

		private ToothPart _ReferenceInstructorPrep;

		private ToothPart _ReferencePreOp;

		private ToothPart _ReferencePulpa;

		/// <summary>
		/// Cached selection behind MyTooth; the getter drops it once the tooth leaves
		/// ApplicableTeeth.
		/// </summary>
		private Tooth _MyTooth;

		private static int _visualizationTextureChannel = 2;

		public PreparationAssistProcessor()
		{
			this._MyTooth = null;
			// The flag is set only after every assignment succeeds, so a throw in the body
			// disposes the instance before the exception leaves the constructor.
			bool flag = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.PreparationAssistProcessorControl";
				this._ReferenceInstructorPrep = null;
				this._ReferencePreOp = null;
				this._ReferencePulpa = null;
				this.m_DongleModuleID = 19;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Module1.scp is shared state with three values seen here: 0 runs the dongle check for
		/// module 19 once, 1 means the check failed or is still running, and 2 means it passed.
		/// Every part is forbidden unless scp reaches 2.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			if (Module1.scp == 0)
			{
				Module1.scp = 1;
				if (!Module1.DongleActivatorCheckSyncT(19, 0))
				{
					Module1.anit();
					return ToothPartTypeCollection.All;
				}
				Module1.scp = 2;
			}
			else
			{
				if (Module1.scp == 1)
				{
					return ToothPartTypeCollection.All;
				}
			}
			return ToothPartTypeCollection.None;
		}

		public override DentalData.ToothPartTypeCollection GetModifiedParts()
		{
			// Loading reference data replaces the tooth's PreOp and InstructorPrep parts, so these
			// two are reported as modified.
			DentalData.ToothPartTypeCollection result = new DentalData.ToothPartTypeCollection(new DentalData.ToothPartType[]
			{
				DentalData.ToothPartType.PreOp,
				DentalData.ToothPartType.InstructorPrep
			});
			return result;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.Arch,
				ToothPartType.Junction,
				ToothPartType.PrepManual,
				ToothPartType.PrepWizard
			});
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// The list from the base class is filtered in place: teeth without a trainee
			// preparation are removed and the rest are counted if already processed.
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth != null && applicableTeeth.Count != 0)
			{
				int num = 0;
				for (int i = 0; i < applicableTeeth.Count; i = checked(i + 1))
				{
					if ((GetTraineePrepForTooth(applicableTeeth[i]) == null))
					{
						applicableTeeth.RemoveAt(i);
						// Stepping i back re-examines the element that RemoveAt shifted into slot
						// i, so adjacent teeth without a preparation are not skipped.
						i = checked(i - 1);
					}
					else
					{
						if ((WasProcessorAppliedForTooth(applicableTeeth[i]) == true))
						{
							num = checked(num + 1);
						}
					}
				}
				// When every remaining tooth was already processed, a positive priority drops to
				// 0. Example: three teeth, all applied, priority 5 → 0. An empty list returns
				// early with priority unchanged.
				if (((priority > 0) && (applicableTeeth.Count == num)))
				{
					priority = 0;
				}
				return applicableTeeth;
			}
			return applicableTeeth;
		}

		public override void PrepareAction()
		{
			if ((MyTooth != null))
			{
				// Caches the tooth's current reference parts so they match what is already
				// attached before the base action runs; pulpa is not read back from the tooth.
				ReferenceInstructorPrep = MyTooth[DentalData.ToothPartType.InstructorPrep];
				ReferencePreOp = MyTooth[DentalData.ToothPartType.PreOp];
				ReferencePulpa = null;
			}
			base.PrepareAction();
		}

		public int VisualizationTextureChannel
		{
			get
			{
				// Fixed texture channel used for the false-colour texture in
				// PrepareTextureForVisualization.
				return 2;
			}
		}

		public ToothPart ReferenceInstructorPrep
		{
			get
			{
				return this._ReferenceInstructorPrep;
			}
			set
			{
				this._ReferenceInstructorPrep = value;
			}
		}

		public ToothPart ReferencePreOp
		{
			get
			{
				return this._ReferencePreOp;
			}
			set
			{
				this._ReferencePreOp = value;
			}
		}

		public ToothPart ReferencePulpa
		{
			get
			{
				return this._ReferencePulpa;
			}
			set
			{
				this._ReferencePulpa = value;
			}
		}

		public ToothPart TraineePrep
		{
			get
			{
				// Null when there is no selected tooth or it has no part that counts as a
				// preparation.
				ToothPart traineePrep = GetTraineePrepForTooth(MyTooth);
				if ((traineePrep != null))
				{
					return traineePrep;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Search order is PrepManual, then PrepWizard, then Junction and Arch. The last two are
		/// accepted only when they have vertices, so an empty outline is not treated as a
		/// preparation.
		/// </summary>
		public static ToothPart GetTraineePrepForTooth(Tooth MyTooth)
		{
			ToothPart toothPart;
			if (((MyTooth != null)))
			{
				toothPart = MyTooth[ToothPartType.PrepManual];
				if ((toothPart != null))
				{
					return toothPart;
				}
				if ((MyTooth[ToothPartType.PrepWizard] != null))
				{
					return MyTooth[ToothPartType.PrepWizard];
				}
				if (((MyTooth[ToothPartType.Junction] != null) && (MyTooth[ToothPartType.Junction].VertexCount > 0)))
				{
					return MyTooth[ToothPartType.Junction];
				}
				if ((MyTooth[ToothPartType.Arch] != null) && (MyTooth[ToothPartType.Arch].VertexCount > 0))
				{
					return MyTooth[ToothPartType.Arch];
				}
			}
			return null;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool LoadReferenceData(string pathname, string project)
		{
			checked
			{
				if (!Directory.Exists(pathname))
				{
					return false;
				}
				// Only .stl files directly in the folder are considered; an empty folder or a
				// missing one returns false.
				string[] files = Directory.GetFiles(pathname, "*.stl");
				int num = files.Length;
				if (num < 1)
				{
					return false;
				}
				string text = null;
				string text2 = null;
				string text3 = null;
				int num2 = 2;
				long num3 = 2L;

				// Three passes with num3 = 2, 1, 0: tooth-specific names first, then names for the
				// tooth's jaw, then any name. Each slot keeps its first match, so a more specific
				// file wins. Example: project "abc", file "abc-14-preop.stl" gives text5
				// "-14-preop", which matches tooth 14 on the first pass and fills the pre-op slot.
				do
				{
					for (int num6 = 0; num6 < num; num6++)
					{
						string text4 = files[num6];
						string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(text4);
						// The project prefix is compared case-insensitively and then cut off, so
						// only the rest of the name is matched against tooth number, jaw and
						// suffix.
						if ((string.IsNullOrEmpty(project) || (fileNameWithoutExtension.ToLowerInvariant().StartsWith(project.ToLowerInvariant()))))
						{
							string text5 = fileNameWithoutExtension.Substring(string.IsNullOrEmpty(project) ? 0 : project.Length);
							if (num3 == 2L)
							{
								if (!((text5.Contains("-" + MyTooth.ToothNumber.ToString()+"-"))))
								{
									continue;
								}
							}
							else if (num3 == 1L && !((text5.Contains((MyTooth.IsUpper == true) ? "upperjaw" : "lowerjaw"))))
							{
								continue;
							}
							if ((text == null) && (text5.EndsWith("preop")))
							{
								text = text4;
							}
							if ((text2 == null) && (text5.EndsWith("instructor")))
							{
								text2 = text4;
							}
							if ((text3 == null) && (text5.EndsWith("pulpa")))
							{
								text3 = text4;
							}
						}
					}
					num2--;
					num3 -= 1L;
				}
				while (num2 >= 0);
				// Pre-op and instructor files are both required; pulpa is optional.
				if (text != null && text2 != null)
				{
					// Previous references are kept so each failure path and the cancel path can
					// restore them.
					ToothPart referencePreOp = ReferencePreOp;
					ToothPart referenceInstructorPrep = ReferenceInstructorPrep;
					ToothPart referencePulpa = ReferencePulpa;
					ToothPart toothPart;
					try
					{
						toothPart = GetScene().LoadToothPartByDialogOrFileName("LoadingPreOpSTL", ToothPartType.PreOp, text, (GetJaw() != null) ? GetJaw().ProjectDir : null);
						var referencePreOp2 = toothPart;
						if (referencePreOp2 != null)
						{
							ReferencePreOp = referencePreOp2;
							referencePreOp2.SetProcessorsUsed(base.GetType());
						}
					}
					catch (Exception)
					{
						ReferencePreOp = referencePreOp;
						SolverenMessageBox.Show(ConfigBase.Translation["ErrorLoadingFile"] + ":" + text);
						return false;
					}
					try
					{
						toothPart = GetScene().LoadToothPartByDialogOrFileName("LoadingInstructorPrepSTL", ToothPartType.InstructorPrep, text2, (GetJaw() != null) ? GetJaw().ProjectDir : null);
						ToothPart referenceInstructorPrep2 = toothPart;
						if (referenceInstructorPrep2 != null)
						{
							ReferenceInstructorPrep = referenceInstructorPrep2;
							referenceInstructorPrep2.SetProcessorsUsed(base.GetType());
						}
					}
					catch (Exception)
					{
						// A pre-op part loaded in this call is removed from the scene again before
						// the references are restored.
						if (ReferencePreOp != null && ReferencePreOp != referencePreOp)
						{
							GetScene().RemoveObject(ReferencePreOp, true);
						}
						ReferenceInstructorPrep = referenceInstructorPrep;
						ReferencePreOp = referencePreOp;
						SolverenMessageBox.Show(ConfigBase.Translation["ErrorLoadingFile"] + ":" + text2);
						return false;
					}
					if (text3 != null)
					{
						try
						{
							ToothPart referencePulpa2 = GetScene().LoadToothPartByDialogOrFileName("LoadingPulpaSTL", ToothPartType.Pulpa, text3, (GetJaw() != null) ? GetJaw().ProjectDir : null);
							var referencePulpa3 = referencePulpa2;
							if ((referencePulpa3 != null))
							{
								ReferencePulpa = referencePulpa3;
								referencePulpa3.SetProcessorsUsed(base.GetType());
							}
						}
						catch (Exception)
						{
							ReferencePulpa = referencePulpa;
							ReferenceInstructorPrep = referenceInstructorPrep;
							ReferencePreOp = referencePreOp;
							SolverenMessageBox.Show(ConfigBase.Translation["ErrorLoadingFile"] + ":" + text3);
							return false;
						}
					}
					else
					{
						ReferencePulpa = null;
					}
					StringBuilder stringBuilder = new StringBuilder("Using pre-op tooth file: ");
					stringBuilder.Append(Path.GetFileName(text));
					stringBuilder.Append(",\nUsing instructor preparation file: ");
					stringBuilder.Append(Path.GetFileName(text2));
					if ((text3 == null))
					{
						stringBuilder.Append("\nNo pulpa file found");
					}
					else
					{
						stringBuilder.Append("\nUsing pulpa file: ");
						stringBuilder.Append(Path.GetFileName(text3));
					}
					// With AskAfterLoadingIfOK set, the user sees the chosen file names. Cancel
					// removes the new parts from the scene and restores the earlier references.
					if (ApplicationSettings.AskAfterLoadingIfOK == true)
					{
						if (SolverenMessageBox.Show(stringBuilder.ToString(), ConfigBase.Translation["LoadFilesOrNot"], MessageBoxButton.OKCancel) != MessageBoxResult.OK)
						{
							GetScene().RemoveObject(ReferencePreOp, true);
							GetScene().RemoveObject(ReferenceInstructorPrep, true);
							if ((ReferencePulpa != null))
							{
								GetScene().RemoveObject(ReferencePulpa, true);
							}
							ReferencePreOp = referencePreOp;
							ReferenceInstructorPrep = referenceInstructorPrep;
							ReferencePulpa = referencePulpa;
							return false;
						}
					}
					// Old parts are detached from the tooth only after the load is accepted, then
					// replaced with the new ones. A previous pulpa is removed even when no new
					// pulpa file was found.
					if ((referencePreOp != null))
					{
						MyTooth.RemovePart(referencePreOp);
					}
					MyTooth.AddPart(ReferencePreOp);
					if ((referenceInstructorPrep != null))
					{
						MyTooth.RemovePart(referenceInstructorPrep);
					}
					MyTooth.AddPart(ReferenceInstructorPrep);
					if ((referencePulpa != null))
					{
						MyTooth.RemovePart(referencePulpa);
					}
					if ((ReferencePulpa != null))
					{
						MyTooth.AddPart(ReferencePulpa);
					}
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		public void VisualizeAngleFromInsertionAxis(float limitAngleLower, double falseColorIndexForLowerAngleLimit)
		{
			// Does nothing when the selected tooth has no trainee preparation.
			if(this.TraineePrep != null)
			{
				VisualizeAngleFromInsertionAxis(limitAngleLower, falseColorIndexForLowerAngleLimit, this.TraineePrep);
			}
		}

		public void VisualizeAngleFromInsertionAxis(double limitAngleLower, double falseColorIndexForLowerAngleLimit)
		{
			this.VisualizeAngleFromInsertionAxis((float)limitAngleLower, falseColorIndexForLowerAngleLimit);
		}

		public void VisualizeAngleFromInsertionAxis(double limitAngleLower)
		{
			// Defaults the false-colour index for the lower angle limit to 1.0.
			this.VisualizeAngleFromInsertionAxis((float)limitAngleLower, 1.0);
		}
		public void SetInsertionAxisFromView()
		{
			// The axis is the negated view direction, so it points from the scene back toward the
			// viewer.
			this.MyTooth.AxisInsertion = -this.GetScene().ViewDirection;
		}
		public bool ToothHasInsertionAxis
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// A NaN, infinite or zero axis counts as no insertion axis.
				return (MyTooth != null) && !MyTooth.AxisInsertion.isNaN_Or_Infinity && !MyTooth.AxisInsertion.isZeroVector;
			}
		}

		public Tooth MyTooth
		{
			get
			{
				// Reading this property can change the cached tooth: it is reset and re-chosen
				// whenever ApplicableTeeth no longer contains it.
				List<Tooth> tryTeeth = this.ApplicableTeeth;
				if (tryTeeth != null && tryTeeth.Count >= 1)
				{
					Tooth myTooth = this._MyTooth;
					if (myTooth != null)
					{
						if (tryTeeth.Contains(myTooth))
						{
							return this._MyTooth;
						}
						this._MyTooth = null;
					}
					if (tryTeeth.Count == 1)
					{
						this._MyTooth = tryTeeth[0];
						return this._MyTooth;
					}
					// Works on a sorted copy so the order along the jaw decides ties without
					// reordering ApplicableTeeth.
					tryTeeth = new List<Tooth>(ApplicableTeeth);
					ToothSorter.SortTeethAlongJaw(tryTeeth);
					// Four passes, from strictest to loosest: a manual or wizard preparation not
					// yet processed, any preparation not yet processed, a manual or wizard
					// preparation, then any preparation. A null result from
					// WasProcessorAppliedForTooth counts as not processed.
					for (int num = 1; num >= 0; num--)
					{
						for (int num2 = 1; num2 >= 0; num2--)
						{
							foreach (Tooth val in tryTeeth)
							{
								ToothPart val2 = GetTraineePrepForTooth(val);
								if (val2 != null && (num2 == 0 || val2.PartType == ToothPartType.PrepManual || val2.PartType == ToothPartType.PrepWizard))
								{
									if (num == 0 || WasProcessorAppliedForTooth(val) != true)
									{
										this._MyTooth = val;
										return this._MyTooth;
									}
								}
							}
						}
					}
					// Reached only when no sorted tooth has a trainee preparation; falls back to
					// the first tooth along the jaw.
					if (this._MyTooth == null)
					{
						this._MyTooth = tryTeeth[0];
					}
					return this._MyTooth;
				}
				return null;
			}
		}

		/// <summary>
		/// Returns null when there is no tooth or no trainee preparation. A preparation shared with
		/// other teeth is not enough: then the PreOp or InstructorPrep mark set by
		/// LoadReferenceData decides.
		/// </summary>
		public bool? WasProcessorAppliedForTooth(Tooth t)
		{
			if (t == null)
			{
				return default;
			}
			ToothPart toothPart = GetTraineePrepForTooth(t);
			if (toothPart == null)
			{
				return null;
			}
			if (toothPart.Teeth.Count == 1 && toothPart.GetProcessorsUsed(this.GetType()))
			{
				return true;
			}
			ToothPart toothPart2 = t[ToothPartType.PreOp];
			ToothPart toothPart3 = t[ToothPartType.InstructorPrep];
			return ((toothPart2 != null && toothPart2.GetProcessorsUsed(this.GetType())) || (toothPart3 != null && toothPart3.GetProcessorsUsed(this.GetType()))) ? new bool?(true) : new bool?(false);
		}

		private ITexture PrepareTextureForVisualization(ToothPart part)
		{
			// Opaque magenta, used where the texture lookup yields zero alpha.
			Color falseColorIfZeroAlpha = Color.FromArgb(255, 255, 0, 255);
			RenderMaterial renderMaterial = part.RenderMaterial;
			// Builds a 1D false-colour texture from the part's diffuse colour and puts it on the
			// visualisation channel, with clamping enabled there so lookups do not wrap.
			ITexture texture = ITexture.CreateFalseColorTexture1D(part.Viewer, false, renderMaterial.ColorDiffuse, falseColorIfZeroAlpha);
			part.SetTexture(this.VisualizationTextureChannel, true, texture);
			part.SetTextureClamping(this.VisualizationTextureChannel, 0, true);
			return texture;
		}
	}
}
