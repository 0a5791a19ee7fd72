using JawModeling;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	/// <summary>
	/// A processor that places prosthetic teeth in a way that avoids
	/// intersections between teeth.
	/// </summary>
	public partial class ProstheticToothPlacementProcessor : IProcessor
	{
		private void IntersectionFreeToothPlacementUsingJawModellingChain(List <Tooth> chainTeeth, int fixedTeethBitmask)
		{
			if (chainTeeth != null)
			{
				// Create the jaw chain to use
				ProsthesisJawChain chain = new JawModeling.ProsthesisJawChain();
				List<FeatureToothPart> ftpList = new List<FeatureToothPart>();

				foreach (Tooth tooth2 in chainTeeth)
				{
					ToothPart tooth = tooth2[ToothPartType.ToothCrown];
					// Check whether CorrectPlacementProcessorMarkToothRoot is on, and if it is
					// mark the part of the tooth below the cervical line
					if (DentalData.Config.ApplicationSettings.CorrectPlacementProcessorMarkToothRoot == true)
					{
						// When the setting is enabled, the part below the cervical line is marked
						// before the feature points are built. A failure is only reported, and the
						// tooth is still added to the chain.
						if (LoadToothmodelProcessor.Mark_ToothBelowCervical(tooth,
							2048,
							int.MinValue, true) == false)
						{
							ErrorReporting.AddSessionEvent(ConfigBase.Translation.StringFormat("CorrectPlacementProcessorControlNew.MarkTeethRootsProblem.Text",
								new object[] { tooth.ToothNumberStringForDisplay }));
						}
					}

					// Every crown gets center, occlusal and buccal feature points. The chain uses
					// them to keep the teeth in contact.
					FeatureToothPart ftp1 = new FeatureToothPart(tooth, true);
					ftp1.InitCenterFeaturePoints();
					ftp1.InitOcclusalFeaturePoints();
					ftp1.InitBuccalFeaturePoints();
					ftpList.Add(ftp1);
				}

				// The teeth are kept touching each other and no interactive chain controls are
				// shown, because the placement runs automatically.
				chain.KeepChainTeethInContact = true;
				chain.ChainControlsMustBeShown = false;
				chain.InitChain(ftpList);

				if (chain.FTPsInChain != null)
				{
					foreach (FeatureToothPart ftp in chain.FTPsInChain)
					{
						// Bit i of fixedTeethBitmask pins the i-th tooth of the chain, in chain
						// order. Example: a mask of 5 (binary 101) fixes the first and third teeth
						// and leaves the second free. Positions past the width of an int can never
						// be fixed this way.
						ftp.IsFixed = ((((1 << chain.FTPsInChain.IndexOf(ftp)) & fixedTeethBitmask) > 0) ? true : false);
					}

					chain.ChainActive = true;

					foreach (Tooth tooth in chainTeeth)
					{
						ToothPart tooth2 = tooth[ToothPartType.ToothCrown];
						if (tooth2 != null)
						{
							Matrix4? lastFTPTransformationMatrix =
								tooth2.GetMeshData_Matrix4("ProstheticToothPlacement_FirstGuess");
							
							if (lastFTPTransformationMatrix.HasValue)
							{						
								// Undo the stored first guess transformation of the tooth
								Matrix4 tempMat = tooth2.MatrixToWorld;
								Matrix4 tempDeltaMat = lastFTPTransformationMatrix.GetValueOrDefault(Matrix4.Identity);
								// The stored first-guess delta is inverted. Multiplying the current
								// matrix by the inverse strips the first-guess offset before the
								// chain does its own placement.
								Matrix4 combinedMat = tempDeltaMat;
								Matrix4 backupMat = combinedMat.Inverse();
								Matrix4 newMat = tooth2.MatrixToWorld * backupMat;
								tooth2.MatrixToWorld = newMat;

								// Restore MesialDirection without scaling
								Vec3? inputMesialDirection = tooth2.GetMeshData_Direction("MesialDirection", true);
								// The directions are read back from mesh data and the stored
								// unscaled directions win over axes recomputed from the
								// transformed matrix. If a direction is missing, .Value throws.
								tooth2.AxisMesial = inputMesialDirection.Value;

								// Restore OcclusalDirection without scaling
								Vec3? inputOcclusalDirection = tooth2.GetMeshData_Direction("OcclusalDirection", true);
								tooth2.AxisOcclusal = inputOcclusalDirection.Value;
								
								// The first-guess matrix is cleared so a later run cannot undo the
								// same offset a second time.
								tooth2.SetMeshData_Matrix4("ProstheticToothPlacement_FirstGuess", null);
								// A tooth may only end up scaled if its mesh file format allows
								// scaling.
								System.Diagnostics.Trace.Assert((ProstheticToothSet.IsProstheticToothScaled(tooth2) == false) ||
									(ProstheticToothSet.IsProstheticToothScalingAllowedByMeshFileFormat(tooth2) == true));
							}
						}
					}

					// The chain is reset before its feature tooth parts are disposed. The parts
					// are disposed here because the chain itself does not release them.
					chain.ResetChain();

					// JawLib internal ftps get disposed
		            if (chain.FTPsInChain != null)
		            {
		                foreach (FeatureToothPart ftp in chain.FTPsInChain)
		                {
							ftp?.Dispose();
		                }
		            }

					chain.Dispose();
					
					// Just make sure that we REALLy restore the ObjectChainLocks !!
					foreach (Tooth tooth in chainTeeth)
					{
						ToothPart tooth2 = tooth[ToothPartType.ToothCrown];
						if (tooth2 != null)
						{
							// The chain lock is cleared on every crown, even when disposing the
							// chain has already released it, so that no tooth stays locked after
							// this method.
							tooth2.SetMeshData_Int("ChainLockedToothPart", null);
						}
					}

					// We need to recreate the axis after our modifications
					foreach (Tooth tooth in chainTeeth)
					{
						ToothPart tooth2 = tooth[ToothPartType.ToothCrown];
						if (tooth2 != null)
						{
							// Restore MesialDirection without scaling
							Vec3? inputMesialDirection = tooth2.GetMeshData_Direction("MesialDirection", true);
							// The axes are rebuilt from the stored directions a second time,
							// because resetting and disposing the chain may have changed them.
							tooth2.AxisMesial = inputMesialDirection.Value;

							// Restore OcclusalDirection without scaling
							Vec3? inputOcclusalDirection = tooth2.GetMeshData_Direction("OcclusalDirection", true);
							tooth2.AxisOcclusal = inputOcclusalDirection.Value;
						}
					}

					// The processor is kept alive until this point, so it cannot be finalized
					// while the calls above are still using its state.
					System.GC.KeepAlive(this);
				}
			}
		}


		/// <summary>
		/// Searches for the given set of anterior teeth the most distal tooth that is still anterior.
		/// </summary>
		/// <param name="anteriorToothSet"></param>
		/// <param name="reftOrRight"></param>
		/// <returns></returns>
		private ToothPart FindMostDistalAnteriorTooth(ProstheticToothSet anteriorToothSet, bool reftOrRight)
		{
			if (GetJaw() != null && anteriorToothSet != null)
			{
				if (anteriorToothSet.Teeth != null && anteriorToothSet.Teeth.Count > 0)
				{
					ProstheticToothSet.Tooth maxTooth = null;
					int quadrant;
					foreach (ProstheticToothSet.Tooth currTooth in anteriorToothSet.Teeth)
					{
						// With reftOrRight true, the first tooth in quadrant 1 or 4 is taken.
						// Otherwise the first tooth in quadrant 2 or 3 is taken. Only the first
						// match in set order is used.
						quadrant = Tooth.GetQuadrant(currTooth.Number);
						if ((reftOrRight == true) && ((quadrant == 1) || (quadrant == 4)))
						{
							maxTooth = currTooth;
							break;
						}
						else if ((reftOrRight == false) && (quadrant != 1) && (quadrant != 4))
						{
							maxTooth = currTooth;
							break;
						}
					}

					if (maxTooth != null)
					{
						Tooth tooth = GetJaw()[maxTooth.Number];
						if (tooth != null)
						{
							if (tooth.DistalNeighbor != null)
							{
								// The walk goes distally from that tooth until the next distal
								// neighbor is a premolar or molar, or until the teeth run out. The
								// result is the last anterior tooth on that side.
								while (tooth.DistalNeighbor.ToothNumberIsMolarOrPremolar == false)
								{
									tooth = tooth.DistalNeighbor;
									if (tooth.DistalNeighbor == null)
									{
										break;
									}
								}
							}
                            // This returns null when the reached tooth has no crown.
                            var rv = tooth[ToothPartType.ToothCrown];
                            System.GC.KeepAlive(this);
                            return rv;
						}
					}
				}
			}
            System.GC.KeepAlive(this);
            return null;
		}

		/// <summary>
		/// Returns the first distal tooth part that has the same part type as the given tooth part.
		/// </summary>
		/// <param name="toothPart"></param>
		/// <returns>The part of the first distal tooth that has a part of the same type as toothPart, or null.</returns>
		private ToothPart FindDistalNeighborOfSameType(ToothPart toothPart)
		{
			if (toothPart == null)
			{
				return null;
			}

			Tooth tempTooth;
			ToothPart distalNeighbor = null;			

			tempTooth = toothPart.Tooth;
			// Walk over all distal teeth. The first tooth that has a part of the same type as the input toothpart will be returned.
			if (tempTooth != null)
			{
				// The walk stops at the first distal tooth that carries a part of the same type.
				// If no tooth does, the result is null.
				while ((tempTooth.DistalNeighbor != null) && (distalNeighbor == null))
				{
					tempTooth = tempTooth.DistalNeighbor;
					distalNeighbor = tempTooth[toothPart.PartType];
					if (tempTooth == null)
					{
						break;
					}
				}
			}
            System.GC.KeepAlive(this);
            return distalNeighbor;
		}

		/// <summary>
		/// Returns the tooth bearing the requested tooth number, either an existing one, a restored one
		/// out of the undo backup or the jaw's removed teeth storage, or a newly created one.
		/// </summary>
		/// <param name="toothNumber"></param>
		/// <param name="out_WasRestored"></param>
		private Tooth GetRestoreOrCreateToothByNumber(int toothNumber, ref bool out_WasRestored, ref bool out_WasCreated, ref bool out_WasRestoredWithTrustableConnectorFlags)
		{
			Tooth rv;
			Jaw jaw = GetJaw();
			if (jaw == null)
			{
				return null;
			}
			// On a null jaw the flags are left as the caller passed them.
			out_WasRestored = false; out_WasCreated = false; out_WasRestoredWithTrustableConnectorFlags = false;

			// The lookup order is: the existing tooth, then a tooth listed in one of the jaw's
			// parts, then the undo backup, then the removed-teeth storage, and last a newly
			// created tooth.
			rv = jaw[toothNumber];
			if (rv == null)
			{
				// It could be present in one of the jaw's parts
				foreach (ToothPart jpp in jaw.AllParts)
				{
					foreach (Tooth testTooth in jpp.Teeth)
					{
						if (testTooth.ToothNumber == toothNumber)
						{
							// Found it!
							out_WasRestored = true;
                            System.GC.KeepAlive(this);
                            return testTooth;
						}
					}
				}
				// Or it might lay in the last backup
				if (UndoActionBackup != null)
				{
					rv = UndoActionBackup.GetExistingBackupToothForNumber(toothNumber);
					out_WasRestored = rv != null;

					if (rv != null)
					{
						// Connector flags count as trustable only when both the current and the
						// project reconstruction type are ConnectorPreferred.
						if ((rv.ReconstructionType == ReconstructionType.ConnectorPreferred) && (rv.DentalProjectReconstructionType.HasValue) && (rv.DentalProjectReconstructionType.Value == ReconstructionType.ConnectorPreferred))
						{
							out_WasRestoredWithTrustableConnectorFlags = true;
						}
					}
				}

				// Or it might lay in the jaws removed teeth storage
				// Stored teeth with a reconstruction type other than ConnectorPreferred are not reused
				if (rv == null)
				{
					rv = jaw.RemovedToothStorageGet(toothNumber, true);
					if (rv != null)
					{
						if (rv.ReconstructionType == ReconstructionType.ConnectorPreferred)
						{
							ErrorReporting.AddSessionEvent("ProstheticToothPlacementRestoredToothFromJawStorage(ToothNumber=" + rv.ToothNumber + ")");
							out_WasRestored = true;
							if ((rv.ReconstructionType == ReconstructionType.ConnectorPreferred) && (rv.DentalProjectReconstructionType.HasValue) && (rv.DentalProjectReconstructionType.Value == ReconstructionType.ConnectorPreferred))
							{
								out_WasRestoredWithTrustableConnectorFlags = true;
							}
						}
						else
						{
							// A stored tooth of another type is logged and dropped, so a new tooth
							// is created instead.
							ErrorReporting.AddSessionEvent("ProstheticToothPlacementRestoredToothFromJawStorageWithWrongReconstructionType(ToothNumber=" + rv.ToothNumber + ")");
							rv = null;
						}
					}
				}

				// Or it needs to be generated new
				if (rv == null)
				{
					rv = jaw.GetOrCreateByNumber(toothNumber);
					out_WasCreated = rv != null;
				}
			}
            System.GC.KeepAlive(this);
            return rv;
		}

		/// <summary>
		/// Adds teeth in the include teeth List by type ReconstructionType.ConnectorPreferred if not existing, including adding parts,
		/// adjusting the neighbor connection properties of restored or created teeth.
		/// 
		/// Removes teeth in the exclude teeth list.
		/// </summary>
		/// <param name="jaw"></param>
		/// <param name="includeTeeth"></param>
		/// <param name="excludeTeeth"></param>
		/// <param name="out_addedTeeth">Used to make undo actions possible</param>
		/// <param name="out_changedReconstructionType">Used to make undo actions possible. Will receive teeth whose reconstruction type was changed</param>
		/// <param name="out_removedTeeth">Used to make undo actions possible. Will receive Teeth that were removed</param>
		/// <param name="out_addedParts">Used to make undo actions possible. Will receive parts that were added to teeth</param>
		/// <param name="out_removedParts">Used to make undo actions possible. Will receive the parts that were removed from teeth</param>
		/// <param name="out_changedReconstructionTypeRequiringConstructionParamCopying">Will receive teeth whose construction params need to be copied by the caller; if null they are copied right away</param>
		private void AddMissingAndRemoveSuperfluousTeethFromJaw(Jaw jaw, List<int> includeTeeth, List<int> excludeTeeth, List<Tooth> out_addedTeeth, List<Tooth> out_changedReconstructionType, List<Tooth> out_removedTeeth, Dictionary<Tooth, List<ToothPart>> out_addedParts, Dictionary<Tooth, List<ToothPart>> out_removedParts, List<Tooth> out_changedReconstructionTypeRequiringConstructionParamCopying)
		{
			Tooth tooth, locTooth, rmTooth;
			ToothPartType[] rmPartTypes;
			ToothPartTypeCollection rmPartTypeCollection;
			List<Tooth> teethRestoredFromOlderVersionStorage = new List<Tooth>();

			// Remember whether any connector tooth of the upper or the lower jaw connects to its mesial neighbor
			bool anyAnteriorJawArchTeethMesialNeighbor = false;
			bool anyPosteriorJawArchTeethMesialNeighbor = false;

			if (includeTeeth != null)
			{
	            // The connector flags of existing upper and lower connectors are gathered before
	            // any tooth is added. This way, newly added teeth do not influence the flag given
	            // to themselves. Upper teeth set the "posterior" flag and lower teeth set the
	            // "anterior" one.
	            foreach (Tooth connectorTooth in jaw.AllTeethOfType(ReconstructionType.ConnectorPreferred))
	            {
					if (connectorTooth.ConnectToMesialNeighbor == true)
					{
						if ((bool)connectorTooth.IsUpper)
							anyPosteriorJawArchTeethMesialNeighbor = true;
						else
							anyAnteriorJawArchTeethMesialNeighbor = true;
					}
				}

				foreach (int currTooth in includeTeeth)
				{
					bool wasRestored = false;
					bool wasRestoredWithTrustableConnectorFlags = false;
					bool wasCreated = false;
					tooth = GetRestoreOrCreateToothByNumber(currTooth, ref wasRestored, ref wasCreated, ref wasRestoredWithTrustableConnectorFlags);

					if (tooth != null)
					{
						if (wasRestored || wasCreated)
						{
							// Only teeth without trustable connector flags get their neighbor connections adjusted
							if (!wasRestoredWithTrustableConnectorFlags)
						    {
							    teethRestoredFromOlderVersionStorage.Add(tooth);
							}
							
							if ((wasRestored == true) || (wasCreated == true))
							{
								if (out_addedTeeth != null)
								{
									out_addedTeeth.Add(tooth);
								}

								if (wasRestored == true)
								{
									if (jaw[currTooth] == null)
									{
										jaw.AddTooth(tooth);
									}
								}
							}
						}

						// ReconstructionType must be changed after restore
						if (tooth.ReconstructionType != ReconstructionType.ConnectorPreferred)
						{
							// A restored tooth may keep its old type, so every included tooth is
							// forced to ConnectorPreferred. Its construction params are copied
							// right away only if the caller does not want to do the copying
							// itself.
							tooth.ReconstructionType = ReconstructionType.ConnectorPreferred;
							if (out_changedReconstructionType != null)
							{
								out_changedReconstructionType.Add(tooth);
							}
							if (out_changedReconstructionTypeRequiringConstructionParamCopying == null)
							{
								CopyAllConstructionParamsFromNeighboringExistingTooth(tooth, null);
							}
							else
							{
								out_changedReconstructionTypeRequiringConstructionParamCopying.Add(tooth);
							}
						}

						// Also adding the parts
						foreach (ToothPart jawPart in jaw.AllPartsOfTypes(new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.EmptySpace, ToothPartType.Gingiva, ToothPartType.Implantat, ToothPartType.PonticBase , ToothPartType.ToothRoot })))
						{
							// Parts that belong to the other jaw are skipped. A part with no
							// IsUpper value is shared by both jaws.
							if (jawPart.IsUpper.HasValue && (jawPart.IsUpper.Value != tooth.IsUpper.Value))
							{
								continue;
							}

							if (jawPart.Teeth.Contains(tooth) == false)
							{
								// An EmptySpace part is not attached to a pontic tooth.
								if ((jawPart.PartType != ToothPartType.EmptySpace) || (tooth.ReconstructionType != ReconstructionType.Pontic))
								{
									if (out_addedParts != null)
									{
										if (out_addedParts.ContainsKey(tooth) == false)
										{
											out_addedParts[tooth] = new System.Collections.Generic.List<ToothPart>();
										}

										out_addedParts[tooth].Add(jawPart);
									}
									tooth.AddPart(jawPart);
								}
							}
						}
					}
				}

				foreach (Tooth modifiedToothByType in teethRestoredFromOlderVersionStorage)
				{
                    // A restored or created tooth that lacks trustable flags takes over the
                    // connection state of its jaw. Its distal connection is only set when a distal
                    // neighbor exists.
                    bool hasFlagAttached = ((bool)modifiedToothByType.IsUpper) ? anyPosteriorJawArchTeethMesialNeighbor : anyAnteriorJawArchTeethMesialNeighbor;
                    if (modifiedToothByType.ConnectToMesialNeighbor != hasFlagAttached)
					{
						System.Diagnostics.Trace.WriteLine("ConnectToMesialNeighbor=" + hasFlagAttached + " for tooth " + modifiedToothByType.ToothNumber);
						modifiedToothByType.ConnectToMesialNeighbor = hasFlagAttached;
					}
					if (modifiedToothByType.DistalNeighbor != null)
					{
						if (modifiedToothByType.ConnectToDistalNeighbor != hasFlagAttached)
						{
							System.Diagnostics.Trace.WriteLine("ConnectToDistalNeighbor=" + hasFlagAttached + " for tooth " + modifiedToothByType.ToothNumber);
							modifiedToothByType.ConnectToDistalNeighbor = hasFlagAttached;
						}
					}
				}
			}

			if (excludeTeeth != null)
			{
				foreach (int toothNumber in excludeTeeth)
				{
					// An excluded tooth that lies inside a bridge of included teeth becomes a
					// pontic. It loses its crown, empty-space, implant, pontic-base and root parts
					// and keeps only the rest, such as the gingiva.
					if ((includeTeeth != null) && IsToothABridgeElement(toothNumber, includeTeeth))
					{
						locTooth = jaw.GetOrCreateByNumber(toothNumber);
						if (locTooth.ReconstructionType != ReconstructionType.Pontic)
						{
							locTooth.ReconstructionType = ReconstructionType.Pontic;
							if (out_changedReconstructionType != null)
							{
								out_changedReconstructionType.Add(locTooth);
							}
						}

						// Remove the parts a bridge element must not have
						rmPartTypes = new ToothPartType[] { ToothPartType.ToothCrown, ToothPartType.EmptySpace, ToothPartType.Implantat, ToothPartType.PonticBase, ToothPartType.ToothRoot };
						rmPartTypeCollection = new ToothPartTypeCollection(rmPartTypes);

						if (out_removedParts != null)
						{
							if (out_removedParts.ContainsKey(locTooth) == false)
							{
								out_removedParts[locTooth] = new List<ToothPart>();
							}
							// The removed parts are recorded before the removal so that undo can
							// put them back.
							out_removedParts[locTooth].AddRange(locTooth.GetAllPartsByType(rmPartTypeCollection));
						}

						locTooth.RemovePartByType(rmPartTypeCollection);
					}
					else
					{
						// Tooth is not a bridge element of includeTeeth, so remove it
						rmTooth = jaw[toothNumber];
						if (rmTooth != null)
						{
							if (out_removedTeeth != null)
							{
								out_removedTeeth.Add(rmTooth);
							}

							jaw.RemoveTooth(rmTooth);

                            // Only teeth whose current and project types are both
                            // ConnectorPreferred are stored for later reuse. This matches the
                            // restore rule used in GetRestoreOrCreateToothByNumber.
                            if ((rmTooth.ReconstructionType == ReconstructionType.ConnectorPreferred) &&
                                (rmTooth.DentalProjectReconstructionType.HasValue) &&
                                (rmTooth.DentalProjectReconstructionType.Value == ReconstructionType.ConnectorPreferred))
							{
								jaw.RemovedToothStorageAdd(rmTooth, false);
							}
                        }
					}
				}
			}
            System.GC.KeepAlive(this);
        }

		/// <summary>
		/// Copies all construction params made available by GetConstructionParam() and SetConstructionParam(), the 
		/// material and color properties
		/// </summary>
		/// <param name="from"></param>
		/// <param name="to"></param>
		private void CopyAllConstructionParamsFromTooth(Tooth from, Tooth to)
		{
			ErrorReporting.AddSessionEvent("ProstheticToothPlacementCopyAllConstructionParamsFromTooth(" +
										   "From=" + from.ToothNumberForDisplay +
										   ", To=" + to.ToothNumberForDisplay +
										   ")");

			foreach (ConstructionParam param in from.ConstructionParameters.Keys)
			{
				double? value1 = from.GetConstructionParam(param, false);
				to.SetConstructionParam(param, value1);

				double value;
				value = from.GetConstructionParamMaximumOrNaN(param);
				// A NaN value means no limit is set, so the target keeps its own limit.
				if (!double.IsNaN(value))
				{
					double? value2 = value;
					to.SetConstructionParamMaximum(param, value2);
				}

				value = from.GetConstructionParamMinimumOrNaN(param);
				if (!double.IsNaN(value))
				{
					double? value3 = value;
					to.SetConstructionParamMinimum(param, value3);
				}
			}

			to.Material = from.Material;
			to.MaterialName = from.MaterialName;

			to.MaterialProstheticGingiva = from.MaterialProstheticGingiva;
			to.MaterialNameProstheticGingiva = from.MaterialNameProstheticGingiva;
			to.MaterialProstheticMonoblock = from.MaterialProstheticMonoblock;
			to.MaterialNameProstheticMonoblock = from.MaterialNameProstheticMonoblock;
			to.MaterialProstheticTooth = from.MaterialProstheticTooth;
			to.MaterialNameProstheticTooth = from.MaterialNameProstheticTooth;
			to.MaterialProstheticBaseWithTeeth = from.MaterialProstheticBaseWithTeeth;
			to.MaterialNameProstheticBaseWithTeeth = from.MaterialNameProstheticBaseWithTeeth;

			foreach (string property in from.ToothColorsByKeywords.Keys)
			{
				// Plain colors are copied first and selection colors second, each with its own
				// flag.
				to.SetToothColorByKeyword(property, from.ToothColorsByKeywords[property], false);
			}

			foreach (string property in from.ToothColorsByKeywordsSelection.Keys)
			{
				to.SetToothColorByKeyword(property, from.ToothColorsByKeywordsSelection[property], true);
			}

            to.ToothColor = from.ToothColor;
            to.ToothColorSelection = from.ToothColorSelection;
            to.RenderEffectMaterialName = from.RenderEffectMaterialName;
            System.GC.KeepAlive(this);
        }

		/// <summary>
		/// Needs to be called after the toothToReceiveParameters has been setup.
		/// Returns the nearest trustable connector tooth to copy the parameters from.
		/// </summary>
		/// <param name="toothToReceiveParameters"></param>
		/// <param name="restrictToTheseInputTeeth"></param>
		/// <param name="preferMesialToothIfDistanceEqual"></param>
		/// <returns></returns>
		private Tooth FindTrustableNeighborToothToCopyParamsFromAfterRestoreOrCreateTooth(Tooth toothToReceiveParameters,
			List<Tooth> restrictToTheseInputTeeth,
			List<Tooth> ignoreTheseTeethAsInputList,
			bool preferMesialToothIfDistanceEqual)
		{
            if (toothToReceiveParameters == null)
            {
                return null;
            }

			Jaw jaw = GetJaw();			
			
			// Make sure we do not return the currently adjusted tooth
			if (ignoreTheseTeethAsInputList == null)
			{
				ignoreTheseTeethAsInputList = new System.Collections.Generic.List<Tooth>();
			}
			else
			{
				// The list is copied so that the caller's list is never changed by the additions
				// below.
				ignoreTheseTeethAsInputList = new List<Tooth>(ignoreTheseTeethAsInputList);
			}
			ignoreTheseTeethAsInputList.Add(toothToReceiveParameters);

			// Ignore teeth of the jaw that were no connector teeth in the backup
			if (UndoActionBackup != null)
			{
				// Jaw teeth that were not connectors in the backup, by either type, are not used
				// as a source, because their params cannot be relied on.
				foreach (Tooth testTooth in jaw.Teeth)
				{
					Tooth tmpTooth;
					tmpTooth = UndoActionBackup.GetExistingBackupToothForNumber(testTooth.ToothNumber);
					if ((tmpTooth == null) ||
						(
							(tmpTooth.ReconstructionType != ReconstructionType.ConnectorPreferred) &&
							(tmpTooth.DentalProjectReconstructionType.GetValueOrDefault() != ReconstructionType.ConnectorPreferred)
						))
					{
						if (ignoreTheseTeethAsInputList.Contains(testTooth) == false)
						{
							ignoreTheseTeethAsInputList.Add(testTooth);
						}
					}
				}
			}

			Tooth storageTestTooth = null;
			// If all teeth had to be changed to connectors only TeethRemovedBeforeBackupWasStored might provide a tooth
			foreach (Tooth removedTooth in this.TeethRemovedBeforeBackupWasStored)
			{
				if ((removedTooth.ToothNumber == toothToReceiveParameters.ToothNumber) &&
					((restrictToTheseInputTeeth == null) || (restrictToTheseInputTeeth.Contains(removedTooth) == true)) &&
					((ignoreTheseTeethAsInputList == null) || (ignoreTheseTeethAsInputList.Contains(removedTooth) == false))
				   )
				{
					storageTestTooth = removedTooth;
					break;
				}
			}
			if (storageTestTooth == null)
			{
				List<Tooth> restoredTeeth = null;
				if (restrictToTheseInputTeeth != null)
				{
					restoredTeeth = restrictToTheseInputTeeth;
				}
				else
				{
					// The same jaw is tried first. If it yields nothing, connectors of both jaws
					// are used.
					restoredTeeth = jaw.AllTeethOfTypes(ReconstructionType.ConnectorPreferred, toothToReceiveParameters.IsUpper);
					foreach (Tooth currRemoveTooth in ignoreTheseTeethAsInputList)
					{
						restoredTeeth.Remove(currRemoveTooth);
					}

					// Fallback - no connector in the same jaw, so search for connectors in both jaws
					if (restoredTeeth.Count == 0)
					{
						restoredTeeth = jaw.AllTeethOfTypes(ReconstructionType.ConnectorPreferred);
						foreach (Tooth currRemoveTooth in ignoreTheseTeethAsInputList)
						{
							restoredTeeth.Remove(currRemoveTooth);
						}
					}
				}

				if (restoredTeeth.Count == 0)
				{
					ErrorReporting.HandleException(new ToothProcessorException("FindTrustableNeighborToothToCopyParamsFromAfterRestoreOrCreateTooth could not find source tooth because no ProstheticTooth at all available"), true);
                    System.GC.KeepAlive(this);
                    return null;
				}
				
				// Replace teeth in restoredTeeth by removed teeth with the same tooth number
				foreach (Tooth testTooth in this.TeethRemovedBeforeBackupWasStored)
				{
					for (int i = 0; i < restoredTeeth.Count; i++)
					{
						if (restoredTeeth[i].ToothNumber == testTooth.ToothNumber)
						{
							restoredTeeth[i] = testTooth;
							break;
						}
					}
				}

				ToothSorter.SortTeethByDistanceToGivenToothNumberAlongJaw(restoredTeeth, toothToReceiveParameters.ToothNumber);
				if (restoredTeeth.Count == 1)
				{
					storageTestTooth = restoredTeeth[0];
				}
				else
				{
					Tooth secondNearest = restoredTeeth[1];
					Tooth nearest = restoredTeeth[0];
					int nearestDistance = nearest.PositionInQuadrant - toothToReceiveParameters.PositionInQuadrant;
					int nextNearestDistance = secondNearest.PositionInQuadrant - toothToReceiveParameters.PositionInQuadrant;
					int nearestDistanceAbsolute = (nearestDistance < 0) ? -nearestDistance : nearestDistance;
					int nextNearestDistanceAbsolute = (nextNearestDistance < 0) ? -nextNearestDistance : nextNearestDistance;
					// A tie is detected from the quadrant positions, and the tooth with the
					// smaller signed offset counts as mesial. Example: offsets of -1 and +1 tie,
					// and the -1 tooth is taken when mesial is preferred. Both teeth are compared
					// on PositionInQuadrant only, without regard to quadrant.
					if (nearestDistanceAbsolute == nextNearestDistanceAbsolute)
					{
						if (nearestDistance < nextNearestDistance)
						{
                            System.GC.KeepAlive(this);
							return (preferMesialToothIfDistanceEqual == true) ? nearest : secondNearest;
						}
                        System.GC.KeepAlive(this);
						return (preferMesialToothIfDistanceEqual == true) ? secondNearest : nearest;
					}
					else
					{
						storageTestTooth = restoredTeeth[0];
					}
				}
			}
            System.GC.KeepAlive(this);
            return storageTestTooth;
		}

		/// <summary>
		/// Copies the construction params from the nearest trustable neighboring tooth.
		/// </summary>
		/// <param name="toothToReceiveParameters"></param>
		/// <param name="ignoreTheseTeethAsInputList"></param>
		private void CopyAllConstructionParamsFromNeighboringExistingTooth(Tooth toothToReceiveParameters, List<Tooth> ignoreTheseTeethAsInputList)
		{
			if (toothToReceiveParameters != null)
			{
				Tooth copyFromTooth = FindTrustableNeighborToothToCopyParamsFromAfterRestoreOrCreateTooth(toothToReceiveParameters, null, ignoreTheseTeethAsInputList,
					!Tooth.IsMolarOrPremolar(toothToReceiveParameters.ToothNumber));

				if (copyFromTooth == null)
				{
					ErrorReporting.HandleException(new ToothProcessorException("CopyAllConstructionParamsFromNeighboringExistingTooth could not find source tooth"), true);
                    System.GC.KeepAlive(this);
                }
				else
				{
					CopyAllConstructionParamsFromTooth(copyFromTooth, toothToReceiveParameters);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				// Managed resources are released only on an explicit dispose. The base dispose
				// always runs, even when the release above throws.
				if (disposing)
				{
					DisposeManagedAndUnmanagedRessources();
				}
				else
				{
					DisposeUnmanagedRessources();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		public enum PlacementOfSecondMolar
		{
			IfPossible = 0,
			Always = 1,
			Never = 2,
			FromSignalizationDependsOnTwinTooth = 3
		}

		public enum ScalableLibraryFilter
		{
			ShowAll,
			ShowOnlyScalable,
			ShowOnlyNonScalable
		}
	}
}
