/*
 * Builds a virtual stump part for each applicable tooth from a per-tooth top part, and manages
 * groups of teeth that share an insertion-direction editor. PrepareAction disposes old top parts
 * and then builds the groups through InitConnectedStumps, which enables editing in every group at
 * once. UpdateActionForTooth replaces the tooth's stump using the direction the editor currently
 * reports. FinalizeAction, UndoAction and Dispose all go through CleanUp, which disposes the top
 * parts and disables every group's editor. Changing the grouping mode or calling
 * ResetInsertionAxis tears the groups down and rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalHelperLib;
using DentalServices;
using DentalGUIHelper;
using System.Windows;

#pragma warning disable CS1591  // übrige nicht dokumentierte öffentliche Bausteine

namespace DentalProcessors
{
	public partial class VirtualStumpProcessor : IProcessor
	{
		/// <summary>
		/// None gives each applicable tooth its own group, Bridge uses ToothSorter.FindBridges, and
		/// Jaw puts every tooth of the first applicable tooth's jaw into one group.
		/// </summary>
		[Serializable]
		public enum InsertionAxisGroupMode
		{
			None,
			Bridge,
			Jaw
		}

		/// <summary>
		/// Holds the top part each stump is built from, keyed by tooth; the entries are owned here
		/// and disposed in PrepareAction and CleanUp.
		/// </summary>
		protected Dictionary<Tooth, ToothPart> m_topParts;
		/// <summary>
		/// Holds one entry per tooth group; it is null after ClearConnectedStumps until
		/// InitConnectedStumps runs again.
		/// </summary>
		protected List<ConnectedStumps> _connectedStumps;
		protected bool _debugmode;
		protected InsertionAxisGroupMode _insertionAxisGrouping;

		public event OnInsertionDirectionEditInterfaceModificationDoneEvent OnInsertionDirectionEditInterfaceModificationDone;

		public bool DebugMode
		{
			get => _debugmode;
			set => _debugmode = value;
		}

		public InsertionAxisGroupMode InsertionAxisGroupeMode
		{
			get => _insertionAxisGrouping;
			// The setter acts only on a real change, and then rebuilds the groups so the editors
			// match the new grouping.
			set
			{
				if (_insertionAxisGrouping == value)
					return;
				_insertionAxisGrouping = value;
				ClearConnectedStumps();
				InitConnectedStumps();
			}
		}

		/// <summary>
		/// Rebuilds unconditionally, so each new editor starts from the direction recomputed from
		/// the teeth's current state.
		/// </summary>
		public void ResetInsertionAxis()
		{
			ClearConnectedStumps();
			InitConnectedStumps();
		}

		/// <summary>
		/// One group of teeth: _activeTeeth holds the applicable teeth and _bridgeTeeth the whole
		/// group. Editors are attached only to group teeth that are also active. Group teeth with a
		/// stump that are not active are drawn grey with a fixed arrow.
		/// </summary>
		protected class ConnectedStumps
		{
			private readonly ToothList _activeTeeth;
			private readonly ToothList _teethWithEditInterface;
			private readonly ToothList _inactiveTeethWithStumps;
			private readonly ToothList _bridgeTeeth;
			private bool _insertionDirectionEditingEnabled;
			private readonly OnInsertionDirectionEditInterfaceModificationDoneEvent _insertionDirectionChangedHandler;
			private InsertionDirectionEditInterface _directionEditInterface;
			private readonly List<ViewerObject> _inactiveAxisArrows;

			public ConnectedStumps(ToothList activeTeeth, ToothList bridgeTeeth,
								   OnInsertionDirectionEditInterfaceModificationDoneEvent handler)
			{
				_activeTeeth = new ToothList(activeTeeth);
				_bridgeTeeth = new ToothList(bridgeTeeth);
				_teethWithEditInterface = new ToothList();
				_inactiveTeethWithStumps = new ToothList();
				foreach (Tooth teeth in _bridgeTeeth)
				{
					if (teeth[ToothPartType.ToothStump] != null && !activeTeeth.Contains(teeth))
						_inactiveTeethWithStumps.Add(teeth);
					if (activeTeeth.Contains(teeth))
						_teethWithEditInterface.Add(teeth);
				}

				_insertionDirectionChangedHandler = handler;
				_inactiveAxisArrows = new List<ViewerObject>();
			}

			public bool InsertionDirectionEditingEnabled
			{
				get => _insertionDirectionEditingEnabled;
				// Does nothing when no tooth qualifies for an editor or the first such tooth has
				// no parts, so such a group never counts as enabled. Disabling removes the editor
				// from each tooth, detaches the handler, disposes the editor, restores the stump
				// colours and disposes the grey arrows.
				set
				{
					if (_teethWithEditInterface == null || _teethWithEditInterface.Count == 0
	                                                    || _teethWithEditInterface[0].Parts.Count == 0)
					{
						GC.KeepAlive(this);
						return;
					}

					if (value == _insertionDirectionEditingEnabled)
						return;

					Scene s = _activeTeeth[0].Parts[0].Scene;
					if (!value)
					{
						if (_directionEditInterface != null)
						{
							foreach (Tooth teeth in _teethWithEditInterface)
							{
								teeth.RemovePart(_directionEditInterface);
								_directionEditInterface.OnInsertionDirectionEditInterfaceModificationDone -=
									_insertionDirectionChangedHandler;
							}

							_directionEditInterface?.Dispose();
							_directionEditInterface = null;

							foreach (Tooth teeth in _bridgeTeeth)
							{
								teeth[ToothPartType.ToothStump]?.SetColorAndOpacityByType();
							}

							foreach (ViewerObject v in _inactiveAxisArrows)
							{
								v?.Dispose();
							}

							_inactiveAxisArrows.Clear();
						}
					}
					else
					{
						// The shared direction is the sum of the valid axes of the active stumped
						// teeth. For example, (0,0,1) plus (0,0.6,0.8) gives (0,0.6,1.8), which
						// normalizes to about (0,0.316,0.949) and sets areAxesMerged because the
						// axes differ.
						Vec3 insertDir = Vec3.Zero;
						Vec3 firstInsertDir = Vec3.Zero;
						bool areAxesMerged = false;
						foreach (Tooth teeth in _activeTeeth)
						{
							if (teeth[ToothPartType.ToothStump] == null) continue;
							Vec3 ax = GetCurrentInsertionDirection(teeth);

							if (ax.isNaN_Or_Infinity || ax.isZeroVector) continue;
							if (firstInsertDir.isZeroVector)
								firstInsertDir = ax;
							areAxesMerged |= !ax.isAlmostEqual(firstInsertDir);

							insertDir += ax;
						}

						// Opposite axes can cancel to zero; in that case, or when no active tooth
						// has a valid axis, the axes of the inactive stumped teeth are summed
						// instead.
						if (insertDir.isNaN_Or_Infinity || insertDir.isZeroVector)
						{
							foreach (Tooth teeth in _inactiveTeethWithStumps)
							{
								Vec3 ax = GetCurrentInsertionDirection(teeth);
								if (ax.isNaN_Or_Infinity || ax.isZeroVector) continue;
								insertDir += ax;
							}
						}

						// The last fallback is the first valid occlusal axis in the group, and
						// then the Z axis, so Normalize never receives a zero vector.
						if (insertDir.isNaN_Or_Infinity || insertDir.isZeroVector)
						{
							foreach (Tooth teeth in _bridgeTeeth)
							{
								insertDir = teeth.AxisOcclusal;
								if (!insertDir.isNaN_Or_Infinity && !insertDir.isZeroVector)
									break;
							}

							if (insertDir.isNaN_Or_Infinity || insertDir.isZeroVector)
							{
								insertDir = Vec3.AxisZ;
							}
						}

						insertDir.Normalize();

						if (areAxesMerged)
						{
							ExoNotification.Show("VirtualGingivaStump.AxesMergedWarning", "Warning",
													MessageBoxImage.Warning, true);
						}

						_directionEditInterface = new InsertionDirectionEditInterface(s, _teethWithEditInterface, insertDir, null);
						{
							_directionEditInterface.UniqueInsertionDirectionWithOneArrowOnly = false;
							_directionEditInterface.SerializationDisabled = true;
							_directionEditInterface.ColorBigArrow = Config.ColorParams.GetColor("VirtualStumpAxisBigArrowColor", Color.FromArgb(255, 255, 255, 0));
							_directionEditInterface.ColorSmallArrow = Config.ColorParams.GetColor("VirtualStumpAxisSmallArrow", Color.FromArgb(255, 0, 255, 0));
							_directionEditInterface.Visible = true;
						}
						// Removing the handler before adding it keeps exactly one subscription.
						_directionEditInterface.OnInsertionDirectionEditInterfaceModificationDone -=
							_insertionDirectionChangedHandler;
						_directionEditInterface.OnInsertionDirectionEditInterfaceModificationDone +=
							_insertionDirectionChangedHandler;

						// Each inactive stump turns grey and gets a 15-unit arrow from its
						// location along its own direction. The arrows are kept so that disabling
						// can dispose them.
						foreach (Tooth teeth in _inactiveTeethWithStumps)
						{
							ToothPart tps = teeth[ToothPartType.ToothStump];
							if (tps == null)
								continue;
							Vec3 currDir = GetCurrentInsertionDirection(teeth);
							tps.ColorDiffuse = Config.ColorParams.
								GetColor("VirtualStumpInactiveColor", Color.FromArgb(255, 100, 100, 100));
							Vec3 origin = tps.Location;
							Vec3 end = currDir * 15 + origin;
							LineSegment la = new LineSegment(origin, end);
							ArrowObject vo = new ArrowObject(tps.Viewer, la)
							{
								ColorDiffuse = tps.ColorDiffuse,
								ColorAmbient = tps.ColorDiffuse,
								DrawStyle3D = DrawStyle3D.Filled,
								IsAddedToViewer = true,
								BodyRadiusToLengthRatio = 0.02,
								HeadRadiusToBodyRadiusRatio = 1.5
							};
							_inactiveAxisArrows.Add(vo);
						}
					}

					// The flag is recorded only after a real enable or disable; the early returns
					// above leave it unchanged.
					_insertionDirectionEditingEnabled = value;
				}
			}

			public bool HasInactiveToothWithStump()
			{
				bool ret = _inactiveTeethWithStumps != null && _inactiveTeethWithStumps.Count > 0;
				GC.KeepAlive(this);
				return ret;
			}
		}

		public VirtualStumpProcessor() : base()
		{
			DebugMode = false;
			// None equals the enum default, so the setter returns early and no groups are built in
			// the constructor.
			InsertionAxisGroupeMode = InsertionAxisGroupMode.None;
			try
			{
				ControlTypeName = "DentalProcessorControls.VirtualStumpProcessorControl";
				MultithreadAction = true;
				JawMovementAllowed = false;
				m_DongleModuleID = 9966;
				m_topParts = new Dictionary<Tooth, ToothPart>();
			}
			catch
			{
				base.Dispose(true);
				throw;
			}
		}

		private void DisposeManaged()
		{
			CleanUp();
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Module1.vdx caches the check result. At 0 the check runs, and vdx is set to 1 before
			// it and to 2 on success. A failed check leaves vdx at 1, so later calls return All
			// without checking again, while any other nonzero value returns MergedParts.
			if (!DentalProcessorDLL.DentalCADAllowed) return ToothPartTypeCollection.All;
			if (Module1.vdx != 0)
			{
				if (Module1.vdx == 1)
				{
					return ToothPartTypeCollection.All;
				}

				return ToothPartTypeCollection.MergedParts;
			}

			Module1.vdx = 1;
			if (!Module1.DongleActivatorCheckSyncT(8, 0))
			{
				Module1.anit();
				return ToothPartTypeCollection.All;
			}

			Module1.vdx = 2;
			return ToothPartTypeCollection.MergedParts;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.AntagonistWrapUp);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Preparation);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ToothStump, ToothPartType.InsertionDirectionEditInterface);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(
				ReconstructionType.Gingiva,
				ReconstructionType.Undercut,
				ReconstructionType.MarginLine,
				ReconstructionType.StumpCenterLine,
				ReconstructionType.BluntBorder);
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(
				ConstructionParam.GingivaOffset,
				ConstructionParam.GridSnapping,
				ConstructionParam.GingivaGridMode,
				ConstructionParam.DrillRadius,
				ConstructionParam.InsertionDirectionVector,
				ConstructionParam.AdaptGingivaToThimbleColor,
				ConstructionParam.AdaptGingivaToThimbleToleranz,
				ConstructionParam.AdaptStumpToComplexStumpStitching,
				ConstructionParam.AdaptStumpToComplexStumpStitchingWindowToleranceInMM,
				ConstructionParam.StumpCenterLineWindowToleranceInMM);
		}

		/// <summary>
		/// Top parts left over from an earlier run are disposed first; the groups are built last.
		/// </summary>
		public override void PrepareAction()
		{
			foreach (ToothPart tp in m_topParts.Values)
			{
				tp?.Dispose();
			}

			m_topParts.Clear();
			base.PrepareAction();
			InitConnectedStumps();
		}

		public override void FinalizeAction()
		{
			CleanUp();
			base.FinalizeAction();
		}

		public override void UndoAction()
		{
			CleanUp();
			base.UndoAction();
		}

		/// <summary>
		/// The old stump is removed before the direction is read, so GetCurrentInsertionDirection
		/// cannot use its occlusal axis and falls back to the editor or to t.AxisInsertion.
		/// m_topParts must hold an entry for t, because the indexer throws otherwise. A failed
		/// build leaves the tooth without a stump and records a processor error.
		/// </summary>
		public override void UpdateActionForTooth(Tooth t)
		{
			if (t == null)
				return;

			t.RemovePartByType(ToothPartType.ToothStump);
			ToothPart newStump;

			Vec3 insertDir = GetCurrentInsertionDirection(t);
			ToothPart top = m_topParts[t];
			if (top != null && top.TriangleCount != 0)
			{
				newStump = null;
				try
				{
					newStump = CreateStump(t, top);
				}
				catch (Exception ex)
				{
					newStump = null;
					DentalConfig.ErrorReporting.HandleException(new Exception("VirtualStumpError", ex), false);
				}

				if (newStump == null)
				{
					ProcessorException.AddError("VirtualStumpError", t);
					GC.KeepAlive(this);
					return;
				}

				t.AddPart(newStump);
				top.Viewer.AddObject(newStump);
				newStump.SetProcessorsUsed(GetType());
				// Storing the direction used gives GetCurrentInsertionDirection a fallback once
				// the editor is gone.
				t.AxisInsertion = insertDir;

				GC.KeepAlive(this);
			}
			else
			{
				ProcessorException.AddError("VirtualStump is broken on tooth", t);
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Precedence is as follows: a null tooth gives a zero vector, then the editor's per-tooth
		/// direction, then the stump's occlusal axis if it is finite and nonzero, then the tooth's
		/// AxisInsertion.
		/// </summary>
		public static Vec3 GetCurrentInsertionDirection(Tooth currentTooth)
		{
			if (currentTooth == null)
			{
				return new Vec3(0.0, 0.0, 0.0);
			}

			InsertionDirectionEditInterface insertDirInterface =
				currentTooth[ToothPartType.InsertionDirectionEditInterface] as InsertionDirectionEditInterface;
			if (insertDirInterface != null)
				return insertDirInterface.GetCurrentInsertionDirectionForTooth(currentTooth);
			ToothPart stump = currentTooth[ToothPartType.ToothStump];
			if (stump != null)
			{
				if (!stump.AxisOcclusal.isNaN_Or_Infinity && !stump.AxisOcclusal.isZeroVector)
					return stump.AxisOcclusal;
			}
			return currentTooth.AxisInsertion;
		}

		/// <summary>
		/// Does nothing when the tooth has no editor, so the direction is not stored anywhere else.
		/// </summary>
		public static void SetCurrentInsertionDirection(Tooth currentTooth, Vec3 dir)
		{
			if (currentTooth != null)
			{
				InsertionDirectionEditInterface insertDirInterface =
					currentTooth[ToothPartType.InsertionDirectionEditInterface] as InsertionDirectionEditInterface;
				insertDirInterface?.SetCurrentInsertionDirectionForTooth(currentTooth, dir);
			}
		}

		/// <summary>
		/// Passed to every group so that events from each group's editor reach the processor's
		/// public event.
		/// </summary>
		protected void insertDirInterface_OnInsertionDirectionEditInterfaceModificationDone(
			InsertionDirectionEditInterface itfs,
			Tooth tooth)
		{
			OnInsertionDirectionEditInterfaceModificationDone?.Invoke(itfs, tooth);
		}

		protected void InitConnectedStumps()
		{
			List<ToothList> connectedTeethGroups = new List<ToothList>();
			switch (InsertionAxisGroupeMode)
			{
				case InsertionAxisGroupMode.None:
				{
					foreach (Tooth teeth in ApplicableTeeth)
					{
						connectedTeethGroups.Add(new ToothList(teeth));
					}
				}
				break;

				case InsertionAxisGroupMode.Bridge:
				{
					connectedTeethGroups = ToothSorter.FindBridges(ApplicableTeeth, false);
				}
				break;

				case InsertionAxisGroupMode.Jaw:
				{
					if (ApplicableTeeth.Count > 0)
					{
						// When IsUpper has no value, the applicable teeth themselves form the
						// single group.
						bool? v = ApplicableTeeth[0].IsUpper;
						List<Tooth> teethInFunkyOrder;
						if (v.HasValue)
						{
							Jaw j = ApplicableTeeth[0].Jaw;
							teethInFunkyOrder = j.TeethOfSameJaw(ApplicableTeeth[0]);
						}
						else
						{
							teethInFunkyOrder = ApplicableTeeth;
						}
						connectedTeethGroups.Add(new ToothList(teethInFunkyOrder));
					}
				}
				break;
			}

			_connectedStumps = new List<ConnectedStumps>();
			bool hasToothWithBanStump = false;
			foreach (ToothList teeth2 in connectedTeethGroups)
			{
				// teeth1 keeps only the applicable members; the full group in teeth2 still
				// supplies the inactive teeth and the fallback axes.
				ToothList teeth1 = new ToothList();
				foreach (Tooth teeth in teeth2)
				{
					if (ApplicableTeeth.Contains(teeth))
					{
						teeth1.Add(teeth);
					}
				}

				ConnectedStumps currentConnectedStump;
				currentConnectedStump = new ConnectedStumps(teeth1, teeth2,
															insertDirInterface_OnInsertionDirectionEditInterfaceModificationDone);
				_connectedStumps.Add(currentConnectedStump);
				{
					currentConnectedStump.InsertionDirectionEditingEnabled = true;
				}
				hasToothWithBanStump |= currentConnectedStump.HasInactiveToothWithStump();
			}

			// The warning is shown at most once per rebuild, however many groups have inactive
			// stumped teeth.
			if (hasToothWithBanStump)
			{
				ExoNotification.Show("VirtualStump.AxesEditWarning", "Warning", MessageBoxImage.Warning, true);
			}

			GC.KeepAlive(this);
		}

		/// <summary>
		/// Disabling each group disposes its editor and arrows before the list is dropped.
		/// </summary>
		protected void ClearConnectedStumps()
		{
			List<ConnectedStumps> cs = _connectedStumps;
			if (cs != null)
			{
				foreach (ConnectedStumps teeth in cs)
				{
					teeth.InsertionDirectionEditingEnabled = false;
				}

				_connectedStumps = null;
			}
		}

		/// <summary>
		/// In DebugMode the top parts are first removed from the scene, then disposed. Groups are
		/// cleared only when m_topParts is not null.
		/// </summary>
		protected void CleanUp()
		{
			Dictionary<Tooth, ToothPart> top = m_topParts;
			if (top != null)
			{
				foreach (ToothPart teeth in top.Values)
				{
					if (DebugMode)
						teeth?.RemovePart();

					teeth?.Dispose();
				}

				m_topParts.Clear();
				ClearConnectedStumps();
			}
		}

		/// <summary>
		/// Returns 0 for a null tooth, position 0 or any position up to 3, including negative ones,
		/// and 0.5 above that; for example, position 5 gives 0.5.
		/// </summary>
		protected float GetStumpSmoothnessLinear(Tooth t)
		{
			if (t == null)
				return 0;
			switch (t.PositionInQuadrant)
			{
				case 0:
				{
					GC.KeepAlive(this);
					return 0f;
				}
				case <= 3:
				{
					return 0f;
				}
			}
			return 0.5f;
		}

		/// <summary>
		/// This is the mirror of the linear value: position 2 gives 0.5, while position 0 or 5
		/// gives 0.
		/// </summary>
		protected float GetStumpSmoothnessQuadratic(Tooth t)
		{
			if (t == null)
				return 0;
			switch (t.PositionInQuadrant)
			{
				case 0:
				{
					GC.KeepAlive(this);
					return 0f;
				}
				case <= 3:
				{
					return 0.5f;
				}
			}
			return 0f;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The base is disposed even if CleanUp throws.
				try
				{
					DisposeManaged();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
