/*
 * Picks the tooth a preparation-assist step works on, finds the trainee's part for it, and loads
 * reference pre-op, instructor preparation and optional pulp models from .stl files into that
 * tooth. GetApplicableTeeth filters the candidate teeth and lowers priority when all of them were
 * handled already. The MyTooth getter then chooses and caches one of them, and the other members
 * read from it. LoadReferenceData needs MyTooth set; it stores the loaded parts in the reference
 * properties and marks them with this processor type, which WasProcessorAppliedForTooth and
 * PrepareAction check later. The visualization helpers pass the trainee part to an
 * angle-from-insertion-axis coloring on texture channel 2.
 */
using Dental;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using DentalHelperLib;
using DentalData;
using DentalConfig;
using DentalBaseDotNet;

namespace DentalProcessors
{
	public partial class PreparationAssistProcessor : IProcessor
	{
		/// <summary>
		/// Fixed texture slot on which PrepareTextureForVisualization installs the false-color
		/// texture.
		/// </summary>
		const int _visualizationTextureChannel = 2;
		/// <summary>
		/// Reference parts are set by LoadReferenceData or read back from the tooth in
		/// PrepareAction, and are null until then; the pulp can stay null because its file is
		/// optional.
		/// </summary>
		ToothPart _ReferenceInstructorPrep;
		ToothPart _ReferencePreOp;
		ToothPart _ReferencePulpa;
		/// <summary>
		/// Cache behind MyTooth; the getter drops it once the tooth is no longer in
		/// ApplicableTeeth.
		/// </summary>
		Tooth _MyTooth;

		public PreparationAssistProcessor()
		{
			_MyTooth = null;
			// Full type name of the paired UI control, held as a string, so the compiler does not
			// check it against the control class.
			ControlTypeName = "DentalProcessorControls.PreparationAssistProcessorControl";
			_ReferenceInstructorPrep = null;
			_ReferencePreOp = null;
			_ReferencePulpa = null;
			m_DongleModuleID = 19;
		}

