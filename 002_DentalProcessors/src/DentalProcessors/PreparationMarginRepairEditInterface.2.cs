using DentalBaseDotNet;
using DentalData;
using DentalServices;
using DentalConfig;
using DentalHelperLib;


namespace DentalProcessors
{
	public partial class PreparationMarginRepairEditInterface : SecondarySceneBasicEditInterface
	{
#region special handling for different relative coordinate systems
		//LEAKCHECKED_OK: relative to the 3D-viewer that is not "owned" by this class
		ViewerObject temp_preparation_visualization=null;
#endregion

	#region Dispose
					private void ClearMarginManagedPart()
					{
						ClearMarginManagedPart_Unmanaged();
					}
						private void ClearMarginManagedPart_Unmanaged()
						{

							// Shared with the viewer; this class does not own the viewer, only
							// removes its own object from it.
							if (temp_preparation_visualization!=null)
							{	
								// Because the visualization is shared, all visibilities are reset when an EditInterface that created it is disposed.
								temp_preparation_visualization.IsAddedToViewer=false;
								GetViewer().RemoveObject(temp_preparation_visualization, true);
							}

							// Reset even when nothing was shown, so a second call does nothing.
							temp_preparation_visualization=null;

						}
		#endregion
			public unsafe void clear()
			{
				// Native state is freed first; the managed mirror is then resynced with the
				// backup.
				PreparationMarginRepairEditInterface_freeSpace(getREO());
				synchronize_with_backup(this);
				
				// The visualization reference stays set here, so a later dispose still removes it.
				if (temp_preparation_visualization != null)
				{
					GetViewer().RemoveObject(temp_preparation_visualization, true);
				}
			}


			public unsafe void setEditMesh(ToothPart  edit_object)
			{
				if(edit_object!=null)
				{
					PreparationMarginRepairEditInterface_setEditMesh(getREO(), (DentalBase.IMesh*) edit_object.GetMesh());
				}
				else
				{
					// Null clears the native edit mesh instead of being skipped.
					PreparationMarginRepairEditInterface_setEditMesh(getREO(), null);
				}
			}
			/// <summary>
			/// Query the id of the undo/redo backup that points to the last mesh version before the first user editing action on the preparation.
			/// </summary>
			/// <returns></returns>
			public unsafe int get_mesh_backup_id_before_edit()
			{
				// Reads through the native pointer, so the value reflects the current native state
				// at call time.
				return *(PreparationMarginRepairEditInterface_getpMeshVersionBeforeEditing(getREO()));
			}
			/// <summary>
			/// Query the id of the undo/redo backup that points to the last "repair spline" version before the first user editing action on the preparation.
			/// </summary>
			/// <returns></returns>
			public unsafe int get_repairspline_backup_id_before_edit()
			{
				return *(PreparationMarginRepairEditInterface_getpRepairSplineVersionBeforeEditing(getREO()));
			}
			/// <summary>
			/// The returned pointer comes from the native side; the caller must not use it after
			/// clear or dispose.
			/// </summary>
			public unsafe DentalBase.MeshWay*	getMarginLineOnMesh()
			{
				return PreparationMarginRepairEditInterface_getRepairSplineOnMesh(getREO());
			}
			public unsafe DentalBase.IMesh* getPreparation()
			{
				return PreparationMarginRepairEditInterface_getPreparationMesh(getREO());
			}
			public unsafe DentalBase.IMesh* getEditMesh()
			{
				return PreparationMarginRepairEditInterface_getEditMesh(getREO());
			}
			public unsafe bool detectAndSimplifyArtifactSegments()
			{
				// Changes the native margin, so the managed side is resynced right after.
				bool ret =  PreparationMarginRepairEditInterface_detectAndSimplifyArtifactSegments(getREO(),null);
				synchronize_with_backup(this);
				return ret;
			}
			public unsafe void	applyVertexColoring(bool useDistanceInsteadOfColors)
			{
				PreparationMarginRepairEditInterface_applyMeshConflictColoring(getREO(),useDistanceInsteadOfColors, false);
			}

			#region Dispose
				protected override void Dispose(bool disposing)
				{
					// The managed and finalizer paths do the same cleanup here, and the base is
					// disposed in a finally block, so it still runs if clearing throws.
					if (disposing)
					{
						try
						{
							ClearMarginManagedPart();
						}
						finally
						{
							base.Dispose(true);
						}
						
					}
					else
					{
						try
						{
							ClearMarginManagedPart_Unmanaged();
						}
						finally
						{
							base.Dispose(false);
						}
					}
				
				}
			#endregion
	}

}
