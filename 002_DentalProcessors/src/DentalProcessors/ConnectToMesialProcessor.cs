/*
 * Finds a tooth's mesial neighbour, checks that the two are not already joined by a connector, and
 * passes the pair to the base connector logic to decide applicability and build the connection.
 * GetNeighbor is the only place that picks the neighbour, so a subclass that overrides it reuses
 * everything else unchanged. Before the action runs, PrepareAction may offer to remove merged
 * parts from all applicable teeth and show again the parts they covered. It then checks the
 * insertion direction of the bridges that result. Declining either step returns without calling
 * the base preparation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	/// <summary>
	/// Processor for connecting a tooth to its mesial neighbor via connectors.
	/// </summary>
	public class ConnectToMesialProcessor : ConnectorProcessor
	{
		/// <summary>
		/// Initializes a new instance of the ConnectToMesialProcessor class.
		/// </summary>
		public ConnectToMesialProcessor()
		{
			ControlTypeName = null;
			OverrideConnectorPresets = true;
			MultithreadAction = false;
		}

		/// <summary>
		/// Retrieves teeth applicable for connecting based on try teeth.
		/// </summary>
		/// <param name="tryTeeth">List of teeth to try for connecting.</param>
		/// <param name="priority">Reference to the priority value.</param>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// Only the first try tooth is paired with a neighbour, and an empty list yields no
			// applicable teeth.
			if (tryTeeth.Count < 1)
				return new List<Tooth>();
			List<Tooth> resultWithMesialNeighbor = new List<Tooth>(tryTeeth);
			Tooth mesialNeighbor = GetNeighbor(tryTeeth[0]);
			if (mesialNeighbor == null)
				return new List<Tooth>();
			// If the tooth and its neighbour already share a connector, they are treated as joined
			// and nothing is applicable.
			if (GetCommonConnector(tryTeeth[0], mesialNeighbor) != null)
				return new List<Tooth>();
			resultWithMesialNeighbor.Add(mesialNeighbor);
			// The base check sees the try teeth plus the neighbour; for example, tooth A with
			// mesial neighbour B gives [A, B].
			List<Tooth> applicaleTeethWithMesialNeighbor = base.GetApplicableTeeth(resultWithMesialNeighbor, ref priority);
			// Priority is reset to zero after the base call, which discards whatever priority the
			// base set.
			priority = 0;
			return applicaleTeethWithMesialNeighbor;
		}

		/// <summary>
		/// Checks if processor is applicable for current start location information and tryTeeth
		/// </summary>
		/// <param name="tryTeeth">Tooth list to check</param>
		/// <returns>Boolean value indicating if processor is applicable</returns>
		public override bool? IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth)
		{
			// The result has three states: false means not applicable, null means undecided, and
			// true means the start location fits. Only a selection of exactly one tooth is
			// considered; any other selection returns false.
			if (tryTeeth != null && tryTeeth.Count == 1)
			{
				ToothPart tp = StartLocationInfo?.ViewerObject as ToothPart;
				if (tp != null && tp.Tooth != null)
				{
					Tooth firstTooth = tryTeeth[0];
					int priority = 0;
					List<Tooth> teethWithNeighbor = GetApplicableTeeth(tryTeeth, ref priority);
					// Exactly two teeth means that the tooth and its unconnected neighbour both
					// passed the base check.
					if (teethWithNeighbor != null && teethWithNeighbor.Count == 2)
					{
						Tooth neighbor = GetNeighbor(firstTooth);

						// this condition must be always true
						Trace.Assert(neighbor != null && ((teethWithNeighbor[0] == firstTooth && teethWithNeighbor[1] == neighbor) || (teethWithNeighbor[1] == firstTooth && teethWithNeighbor[0] == neighbor)));

						bool containsTp = false;

						// Check if StartPartInfo is a part of tryTeeth or its applicable neighbor

						foreach (Tooth tooth in tp.Teeth)
						{
							// toothpart at startlocation is applicable by neighborhood, we need no further checks
							if (ReferenceEquals(neighbor, tooth))
							{
								return false;
							}
							if (ReferenceEquals(firstTooth, tooth))
							{
								containsTp = true;
							}
						}

						if (containsTp)
						{
							// Both teeth need a part that a connector can attach to. If either
							// lacks one, the method falls through and returns null.
							ToothPart newStartPart = ConnectorPart.GetToothPartToBeConnected(firstTooth);
							ToothPart pmaNewStartPart = ConnectorPart.GetToothPartToBeConnected(neighbor);

							if (newStartPart != null && pmaNewStartPart != null)
							{
								// If the clicked part is not the part to be connected, the result
								// is true only when that part covers a single tooth and is a
								// pontic or adapted type; otherwise it is null.
								if (!ReferenceEquals(tp, newStartPart))
								{
									if (newStartPart.Teeth.Count != 1 || (!ToothPartTypeCollection.Pontics.Contains(newStartPart.PartType) && !ToothPartTypeCollection.Adapted.Contains(newStartPart.PartType)))
									{
										return null;
									}
								}
								return true;
							}
						}
					}
				}
				return null;
			}
			return false;
		}

		/// <summary>
		/// Retrieves the forbidden parts for the tooth.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection result = new ToothPartTypeCollection();
			// Merged bridges or waxups, implant prep margins and metadata parts all block this
			// processor.
			result.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(new ToothPartTypeCollection(ToothPartType.ImplantPrepMargin, ToothPartType.Metadata)));
			return result;
		}

		/// <summary>
		/// Prepares the action and removes merged parts if necessary.
		/// </summary>
		public override void PrepareAction()
		{
			// The question is asked at most once, at the first applicable tooth that has merged
			// parts other than abutments, because both answers leave the loop.
			foreach (Tooth tooth in ApplicableTeeth)
			{
				if (tooth.GetAllPartsByType(ToothPartTypeCollection.MergedPartsExcludingAbutments).Count != 0)
				{
					if (SolverenMessageBox.Show(ConfigBase.Translation["AutoremoveMergedPartsForConnectorQuestion"], ConfigBase.Translation["MergedPartsPresent"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						// Merged parts are removed from every applicable tooth, not only from the
						// tooth that triggered the question.
						foreach (Tooth tooth2 in ApplicableTeeth)
						{
							List<ToothPart> mergedParts = tooth2.GetAllPartsByType(ToothPartTypeCollection.MergedPartsExcludingAbutments);

							foreach (ToothPart toothPart in mergedParts)
							{
								List<Tooth> mergedPartTeeth = toothPart.Teeth;

								foreach (Tooth tooth3 in mergedPartTeeth)
								{
									ToothPartTypeCollection partTypes = ToothPartTypeCollection.ConnectingParts;

									partTypes.AddRange(ToothPartTypeCollection.ConnectingParts);
									partTypes.Add(ToothPartType.Margin);
									partTypes.Add(ToothPartType.ImplantPrepHole);
									partTypes.Add(ToothPartType.Prep);
									partTypes.Add(ToothPartType.ImplantPrep);
									foreach (ToothPart connectorPart in tooth3.GetAllPartsByType(partTypes))
									{
										connectorPart.Visible = true;
									}

									// Reduced parts are shown again when the tooth has any;
									// otherwise its anatomic parts are shown instead.
									List<ToothPart> reductionPartList = tooth3.GetAllPartsByType(ToothPartTypeCollection.ReducedParts);
									if (reductionPartList.Count > 0)
									{
										foreach (ToothPart reducedPart in reductionPartList)
										{
											reducedPart.Visible = true;
										}
									}
									else
									{
										foreach (ToothPart residualPart in tooth3.GetAllPartsByType(ToothPartTypeCollection.AnatomicParts))
										{
											residualPart.Visible = true;
										}
									}
								}

								// A merged part is removed only after the parts of every tooth it
								// spans have been made visible.
								toothPart.RemovePart();
							}
						}
						break;
					}
					else
					{
						// Declining the removal ends the whole action without calling the base
						// preparation.
						return;
					}
				}
			}

			ToothList returnToothList = new ToothList();

			// All bridges found among the applicable teeth are joined into one list and checked as
			// a single jaw entry. If the check fails, the base preparation is skipped.
			foreach (ToothList finalConnectorToothList in ToothSorter.FindBridges(ApplicableTeeth))
			{
				returnToothList.AddRange(finalConnectorToothList);
			}
			List<ToothList> jawToothList = new List<ToothList>();
			jawToothList.Add(returnToothList);
			if (!ConnectorProcessor.CheckBridgeInsertionDirectionForMillingAndShowError(jawToothList))
			{
				return;
			}

			base.PrepareAction();
		}

		/// <summary>
		/// Retrieves the neighbor tooth for the specified tooth.
		/// </summary>
		/// <param name="t">The tooth for which to retrieve the neighbor.</param>
		protected virtual Tooth GetNeighbor(Tooth t)
		{
			// Only the neighbour lookup here fixes the mesial direction; overriding this method is
			// enough to connect the other way.
			Tooth returnNeighbor = t.MesialNeighbor;
			return returnNeighbor;
		}
	}
}
