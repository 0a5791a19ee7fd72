/*
 * Offers to connect one selected tooth to its mesial neighbor, or to whichever neighbor a subclass
 * returns from GetNeighbor. It does this by adding that neighbor to the list and passing the list
 * to the base connector processor's applicability check. A tooth with no such neighbor, or one
 * that already shares a connector with it, is refused, and the reported priority is always forced
 * to zero. Before the action runs, PrepareAction offers to remove merged parts on the selected
 * teeth, and declining cancels the preparation. The bridges among the applicable teeth are then
 * checked for milling insertion direction, and only a passing check lets the base preparation run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
	public class ConnectToMesialProcessor : ConnectorProcessor
	{
		public ConnectToMesialProcessor()
		{
			this.ControlTypeName = null;
			this.OverrideConnectorPresets = true;
			this.MultithreadAction = false;
		}


		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// With no teeth there is no tooth whose neighbor could be added, so nothing applies.
			if (tryTeeth.Count < 1) {
				return new List<Tooth>();
			}

			// A copy, so adding the neighbor leaves the caller's list unchanged.
			var tryMesialTeeth = new List<Tooth>(tryTeeth);

			// Only the first tooth is used, so a try list [A] becomes [A, neighbor of A] for the
			// base check.
			var mesialTooth = this.GetNeighbor(tryTeeth[0]);
			if (mesialTooth == null) {
				return new List<Tooth>();
			}
			// A pair already joined by a connector is not offered again.
			if (ConnectorProcessor.GetCommonConnector(tryTeeth[0], mesialTooth) != null) {
				return new List<Tooth>();
			}

			tryMesialTeeth.Add(mesialTooth);
			var ret = base.GetApplicableTeeth(tryMesialTeeth, ref priority);
			// Zero is set after the base call, so it replaces whatever priority the base computed.
			priority = 0;
			return ret;
		}

		/// <summary>
		/// Returns false when the try list is not exactly one tooth, or when the start location's
		/// tooth part also covers the neighbor. Returns true when that tooth part covers the chosen
		/// tooth and is the part to be connected, or when the part to be connected is a
		/// single-tooth pontic or adapted part. Both teeth must have a part to be connected. Any
		/// other case returns null.
		/// </summary>
		public override bool? IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth)
		{
			if ((tryTeeth != null) && (tryTeeth.Count == 1)) {
				if (this.StartLocationInfo?.ViewerObject is ToothPart modelBuilderViewerToothPart
					&& modelBuilderViewerToothPart.Tooth != null) {
					var t = tryTeeth[0];

					int tmp = 0;
					var applicableTeeth = this.GetApplicableTeeth(tryTeeth, ref tmp);
					if ((applicableTeeth != null) && (applicableTeeth.Count == 2)) {
						var neighbor = this.GetNeighbor(t);
						// The applicable list must hold exactly the tooth and its neighbor, in
						// either order.
						Trace.Assert((neighbor != null)
							&& (((applicableTeeth[0] == t) && (applicableTeeth[1] == neighbor))
								|| ((applicableTeeth[1] == t) && (applicableTeeth[0] == neighbor))));

						bool flag = false;
						// Meeting the neighbor returns false at once, even if the chosen tooth was
						// already seen.
						foreach (var tooth in modelBuilderViewerToothPart.Teeth) {
							if (ReferenceEquals(neighbor, tooth)) {
								return false;
							}
							if (ReferenceEquals(t, tooth)) {
								flag = true;
							}
						}

						if (flag) {
							var toothPartToBeConnected = ConnectorPart.GetToothPartToBeConnected(t);
							var toothPartToBeConnectedNeighbor = ConnectorPart.GetToothPartToBeConnected(neighbor);
							if (((toothPartToBeConnected != null) && (toothPartToBeConnectedNeighbor != null)) && (ReferenceEquals(modelBuilderViewerToothPart, toothPartToBeConnected) || ((toothPartToBeConnected.Teeth.Count == 1) && (ToothPartTypeCollection.Pontics.Contains(toothPartToBeConnected.PartType) || ToothPartTypeCollection.Adapted.Contains(toothPartToBeConnected.PartType))))) {
								return true;
							}
						}
					}
				}
				// Null leaves the decision open when one tooth is tried but the checks above do
				// not settle it.
				return null;
			}
			return false;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			var currentlyForbidden = new ToothPartTypeCollection();
			currentlyForbidden.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(new ToothPartTypeCollection(ToothPartType.MergedBridge, ToothPartType.MergedAnatomicWaxup)));
			return currentlyForbidden;
		}

		public override void PrepareAction()
		{
			// Set when any applicable tooth list holds a merged part other than an abutment.
			bool showMergedPartsPresent = false;
			foreach (var toothList in this.ApplicableTeeth) {
				if (toothList.GetAllPartsByType(ToothPartTypeCollection.MergedPartsExcludingAbutments).Count > 0) {
					showMergedPartsPresent = true;
				}
			}
			if (showMergedPartsPresent) {
				var title = ConfigBase.Translation["MergedPartsPresent"];
				var question =
					ConfigBase.Translation[
						"AutoremoveMergedPartsForConnectorQuestion"];
				var result = SolverenMessageBox.Show(question,
					title, MessageBoxButton.YesNo, MessageBoxImage.Question);

				// Yes removes the merged parts. No returns before the bridge check and base
				// preparation, so the action is not prepared.
				if (result == MessageBoxResult.Yes) {
					foreach (var applicableTeeth in this.ApplicableTeeth) {
						foreach (var toothPart in
								 applicableTeeth.GetAllPartsByType(ToothPartTypeCollection.
									 MergedPartsExcludingAbutments)) {
							// Before each merged part is removed, the parts it covered on each of
							// its teeth are made visible again. These are the connecting, natural,
							// gum, cut and raw parts, plus the reduced parts if the tooth has any,
							// and the anatomic parts otherwise.
							foreach (var tooth in toothPart.Teeth) {
								var toothPartTypeCollection = ToothPartTypeCollection.ConnectingParts;
								toothPartTypeCollection.AddRange(ToothPartTypeCollection.ConnectingParts);
								toothPartTypeCollection.Add(ToothPartType.Natural);
								toothPartTypeCollection.Add(ToothPartType.Gum);
								toothPartTypeCollection.Add(ToothPartType.Cut);
								toothPartTypeCollection.Add(ToothPartType.Raw);
								foreach (ToothPart part3 in tooth.GetAllPartsByType(toothPartTypeCollection)) {
									part3.Visible = true;
								}
								var reducedParts = tooth.GetAllPartsByType(ToothPartTypeCollection.ReducedParts);
								if (reducedParts.Count > 0) {
									foreach (ToothPart part4 in reducedParts) {
										part4.Visible = true;
									}
								} else {
									foreach (ToothPart part5 in
											 tooth.GetAllPartsByType(ToothPartTypeCollection.
												 AnatomicParts)) {
										part5.Visible = true;
									}
								}
							}
							toothPart.RemovePart();
						}
					}
				} else {
					return;
				}
			}

			// All bridges found among the applicable teeth are flattened into one list and checked
			// together.
			var newBridgeToothList = new ToothList();
			foreach (var bridge in ToothSorter.FindBridges(this.ApplicableTeeth)) {
				newBridgeToothList.AddRange(bridge);
			}

			var toothLists = new List<ToothList> {
				newBridgeToothList
			};
			// The base preparation runs only when this check returns true.
			if (ConnectorProcessor.CheckBridgeInsertionDirectionForMillingAndShowError(toothLists)) {
				base.PrepareAction();
			}
		}

		protected virtual Tooth GetNeighbor(Tooth t)
		{
			return t.MesialNeighbor;
		}
	}
}