        public override ToothPartTypeCollection GetForbiddenParts()
        {
			// When CheckDongle(1) fails, every part type is forbidden; otherwise none is.
			if (CheckDongle(1) == false)
			{
				return ToothPartTypeCollection.All;
			}
			return ToothPartTypeCollection.None;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ReferencePreOperativeModel, ToothPartType.InstructorPreparation);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.PreOperativeModel, ToothPartType.PostOperativeModel, ToothPartType.Preparation, ToothPartType.Caries);
		}


		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// Starts from the base selection and keeps only teeth that have a trainee part, so a
			// tooth with no preparation, no caries and no non-empty model is never offered.
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

			if(applicableTeeth == null || applicableTeeth.Count == 0)
			{
				return applicableTeeth;
			}

			// remove teeth where there is no trainee prep partpart -> no prep assist used
			for (int i = 0; i < applicableTeeth.Count; i++)
			{
				ToothPart prep = GetTraineePrepForTooth(applicableTeeth[i]);
				if(prep == null)
				{
					applicableTeeth.RemoveAt(i);
					// Stepping back keeps the index on the tooth that shifted into slot i; without
					// it, the tooth after each removed one would be skipped.
					i--;
				}
			}

			// do not prefer already prepped teeth
			int processorAppliedAlreadyCtr = 0;
			foreach (Tooth t in applicableTeeth)
			{
				// The cast holds here because every remaining tooth has a trainee part, and
				// WasProcessorAppliedForTooth returns null only for a null tooth or a tooth
				// without one.
				if ((bool)WasProcessorAppliedForTooth(t))
				{
					processorAppliedAlreadyCtr++;
				}
			}
			// Example: three teeth that were all handled already with priority 5 give priority 0.
			// If filtering left no teeth, both counts are 0 and any positive priority also drops
			// to 0.
			if (priority > 0 && applicableTeeth.Count == processorAppliedAlreadyCtr)
			{
				priority = 0;
			}

			return applicableTeeth;
		}

		public override void PrepareAction()
		{
			if (MyTooth != null)
			{
				ReferenceInstructorPrep = MyTooth[ToothPartType.InstructorPreparation];
				ReferencePreOp = MyTooth[ToothPartType.ReferencePreOperativeModel];
				// The pulp is read back from the tooth only when this processor loaded it.
				ToothPart pulpa = MyTooth[ToothPartType.PulpaRoot];
				ReferencePulpa = (pulpa != null && pulpa.GetProcessorsUsed(this.GetType())) ? pulpa : null;
			}
			base.PrepareAction();
		}

		/** Channel to use to show colors for process states
		 * */
		public int VisualizationTextureChannel
		{
			get
			{
				return _visualizationTextureChannel;
			}
		}

		public ToothPart ReferenceInstructorPrep
		{
			get { return _ReferenceInstructorPrep; }
			set
			{
				_ReferenceInstructorPrep = value;
			}
		}
		public ToothPart ReferencePreOp
		{
			get { return _ReferencePreOp; }
			set
			{
				_ReferencePreOp = value;
			}
		}
		public ToothPart ReferencePulpa
		{
			get { return _ReferencePulpa; }
			set
			{
				_ReferencePulpa = value;
			}
		}

		public ToothPart TraineePrep
		{
			get
			{
				// Looked up again on every read from the current MyTooth, which may itself
				// reselect the tooth; the result is null when there is no tooth or no trainee
				// part.
				ToothPart traineePrep = GetTraineePrepForTooth(MyTooth);
				if (traineePrep != null)
				{
					return traineePrep;
				}
				return null;
			}
		}

		public static ToothPart GetTraineePrepForTooth(Tooth MyTooth)
		{
			// Order of preference: Preparation, then Caries, then a post-operative model, then a
			// pre-operative model, the two models only when they have vertices. Example: an empty
			// post-op mesh and a non-empty pre-op return the pre-op.
			if (MyTooth == null)
			{
				return null;
			}
			if (MyTooth[ToothPartType.Preparation] != null)
				return MyTooth[ToothPartType.Preparation];
			if (MyTooth[ToothPartType.Caries] != null)
				return MyTooth[ToothPartType.Caries];
			if (MyTooth[ToothPartType.PostOperativeModel] != null && MyTooth[ToothPartType.PostOperativeModel].VertexCount > 0)
				return MyTooth[ToothPartType.PostOperativeModel];
			if (MyTooth[ToothPartType.PreOperativeModel] != null && MyTooth[ToothPartType.PreOperativeModel].VertexCount > 0 )
				return MyTooth[ToothPartType.PreOperativeModel];
			return null;
		}

		/** Constructs file names of .stl files and loads them in
		 * depending on the tooth (and the project name)
		 * 
		 * .stl filenames start with project (if project!=null), contain the lower or upper jaw
		 * and some of them contain the Fdi tooth number.
		 * Example: "ExampleProject_20_upperjaw"
		 * */
		public bool LoadReferenceData(string pathname, string project)
		{
			if(Directory.Exists(pathname)==false)
			{
				return false;
			}

			String[] files = Directory.GetFiles(pathname, "*.stl");
			int numfiles = files.Length;
			if (numfiles < 1)
			{
				return false;
			}

			string referencePreOpPathname = null, referenceInstructorPrepPathname = null, referencePulpaPathname = null;
			// Three passes over the files, each looser than the last, with loadFileRun counting
			// down alongside iRun. Pass 2 needs the tooth number framed by underscores or hyphens,
			// pass 1 needs the jaw name, and pass 0 takes any file. A path found earlier is kept,
			// since each is set only while null. Example for upper tooth 21: "proj_21_preop" is
			// taken in pass 2 and "proj_upperjaw_instructor" in pass 1.
			int loadFileRun = 2;
			for (int iRun = 2; iRun >= 0; iRun--)
			{
				for (int i = 0; i < numfiles; i++)
				{
					String fullname = files[i];
					String filename = System.IO.Path.GetFileNameWithoutExtension(fullname);

					// The project prefix is matched without regard to case and then cut off by
					// length before the tooth, jaw and suffix tests.
					if (project != null && filename.ToLowerInvariant().StartsWith(project.ToLowerInvariant()) == false)
					{
						continue;
					}

					String nameWithoutProjectName = project != null ? filename.Substring(project.Length) : filename;

					// prefer files for this tooth
					if (loadFileRun == 2 && nameWithoutProjectName.Contains("_" + MyTooth.ToothNumber + "_") == false && nameWithoutProjectName.Contains("-" + MyTooth.ToothNumber + "-") == false)
					{
						continue;
					}
					else if (loadFileRun == 1 && nameWithoutProjectName.Contains((MyTooth.IsUpper == true ? "upperjaw" : "lowerjaw")) == false)
					{
						continue;
					}

					// A file's role comes from the ending of its name; these tests are
					// case-sensitive, unlike the project test.
					if (referencePreOpPathname == null && nameWithoutProjectName.EndsWith("preop"))
					{
						referencePreOpPathname = fullname;
					}
					if (referenceInstructorPrepPathname == null && nameWithoutProjectName.EndsWith("instructor"))
					{
						referenceInstructorPrepPathname = fullname;
					}
					if (referencePulpaPathname == null && nameWithoutProjectName.EndsWith("pulpa"))
					{
						referencePulpaPathname = fullname;
					}
				}
				loadFileRun--;
			}

			// Both the pre-op and the instructor file are required; the pulp file is optional.
			if (referencePreOpPathname != null && referenceInstructorPrepPathname != null)
			{
				// The previous references are kept so that a failed load or a refused confirmation
				// can put them back.
				ToothPart oldReferencePreOp = ReferencePreOp;
				ToothPart oldReferenceInstructorPrep = ReferenceInstructorPrep;
				ToothPart oldReferencePulpa = ReferencePulpa;
				try
				{
					// If the loader returns null, the previous reference stays in place.
					ToothPart p = this.GetScene().LoadToothPartByDialogOrFileName("LoadingPreOpSTL", ToothPartType.ReferencePreOperativeModel, referencePreOpPathname, this.GetJaw() != null ? this.GetJaw().ProjectDir : null);
					if (p != null)
					{
						ReferencePreOp = p;
						// WasProcessorAppliedForTooth and PrepareAction later look for this
						// processor-type mark.
						p.SetProcessorsUsed(this.GetType());
					}
				}
				catch (Exception)
				{
					ReferencePreOp = oldReferencePreOp;
					DentalConfig.SolverenMessageBox.Show(DentalConfig.ConfigBase.Translation["ErrorLoadingFile"] + ":" + referencePreOpPathname);
					return false;
				}
				try
				{
					ToothPart p = this.GetScene().LoadToothPartByDialogOrFileName("LoadingInstructorPrepSTL", ToothPartType.InstructorPreparation, referenceInstructorPrepPathname, this.GetJaw() != null ? this.GetJaw().ProjectDir : null);
					if (p != null)
					{
						ReferenceInstructorPrep = p;
						p.SetProcessorsUsed(this.GetType());
					}
				}
				catch (Exception)
				{
					ReferenceInstructorPrep = oldReferenceInstructorPrep;
					// The pre-op part just loaded is taken back out of the scene, but only when it
					// is a new object rather than the one already there.
					if (ReferencePreOp != null && ReferencePreOp != oldReferencePreOp)
					{
						this.GetScene().RemoveObject(ReferencePreOp, true);
					}
					ReferencePreOp = oldReferencePreOp;
					DentalConfig.SolverenMessageBox.Show(DentalConfig.ConfigBase.Translation["ErrorLoadingFile"] + ":" + referenceInstructorPrepPathname);
					return false;
				}
				if (referencePulpaPathname == null)
				{
					ReferencePulpa = null;
				}
				else
				{
					try
					{
						ToothPart p = this.GetScene().LoadToothPartByDialogOrFileName("LoadingPulpaSTL", ToothPartType.PulpaRoot, referencePulpaPathname, this.GetJaw() != null ? this.GetJaw().ProjectDir : null);
						if (p != null)
						{
							ReferencePulpa = p;
							p.SetProcessorsUsed(this.GetType());
						}
					}
					catch (Exception)
					{
						// All three references go back to their previous values before the failure
						// is reported.
						ReferencePulpa = oldReferencePulpa;
						ReferenceInstructorPrep = oldReferenceInstructorPrep;
						ReferencePreOp = oldReferencePreOp;
						DentalConfig.SolverenMessageBox.Show(DentalConfig.ConfigBase.Translation["ErrorLoadingFile"] + ":" + referencePulpaPathname);
						return false;
					}
				}

				StringBuilder name = new StringBuilder("Using pre-op tooth file: ");
				name.Append(Path.GetFileName(referencePreOpPathname));
				name.Append(",\nUsing instructor preparation file: ");
				name.Append(Path.GetFileName(referenceInstructorPrepPathname));
				if (referencePulpaPathname == null)
				{
					name.Append("\nNo pulpa file found");
				}
				else
				{
					name.Append("\nUsing pulpa file: ");
					name.Append(Path.GetFileName(referencePulpaPathname));
				}

				// With this setting on, the user sees which files were chosen; cancelling removes
				// the new parts from the scene and restores the previous references.
				if (DentalData.Config.ApplicationSettings.AskAfterLoadingIfOK == true)
				{
					if (SolverenMessageBox.Show(name.ToString(), ConfigBase.Translation["LoadFilesOrNot"], MessageBoxButton.OKCancel) != MessageBoxResult.OK)
					{
						this.GetScene().RemoveObject(ReferencePreOp, true);
						this.GetScene().RemoveObject(ReferenceInstructorPrep, true);
						if (ReferencePulpa != null)
						{
							this.GetScene().RemoveObject(ReferencePulpa, true);
						}

						ReferencePreOp = oldReferencePreOp;
						ReferenceInstructorPrep = oldReferenceInstructorPrep;
						ReferencePulpa = oldReferencePulpa;
						return false;
					}
				}

				// The tooth swaps parts only after loading and confirmation succeed: each old
				// reference is removed and its replacement added. An old pulp is removed even when
				// no new pulp file was found.
				if (oldReferencePreOp != null)
				{
					MyTooth.RemovePart(oldReferencePreOp);
				}
				MyTooth.AddPart(ReferencePreOp);

				if (oldReferenceInstructorPrep != null)
				{
					MyTooth.RemovePart(oldReferenceInstructorPrep);
				}
				MyTooth.AddPart(ReferenceInstructorPrep);

				if (oldReferencePulpa != null)
				{
					MyTooth.RemovePart(oldReferencePulpa);
				}
				if (ReferencePulpa != null)
				{
					MyTooth.AddPart(ReferencePulpa);
				}
				return true;
			}
			return false;
		}

		public void VisualizeAngleFromInsertionAxis(float limitAngleLower, double falseColorIndexForLowerAngleLimit)
		{
			// Does nothing when the current tooth has no trainee part.
			if (TraineePrep != null)
			{
				VisualizeAngleFromInsertionAxis(limitAngleLower, falseColorIndexForLowerAngleLimit, TraineePrep);
			}
		}
		public void VisualizeAngleFromInsertionAxis(double limitAngleLower, double falseColorIndexForLowerAngleLimit)
		{
			VisualizeAngleFromInsertionAxis((float)limitAngleLower, falseColorIndexForLowerAngleLimit);
		}
		public void VisualizeAngleFromInsertionAxis(double limitAngleLower)
		{
			// The false-color index for the lower angle limit defaults to 1.0.
			VisualizeAngleFromInsertionAxis((float)limitAngleLower, 1.0);
		}

		public void SetInsertionAxisFromView()
		{
			// The insertion axis is set opposite to the current view direction; MyTooth must be
			// non-null.
			MyTooth.AxisInsertion = -GetScene().ViewDirection;
		}

		public bool ToothHasInsertionAxis
		{
			get
			{
				// No usable axis yields false: a null tooth, a NaN or infinite axis, or a zero
				// vector.
				if (MyTooth == null)
					return false;
				if (MyTooth.AxisInsertion.isNaN_Or_Infinity)
				{
					return false;
				}
				if (MyTooth.AxisInsertion.isZeroVector)
				{
					return false;
				}
				return true;
			}
		}

		/** Tooth whose parts are visualized
		 * */
		public Tooth MyTooth
		{
			get
			{
				// Keeps the cached tooth while it is still applicable; otherwise it clears the
				// cache and picks again, taking a lone candidate directly. With no applicable
				// teeth the result is null and the cache is left untouched.
				if (ApplicableTeeth != null && ApplicableTeeth.Count >= 1)
				{
					if(ApplicableTeeth.Contains(_MyTooth))
					{
						return _MyTooth;
					}
					else
					{
						_MyTooth = null;
					}
					if (ApplicableTeeth.Count == 1)
					{
						_MyTooth = ApplicableTeeth[0];
						return _MyTooth;
					}
					
					// try to choose a tooth that is not already prepped
					List<Tooth> teeth = new List<Tooth>(ApplicableTeeth);
					// Sorting along the jaw gives ties to the first tooth in jaw order. Four
					// passes follow, from strictest to loosest: not yet handled with a Preparation
					// or Caries part, not yet handled with any trainee part, handled with
					// Preparation or Caries, and finally any tooth with a trainee part.
					ToothSorter.SortTeethAlongJaw(teeth);
					for (int iPreferNotApplied = 1; iPreferNotApplied >= 0; iPreferNotApplied--)
					{
						for (int iPreferPrepModel = 1; iPreferPrepModel >= 0; iPreferPrepModel--)
						{
							foreach (Tooth t in teeth)
							{
								ToothPart prepModel = GetTraineePrepForTooth(t);
								if (prepModel != null)
								{
									if (iPreferPrepModel == 0 || (prepModel.PartType == ToothPartType.Preparation || prepModel.PartType == ToothPartType.Caries))
									{
										if (iPreferNotApplied == 0 || (bool)WasProcessorAppliedForTooth(t) == false)
										{
											_MyTooth = t;
											return _MyTooth;
										}
									}
								}
							}
						}
					}
					// Reached only when no candidate has a trainee part; the first tooth in jaw
					// order is then used.
					if (_MyTooth == null)
					{
						_MyTooth = teeth[0];
					}
					return _MyTooth;
				}
				return null;
			}
		}

		/** Check if this processor used for prepmodel or pre+preop model 
		 * */
		public bool? WasProcessorAppliedForTooth(Tooth t)
		{
			if (t == null)
				return null;
			ToothPart prepModel = GetTraineePrepForTooth(t);
			if (prepModel == null)
			{
				return null;
			}
			// A prep model shared with other teeth does not count; only one tied to this tooth
			// alone and marked by this processor type does. Failing that, either reference part
			// carrying the mark counts.
			if (prepModel.Teeth.Count == 1 && prepModel.GetProcessorsUsed(this.GetType()))
			{
				return true;
			}
			ToothPart references = t[ToothPartType.ReferencePreOperativeModel];
			ToothPart references2 = t[ToothPartType.InstructorPreparation];
			if (references != null && references.GetProcessorsUsed(this.GetType()) ||
				references2 != null && references2.GetProcessorsUsed(this.GetType()))
			{
				return true;
			}
			return false;
		}

		#region Texture
		ITexture PrepareTextureForVisualization(ToothPart part)
		{
			Color cMissing = Color.FromArgb(255, 255, 0, 255);

			RenderMaterial renderMat = part.RenderMaterial;

			// The 1D false-color texture is built from the part's diffuse color, with opaque
			// magenta for missing values. It goes onto the visualization channel with clamping
			// along U/S, so coordinates outside the range do not wrap.
			ITexture texture = DentalBaseDotNet.ITexture.CreateFalseColorTexture1D(part.Viewer, false, renderMat.ColorDiffuse, cMissing);
			part.SetTexture(VisualizationTextureChannel, true, texture);
			part.SetTextureClamping(VisualizationTextureChannel, (int)eMapDimensionIndex.U_S, true);
			return texture;
		}

		#endregion
	}
}
