/*
 * Edits prosthetic tooth models for the incisal and half-cusp parts of teeth that require the
 * combined Full | Pontic reconstruction type. It also offers itself only when the jaw's project
 * folder ends with the prosthetic tooth library directory name. The part and tooth queries are
 * gated by a dongle check whose outcome is cached in Module1 fields. Two conversion methods turn
 * STL tooth models into EOFF files beside them: each mesh is cleaned, moved to the origin and
 * saved, warnings go to a message box, and per-tooth errors are gathered into one
 * ToothProcessorException thrown at the end. Static helpers pair mirrored tooth models across
 * opposed quadrants, and the nested ValidationResult sorts issues into errors and warnings.
 */
#nullable enable

using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Config = DentalConfig.ConfigBase;

namespace DentalProcessors
{
  /// <summary>
  /// Processor whose part, reconstruction-type and applicability overrides describe which teeth it
  /// edits, and whose conversion methods prepare library models on disk before editing.
  /// </summary>
  public class ProstheticToothModelEditor : IProcessor
  {
    public ProstheticToothModelEditor()
      : base()
    {
      ControlTypeName = "DentalProcessorControls.ProstheticToothModelEditorControl";
      // The processor runs single-threaded, forbids jaw movement while active, shows no busy
      // control and does not render copies of the parts it modifies.
      MultithreadAction = false;
      JawMovementAllowed = false;
      m_DongleModuleID = 9;
      this.AsyncSettings.ShowBusyControlWhileRunning = false;
      this.AsyncSettings.RenderCopiesForModifiedParts = false;

      // GC.KeepAlive(this) keeps the instance reachable up to this point; the same call ends many
      // methods below.
      GC.KeepAlive(this);
    }

    private void UndoRedoControlInformation_Dispose()
    {
      UndoRedoControlInformation_DisposeUnmanaged();
    }

    /// <summary>
    /// Copies the property into a local, disposes it and clears the property, so a second call
    /// finds null and does nothing.
    /// </summary>
    private void UndoRedoControlInformation_DisposeUnmanaged()
    {
      UndoRedoControlInformation? information = UndoRedoControlInformation;
      if (information != null)
      {
        information.Dispose();
        UndoRedoControlInformation = null;
      }
    }

    /// <summary>
    /// Module1.Ok caches the check: 0 means not yet checked, 1 means the check is running or
    /// failed, 2 means it passed. On the first call the value is set to 1 before checking, so any
    /// call made meanwhile also gets All. If the check fails, KillMe is called and All (every part
    /// forbidden) is returned. If it passes, the value becomes 2 and the method falls through to
    /// None. Later calls return All while the value is 1 and None while it is 2.
    /// </summary>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      if (Module1.Ok == 0)
      {
        Module1.Ok = 1;
        if (!Module1.DongleActivatorCheckSyncT(9, 0))
        {
          Module1.KillMe();
          ToothPartTypeCollection result1 = ToothPartTypeCollection.All;
          GC.KeepAlive(this);
          return result1;
        }
        else
        {
          Module1.Ok = 2;
        }
      }
      else if (Module1.Ok == 1)
      {
        ToothPartTypeCollection result2 = ToothPartTypeCollection.All;
        GC.KeepAlive(this);
        return result2;
      }
      ToothPartTypeCollection result = ToothPartTypeCollection.None;
      GC.KeepAlive(this);
      return result;
    }

    public override ToothPartTypeCollection GetInputParts()
    {
      return new ToothPartTypeCollection(ToothPartType.Incisal | ToothPartType.HalfCusp);
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      return new ToothPartTypeCollection(ToothPartType.Incisal | ToothPartType.HalfCusp);
    }

