/*
 * Defines a processor that edits prosthetic tooth library models: it declares which parts,
 * reconstruction type and construction parameters it touches, gates itself on a dongle module
 * check and on the project directory, and converts STL tooth models into .eoff meshes. Both
 * conversion methods load each qualifying STL into a ViewerObject in the current scene, optionally
 * clean and repair its topology, move it to the origin, bake the transform and save it. Per-tooth
 * errors are collected into one ToothProcessorException that is thrown only after all teeth are
 * tried. Static helpers relate a tooth model to the part in the opposed quadrant it is mirrored
 * from or to, and the nested ValidationResult gathers translated warnings and errors.
 */
#pragma warning disable CS0108
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalConfig;
using DentalHelperLib;
using DentalData;
using static DentalData.Config;
namespace DentalProcessors
{
	public class ProstheticToothModelEditor : IProcessor
	{
		/// <summary>
		/// ReleaseUndoRedoControlInformation disposes whatever this field holds when the processor
		/// is disposed.
		/// </summary>
		private UndoRedoControlInformation m_UndoRedoControlInformation;

		public ProstheticToothModelEditor()
		{
			// Tracks whether setup finished; if any assignment below throws, the finally block
			// disposes the base so a half-built processor does not keep its resources.
			bool constructed = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.ProstheticToothModelEditorControl";
				base.MultithreadAction = false;
				base.JawMovementAllowed = false;
				// The same module number, 9, is passed to the dongle checks in GetForbiddenParts
				// and GetApplicableTeeth.
				m_DongleModuleID = 9;
				base.AsyncSettings.ShowBusyControlWhileRunning = false;
				base.AsyncSettings.RenderCopiesForModifiedParts = false;
				GC.KeepAlive(this);
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		public UndoRedoControlInformation UndoRedoControlInformation
		{
			get
			{
				return m_UndoRedoControlInformation;
			}
			set
			{
				m_UndoRedoControlInformation = value;
			}
		}

		private void DisposeManagedResources()
		{
			ReleaseUndoRedoControlInformation();
		}

		/// <summary>
		/// Disposes the held undo/redo information and clears the field, so repeated calls find
		/// null and do nothing.
		/// </summary>
		private void ReleaseUndoRedoControlInformation()
		{
			if (UndoRedoControlInformation != null)
			{
				UndoRedoControlInformation undoRedoControlInformation = UndoRedoControlInformation;
				if (undoRedoControlInformation != null)
				{
					((IDisposable)undoRedoControlInformation).Dispose();
				}
				UndoRedoControlInformation = null;
			}
		}

		/// <summary>
		/// Both paths release the undo/redo information first; the finally blocks make sure the
		/// base class is disposed with the matching flag even if that release throws.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					DisposeManagedResources();
				}
				finally
				{
					base.Dispose(true);
				}
				return;
			}
			try
			{
				ReleaseUndoRedoControlInformation();
			}
			finally
			{
				base.Dispose(false);
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Three-state gate: 0 means not yet checked, and it is set to 1 before the synchronous
			// check and advanced to 2 only when the check passes, so a failed check (or one that
			// throws) leaves it at 1 and every later call takes the 1 branch without checking
			// again.
			if (Module1.ForbiddenPartsDongleCheckState == 0)
			{
				Module1.ForbiddenPartsDongleCheckState = 1;
				if (!Module1.DongleActivatorCheckSyncT(9, 0))
				{
					Module1.ReportMissingDongleModule();
					// Without the module every part type is reported forbidden.
					ToothPartTypeCollection result = ToothPartTypeCollection.All;
					GC.KeepAlive(this);
					return result;
				}
				Module1.ForbiddenPartsDongleCheckState = 2;
			}
			else if (Module1.ForbiddenPartsDongleCheckState == 1)
			{
				ToothPartTypeCollection result2 = ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return result2;
			}
			// Reached after a passing check or when the state is already 2, so nothing is
			// forbidden.
			ToothPartTypeCollection result3 = ToothPartTypeCollection.None;
			GC.KeepAlive(this);
			return result3;
		}

