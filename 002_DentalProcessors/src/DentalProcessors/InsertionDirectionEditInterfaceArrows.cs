/*
 * The arrows of the insertion direction edit object: made for teeth with the direction to start
 * from, it hangs on them and shows each tooth's insertion direction as a big arrow (one for all
 * teeth when the direction is unique) and the direction the tooth had before as a small one. The
 * viewer turns the big arrows while the user drags them (SetCurrentInsertionDirectionForTooth);
 * when the user lets the mouse button go, the directions shown are written to the teeth and the
 * listeners are told (OnInsertionDirectionEditInterfaceModificationDone). The object's native
 * editor keeps which teeth show their angle; nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;

namespace DentalProcessors
{
	public partial class InsertionDirectionEditInterface
	{
		private readonly Dictionary<Tooth, Vec3> m_CurrentDirections = new Dictionary<Tooth, Vec3>();

		private readonly Dictionary<Tooth, Vec3> m_OldDirections = new Dictionary<Tooth, Vec3>();

		[NonSerialized]
		private NativeEditObject m_EditObject = new NativeEditObject();

		[NonSerialized]
		private bool m_Dragging;

		/// <summary>
		/// Hangs the object on the teeth, each showing the direction given (its old direction is
		/// its insertion axis as it is); changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis as the property.
		/// </summary>
		public InsertionDirectionEditInterface(Scene scene, List<Tooth> teeth, Vec3 insertionDirection, ToothPartTypeCollection changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis)
			: base(ToothPartType.InsertionDirectionEditInterface, scene)
		{
			m_changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis = changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis;
			foreach (Tooth t in teeth)
			{
				m_OldDirections[t] = GetAxisInsertion(t);
				m_CurrentDirections[t] = insertionDirection;
				t.AddPart(this);
			}
			RegisterEvents(true);
		}

		/// <summary>One arrow (one direction) for all teeth; else one arrow per tooth.</summary>
		public bool UniqueInsertionDirectionWithOneArrowOnly { get; set; } = true;

		public Color ColorBigArrow { get; set; }

		public Color ColorSmallArrow { get; set; }

		/// <summary>The direction the tooth's big arrow shows; NaN for a tooth the object does not hang on.</summary>
		public Vec3 GetCurrentInsertionDirectionForTooth(Tooth t)
		{
			Vec3 v;
			return t != null && m_CurrentDirections.TryGetValue(t, out v) ? v : Vec3.NaN;
		}

		/// <summary>Turns the tooth's big arrow (all arrows, when the direction is unique) to the direction.</summary>
		public void SetCurrentInsertionDirectionForTooth(Tooth t, Vec3 v)
		{
			if (t == null || !m_CurrentDirections.ContainsKey(t))
				return;
			foreach (Tooth shown in UniqueInsertionDirectionWithOneArrowOnly ? new List<Tooth>(m_CurrentDirections.Keys) : new List<Tooth> { t })
				m_CurrentDirections[shown] = v;
		}

		/// <summary>The direction the tooth's small arrow shows (the one it had before).</summary>
		public void SetOldInsertionDirectionForTooth(Tooth t, Vec3 v)
		{
			if (t != null && m_OldDirections.ContainsKey(t))
				m_OldDirections[t] = v;
		}

		public Vec3 GetOldInsertionDirectionForTooth(Tooth t)
		{
			Vec3 v;
			return t != null && m_OldDirections.TryGetValue(t, out v) ? v : Vec3.NaN;
		}

		/// <summary>The big arrows show the teeth's insertion directions as the teeth have them now.</summary>
		protected void UpdateAxisFromTeeth()
		{
			foreach (Tooth t in new List<Tooth>(m_CurrentDirections.Keys))
				m_CurrentDirections[t] = GetAxisInsertion(t);
		}

		protected unsafe InsertionDirectionEditObject* GetInsertionDirectionEditObject()
		{
			return m_EditObject == null ? null : m_EditObject.Object;
		}

		/// <summary>A press on the object starts a drag of its arrows.</summary>
		private void _mouseDownObjectEvent(object sender, OnMouseDownObjectArgs e)
		{
			if (ReferenceEquals(sender, this))
				m_Dragging = true;
		}

		/// <summary>The viewer turns the arrows while the mouse moves; nothing more to do here.</summary>
		public void OnViewerMouseMove(object sender, MouseEventArgs args)
		{
		}

		/// <summary>
		/// Ends a drag: each tooth whose big arrow shows another direction than the tooth has gets
		/// that direction, and the listeners are told of the tooth.
		/// </summary>
		public void OnViewerMouseUp(object sender, MouseEventArgs args)
		{
			if (!m_Dragging)
				return;
			m_Dragging = false;
			foreach (KeyValuePair<Tooth, Vec3> shown in new List<KeyValuePair<Tooth, Vec3>>(m_CurrentDirections))
			{
				if (shown.Value.isNaN_Or_Infinity || GetAxisInsertion(shown.Key) == shown.Value)
					continue;
				SetAxisInsertion(shown.Key, shown.Value);
				RaiseOnInsertionDirectionEditInterfaceModificationDone(this, shown.Key);
			}
		}

		/// <summary>The native editor in unmanaged memory, freed with its holder.</summary>
		private sealed unsafe class NativeEditObject
		{
			public readonly InsertionDirectionEditObject* Object;

			public NativeEditObject()
			{
				Object = (InsertionDirectionEditObject*)Marshal.AllocHGlobal(sizeof(InsertionDirectionEditObject));
				*Object = default(InsertionDirectionEditObject);
			}

			~NativeEditObject()
			{
				Marshal.FreeHGlobal((IntPtr)Object);
			}
		}
	}
}
