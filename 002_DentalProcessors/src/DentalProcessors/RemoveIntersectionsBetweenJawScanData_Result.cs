using System;

using DentalBaseDotNet;
using DentalArticulator;
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors
{
	/// <summary>
	/// Class RemoveIntersectionsBetweenJawScanData_Result.
	/// Implements the <see cref="DentalData.IRemoveIntersectionsBetweenJawScanData_Result" />
	/// Implements the <see cref="System.IDisposable" />
	/// </summary>
	/// <seealso cref="DentalData.IRemoveIntersectionsBetweenJawScanData_Result" />
	/// <seealso cref="System.IDisposable" />
	public partial class RemoveIntersectionsBetweenJawScanData_Result : IRemoveIntersectionsBetweenJawScanData_Result, IDisposable
	{
		/// <summary>
		/// The intersection maximum deformation
		/// </summary>
		public double? IntersectionMaxDeformation;
		/// <summary>
		/// The intersection maximum articulator intrusion during simulation or after fix
		/// </summary>
		public double? IntersectionMaxArticulatorIntrusionDuringSimulationOrAfterFix;
		/// <summary>
		/// The intersection removal success
		/// </summary>
		public bool? IntersectionRemovalSuccess;
		/// <summary>
		/// The intersection removal failed remaining distance
		/// </summary>
		public double? IntersectionRemovalFailedRemainingDistance;
		/// <summary>
		/// Only look on vertices for faster execution but with risk of remaining intersections
		/// </summary>
		private bool onlyLookOnVerticesForFasterExecutionButWithRiskOfRemainingIntersections;
		/// <summary>
		/// The intersection marker of the lower jaw
		/// </summary>
		private DentalBaseDotNet.ViewerObject m_IntersectionMarkerLowerJaw;
		/// <summary>
		/// The intersection marker of the upper jaw
		/// </summary>
		private DentalBaseDotNet.ViewerObject m_IntersectionMarkerUpperJaw;
		/// <summary>
		/// The simulation only
		/// </summary>
		private bool simulationOnly;
		/// <summary>
		/// The upper parts
		/// </summary>
		private List<ToothPart> upperParts;
		/// <summary>
		/// The lower parts
		/// </summary>
		private List<ToothPart> lowerParts;
		/// <summary>
		/// The m information
		/// </summary>
		private unsafe RemoveIntersectionsBetweenJawScanData_Info* m_pInfo;
		/// <summary>
		/// The undo redo control information
		/// </summary>
		private UndoRedoControlInformation _UndoRedoControlInformation;
		/// <summary>
		/// Destroys this instance.
		/// </summary>
		private void Destroy()
		{
			this.FreeResources();
		}
		/// <summary>
		/// Gets the intersection marker if created.
		/// </summary>
		/// <param name="upperJaw">if set to <c>true</c> [upper jaw].</param>
		/// <returns>DentalBaseDotNet.ViewerObject.</returns>
		public DentalBaseDotNet.ViewerObject GetIntersectionMarkerIfCreated(bool upperJaw)
		{
			// Any value other than true returns the lower jaw marker; either result may be null if
			// that marker was never created or was destroyed.
			if(upperJaw)
				return this.m_IntersectionMarkerUpperJaw;
			return this.m_IntersectionMarkerLowerJaw;
		}
		/// <summary>
		/// Gets the intersection markers created.
		/// </summary>
		/// <value>The intersection markers created.</value>
		public DentalBaseDotNet.ViewerObject[] IntersectionMarkersCreated
		{
			get
			{
				int l_iCount = 0;
				// Each marker field is read once into a local so the count and the copy use the
				// same reference.
				DentalBaseDotNet.ViewerObject l_oLowerJawMarker = this.m_IntersectionMarkerLowerJaw;
				if(l_oLowerJawMarker != null)
					l_iCount = 1;
				if(this.m_IntersectionMarkerUpperJaw != null)
					l_iCount++;
				// The array length equals the number of non-null markers: 0, 1 or 2. With only the
				// upper marker present, it lands at index 0.
				var l_Result = new DentalBaseDotNet.ViewerObject[l_iCount];
				l_iCount = 0;
				if(l_oLowerJawMarker != null)
				{
					// The lower jaw marker always comes first when present, so callers cannot rely
					// on a fixed index per jaw.
					l_Result[0] = l_oLowerJawMarker;
					l_iCount = 1;
				}
				DentalBaseDotNet.ViewerObject l_oUpperJawMarker = this.m_IntersectionMarkerUpperJaw;
				if(l_oUpperJawMarker != null)
					l_Result[l_iCount] = l_oUpperJawMarker;
				return l_Result;
			}
		}
		/// <summary>
		/// Destroys the intersection markers.
		/// </summary>
		/// <param name="upperJaw">if set to <c>true</c> [upper jaw].</param>
		public void DestroyIntersectionMarkers(bool upperJaw)
		{
			if(upperJaw)
			{
				var l_oMarker = this.m_IntersectionMarkerUpperJaw;
				if(l_oMarker != null)
				{
					// The marker is disposed before its field is cleared; a second call finds null
					// and does nothing, so repeated calls are harmless.
					l_oMarker.Dispose();
					this.m_IntersectionMarkerUpperJaw = null;
				}
			}
			else
			{
				var l_oMarker = this.m_IntersectionMarkerLowerJaw;
				if(l_oMarker != null)
				{
					l_oMarker.Dispose();
					this.m_IntersectionMarkerLowerJaw = null;
				}
			}
		}
		/// <summary>
		/// Destroys the intersection markers.
		/// </summary>
		public void DestroyIntersectionMarkers()
		{
			// Upper then lower; each call checks its own marker for null, so this works whether
			// zero, one or both markers exist.
			this.DestroyIntersectionMarkers(true);
			this.DestroyIntersectionMarkers(false);
		}
		/// <summary>
		/// Gets a value indicating whether [simulation only].
		/// </summary>
		/// <value><c>true</c> if [simulation only]; otherwise, <c>false</c>.</value>
		public bool SimulationOnly
		{
			get
			{
				return this.simulationOnly;
			}
		}
		/// <summary>
		/// undo deformations on meshes
		/// </summary>
		public void UndoDeformationsOnMeshes()
		{
			if(this._UndoRedoControlInformation != null)
			{
				// Undo repeatedly until UndoAction returns anything other than true, so every
				// recorded deformation step is reverted, not just the last one.
				while(this._UndoRedoControlInformation.UndoAction(UndoRedoControlInformation.UndoActionStoreExistingNonSavedStateMode.Automatic) == true)
				{
				}
				// The empty using block only disposes the undo control information once all undos
				// have run; clearing the field afterwards makes a second call a no-op.
				using (var p = this._UndoRedoControlInformation)
				{
				}
				this._UndoRedoControlInformation = null;
			}
		}
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			// Both the disposing and finalizer paths run FreeResources, so it must not touch
			// managed objects that may already be finalized.
			this.FreeResources();
		}
		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			// KeepAlive keeps this instance reachable until disposal finishes, so the finalizer
			// cannot run in the middle of it.
			GC.KeepAlive(this);
		}
	}
}