		/// <summary>
		/// The editor reads and writes the same single part type that GetModifiedParts returns.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection((ToothPartType)132);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection((ToothPartType)132);
		}

		/// <summary>
		/// Teeth with this reconstruction type are the ones IsApplicableTooth forces applicable.
		/// </summary>
		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection((ReconstructionType)48);
		}

		/// <summary>
		/// Lists the five construction parameters this editor may change.
		/// </summary>
		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(new ConstructionParam[] { (ConstructionParam)10, (ConstructionParam)150, (ConstructionParam)151, (ConstructionParam)152, (ConstructionParam)167 });
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// A separate gate from GetForbiddenParts with the same states; a failure leaves it at
			// 1, so later calls return an empty list with no further check.
			if (Module1.ApplicableTeethDongleCheckState == 0)
			{
				Module1.ApplicableTeethDongleCheckState = 1;
				if (!Module1.DongleActivatorCheckSyncT(9, 0))
				{
					Module1.ReportMissingDongleModule();
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
				Module1.ApplicableTeethDongleCheckState = 2;
			}
			else if (Module1.ApplicableTeethDongleCheckState == 1)
			{
				return new List<Tooth>();
			}
			// Only the first tooth's jaw is inspected: the processor applies when that jaw's
			// project directory ends with ProstheticToothSet.LibraryDirectoryName, compared with
			// the invariant culture; otherwise no teeth are returned.
			if (tryTeeth != null && tryTeeth.Count > 0 && tryTeeth[0].Jaw != null && !string.IsNullOrEmpty(tryTeeth[0].Jaw.ProjectDir))
			{
				string text = tryTeeth[0].Jaw.ProjectDir;
				string libraryDirectoryName = ProstheticToothSet.LibraryDirectoryName;
				if (text.EndsWith(libraryDirectoryName, StringComparison.InvariantCulture))
				{
					return base.GetApplicableTeeth(tryTeeth, ref priority);
				}
			}
			GC.KeepAlive(this);
			return new List<Tooth>();
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// Other teeth keep the base result and priority; a tooth whose reconstruction type
			// equals the required one is always applicable with priority 0, whatever the base
			// returned.
			bool? flag = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			if (t.ReconstructionType == (ReconstructionType)48)
			{
				toothPriority = 0;
				flag = true;
			}
			GC.KeepAlive(this);
			return flag;
		}

		/// <summary>
		/// Returns 13 without touching files when the jaw, scene or tooth set is missing, and 0
		/// once every tooth has been tried without error; otherwise it throws the collected
		/// ToothProcessorException.
		/// </summary>
		public RetVal ConvertToothSetModelsIfNeeded(ProstheticToothSet toothSet)
		{
			Jaw jaw = GetJaw();
			Scene scene = GetScene();
			RetVal result;
			if (jaw == null || scene == null || toothSet == null)
			{
				result = (RetVal)13;
			}
			else
			{
				// Held for the whole conversion and disposed on the exception path in finally as
				// well as on the success path.
				JawMovementLock jawMovementLock = new JawMovementLock();
				bool flag = false;
				try
				{
					// Collects one error per failed tooth; the loop continues with the next tooth.
					ToothProcessorException ex = new ToothProcessorException();
					// Tooth models are looked up next to the tooth set file.
					string directoryName = Path.GetDirectoryName(toothSet.FileName);
					using (List<ProstheticToothSet.Tooth>.Enumerator enumerator = toothSet.Teeth.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							Tooth toothToCheck = new Tooth(enumerator.Current.Number);
							string defaultModelFilename = ProstheticToothPlacementProcessor.GetDefaultModelFilename(toothToCheck, directoryName);
							string text = ProstheticToothPlacementProcessor.GetDefaultModelFilenameSTL(toothToCheck, directoryName);
							// Conversion happens only when the default model is absent but an STL
							// version exists; teeth with a default model, or with neither file,
							// are skipped silently.
							if (!File.Exists(defaultModelFilename) && File.Exists(text))
							{
								// Human-readable warnings for this tooth, shown together after a
								// successful conversion.
								List<string> list = new List<string>();
								ViewerObject viewerObject = null;
								try
								{
									// Loads the STL into the current scene; the object is disposed
									// either after saving or in the catch.
									viewerObject = new ViewerObject(scene, text, false, true);
									if (viewerObject == null)
									{
										throw new Exception(ConfigBase.Translation["ModelFileLoadFailed"]);
									}
									int numComponents = 0;
									int someHoleLength = 0;
									int boundaryEdge = 0;
									int nWay = 0;
									int solitaryVertices = 0;
									// Fills the five counts by reference; the checks below use the
									// solitary vertex count, the component count and nWay, which
									// is expected to be 2 here.
									viewerObject.AnalyzeMeshAndFindHoles(ref numComponents, ref someHoleLength, ref boundaryEdge, ref nWay, ref solitaryVertices, null);
									if (solitaryVertices > 0)
									{
										viewerObject.RemoveSolitaryVertices();
										list.Add(string.Format(ConfigBase.Translation["ProstheticToothModelEditor.ConvertWarning.RemovedSolitaryVertices"], solitaryVertices));
									}
									// Only the first mesh component is kept; for example, with 3
									// components the warning reports 3 - 1 = 2 removed. The
									// component objects are disposed in finally even if
									// SetMeshFrom throws.
									if (numComponents > 1)
									{
										List<ViewerObject> meshComponents = viewerObject.GetMeshComponents(false);
										bool? nullable = true;
										try
										{
											viewerObject.SetMeshFrom(meshComponents[0], true, nullable);
										}
										finally
										{
											foreach (ViewerObject component in meshComponents)
											{
												if (component != null)
												{
													((IDisposable)component).Dispose();
												}
											}
										}
										list.Add(string.Format(ConfigBase.Translation["ProstheticToothModelEditor.ConvertWarning.RemovedAdditionalComponents"], numComponents - 1));
									}
									// Repair runs when nWay is not 2 or any boundary remains; the
									// mesh is then reanalysed and must have no solitary vertices,
									// nWay 2, no boundaries and exactly one component, or the
									// tooth fails.
									List<MeshWay> list2 = MeshWay.GetAllBoundaries(viewerObject, true);
									int num3 = ((list2 == null) ? 0 : list2.Count);
									if (nWay != 2 || num3 != 0)
									{
										viewerObject.RepairMesh(false, (FeatureLabel)0, (FeatureLabel)0);
										list2 = MeshWay.GetAllBoundaries(viewerObject, true);
										int num7 = ((list2 == null) ? 0 : list2.Count);
										int componentsAfterRepair = 0;
										int holeLengthAfterRepair = 0;
										int nWayAfterRepair = 0;
										int solitaryVerticesAfterRepair = 0;
										viewerObject.AnalyzeMeshAndFindHoles(ref componentsAfterRepair, ref holeLengthAfterRepair, ref holeLengthAfterRepair, ref nWayAfterRepair, ref solitaryVerticesAfterRepair, null);
										if (solitaryVerticesAfterRepair > 0 || nWayAfterRepair != 2 || num7 != 0 || componentsAfterRepair != 1)
										{
											((IDisposable)viewerObject).Dispose();
											throw new Exception(ConfigBase.Translation["ProstheticToothModelEditor.ConvertError.FailedToRepair"]);
										}
										// Reports the original nWay and boundary count alongside
										// the expected 2 and 0.
										list.Add(string.Format(ConfigBase.Translation["ProstheticToothModelEditor.ConvertWarning.RepairedMeshTopology"], nWay, 2, num3, 0));
									}
									// The model is moved to the origin and the transform baked
									// into the vertices before saving, so the saved mesh carries
									// no offset.
									Vec3 location = new Vec3(0.0, 0.0, 0.0);
									viewerObject.Location = location;
									viewerObject.ApplyTransformationToMesh();
									// The output sits beside the STL with the same base name; for
									// example, 11.stl becomes 11.eoff. Any nonzero save result is
									// turned into a failure for this tooth.
									string convertedFileName = Path.ChangeExtension(text, ".eoff");
									RetVal retVal = viewerObject.SaveToFile((MeshFileFormat)5, convertedFileName);
									((IDisposable)viewerObject).Dispose();
									if ((int)retVal != 0)
									{
										throw new Exception(ConfigBase.Translation["ProstheticToothModelEditor.ConvertError.FailedToSave"]);
									}
								}
								catch (Exception ex3)
								{
									// Any failure for this tooth, including load, repair or save
									// errors, is recorded against it, and the loop moves on
									// without showing that tooth's warnings.
									if (viewerObject != null)
									{
										((IDisposable)viewerObject).Dispose();
									}
									ex.AddError(ex3.ToString(), toothToCheck);
									continue;
								}
								// Warnings are joined with newline-dash separators, so [a, b]
								// gives "a\n- b", and are passed with the STL file name to the
								// translated summary format; one message box appears per converted
								// tooth.
								if (list.Count > 0)
								{
									string[] values4 = list.ToArray();
									string text2 = string.Join("\n- ", values4);
									string text3 = Path.GetFileName(text);
									ExoMessageBox.Show(string.Format(ConfigBase.Translation["ProstheticToothModelEditor.ConvertWarningSummary"], text3, text2));
								}
							}
						}
					}
					// Thrown only after the loop so every tooth is attempted; the lock is then
					// released by the finally block.
					if (ex.Error)
					{
						throw ex;
					}
					GC.KeepAlive(this);
					flag = true;
				}
				finally
				{
					if (!flag)
					{
						((IDisposable)jawMovementLock).Dispose();
					}
				}
				((IDisposable)jawMovementLock).Dispose();
				result = (RetVal)0;
			}
			return result;
		}

		/// <summary>
		/// Same conversion as ConvertToothSetModelsIfNeeded, but for a tooth bow: for each model
		/// tooth it converts every matching STL variant in the folders derived from fullfilename.
		/// When unconditionallyConvertIgnoringMeshErrorsAndSkippingRepairAttempts is true, analysis
		/// and repair are skipped and the model is only re-centred and saved. Warnings are gathered
		/// per file and shown in a single message box at the end.
		/// </summary>
		public RetVal ConvertNonDentureSpecificToothBowModelsIfNeeded(ToothBow nonDentureSpecificToothBow, string fullfilename, [MarshalAs(UnmanagedType.U1)] bool unconditionallyConvertIgnoringMeshErrorsAndSkippingRepairAttempts)
		{
			Jaw jaw = GetJaw();
			Scene scene = GetScene();
			RetVal result;
			if (jaw == null || scene == null || nonDentureSpecificToothBow == null)
			{
				result = (RetVal)13;
			}
			else
			{
				JawMovementLock jawMovementLock = new JawMovementLock();
				bool flag = false;
				try
				{
					ToothProcessorException ex = new ToothProcessorException();
					DirectoryInfo directoryInfo = new FileInfo(fullfilename).Directory;
					string name = directoryInfo.Name;
					// Two directory levels up from the bow file's folder, then into teeth (or
					// pontics) with the same folder name; for example, a bow at
					// C:\lib\bows\A\bow.xml gives C:\lib\bows\A\..\..\teeth\A, which resolves to
					// C:\lib\teeth\A.
					string text = directoryInfo.FullName + "\\..\\..\\teeth\\" + name;
					string name2 = directoryInfo.Name;
					string text2 = directoryInfo.FullName + "\\..\\..\\pontics\\" + name2;
					List<string> list = new List<string>();
					list.Add(text);
					// Maps each attempted model file to its warnings; a file that later fails
					// keeps the warnings added before the failure, and these are still shown.
					Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
					using (List<ModelTooth>.Enumerator enumerator = nonDentureSpecificToothBow.ModelTeeth.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							Tooth tooth = new Tooth(enumerator.Current.Number);
							using (List<string>.Enumerator enumerator2 = list.GetEnumerator())
							{
								while (enumerator2.MoveNext())
								{
									string current = enumerator2.Current;
									string defaultModelFilenameSTL = ProstheticToothPlacementProcessor.GetDefaultModelFilenameSTL(tooth, current);
									string directoryName = Path.GetDirectoryName(defaultModelFilenameSTL);
									// A missing tooth folder is not an error; that folder is just
									// skipped for this tooth.
									if (!Directory.Exists(directoryName))
									{
										continue;
									}
									List<string> list2 = new List<string>();
									string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(defaultModelFilenameSTL);
									string text3 = Path.GetExtension(defaultModelFilenameSTL).ToLowerInvariant();
									string[] files = Directory.GetFiles(directoryName);
									for (int num2 = 0; num2 < files.Length; num2++)
									{
										string text4 = files[num2];
										// Candidates start with the STL's base name, share its
										// extension ignoring case, and have no .eoff beside them
										// yet; for example, with base name 11, both 11.stl and
										// 11b.STL qualify unless 11.eoff or 11b.eoff exists.
										if (Path.GetFileName(text4).StartsWith(fileNameWithoutExtension) && Path.GetExtension(text4).ToLowerInvariant() == text3 && File.Exists(text4) && !File.Exists(Path.ChangeExtension(text4, ".eoff")))
										{
											list2.Add(text4);
										}
									}
									foreach (string modelFile in list2)
									{
										dictionary[modelFile] = new List<string>();
										ViewerObject viewerObject = null;
										try
										{
											viewerObject = new ViewerObject(scene, modelFile, false, true);
											if (viewerObject == null)
											{
												throw new Exception(ConfigBase.Translation["ModelFileLoadFailed"]);
											}
											if (!unconditionallyConvertIgnoringMeshErrorsAndSkippingRepairAttempts)
											{
												int numComponents = 0;
												int someHoleLength = 0;
												int boundaryEdge = 0;
												int nWay = 0;
												int solitaryVertices = 0;
												viewerObject.AnalyzeMeshAndFindHoles(ref numComponents, ref someHoleLength, ref boundaryEdge, ref nWay, ref solitaryVertices, null);
												if (solitaryVertices > 0)
												{
													viewerObject.RemoveSolitaryVertices();
													List<string> list3 = dictionary[modelFile];
													list3.Add(string.Format(ConfigBase.Translation["ProstheticToothModelEditor.ConvertWarning.RemovedSolitaryVertices"], solitaryVertices));
												}
												if (numComponents > 1)
												{
													List<ViewerObject> meshComponents = viewerObject.GetMeshComponents(false);
													bool? nullable = true;
													try
													{
														viewerObject.SetMeshFrom(meshComponents[0], true, nullable);
													}
													finally
													{
														using (List<ViewerObject>.Enumerator enumerator3 = meshComponents.GetEnumerator())
														{
															while (enumerator3.MoveNext())
															{
																ViewerObject current2 = enumerator3.Current;
																((IDisposable)current2)?.Dispose();
															}
														}
													}
													List<string> list4 = dictionary[modelFile];
													list4.Add(string.Format(ConfigBase.Translation["ProstheticToothModelEditor.ConvertWarning.RemovedAdditionalComponents"], numComponents - 1));
												}
												// For the pontics folder the mesh must have no
												// boundaries and nWay 2; otherwise exactly one
												// boundary and nWay 1 are expected. RepairMesh is
												// told which case applies.
												bool flag2 = string.Equals(current, text2, StringComparison.Ordinal);
												List<MeshWay> boundaries = MeshWay.GetAllBoundaries(viewerObject, true);
												int num6 = ((boundaries == null) ? 0 : boundaries.Count);
												int expectedNumberOfBoundaries = (flag2 ? 0 : 1);
												int expectedBoundaryEdges = (flag2 ? 2 : 1);
												if (nWay != expectedBoundaryEdges || expectedNumberOfBoundaries != num6)
												{
													viewerObject.RepairMesh(flag2, (FeatureLabel)0, (FeatureLabel)0);
													boundaries = MeshWay.GetAllBoundaries(viewerObject, true);
													int afterRepairNumberOfBoundaries = ((boundaries == null) ? 0 : boundaries.Count);
													int componentsAfterRepair = 0;
													int holeLengthAfterRepair = 0;
													int nWayAfterRepair = 0;
													int solitaryVerticesAfterRepair = 0;
													viewerObject.AnalyzeMeshAndFindHoles(ref componentsAfterRepair, ref holeLengthAfterRepair, ref holeLengthAfterRepair, ref nWayAfterRepair, ref solitaryVerticesAfterRepair, null);
													// After repair the same expectations must hold, plus
													// no solitary vertices and a single component;
													// otherwise this file fails.
													if (solitaryVerticesAfterRepair <= 0 && nWayAfterRepair == expectedBoundaryEdges && expectedNumberOfBoundaries == afterRepairNumberOfBoundaries && componentsAfterRepair == 1)
													{
														List<string> list7 = dictionary[modelFile];
														list7.Add(string.Format(ConfigBase.Translation["ProstheticToothModelEditor.ConvertWarning.RepairedMeshTopology"], nWay, expectedBoundaryEdges, num6, expectedNumberOfBoundaries));
													}
													else
													{
														((IDisposable)viewerObject).Dispose();
														throw new Exception(ConfigBase.Translation["ProstheticToothModelEditor.ConvertError.FailedToRepair"]);
													}
												}
											}
											Vec3 location = new Vec3(0.0, 0.0, 0.0);
											viewerObject.Location = location;
											viewerObject.ApplyTransformationToMesh();
											string text5 = Path.ChangeExtension(modelFile, ".eoff");
											RetVal retVal = viewerObject.SaveToFile((MeshFileFormat)5, text5);
											((IDisposable)viewerObject).Dispose();
											if ((int)retVal != 0)
											{
												throw new Exception(ConfigBase.Translation["ProstheticToothModelEditor.ConvertError.FailedToSave"]);
											}
										}
										catch (Exception ex3)
										{
											if (viewerObject != null)
											{
												((IDisposable)viewerObject).Dispose();
											}
											// Failures are recorded against the tooth, not the
											// file, so several variants of one tooth can each add
											// an error.
											ex.AddError(ex3.ToString(), tooth);
										}
									}
								}
							}
						}
					}
					// One summary per file that gathered warnings, joined by blank lines into a
					// single message box shown before any collected errors are thrown.
					List<string> list8 = new List<string>();
					using (Dictionary<string, List<string>>.KeyCollection.Enumerator enumerator5 = dictionary.Keys.GetEnumerator())
					{
						while (enumerator5.MoveNext())
						{
							string current4 = enumerator5.Current;
							if (dictionary[current4].Count > 0)
							{
								List<string> list9 = dictionary[current4];
								string warnings = string.Join("\n- ", list9);
								string fileName = Path.GetFileName(current4);
								string summary = ConfigBase.Translation["ProstheticToothModelEditor.ConvertWarningSummary"];
								list8.Add(string.Format(summary, fileName, warnings));
							}
						}
					}
					if (list8.Count > 0)
					{
						ExoMessageBox.Show(string.Join("\n\n", list8));
					}
					if (ex.Error)
					{
						throw ex;
					}
					GC.KeepAlive(this);
					flag = true;
				}
				finally
				{
					if (!flag)
					{
						((IDisposable)jawMovementLock).Dispose();
					}
				}
				((IDisposable)jawMovementLock).Dispose();
				result = (RetVal)0;
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsFullToothLibaryNotNeedingMirroring(ToothPart toothModel)
		{
			// True when the model file name without extension is exactly the tooth number, such as
			// 21.stl for tooth 21; such models are treated as needing no mirroring.
			int toothNumber = toothModel.Tooth.ToothNumber;
			return Path.GetFileNameWithoutExtension(toothModel.FileName) == toothNumber.ToString();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsMirroredTooth(ToothPart toothModel)
		{
			// A model counts as mirrored only in quadrants 2 and 4, and only when its file is not
			// named after its own tooth number.
			return (toothModel.Tooth.Quadrant == 2 || toothModel.Tooth.Quadrant == 4) && !IsFullToothLibaryNotNeedingMirroring(toothModel);
		}

		public static ToothPart FindToothModelThisToothModelWasMirroredFrom(ToothPart toothModelWhichWasMirrored)
		{
			// Returns the part of the same type on the opposed-quadrant tooth, or null when the
			// model is not mirrored or there is no opposed tooth.
			if (toothModelWhichWasMirrored != null && IsMirroredTooth(toothModelWhichWasMirrored))
			{
				Tooth toothInOpposedQuadrant = toothModelWhichWasMirrored.Tooth.ToothInOpposedQuadrant;
				if (toothInOpposedQuadrant == null)
				{
					return null;
				}
				return toothInOpposedQuadrant[toothModelWhichWasMirrored.PartType];
			}
			return null;
		}

		public static ToothPart FindToothModelThisToothModelWasMirroredTo(ToothPart toothModelWhichWasMirroredFrom)
		{
			// Inverse lookup: the opposed-quadrant part is returned only if it itself counts as
			// mirrored, so a model named after its own tooth number has no mirror target.
			if (toothModelWhichWasMirroredFrom != null && !IsFullToothLibaryNotNeedingMirroring(toothModelWhichWasMirroredFrom))
			{
				Tooth toothInOpposedQuadrant = toothModelWhichWasMirroredFrom.Tooth.ToothInOpposedQuadrant;
				if (toothInOpposedQuadrant == null)
				{
					return null;
				}
				ToothPart toothPart = toothInOpposedQuadrant[toothModelWhichWasMirroredFrom.PartType];
				if (!IsMirroredTooth(toothPart))
				{
					return null;
				}
				return toothPart;
			}
			return null;
		}

		public static bool UseNestingIntegration
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// An unset setting counts as enabled; if nesting is not supported, the setting is
				// written as false, so later reads return false at the first check.
				if (ApplicationSettings.NestingTotalProsthesisEditorEnabled.GetValueOrDefault(true))
				{
					if (!DentalProcessorDLL.NestingSupported)
					{
						ApplicationSettings.NestingTotalProsthesisEditorEnabled = false;
						return false;
					}
					return true;
				}
				return false;
			}
		}

		public class ValidationResult
		{
			/// <summary>
			/// All added issues in insertion order; Errors and Warnings build fresh filtered lists
			/// from it on every read.
			/// </summary>
			protected List<Issue> Issues = new List<Issue>();

			public void Add(Issue issue)
			{
				Issues.Add(issue);
			}

			public List<Issue> Errors
			{
				get
				{
					List<Issue> errors = new List<Issue>();
					foreach (Issue issue in Issues)
					{
						if (issue.Severity == Issue.SeverityType.Error)
						{
							errors.Add(issue);
						}
					}
					return errors;
				}
			}

			public List<Issue> Warnings
			{
				get
				{
					List<Issue> warnings = new List<Issue>();
					foreach (Issue issue in Issues)
					{
						if (issue.Severity == Issue.SeverityType.Warning)
						{
							warnings.Add(issue);
						}
					}
					return warnings;
				}
			}

			/// <summary>
			/// Converts to true when at least one Error issue exists, so if (result) tests for
			/// failure; warnings alone convert to false.
			/// </summary>
			[return: MarshalAs(UnmanagedType.U1)]
			public static implicit operator bool(ValidationResult result)
			{
				return result.Errors != null && result.Errors.Count > 0;
			}

			public class Issue
			{
				public SeverityType Severity;
				public string Keyword;
				public object AdditionalInformation;

				public Issue(string keyword, SeverityType servity, object additionalInformation)
				{
					Keyword = keyword;
					Severity = servity;
					AdditionalInformation = additionalInformation;
				}

				/// <summary>
				/// AdditionalInformation stays null with this constructor.
				/// </summary>
				public Issue(string keyword, SeverityType servity)
				{
					Keyword = keyword;
					Severity = servity;
				}

				/// <summary>
				/// Looked up in the translation table on every read, so it follows the current
				/// Keyword.
				/// </summary>
				public string Text
				{
					get
					{
						return ConfigBase.Translation[Keyword];
					}
				}

				public enum SeverityType
				{
					Warning = 0,
					Error = 1
				}
			}
		}
	}
}
