/*
 * Wraps a native margin-repair edit object, reached through getREO(), passing mesh and object
 * pointers to Module1 functions. Clearing and artifact simplification are followed by
 * synchronize_with_backup. A held preparation visualization is removed from the viewer on clear
 * and on disposal.
 */
namespace DentalProcessors
{
	using System.Runtime.CompilerServices;

	using DentalBase;
	using DentalBaseDotNet;
	using DentalData;

    public unsafe partial class PreparationMarginRepairEditInterface : SecondarySceneBasicEditInterface
    {
        private ViewerObject temp_preparation_visualization;

        private void Dispose_stuff()
        {
            this.Dispose_application_managed_resources();
        }

        /// <summary>
        /// Hides the visualization before removing it, and drops the reference even when it is
        /// already null, so repeat calls do nothing.
        /// </summary>
        private void Dispose_application_managed_resources()
        {
			if(this.temp_preparation_visualization != null)
			{
				this.temp_preparation_visualization.IsAddedToViewer = false;
				this.GetViewer().RemoveObject(this.temp_preparation_visualization, true);
			}
			
            this.temp_preparation_visualization = null;
        }

        /// <summary>
        /// Unlike disposal, this keeps the visualization reference and leaves IsAddedToViewer
        /// unchanged.
        /// </summary>
        public void clear()
        {
			Module1.Clear_PreparationMarginRepairEditObject(this.getREO());
			this.synchronize_with_backup(this);
			if(this.temp_preparation_visualization != null)
			{
				this.GetViewer().RemoveObject(this.temp_preparation_visualization, true);
			}
		}

		/// <summary>
		/// A null part still makes the call, passing a null mesh.
		/// </summary>
		public void setEditMesh(ToothPart @object)
		{
			if(@object != null)
			{
				Module1.setEditMesh_PreparationMarginRepairEditObject(this.getREO(), (IMesh*)@object.GetMesh());
			}
			else
			{
				Module1.setEditMesh_PreparationMarginRepairEditObject(this.getREO(), null);
			}
		}

		/// <summary>
		/// Dereferences the returned pointer, so the native getter must return a valid address; the
		/// same holds below.
		/// </summary>
		public int get_mesh_backup_id_before_edit() =>
			(*Module1.get_mesh_backup_id_before_edit_PreparationMarginRepairEditObject(this.getREO()));

		public int get_repairspline_backup_id_before_edit() =>
			(*Module1.get_repairspline_backup_id_before_edit_PreparationMarginRepairEditObject(this.getREO()));

		public MeshWay* getMarginLineOnMesh() =>
			Module1.getMarginLineOnMesh_PreparationMarginRepairEditObject(this.getREO());

		public IMesh* getPreparation() =>
			Module1.getPreparation_PreparationMarginRepairEditObject(this.getREO());

		/// <summary>
		/// Compares by mesh pointer identity; missing input, no edit object or no edit mesh all
		/// give false.
		/// </summary>
		public bool isEditMesh(ToothPart @object)
		{
			if(@object == null || this.getREO() == null)
			{
				return false;
			}
			
			if(Module1.getEditMesh_PreparationMarginRepairEditObject(this.getREO()) != null && Module1.getEditMesh_PreparationMarginRepairEditObject(this.getREO()) == (IMesh*)@object.GetMesh())
			{
				return true;
			}
			
			return false;
		}

		public IMesh* getEditMesh() =>
			Module1.getEditMesh_PreparationMarginRepairEditObject(this.getREO());

		public bool detectAndSimplifyArtifactSegments()
		{
			var retn = Module1.detectAndSimplifyArtifactSegments_PreparationMarginRepairEditObject(this.getREO(), null);
			this.synchronize_with_backup(this);
			
			return retn;
		}

		public void applyVertexColoring(bool useDistanceInsteadOfColors)
		{
			Module1.applyVertexColoring_PreparationMarginRepairEditObject(this.getREO(), useDistanceInsteadOfColors, false);
		}

		/// <summary>
		/// With disposing true, only Dispose_stuff runs and the return goes straight to finally;
		/// base.Dispose is always reached, even if cleanup throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					this.Dispose_stuff();
					return;
				}

				this.Dispose_application_managed_resources();
			}
			finally 
			{ 
				base.Dispose(disposing); 
			}
		}
	}
}
