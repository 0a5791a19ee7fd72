/*
 * The editing of the connector edit interface, which no file declared: the interface is held by the connector's
 * teeth and listens to the viewer while it is there. While the left button is held over the connected parts,
 * the hover (ConnectorEditInterface.cs) shows where the connector's centres would go; the release on an object
 * makes them the connector's centres and the connector is made again. A right click or Escape drops the
 * previews. In freeform editing the connector may be freeformed and keeps no backups of its own until the
 * interface leaves that mode.
 */
using System.Linq;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class ConnectorEditInterface
	{
		private Modes m_ModeFlags;

		/// <summary>What the interface lets the user do; FreeformEditing lets the connector be freeformed (its own backups held back meanwhile).</summary>
		public Modes ModeFlags
		{
			get
			{
				return m_ModeFlags;
			}
			set
			{
				m_ModeFlags = value;
				if (value != Modes.FreeformEditing)
					restoreAfterFreeformEditing();
				else if (m_ConnectorPart != null && !m_ConnectorPart.IsDisposedViewerObject)
				{
					m_ConnectorPart.FreeformingAllowed = true;
					if (m_connectorBackupDisabledLock == null)
						m_connectorBackupDisabledLock = m_ConnectorPart.GetBackup_TemporarilyDisabledLock();
				}
			}
		}

		/// <summary>The interface edits the connector: it is held by the connector's teeth and listens to the viewer.</summary>
		private void InizializeConnectorEditInterface(ConnectorPart partToEdit)
		{
			m_ConnectorPart = partToEdit;
			_conBorderCenter1 = partToEdit.m_Center1;
			_conBorderCenter2 = partToEdit.m_Center2;
			_conEquatorCenter = (partToEdit.m_Center1 + partToEdit.m_Center2) * 0.5;
			foreach (Tooth t in partToEdit.Tooth1And2)
				t?.AddPart(this);
			RegisterGUIEvents(true);
		}

		/// <summary>Ends freeform editing: the connector is no longer freeformed and keeps its own backups again.</summary>
		private void restoreAfterFreeformEditing()
		{
			if (m_connectorBackupDisabledLock != null)
			{
				m_connectorBackupDisabledLock.Dispose();
				m_connectorBackupDisabledLock = null;
			}
			if (m_ConnectorPart != null && !m_ConnectorPart.IsDisposedViewerObject)
				m_ConnectorPart.FreeformingAllowed = false;
		}

		/// <summary>
		/// The centres the connector's shape has now: the middles of its vertices in the first and the last tenth of
		/// the way between its centres. False when the connector has no shape or no centres.
		/// </summary>
		private bool FreeformEstimateNextCenters(ref Vec3 center1, ref Vec3 center2)
		{
			if (m_ConnectorPart == null || m_ConnectorPart.VertexCount == 0 || center1.isNaN_Or_Infinity || center2.isNaN_Or_Infinity || center1 == center2)
				return false;
			Vec3 from = center1, axis = center2 - center1;
			double length = axis.GetLength();
			Vec3[] vertices = m_ConnectorPart.GetVerticesInWorld();
			Vec3[] end1 = vertices.Where(v => (v - from).Dot(axis) / length <= 0.1 * length).ToArray();
			Vec3[] end2 = vertices.Where(v => (v - from).Dot(axis) / length >= 0.9 * length).ToArray();
			if (end1.Length == 0 || end2.Length == 0)
				return false;
			center1 = end1.Aggregate(Vec3.Zero, (a, b) => a + b) / end1.Length;
			center2 = end2.Aggregate(Vec3.Zero, (a, b) => a + b) / end2.Length;
			return true;
		}

		/// <summary>A press on one of the connected parts makes its side the active control point (1 or 2); elsewhere none (-1).</summary>
		public void _mouseDownObjectEvent(object sender, OnMouseDownObjectArgs e)
		{
			if (m_ConnectorPart == null || ModeFlags == Modes.DisabledWithContactPoints)
				return;
			raise_OnActiveControlPointChanged(this, ReferenceEquals(sender, m_ConnectorPart.Part1) ? 1 : ReferenceEquals(sender, m_ConnectorPart.Part2) ? 2 : -1);
		}

		/// <summary>The release makes the previewed centres the connector's centres and makes the connector again.</summary>
		public void _mouseUpObjectEvent(ViewerMouseEventArgs args)
		{
			if (m_ConnectorPart == null || m_ConnectorPart.IsDisposedViewerObject || (temporaryDockingPointPosition1 == null && temporaryDockingPointPosition2 == null))
				return;
			if (temporaryDockingPointPosition1 != null)
				m_ConnectorPart.m_Center1 = temporaryDockingPointPosition1.Location;
			if (temporaryDockingPointPosition2 != null)
				m_ConnectorPart.m_Center2 = temporaryDockingPointPosition2.Location;
			DisposeTemporaryDockingPointPositions();
			if (!NeverUpdateConnector)
				m_ConnectorPart.UpdateConnector(false, true, true, null);
			raise_OnControlPointsChanged(this);
		}

		/// <summary>Moving with no button pressed ends a placing that was not released on an object.</summary>
		protected void OnViewerMouseMove(object sender, MouseEventArgs args)
		{
			if (args != null && args.Button == MouseButtons.None && (temporaryDockingPointPosition1 != null || temporaryDockingPointPosition2 != null))
				DisposeTemporaryDockingPointPositions();
		}

		/// <summary>The right button drops the previews.</summary>
		protected void OnViewerMouseDown(object sender, MouseEventArgs args)
		{
			if (args != null && args.Button == MouseButtons.Right)
				DisposeTemporaryDockingPointPositions();
		}

		/// <summary>A release of the right button changes nothing more (the previews went with the press).</summary>
		protected void OnViewerMouseUp(object sender, MouseEventArgs args)
		{
		}

		/// <summary>Escape drops the previews.</summary>
		protected void OnViewerKeyDown(object sender, KeyEventArgs e)
		{
			if (e != null && !e.Handled && e.KeyCode == Keys.Escape)
				DisposeTemporaryDockingPointPositions();
		}
	}
}
