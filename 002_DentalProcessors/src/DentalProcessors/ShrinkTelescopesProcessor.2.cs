/*
 * Shrinks telescope caps and manages visualization parts held in a dictionary that maps each part
 * to a second part. OnAcceptShrinking copies each mapped part's mesh into its key part and then
 * removes the mapped part from the applicable teeth. OnRejectShrinking only removes the mapped
 * parts.
 */
using System.Drawing;
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors {
	/// <summary>
	/// Summary description for ShrinkTelescopesProcessor.
	/// </summary>
	public class ShrinkTelescopesProcessor : ShrinkProcessor {

		public ShrinkTelescopesProcessor() {
			try {
				// If construction fails, the base is disposed before rethrowing, since the caller
				// never receives the instance.
				this._UnChangeable = FeatureLabel.IgnoreInTelescopes;
				mTelescopeVisualizationList = new Dictionary<ToothPart, ToothPart>();
			}
			catch {
				base.Dispose(true);
				throw;
			}
		}


		#region IProcessor Members
		public override ToothPartTypeCollection GetModifiedParts() {
			return new ToothPartTypeCollection(ToothPartType.t26_TelescopeCap);
		}

		public override ToothPartTypeCollection GetInputParts() {
			return new ToothPartTypeCollection(ToothPartType.t26_TelescopeCap);
		}

		/// <inheritdoc />
		public override ReconstructionTypeCollection GetRequiredReconstructionType() {
			return new ReconstructionTypeCollection(ReconstructionType.TelescopeCap);
		}

		public override ToothPartTypeCollection GetForbiddenParts() {
			return ToothPartTypeCollection.None;
		}
		#endregion

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority) {
			return null;
		}


		#region teleskop visualization
		Dictionary<ToothPart, ToothPart> mTelescopeVisualizationList;

		/// <summary>
		/// loescht die visualisierung
		/// </summary>
		public void OnRejectShrinking() {
			// Only the value parts are removed, from every applicable tooth; key parts stay on
			// their teeth.
			foreach(ToothPart CreatedTelescopesPart in mTelescopeVisualizationList.Values) {
				foreach(Tooth t in this.ApplicableTeeth) {
					t.RemovePart(CreatedTelescopesPart);
				}
			}
		}


		/// <summary>
		/// das gegenteil von "reject": die kappen werden in die teile eingesetzt
		/// </summary>
		public void OnAcceptShrinking() {
			// Each key part takes over its value part's mesh before the value part is removed from
			// every applicable tooth; the dictionary itself is not cleared.
			foreach(ToothPart visualizationPart in mTelescopeVisualizationList.Keys) {
				//hier soll das original-teil auf die groesse des shrunken angepasst werden
				visualizationPart.CopyMeshFrom(mTelescopeVisualizationList[visualizationPart].GetMesh());

				foreach(Tooth t in this.ApplicableTeeth) {
					t.RemovePart(mTelescopeVisualizationList[visualizationPart]);
				}
			}
		}
		#endregion

		public FeatureLabel FixedVertexFeatureLabel {
			get {
				// Both label flags combined into one value.
				return FeatureLabel.Inlay | FeatureLabel.Fillable;
			}
		}
		public Color FixedVertexColor {
			get {
				return Color.FromArgb(130, 130, 130);
			}
		}

		public Color FreeformVertexColor {
			get {
				return Color.White;
			}
		}
	}


}