    public override ReconstructionTypeCollection GetRequiredReconstructionType()
    {
      return new ReconstructionTypeCollection(ReconstructionType.Full | ReconstructionType.Pontic);
    }

    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
      return new ConstructionParamCollection(new ConstructionParam[] { DentalData.ConstructionParam.IllegalEdgesDetected,
                                                                       DentalData.ConstructionParam.IllegalEdgesDetectedX,
                                                                       DentalData.ConstructionParam.IllegalEdgesDetectedY,
                                                                       DentalData.ConstructionParam.IllegalEdgesDetectedZ,
                                                                       DentalData.ConstructionParam.PlannedTooth } );
    }

    /// <summary>
    /// Uses the same three-state pattern as GetForbiddenParts, with its own field
    /// Module1.OkApplicableTeeth; a failed or pending check yields an empty list instead of All.
    /// </summary>
    public override System.Collections.Generic.List<Tooth> GetApplicableTeeth(System.Collections.Generic.List<Tooth> tryTeeth, ref int priority)
    {
      if (Module1.OkApplicableTeeth == 0)
      {
        Module1.OkApplicableTeeth = 1;
        if (!Module1.DongleActivatorCheckSyncT(9, 0))
        {
          Module1.KillMe();
          GC.KeepAlive(this);
          return new System.Collections.Generic.List<Tooth>();
        }
        else
        {
          Module1.OkApplicableTeeth = 2;
        }
      }
      else if (Module1.OkApplicableTeeth == 1)
      {
        return new System.Collections.Generic.List<Tooth>();
      }
      // Only the first candidate's jaw project directory is examined. If it ends with the library
      // directory name (culture-invariant, case-sensitive), the base logic decides. A null or
      // empty list, a missing jaw, an empty directory or any other directory all produce an empty
      // list.
      if (tryTeeth != null && (tryTeeth.Count > 0) && tryTeeth[0].Jaw != null && (!String.IsNullOrEmpty(tryTeeth[0].Jaw.ProjectDir)))
      {
        string projectDir = tryTeeth[0].Jaw.ProjectDir;
        if (projectDir.EndsWith(ProstheticToothSet.LibraryDirectoryName, StringComparison.InvariantCulture))
          return base.GetApplicableTeeth(tryTeeth, ref priority);
      }
      GC.KeepAlive(this);
      return new System.Collections.Generic.List<Tooth>();
    }

    public override bool? IsApplicableTooth(Tooth t, System.Collections.Generic.List<Tooth> tryTeeth, ref int toothPriority)
    {
      bool? result = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
      // The comparison is against the combined flag value, so a tooth marked only Full or only
      // Pontic keeps the base result. A match overrides the base answer with true and resets the
      // priority to 0.
      if (t.ReconstructionType == (ReconstructionType.Full | ReconstructionType.Pontic))
      {
        toothPriority = 0;
        result = true;
      }
      GC.KeepAlive(this);
      return result;
    }

    #region UndoStack
    /// <summary>
    /// Owned by the processor; Dispose disposes it and sets it back to null.
    /// </summary>
    public UndoRedoControlInformation? UndoRedoControlInformation { get; set; } = null;
    #endregion

    /// <summary>
    /// Not thread safe. Caller must lock jaw.SyncRoot.
    /// </summary>
    public RetVal ConvertToothSetModelsIfNeeded(ProstheticToothSet toothSet)
    {
      // Returns JawMovementLockUnavailable when the jaw, the scene or the tooth set is missing,
      // without touching any file.
      Jaw? jaw = GetJaw();
      Scene? scene = GetScene();
      if (jaw != null && scene != null && toothSet != null)
      {
        using (JawMovementLock jml = new JawMovementLock())
        {
          // Errors are collected per tooth so that one bad model does not stop the others; the
          // collection is thrown once after the loop.
          ToothProcessorException toothProcessingExceptions = new ToothProcessorException();
          string projectDir = System.IO.Path.GetDirectoryName(toothSet.FileName)!;
          // A fresh Tooth is built from each number only to derive the default model file names
          // inside the tooth set's folder.
          foreach (var tooth in toothSet.Teeth.Select((x) => new Tooth(x.Number)))
          {
            string i_eoff_filename = ProstheticToothPlacementProcessor.GetDefaultModelFilename(tooth, projectDir);
            string i_stl_filename = ProstheticToothPlacementProcessor.GetDefaultModelFilenameSTL(tooth, projectDir);
            // Converts only when no EOFF exists yet and an STL does, so an existing EOFF is never
            // overwritten and a rerun after success does nothing.
            if (!System.IO.File.Exists(i_eoff_filename) && System.IO.File.Exists(i_stl_filename))
            {
              var warnings = new List<string>();
              try
              {
                using (var model = new ViewerObject(scene, i_stl_filename, false, true))
                {
                  if (model == null)
                  {
                    throw new Exception(Config.Translation["ModelFileLoadFailed"]);
                  }

                  // Clean up STL file.
                  {
                    // AnalyzeMeshAndFindHoles fills these counters; only the component count, nm
                    // and the solitary-vertex count are used afterwards.
                    int numberOfMeshComponents = 0, ignoredA = 0, ignoredB = 0, nm = 0, numberOfSolitaryVertices = 0;
                    model.AnalyzeMeshAndFindHoles(ref numberOfMeshComponents, ref ignoredA, ref ignoredB, ref nm, ref numberOfSolitaryVertices, null);

                    if (numberOfSolitaryVertices > 0)
                    {
                      model.RemoveSolitaryVertices();
                      warnings.Add(string.Format(Config.Translation["ProstheticToothModelEditor.ConvertWarning.RemovedSolitaryVertices"], numberOfSolitaryVertices));
                    }

                    // The components are disposed in the finally block even when SetMeshFrom
                    // throws. The warning reports how many were dropped, for example 3 components
                    // give 2.
                    if (numberOfMeshComponents > 1) // More than one mesh component, so just keep the first.
                    {
                      var components = model.GetMeshComponents(false);
                      try
                      {
                        model.SetMeshFrom(components[0], true, true);
                      }
                      finally
                      {
                        foreach (var components_content in components) components_content?.Dispose();
                      }
                      warnings.Add(string.Format(Config.Translation["ProstheticToothModelEditor.ConvertWarning.RemovedAdditionalComponents"], numberOfMeshComponents - 1));
                    }

                    var boundaries = MeshWay.GetAllBoundaries(model, true);
                    int oldNumberOfBoundaries = boundaries?.Count ?? 0;

                    // Tooth set models are expected to be closed: nm 2 and no open boundaries. For
                    // example, nm 2 with 0 boundaries skips repair, while nm 1 or any open
                    // boundary triggers RepairMesh.
                    int numberOfBoundariesThatShouldRemainOpenOrFilled = 0;
                    int expectedNm = 2;
                    if (nm != expectedNm || oldNumberOfBoundaries != numberOfBoundariesThatShouldRemainOpenOrFilled)
                    {
                      model.RepairMesh(false, default(FeatureLabel), default(FeatureLabel));

                      boundaries = MeshWay.GetAllBoundaries(model, true);
                      int newNumberOfBoundaries = boundaries?.Count ?? 0;
                      int numberOfMeshComponents2 = 0, ignoredC = 0, ignoredD = 0, nm2 = 0, numberOfSolitaryVertices2 = 0;
                      model.AnalyzeMeshAndFindHoles(ref numberOfMeshComponents2, ref ignoredC, ref ignoredD, ref nm2, ref numberOfSolitaryVertices2, null);
                      // After repair the mesh is accepted only with no solitary vertices, the
                      // expected nm and boundary count, and exactly one component. Otherwise the
                      // exception is caught below, recorded for this tooth, and no EOFF is
                      // written.
                      if (numberOfSolitaryVertices2 <= 0 && nm2 == expectedNm && newNumberOfBoundaries == numberOfBoundariesThatShouldRemainOpenOrFilled && numberOfMeshComponents2 == 1)
                      {
                        warnings.Add(string.Format(Config.Translation["ProstheticToothModelEditor.ConvertWarning.RepairedMeshTopology"], nm, expectedNm, oldNumberOfBoundaries, numberOfBoundariesThatShouldRemainOpenOrFilled));
                      }
                      else
                      {
                        throw new Exception(Config.Translation["ProstheticToothModelEditor.ConvertError.FailedToRepair"]);
                      }
                    }
                  }

                  // Reset location (translate to (0,0,0)).
                  model.Location = new Vec3(0.0, 0.0, 0.0);
                  // Bakes the reset location into the vertices, so the saved EOFF mesh sits at the
                  // origin regardless of where the STL was placed.
                  model.ApplyTransformationToMesh();

                  // Save STL replacement
                  {
                    // Save converted file (i.e. replace STL by EOFF).
                    string eoffFilenameThatRefersTo_i_stl_filename = System.IO.Path.ChangeExtension(i_stl_filename, ".eoff");
                    // The EOFF is written next to the STL with the same base name; any result
                    // other than OK becomes an error for this tooth.
                    RetVal r = model.SaveToFile(MeshFileFormat.EOFF, eoffFilenameThatRefersTo_i_stl_filename);
                    if (r != RetVal.OK)
                    {
                      throw new Exception(Config.Translation["ProstheticToothModelEditor.ConvertError.FailedToSave"]);
                    }
                  }
                }
              }
              catch (Exception ex)
              {
                // Stores the full exception text against the tooth; continue skips the warning
                // message box for a tooth that failed.
                toothProcessingExceptions.AddError(ex.ToString(), tooth);
                continue;
              }

              if (warnings.Count > 0)
              {
                // Joining with "\n- " starts each warning after the first on a new dash line. The
                // translated summary receives the file name and this list, and one box is shown
                // per converted tooth.
                string allWarnings = String.Join("\n- ", warnings.ToArray());
                string i_stl_filenameWithoutPath = System.IO.Path.GetFileName(i_stl_filename);
                SolverenMessageBox.Show(string.Format(Config.Translation["ProstheticToothModelEditor.ConvertWarningSummary"], i_stl_filenameWithoutPath, allWarnings));
              }
            }
          }

          if (toothProcessingExceptions.Error)
          {
            throw toothProcessingExceptions;
          }
        }

        return RetVal.OK;
      }
      return RetVal.JawMovementLockUnavailable;
    }

    /// <summary>
    /// When the last flag is true, analysis and repair are skipped entirely and each STL is only
    /// moved to the origin and saved as EOFF.
    /// </summary>
    public RetVal ConvertNonDentureSpecificToothBowModelsIfNeeded(ToothBow nonDentureSpecificToothBow, string fullfilename, bool unconditionallyConvertIgnoringMeshErrorsAndSkippingRepairAttempts)
    {
      Jaw? jaw = GetJaw();
      Scene? scene = GetScene();
      if (jaw != null && scene != null && nonDentureSpecificToothBow != null)
      {
        using (JawMovementLock jml = new JawMovementLock())
        {
          ToothProcessorException toothProcessingExceptions = new ToothProcessorException();
          // The folder name of fullfilename is reused two levels higher. For example, a file in
          // x/y/A gives x/y/A\..\..\teeth\A (that is x\teeth\A) and the matching pontics\A folder.
          // The separators are written as backslashes.
          System.IO.DirectoryInfo directory = new System.IO.FileInfo(fullfilename).Directory!;
          string mainDir = directory.Name;
          string teethSetDir = directory.FullName + "\\..\\..\\teeth\\" + mainDir;
          string ponticesSetDir = directory.FullName + "\\..\\..\\pontics\\" + mainDir;
          List<string> dirs = new List<string>()
          {
            teethSetDir,
            ponticesSetDir,
          };

          // Keyed by STL path; an entry is created for every file attempted, even one that ends up
          // with no warnings.
          Dictionary<string, List<string>> warningsPerFile = new Dictionary<string, List<string>>();
          foreach (var tooth in nonDentureSpecificToothBow.ModelTeeth.Select((x) => new Tooth(x.Number)))
          {
            foreach (string main in dirs)
            {
              string i_stl_filename_i_main = ProstheticToothPlacementProcessor.GetDefaultModelFilenameSTL(tooth, main);

              string dir_of_tooth_number = System.IO.Path.GetDirectoryName(i_stl_filename_i_main)!;
              // A tooth whose default model folder does not exist is skipped for that set
              // directory.
              if (System.IO.Directory.Exists(dir_of_tooth_number))
              {
                var stls_of_same_tooth_shape = new List<string>();
                string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(i_stl_filename_i_main);
                string extenstionLower = System.IO.Path.GetExtension(i_stl_filename_i_main).ToLowerInvariant();
                // Gathers every file in the tooth's folder whose name starts with the default base
                // name, has the same extension compared case-insensitively, and has no EOFF
                // sibling yet. Several shape variants of one tooth can therefore be converted.
                foreach (string file in System.IO.Directory.GetFiles(dir_of_tooth_number))
                {
                  if (System.IO.Path.GetFileName(file).StartsWith(fileNameWithoutExtension) &&
                    System.IO.Path.GetExtension(file).ToLowerInvariant() == extenstionLower &&
                    System.IO.File.Exists(file) &&
                    !System.IO.File.Exists(System.IO.Path.ChangeExtension(file, ".eoff")))
                  {
                    stls_of_same_tooth_shape.Add(file);
                  }
                }

                foreach (string new_i_stl_filename in stls_of_same_tooth_shape)
                {
                  {
                    string i_stl_filename = new_i_stl_filename;
                    // Whether the file came from the pontics folder decides the expected topology
                    // and is passed to RepairMesh.
                    bool is_pontic_dir = (main == ponticesSetDir);
                    warningsPerFile[i_stl_filename] = new List<string>();
                    try
                    {
                      using (var model = new ViewerObject(scene, i_stl_filename, false, true))
                      {
                        if (model == null)
                        {
                          throw new Exception(Config.Translation["ModelFileLoadFailed"]);
                        }

                        if (!unconditionallyConvertIgnoringMeshErrorsAndSkippingRepairAttempts)
                        {
                          // Clean up STL file.
                          {
                            int numberOfMeshComponents = 0, ignoredA = 0, ignoredB = 0, nm = 0, numberOfSolitaryVertices = 0;
                            model.AnalyzeMeshAndFindHoles(ref numberOfMeshComponents, ref ignoredA, ref ignoredB, ref nm, ref numberOfSolitaryVertices, null);

                            if (numberOfSolitaryVertices > 0)
                            {
                              model.RemoveSolitaryVertices();
                              warningsPerFile[i_stl_filename]!.Add(string.Format(Config.Translation["ProstheticToothModelEditor.ConvertWarning.RemovedSolitaryVertices"], numberOfSolitaryVertices));
                            }

                            if (numberOfMeshComponents > 1) // More than one mesh component, so just keep the first.
                            {
                              var components = model.GetMeshComponents(false);
                              try
                              {
                                model.SetMeshFrom(components[0], true, true);
                              }
                              finally
                              {
                                foreach (var components_content in components) components_content?.Dispose();
                              }
                              warningsPerFile[i_stl_filename]!.Add(string.Format(Config.Translation["ProstheticToothModelEditor.ConvertWarning.RemovedAdditionalComponents"], numberOfMeshComponents - 1));
                            }

                            var boundaries = MeshWay.GetAllBoundaries(model, true);
                            int oldNumberOfBoundaries = boundaries?.Count ?? 0;

                            // Pontics must be closed (0 boundaries, nm 2), while teeth from the
                            // teeth folder are expected to keep one open boundary with nm 1.
                            int numberOfBoundariesThatShouldRemainOpenOrFilled = is_pontic_dir ? 0 : 1;
                            int expectedNm = is_pontic_dir ? 2 : 1;
                            if (nm != expectedNm || oldNumberOfBoundaries != numberOfBoundariesThatShouldRemainOpenOrFilled)
                            {
                              model.RepairMesh(is_pontic_dir, default(FeatureLabel), default(FeatureLabel));

                              boundaries = MeshWay.GetAllBoundaries(model, true);
                              int newNumberOfBoundaries = boundaries?.Count ?? 0;
                              int numberOfMeshComponents2 = 0, ignoredC = 0, ignoredD = 0, nm2 = 0, numberOfSolitaryVertices2 = 0;
                              model.AnalyzeMeshAndFindHoles(ref numberOfMeshComponents2, ref ignoredC, ref ignoredD, ref nm2, ref numberOfSolitaryVertices2, null);
                              if (numberOfSolitaryVertices2 <= 0 && nm2 == expectedNm && newNumberOfBoundaries == numberOfBoundariesThatShouldRemainOpenOrFilled && numberOfMeshComponents2 == 1)
                              {
                                warningsPerFile[i_stl_filename]!.Add(string.Format(Config.Translation["ProstheticToothModelEditor.ConvertWarning.RepairedMeshTopology"], nm, expectedNm, oldNumberOfBoundaries, numberOfBoundariesThatShouldRemainOpenOrFilled));
                              }
                              else
                              {
                                throw new Exception(Config.Translation["ProstheticToothModelEditor.ConvertError.FailedToRepair"]);
                              }
                            }
                          }
                        }

                        // Reset location (translate to (0,0,0)).
                        model.Location = new Vec3(0.0, 0.0, 0.0);
                        model.ApplyTransformationToMesh();

                        // Save STL replacement.
                        {
                          // Save converted file (i.e. replace STL by EOFF).
                          string eoffFilenameThatRefersTo_i_stl_filename = System.IO.Path.ChangeExtension(i_stl_filename, ".eoff");
                          RetVal r = model.SaveToFile(MeshFileFormat.EOFF, eoffFilenameThatRefersTo_i_stl_filename);
                          if (r != RetVal.OK)
                          {
                            throw new Exception(Config.Translation["ProstheticToothModelEditor.ConvertError.FailedToSave"]);
                          }
                        }
                      }
                    }
                    catch (Exception ex)
                    {
                      // There is no continue here. Warnings added before the failure stay in
                      // warningsPerFile and still appear in the summary.
                      toothProcessingExceptions.AddError(ex.ToString(), tooth);
                    }
                  }
                }
              }
            }
          }

          // Files with warnings each get a translated summary; all summaries are joined by blank
          // lines into a single message box.
          List<string> summaries = new List<string>();
          foreach (var stlFileName in warningsPerFile.Keys)
          {
            if (warningsPerFile[stlFileName].Count > 0)
            {
              var fileWarnings = warningsPerFile[stlFileName];
              string allWarnings = String.Join("\n- ", fileWarnings);
              string i_stl_filenameWithoutPath = System.IO.Path.GetFileName(stlFileName);
              summaries.Add(string.Format(Config.Translation["ProstheticToothModelEditor.ConvertWarningSummary"], i_stl_filenameWithoutPath, allWarnings));
            }

          }

          if (summaries.Count > 0)
          {
            SolverenMessageBox.Show(String.Join("\n\n", summaries));
          }

          // The collected errors are thrown only after the warning box has been shown.
          if (toothProcessingExceptions.Error)
          {
            throw toothProcessingExceptions;
          }
        }

        return RetVal.OK;
      }
      return RetVal.JawMovementLockUnavailable;
    }

    /// <summary>
    /// A model counts as a full-tooth library model when its file name without extension equals the
    /// tooth number, for example "11.eoff" for tooth 11. The cast requires the part to be a
    /// ViewerObject.
    /// </summary>
    static public bool IsFullToothLibaryNotNeedingMirroring(ToothPart toothModel)
    {
      return System.IO.Path.GetFileNameWithoutExtension(((ViewerObject)toothModel).FileName) == toothModel.Tooth.ToothNumber.ToString();
    }

    static public bool IsMirroredTooth(ToothPart toothModel)
    {
      // For example, a quadrant 2 model loaded from a file not named after its own tooth number
      // counts as mirrored, while any model in quadrant 1 or 3 never does.
      return (toothModel.Tooth.Quadrant == 2 || toothModel.Tooth.Quadrant == 4) && !IsFullToothLibaryNotNeedingMirroring(toothModel);
    }

    /// <summary>
    /// Returns the part of the same type on the tooth in the opposed quadrant. It returns null when
    /// the input is null, is not mirrored, or has no opposed tooth.
    /// </summary>
    static public ToothPart? FindToothModelThisToothModelWasMirroredFrom(ToothPart toothModelWhichWasMirrored)
    {
      if (toothModelWhichWasMirrored != null)
      {
        if (IsMirroredTooth(toothModelWhichWasMirrored))
        {
          var tooth = toothModelWhichWasMirrored.Tooth.ToothInOpposedQuadrant;
          if (tooth != null)
          {
            return tooth[toothModelWhichWasMirrored.PartType];
          }
          return null;
        }
      }
      return null;
    }

    /// <summary>
    /// The reverse of FindToothModelThisToothModelWasMirroredFrom: a full-tooth library model is
    /// never a mirror source. The opposed part is returned only if it itself counts as mirrored.
    /// </summary>
    static public ToothPart? FindToothModelThisToothModelWasMirroredTo(ToothPart toothModelWhichWasMirroredFrom)
    {
      if (toothModelWhichWasMirroredFrom != null)
      {
        if (!IsFullToothLibaryNotNeedingMirroring(toothModelWhichWasMirroredFrom))
        {
          var tooth = toothModelWhichWasMirroredFrom.Tooth.ToothInOpposedQuadrant;
          if (tooth != null)
          {
            var tm = tooth[toothModelWhichWasMirroredFrom.PartType];
            if (IsMirroredTooth(tm))
            {
              return tm;
            }
            return null;
          }
          return null;
        }
      }
      return null;
    }

    public static bool UseNestingIntegration
    {
      get
      {
        // A missing setting counts as enabled. When nesting is unsupported, the getter writes
        // false back into the settings, so later reads return false without checking support
        // again.
        if ((DentalData.Config.ApplicationSettings.NestingTotalProsthesisEditorEnabled ?? true))
        {
          if (!DentalProcessorDLL.NestingSupported)
          {
            DentalData.Config.ApplicationSettings.NestingTotalProsthesisEditorEnabled = false;
            return false;
          }
          return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Both branches end in the same cleanup of the undo/redo information; base.Dispose runs in the
    /// finally block even if that cleanup throws.
    /// </summary>
    override protected void Dispose(bool disposing)
    {
      try
      {
        if (disposing)
        {
          UndoRedoControlInformation_Dispose();
        }
        else
        {
          UndoRedoControlInformation_DisposeUnmanaged();
        }
      }
      finally
      {
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Collects validation issues; Errors and Warnings build new filtered lists on each access, so
    /// changing them does not change the stored issues.
    /// </summary>
    public class ValidationResult
    {
      protected System.Collections.Generic.List<Issue> Issues = new System.Collections.Generic.List<Issue>();

      public void Add(Issue issue)
      {
        Issues.Add(issue);
        GC.KeepAlive(this);
      }

      public System.Collections.Generic.List<Issue> Errors
      {
        get
        {
          var ret = new System.Collections.Generic.List<Issue>();
          foreach (var issue in Issues)
          {
            if (issue.Severity == Issue.SeverityType.Error)
            {
              ret.Add(issue);
            }
          }
          GC.KeepAlive(this);
          return ret;
        }
      }

      public System.Collections.Generic.List<Issue> Warnings
      {
        get
        {
          var ret = new System.Collections.Generic.List<Issue>();
          foreach (var issue in Issues)
          {
            if (issue.Severity == Issue.SeverityType.Warning)
            {
              ret.Add(issue);
            }
          }
          GC.KeepAlive(this);
          return ret;
        }
      }

      /// <summary>
      /// Converts to true when at least one issue has Error severity, so "if (result)" means
      /// validation failed; warnings alone give false.
      /// </summary>
      public static implicit operator bool(ValidationResult result)
      {
        return result.Errors != null && result.Errors.Count > 0;
      }

      /// <summary>
      /// Keyword is a translation key; Text looks it up in the configured translation table each
      /// time it is read.
      /// </summary>
      public class Issue
      {
        public enum SeverityType
        {
          Warning, Error
        }
        public SeverityType Severity;
        public string? Keyword = null;
        public object? AdditionalInformation = null;

        /// <summary>
        /// Stores the optional additional information for the issue's consumers; the two-argument
        /// constructor leaves it null.
        /// </summary>
        public Issue(string keyword, SeverityType servity, object additionalInformation)
        {
          Keyword = keyword;
          Severity = servity;
          AdditionalInformation = additionalInformation;
        }

        public Issue(string keyword, SeverityType servity)
        {
          Keyword = keyword;
          Severity = servity;
        }

        public string Text
        {
          get
          {
            string ret = DentalConfig.ConfigBase.Translation[Keyword!]!;
            GC.KeepAlive(this);
            return ret;
          }
        }
      }
    }
  }
}
