/*
 * Loads production blank meshes for a prosthetic tooth preset into the scene, attaches them to jaw
 * teeth, and reports whether tooth libraries are locked. LoadProductionBlankFilesForPreset sorts
 * the requested teeth into upper and lower lists, using the per-jaw alignment mode properties. For
 * each jaw it calls the static LoadProductionBlankFileForPreset for the main blank, and optionally
 * for a visualization mesh and a transition-and-limit mesh, which it then moves under the main
 * blank as children. The static loader resolves the file, checks the license and the certificate
 * data of confidential files, adds the part to each tooth and restores the preset position; on any
 * failure it logs, disposes the part and returns null. The IsToothLibraryLocked overloads fold
 * results from teeth up through sets to presets as tri-state answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalServices;
using DentalNesting;


namespace DentalProcessors
{
	public partial class ProstheticToothPlacementProcessor : IProcessor
	{
        #region ProductionBlankAlignment
        /// <summary>
        /// Loads the production blank files of the preset for the given teeth.
        /// </summary>
        /// <param name="preset">The preset.</param>
        /// <param name="includeTeeth">The tooth numbers to load production blanks for.</param>
        /// <returns>The loaded production blanks.</returns>
		public List<ToothPart> LoadProductionBlankFilesForPreset(ProstheticToothPreset preset, List<int> includeTeeth)
		{
			// Holds only the main blanks; their visualization and transition children are reached
			// through the main blank's child objects.
			var usedProductionBlanks = new List<ToothPart>();
			var sceneJaw = GetJaw();
			var sceneTeethInPresetForUpper = new List<Tooth>();
            var sceneTeethInPresetForLower = new List<Tooth>();

            // A null mode means no blank is loaded for that jaw; otherwise
            // ShouldLoadProductionBlank decides from the mode value.
            var loadProductionBlankUpper = (SelectedDenturePresetProductionBlankAlignmentModeUpper != null && 
                                            ProstheticToothPreset.ShouldLoadProductionBlank(SelectedDenturePresetProductionBlankAlignmentModeUpper.Value));
            var loadProductionBlankLower = (SelectedDenturePresetProductionBlankAlignmentModeLower != null && 
                                            ProstheticToothPreset.ShouldLoadProductionBlank(SelectedDenturePresetProductionBlankAlignmentModeLower.Value));

            foreach (var toothNumber in includeTeeth)
            {
                // Tooth numbers with no tooth in the scene jaw are skipped.
                var sceneTooth = sceneJaw[toothNumber];
                if (sceneTooth == null)
                {
                    continue;
                }

                // The continue statements put each tooth into at most one list, and teeth whose
                // jaw is not enabled for loading are dropped.
                if (sceneTooth.IsUpper == true && loadProductionBlankUpper == true)
                {
                    sceneTeethInPresetForUpper.Add(sceneTooth);
                    continue;
                }

                if (sceneTooth.IsLower == true && loadProductionBlankLower == true)
                {
                    sceneTeethInPresetForLower.Add(sceneTooth);
                    continue;
                }
            }

            //
            // upper
            //

            if (sceneTeethInPresetForUpper.Count > 0 &&
                preset.ProductionBlankAlignmentUpperSpecified == true &&
                preset.ProductionBlankAlignmentUpper.MatrixSpecified == true &&
                preset.ProductionBlankAlignmentUpper.FilenameSpecified == true)
            {
                // The loader stores an identity matrix under this metadata name before restoring
                // the preset position; the child meshes use the same name.
                const string matrixMetadataFieldName = "ProstheticToothPresetProductionBlankAlignmentUpperMatrix";
                // Only the main blank gets the preset's display name; the child meshes pass null
                // and keep their own names.
                string filenameForPreset = preset.ProductionBlankAlignmentUpper.Name;
                string filename = preset.ProductionBlankAlignmentUpper.Filename;
                // A null result covers a missing file, a missing license and every load failure,
                // so nothing is added to the result in those cases.
                var loadedObj = LoadProductionBlankFileForPreset(GetScene(), preset, filename, filenameForPreset, matrixMetadataFieldName, ToothPartType.ProsthesisProductionBlank, sceneTeethInPresetForUpper, null);
                if (loadedObj != null)
                {
                    usedProductionBlanks.Add(loadedObj);
					// The visualization mesh is loaded only when both the application setting and
					// the preset allow it.
					if (Config.ApplicationSettings.TotalProsthesisLoadProstheticProductionBlankVisualization == true &&
                        preset.ProductionBlankAlignmentUpper.VisualizationFilenameSpecified == true)
					{
						string visualizationFilename = preset.ProductionBlankAlignmentUpper.VisualizationFilename;
						// The child loader also adds this mesh to each tooth and restores the
						// preset position on it before it is reparented here.
						var loadedVisObj = LoadProductionBlankFileForPreset(GetScene(), preset, visualizationFilename, null, matrixMetadataFieldName, ToothPartType.ProsthesisProductionBlankVisualization, sceneTeethInPresetForUpper, null);
						if (loadedVisObj != null)
						{
							// The main blank's world matrix, read after its preset position was
							// restored, is applied to the child mesh before the mesh becomes a
							// child of the blank.
							var matrix = loadedObj.MatrixToWorld;
                            loadedVisObj.ApplyTransformationToMeshRelative(matrix);
							loadedObj.ChildObjectAdd(loadedVisObj, true);
							// The visualization child starts hidden and cannot be picked with the
							// mouse.
							loadedVisObj.Visible = false;
							loadedVisObj.IsMouseCollider = MouseColliderState.Off;
                        }
					}
					if (preset.ProductionBlankAlignmentUpper.TransitionAndLimitFilenameSpecified == true)
					{
						string transitionAndLimitFilename = preset.ProductionBlankAlignmentUpper.TransitionAndLimitFilename;
						var loadedTransitionObj = LoadProductionBlankFileForPreset(GetScene(), preset, transitionAndLimitFilename, null, matrixMetadataFieldName, ToothPartType.ProsthesisProductionBlankTransitionAndLimit, sceneTeethInPresetForUpper, null);
						if (loadedTransitionObj != null)
						{
							var matrix = loadedObj.MatrixToWorld;
                            loadedTransitionObj.ApplyTransformationToMeshRelative(matrix);
							loadedObj.ChildObjectAdd(loadedTransitionObj, true);
							// Unlike the visualization mesh, the transition-and-limit child takes
							// its starting visibility from an application setting.
							loadedTransitionObj.Visible = Config.ApplicationSettings.TotalProsthesisProstheticProductionBlankTransitionAndLimitVisible;
							loadedTransitionObj.IsMouseCollider = MouseColliderState.Off;
                        }
					}
				}
			}

            //
            // lower
            //

            if (sceneTeethInPresetForLower.Count > 0 &&
                preset.ProductionBlankAlignmentLowerSpecified == true &&
                preset.ProductionBlankAlignmentLower.MatrixSpecified == true &&
                preset.ProductionBlankAlignmentLower.FilenameSpecified == true)
            {
                // Mirrors the upper block, using the lower alignment data and its own metadata
                // field name.
                const string matrixMetadataFieldName = "ProstheticToothPresetProductionBlankAlignmentLowerMatrix";
                string filenameForPreset = preset.ProductionBlankAlignmentLower.Name;
                string filename = preset.ProductionBlankAlignmentLower.Filename;
                var loadedObj = LoadProductionBlankFileForPreset(GetScene(), preset, filename, filenameForPreset, matrixMetadataFieldName, ToothPartType.ProsthesisProductionBlank, sceneTeethInPresetForLower, null);
                if (loadedObj != null)
                {
                    usedProductionBlanks.Add(loadedObj);
                    if (Config.ApplicationSettings.TotalProsthesisLoadProstheticProductionBlankVisualization == true &&
                        preset.ProductionBlankAlignmentLower.VisualizationFilenameSpecified == true)
					{
						string visualizationFilename = preset.ProductionBlankAlignmentLower.VisualizationFilename;
						var loadedVisObj = LoadProductionBlankFileForPreset(GetScene(), preset, visualizationFilename, null, matrixMetadataFieldName, ToothPartType.ProsthesisProductionBlankVisualization, sceneTeethInPresetForLower, null);
						if (loadedVisObj != null)
						{
							var matrix = loadedObj.MatrixToWorld;
                            loadedVisObj.ApplyTransformationToMeshRelative(matrix);
							loadedObj.ChildObjectAdd(loadedVisObj, true);
							loadedVisObj.Visible = false;
							loadedVisObj.IsMouseCollider = MouseColliderState.Off;
						}
					}
					if (preset.ProductionBlankAlignmentLower.TransitionAndLimitFilenameSpecified == true)
					{
						string transitionAndLimitFilename = preset.ProductionBlankAlignmentLower.TransitionAndLimitFilename;
						var loadedTransitionObj = LoadProductionBlankFileForPreset(GetScene(), preset, transitionAndLimitFilename, null, matrixMetadataFieldName, ToothPartType.ProsthesisProductionBlankTransitionAndLimit, sceneTeethInPresetForLower, null);
						if (loadedTransitionObj != null)
						{
							var matrix = loadedObj.MatrixToWorld;
                            loadedTransitionObj.ApplyTransformationToMeshRelative(matrix);
							loadedObj.ChildObjectAdd(loadedTransitionObj, true);
							loadedTransitionObj.Visible = Config.ApplicationSettings.TotalProsthesisProstheticProductionBlankTransitionAndLimitVisible;
							loadedTransitionObj.IsMouseCollider = MouseColliderState.Off;
						}
					}
				}
			}

			// GC.KeepAlive keeps this processor reachable until this point of the method.
			GC.KeepAlive(this);
			return usedProductionBlanks;
		}

        /// <summary>Loads the production blank file for preset.</summary>
        /// <param name="scene">The scene.</param>
        /// <param name="preset">The preset.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="nameForDisplay">The name for display.</param>
        /// <param name="metaDataName">Name of the meta data.</param>
        /// <param name="tpType">Type of the tp.</param>
        /// <param name="addToTheseTeeth">The add to these teeth.</param>
        /// <param name="overwriteLibraryDir">The overwrite library dir.</param>
        /// <returns>ToothPart.</returns>
		public static ToothPart LoadProductionBlankFileForPreset(Scene scene, ProstheticToothPreset preset, string filename, string nameForDisplay, string metaDataName, ToothPartType tpType, List<Tooth> addToTheseTeeth, string overwriteLibraryDir)
		{
			// Declared outside the try so that the catch block can still log the file name.
			string filenameForLog;
			var certificateFileNameForLog = (string)null;
			// Holds the tooth of the current loop pass.
			Tooth tooth = null;
			Exception exception = null;

			// check for production blank file
			var decryptedFilename = FindProductionBlankFileForPreset(preset, filename, overwriteLibraryDir);
			// A null lookup result means no file was found; the method then returns null without
			// logging anything.
			if (decryptedFilename != null)
			{
				// The license check runs before any file access; if it fails, a session event is
				// logged and null is returned without an exception.
				var licenseAllowsProductionBlank = ProstheticToothPreset.ProductionBlankAlignment.IsProductionBlankAlignmentAllowedByLicense(true);
				if (licenseAllowsProductionBlank != true)
				{
					ErrorReporting.AddSessionEvent($"ProstheticToothLoadProductionBlankFileForPresetMissingLicense(PresetName=\"{preset.Name}\", BlankFileName=\"{filename}\"");
					return null;
				}
				ToothPart newProstheticToothPartTemp = null;
				filenameForLog = decryptedFilename;
				try
				{
					// A missing file is thrown into the catch below, which logs the error and
					// returns null.
					if (File.Exists(decryptedFilename) == false)
					{
						throw new FileNotFoundException(decryptedFilename);
					}
					// Only the extension decides confidentiality, case-insensitively; for example
					// "Blank.DRMSDFA" gives true and "Blank.stl" gives false.
					bool productionBlankIsConfidential = (Path.GetExtension(decryptedFilename).ToLowerInvariant().Contains(".drmsdfa"));
					bool allowNotUsingDRM = true;
					bool certificateCheckRequired = false;
					// A false result logs one of two session events, chosen by
					// certificateCheckRequired, and sets allowNotUsingDRM to false, which turns
					// off the tooth-library matching further down. A true result with a
					// non-confidential file and no certificate check refuses the load.
					if (ProstheticToothPreset.ProductionBlankAlignment.IsProductionBlankDRMRequiredToBeLockedToLibrary(out certificateCheckRequired) == false)
					{
						if (certificateCheckRequired == true)
						{
							ErrorReporting.AddSessionEvent($"ProstheticToothLoadProductionBlankFileProstheticProductionBlankAllowedWithoutDRMForSystemIntegrator(PresetName=\"{preset.Name}\", BlankFileName=\"{filename}\"");
						}
						else
						{
							ErrorReporting.AddSessionEvent($"ProstheticToothLoadProductionBlankFileProstheticProductionBlankAllowedWithoutDRM(PresetName=\"{preset.Name}\", BlankFileName=\"{filename}\"");
						}
						allowNotUsingDRM = false;
					}
					else if (productionBlankIsConfidential == false && certificateCheckRequired == false)
					{
						ErrorReporting.AddSessionEvent($"ProstheticToothLoadProductionBlankFileProstheticProductionBlankMissingDRMLock(PresetName=\"{preset.Name}\", BlankFileName=\"{filename}\"");
						throw new ToothLibraryLockedException(decryptedFilename, preset.Name);
					}
					// This name is the key for the certificate lookup and appears in some lock
					// exceptions.
					var customFilename = $"ProstheticToothPresetProductionBlank_{preset.Name}";
					var certFileName = (string)null;
					var certificate = (string)null;
					if (productionBlankIsConfidential == true)
					{
						// If the delegate is unset or returns null, no certificate is available
						// and the load is refused as locked.
						var findUnlockCertificateFileNameDel = LoadToothmodelProcessor.certDel;
						certFileName = null;
						if (findUnlockCertificateFileNameDel != null && certFileName == null)
						{
							certFileName = findUnlockCertificateFileNameDel(customFilename, decryptedFilename);
						}
						if (certFileName == null)
						{
							throw new ToothLibraryLockedException(decryptedFilename, preset.Name);
						}
						// The part is created as Invalid and kept out of the viewer; its real
						// type, viewer flag and file name are set only after the certificate
						// checks pass.
						newProstheticToothPartTemp = new ToothPart(ToothPartType.Invalid, scene);
						newProstheticToothPartTemp.IsAddedToViewer = false;
						var loadRetVal = newProstheticToothPartTemp.LoadMeshFromFileWithCert(decryptedFilename, false, false, MeshFileFormat.Generic, certFileName);
						// This specific return code disposes the temporary part and refuses the
						// load as locked.
						if (loadRetVal == RetVal.MESH_INFO_CRYPTO_DOES_NOT_MATCH_LOCKING_DATA_NOW_LOCKED_TO_SYSTEM)
						{
							if (newProstheticToothPartTemp != null) { ((IDisposable)newProstheticToothPartTemp).Dispose(); }
							throw new ToothLibraryLockedException(decryptedFilename, customFilename);
						}
						else if (loadRetVal == RetVal.OK && newProstheticToothPartTemp.TriangleCount != 0)
						{
							// The success path needs RetVal.OK and a non-empty mesh. The
							// certificate file name, taken without its directory, and the trimmed
							// certificate content must both equal the values stored in the mesh
							// metadata.
							certificateFileNameForLog = Path.GetFileName(certFileName);
                            var fileContent = File.ReadAllText(certFileName);
							// Trim strips newlines, spaces and bell characters from both ends
							// only, so the comparison depends on the inner text matching exactly.
							certificate = fileContent.Trim('\n', ' ', '\a');
							var meshCertFileName = newProstheticToothPartTemp.GetMeshData_String("IsConfidentialValidUnlockCertificateFileName");
							var meshCert = newProstheticToothPartTemp.GetMeshData_String("IsConfidentialValidUnlockCertificateFileContent");
							if (certificateFileNameForLog == meshCertFileName && certificate == meshCert)
							{
								var activateFlags = newProstheticToothPartTemp.GetMeshData_Int("IsConfidentialActivatedFlags");
								// A missing flag value defaults to 0, which fails this check the
								// same way as any other value.
								if (activateFlags.GetValueOrDefault(0) != 67)
								{
									throw new ToothLibraryLockedException(decryptedFilename, customFilename);
								}
								newProstheticToothPartTemp.PartType = tpType;
								newProstheticToothPartTemp.IsAddedToViewer = true;
								newProstheticToothPartTemp.FileName = decryptedFilename;
                                // Reached only after the certificate and flag checks have all
                                // passed.
                                newProstheticToothPartTemp.SaveMeshToFileAllowCryptoOnlyEnforceNow();
							}
							else
							{
								// A certificate mismatch is thrown as a generic exception and
								// handled by the shared catch.
								throw new Exception("IncompatibleLoadMeshFromFileWithCertCodebase");
							}
						}
						else
						{
							if (newProstheticToothPartTemp != null) { ((IDisposable)newProstheticToothPartTemp).Dispose(); }
							throw new Exception("ErrorLoadingFile");
						}
					}
					else
					{
						// A non-confidential file is loaded directly with the requested part type.
						newProstheticToothPartTemp = new ToothPart(tpType, scene, decryptedFilename);
					}
					// A null or empty display name keeps the part's own name.
					if (string.IsNullOrEmpty(nameForDisplay) == false)
					{
						newProstheticToothPartTemp.NameOverrideForDisplay = nameForDisplay;
					}
					// Set when at least one tooth's connector part carries the same certificate as
					// the blank.
					bool productionBlankLibraryFirstPartMatched = false;
					// The same part instance is added to every tooth in the list.
					foreach (var t in addToTheseTeeth)
					{
						tooth = t;        // for debug purposes
						var connectorFirstPart = tooth[ToothPartType.ProsthesisProductionBlankConnectorFirst];
						// The library match applies only to a confidential blank with
						// allowNotUsingDRM set, a non-blank certificate and a tooth that has a
						// connector first part; teeth without that part skip the check.
						if (productionBlankIsConfidential == true &&
							allowNotUsingDRM == true &&
							connectorFirstPart != null &&
							string.IsNullOrWhiteSpace(certificate) == false)
						{
							var isDRMToothLibrary = false;
							// A connector part whose file does not end in ".drmsdfa" counts as a
							// mismatch and makes the load fail.
							if (connectorFirstPart.FileName != null &&
								connectorFirstPart.FileName.ToLowerInvariant().EndsWith(".drmsdfa") == true)
							{
								var certificateFileName = connectorFirstPart.GetMeshData_String("IsConfidentialValidUnlockCertificateFileName");
								var meshCert = connectorFirstPart.GetMeshData_String("IsConfidentialValidUnlockCertificateFileContent");
								if (certificateFileNameForLog == certificateFileName && certificate == meshCert)
								{
									isDRMToothLibrary = true;
									productionBlankLibraryFirstPartMatched = true;
								}
								else
								{
									isDRMToothLibrary = false;
								}
							}
							if (isDRMToothLibrary == false)
							{
								// A single mismatching tooth aborts the whole load through the
								// catch block.
								ErrorReporting.AddSessionEvent($"ProstheticToothLoadProductionBlankFileForPresetDRMToothLibraryMismatchError(PresetName=\"{preset.Name}\", BlankFileName=\"{filename}\", ToothLibraryFile=\"{connectorFirstPart.Name}\")");
								throw new ToothLibraryLockedException(filenameForLog, preset.Name);
							}
						}
						// The tooth gets the part only after its check passes or when the check
						// does not apply to it.
						tooth.AddPart(newProstheticToothPartTemp);
					}
					// At least one tooth must have matched; if every tooth lacks a connector first
					// part, or the list is empty, the confidential blank is refused.
					if (productionBlankIsConfidential == true && allowNotUsingDRM == true && productionBlankLibraryFirstPartMatched == false)
					{
						ErrorReporting.AddSessionEvent($"ProstheticToothLoadProductionBlankFileForPresetDRMToothLibraryMismatchError(PresetName=\"{preset.Name}\", BlankFileName=\"{filename}\", Error=NoToothLibraryFileFound)");
						throw new ToothLibraryLockedException(filenameForLog, preset.Name);
					}
					// An identity matrix is written under metaDataName before the preset positions
					// the part.
					Matrix4? mat = Matrix4.Identity;
					newProstheticToothPartTemp.SetMeshData_Matrix4(metaDataName, mat);
					// If the preset position cannot be restored, the part is detached from its
					// teeth and disposed before the exception reaches the catch.
					if (preset.RestorePresetPosition(newProstheticToothPartTemp) == false)
					{
						newProstheticToothPartTemp.RemovePart();
						if (newProstheticToothPartTemp != null) { ((IDisposable)newProstheticToothPartTemp).Dispose(); }
						throw new Exception("PresetRestorePresetPosition failed");
					}
					ErrorReporting.AddSessionEvent($"ProstheticToothLoadProductionBlankFileForPresetLoadedSuccessfully(PresetName=\"{preset.Name}\", BlankFileName=\"{filename}\", PartName=\"{newProstheticToothPartTemp.Name}\")");
				}
				catch (Exception ex)
				{
					// Every failure inside the try ends here: the error is logged as a session
					// event with its inner messages, the temporary part is disposed, a wrapped
					// exception is reported, and the caller sees only null.
					exception = ex;
					ErrorReporting.AddSessionEvent($"ProstheticToothLoadProductionBlankFileForPresetError(PresetName=\"{preset.Name}\", BlankFileName=\"{filename}\", Error=\"{ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception)}\")");
					if (newProstheticToothPartTemp != null) { ((IDisposable)newProstheticToothPartTemp).Dispose(); }
					ErrorReporting.HandleException(new Exception($"ErrorLoadProductionBlankFileForPreset(FileName=\"{filenameForLog}\")", exception));
					return null;
				}
                // The returned part is already attached to the teeth and positioned by the preset.
                return newProstheticToothPartTemp;
			}
            //
            // decryptedFilename == null, file not existing !
            //
			return null;
		}      

        /// <summary>
        /// Removes all production blank parts from the applicable teeth.
        /// </summary>
        public void RemoveAllProductionBlankFilesInJawOfApplicableTeeth()
        {
            // Removal is passed on to the alignment helper, which receives this processor's
            // applicable teeth.
            ProstheticToothPreset.ProductionBlankAlignment.ClearAllProductionBlankAlignmentPartsFromScene(ApplicableTeeth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Builds a map keyed by tooth number from the teeth recorded before the processor ran.
        /// Only teeth that also have a mode in the given dictionary are included, and each entry
        /// pairs that mode with Item3 and Item4 of the recorded value. Add throws if two recorded
        /// teeth share a tooth number.
        /// </summary>
        public Dictionary<int, Tuple<ProstheticToothScalingMode, bool, bool>> ScalingModesAndConnectorInformationForTeethBeforeProcessorWasRun(Dictionary<Tooth, ProstheticToothScalingMode> scalingModesDefinedByConstructionParam)
        {
            // The capacity is sized for the full recorded set, although the result can hold fewer
            // entries.
            var result = new Dictionary<int, Tuple<ProstheticToothScalingMode, bool, bool>>(this.TeethInJawBeforeProcessorWasRun.Count);
            foreach (var element in this.TeethInJawBeforeProcessorWasRun)
            {
                var scalingMode = ProstheticToothScalingMode.RelativToNaturalTooth;
                if (scalingModesDefinedByConstructionParam.TryGetValue(element.Key, out scalingMode))
                {
                    var tupel = new Tuple<ProstheticToothScalingMode, bool, bool>(scalingMode, element.Value.Item3, element.Value.Item4);
                    var toothNumber = element.Key.ToothNumber;
                    result.Add(toothNumber, tupel);
                }
            }
            GC.KeepAlive(this);
            return result;
        }
        #endregion // ProductionBlankAlignment

        /// <summary>
        /// See if ToothLibrary is locked.P
        /// </summary>
        /// <param name="t">The t.</param>
        /// <param name="toothLibraryPath">The tooth library path.</param>
        /// <returns>Nullable&lt;System.Boolean&gt;.</returns>
        public static bool? IsToothLibraryLocked(Tooth t, string toothLibraryPath)
        {
            // Forwards to the overload that takes a tooth number.
            return IsToothLibraryLocked(t.ToothNumber, toothLibraryPath);
        }

        /// <summary>
        /// See if ToothLibrary is locked.P
        /// </summary>
        /// <param name="set">The set.</param>
        /// <returns>Nullable&lt;System.Boolean&gt;.</returns>
        public static bool? IsToothLibraryLocked(ProstheticToothSet set)
        {
            // Returns true if any tooth is locked, and false if at least one tooth gave an answer
            // and none were locked. Returns null when the set, its teeth or its file name is
            // missing, or when every tooth returned null.
            bool atLeastOneCheckMade = false;
            if (set != null && set.Teeth != null && string.IsNullOrWhiteSpace(set.FileName) == false)
            {
                // The directory of the set file serves as the library path for every tooth.
                var dir = Path.GetDirectoryName(set.FileName);
                foreach (var tooth in set.Teeth)
                {
                    var locked = IsToothLibraryLocked(tooth.Number, dir);
                    if (locked != null)
                    {
                        atLeastOneCheckMade = true;
                        if (locked.Value == true)
                        {
                            // Stops at the first locked tooth without checking the rest.
                            return true;
                        }
                    }
                }
                if (atLeastOneCheckMade == true)
                {
                    return false;
                }
            }
            return null;
        }       

        /// <summary>See if ToothLibrary is locked.</summary>
        /// <param name="preset">The preset.</param>
        /// <returns>Nullable&lt;System.Boolean&gt;.</returns>
        public static bool? IsToothLibraryLocked(ProstheticToothPreset preset)
        {
            // Combines the available tooth sets the same way; preset.Teeth is only tested for null
            // here and is not iterated.
            if (preset != null && preset.Teeth != null)
            {
                var allToothSets = preset.AllToothSetsThatAreAvailable;
                if (allToothSets != null && allToothSets.Count > 0)
                {
                    bool atLeastOneCheckMade = false;
                    foreach (var set in allToothSets)
                    {
                        var locked = IsToothLibraryLocked(set);
                        if (locked != null)
                        {
                            if (locked.Value == true)
                            {
                                return true;
                            }
                            atLeastOneCheckMade = true;
                        }
                    }
                    if (atLeastOneCheckMade == true)
                    {
                        return false;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A null value means no production blank is loaded for the upper jaw.
        /// </summary>
        public DenturePresetProductionBlankAlignmentMode? SelectedDenturePresetProductionBlankAlignmentModeUpper
        {
            get { return m_SelectedDenturePresetProductionBlankAlignmentModeUpper; }
            set { m_SelectedDenturePresetProductionBlankAlignmentModeUpper = value; }
        }

        /// <summary>
        /// A null value means no production blank is loaded for the lower jaw.
        /// </summary>
        public DenturePresetProductionBlankAlignmentMode? SelectedDenturePresetProductionBlankAlignmentModeLower
        {
            get { return m_SelectedDenturePresetProductionBlankAlignmentModeLower; }
            set { m_SelectedDenturePresetProductionBlankAlignmentModeLower = value; }
        }        

        /// <summary>
        /// Removes the second molar of the chosen side, together with its antagonist, from the
        /// teeth list when its placement is ruled out. For example, left selects 37 and removes 37
        /// and the antagonist number of 37. List.Remove takes out only the first equal element and
        /// does nothing if no element is equal.
        /// </summary>
        private unsafe void RemoveSecondMolarIfRequired(
            ProstheticToothSet.PosteriorSet posteriorToothSet,
            CPlane* occlusalPlane,
            CPlane* finalSetupLineLower,
            Vec3 firstPremolarPositionLower,
            Vec3 stopLine, /* premolar direcion */
            List<ProstheticToothSet.Tooth> teeth,
            bool true_is_left_false_is_right,
            PlacementOfSecondMolar placementOfSecondMolar)
        {
            var posteriorToothNumberMolar1 = (true_is_left_false_is_right == true) ? 37 : 47;
            // This Tooth is built only to get the antagonist tooth number.
            var posteriorToothNumberMolar2 = new Tooth(posteriorToothNumberMolar1);
            var posteriorToothNumberMolar2InAntagonistJaw = posteriorToothNumberMolar2.ToothNumberInAntagonistJaw;
            bool? molarPlacementPossible = null;
            // Only this mode runs the geometric test. Always and Never give fixed answers, and any
            // other mode leaves null, which removes the molars.
            if (placementOfSecondMolar == PlacementOfSecondMolar.FromSignalizationDependsOnTwinTooth)
            {
                molarPlacementPossible = this.Is2ndMolarPlacementPossible(posteriorToothSet, occlusalPlane, finalSetupLineLower, firstPremolarPositionLower, stopLine, true_is_left_false_is_right);
            }
            else if (placementOfSecondMolar == PlacementOfSecondMolar.Always)
            {
                molarPlacementPossible = true;
            }
            else if (placementOfSecondMolar == PlacementOfSecondMolar.Never)
            {
                molarPlacementPossible = false;
            }
            if (molarPlacementPossible == null || molarPlacementPossible.Value == false)
            {
                teeth.Remove(new ProstheticToothSet.Tooth(posteriorToothNumberMolar1));
                teeth.Remove(new ProstheticToothSet.Tooth(posteriorToothNumberMolar2InAntagonistJaw));
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true only when bridge teeth lie on both sides of the tooth number. Each walk
        /// starts at the neighbor, not at the tooth itself, and stops at the first bridge tooth or
        /// the first invalid number. A tooth at either end of the bridge has bridge teeth on one
        /// side only, so it gives false, and an empty list also gives false.
        /// </summary>
        private bool IsToothABridgeElement(int toothNumber, List<int> teethInBridge)
        {
            var anteriorToothNumberInBridge = false;
            var tnAnterior = Tooth.TOOTH_NUMBER_PREV(toothNumber);             // DevSkim: ignore DS138817
            if (Tooth.VALID_TOOTH_NUMBER(tnAnterior))                          // DevSkim: ignore DS138817
            {
                while (true)                         // DevSkim: ignore DS138817
                {
                    if (teethInBridge.Contains(tnAnterior))
                    {
                        anteriorToothNumberInBridge = true;
                        break;
                    }
                    // The anterior walk continues through non-bridge numbers, so a gap between the
                    // tooth and a bridge tooth does not stop the search.
                    tnAnterior = Tooth.TOOTH_NUMBER_PREV(tnAnterior);         // DevSkim: ignore DS138817
                    if (!Tooth.VALID_TOOTH_NUMBER(tnAnterior))                // DevSkim: ignore DS138817
                    {
                        break;
                    }
                }
            }
            var posteriorToothNumberInBridge = false;
            var tnPosterior = Tooth.TOOTH_NUMBER_NEXT(toothNumber);            // DevSkim: ignore DS138817
            if (Tooth.VALID_TOOTH_NUMBER(tnPosterior))                         // DevSkim: ignore DS138817
            {
                while (true)
                {
                    if (teethInBridge.Contains(tnPosterior))
                    {
                        posteriorToothNumberInBridge = true;
                        break;
                    }
                    // The posterior walk mirrors the anterior one, using TOOTH_NUMBER_NEXT.
                    tnPosterior = Tooth.TOOTH_NUMBER_NEXT(tnPosterior);       // DevSkim: ignore DS138817
                    if (!Tooth.VALID_TOOTH_NUMBER(tnPosterior))
                    {
                        break;
                    }
                }
            }
            GC.KeepAlive(this);
            // Both sides must be found; a match on only one side gives false.
            return (anteriorToothNumberInBridge && posteriorToothNumberInBridge);
        }

    }
}
