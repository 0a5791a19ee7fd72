/*
 * A tooth part for editing the insertion direction of its teeth. It subscribes to axis changes on
 * each tooth and to mouse events on itself and its scene, and it calls UpdateAxisFromTeeth when an
 * axis changes or a viewer callback arrives. The subscriptions are re-created after
 * deserialization and removed when the object is disposed or taken off a tooth. Angle
 * visualization goes through a native edit object, which may be absent.
 */
namespace DentalProcessors
{
	using System;
	using System.Runtime.Serialization;
	using System.Windows.Forms;		// only for mouse events
	using DentalData;
	using DentalBaseDotNet;
	using DentalConstruction;

	[Serializable]
	public partial class InsertionDirectionEditInterface : ToothPart
	{
		/// <summary>
		/// Handlers are left out of serialization, so after loading this event is empty until
		/// subscribers attach again.
		/// </summary>
		[field: NonSerialized]
		public event OnInsertionDirectionEditInterfaceModificationDoneEvent OnInsertionDirectionEditInterfaceModificationDone;

		protected void RaiseOnInsertionDirectionEditInterfaceModificationDone(InsertionDirectionEditInterface sender, Tooth tooth)
		{
			// Copying to a local means a handler removed between the null check and the call
			// cannot cause a null invocation.
			OnInsertionDirectionEditInterfaceModificationDoneEvent handler = OnInsertionDirectionEditInterfaceModificationDone;
			if (handler != null)
			{
				handler(sender, tooth);
			}
		}

		#region properties

		public override bool DisposeToothPartAfterRemoveFromJaw { get { return true; } }

		protected ToothPartTypeCollection m_changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis = null;

		#endregion /* properties */

		/// <summary>
		/// Every handler is removed first, and removing one that was never added does nothing. This
		/// lets a call with true follow an earlier one without doubling subscriptions, while false
		/// only detaches. The frame handler is only ever removed here.
		/// </summary>
		protected void RegisterEvents(bool onOff)
		{
			Scene currentScene = Scene;
			if (currentScene != null)
			{
				foreach (Tooth to in Teeth)
				{
					to.OnToothAxesChanged -= new OnToothAxesChangedEventHandler(OnToothAxisChanged);
				}
				OnMouseDownObject -= new OnMouseDownObjectEvent(_mouseDownObjectEvent);
				currentScene.OnMouseDownObject -= new OnMouseDownObjectEvent(_mouseDownObjectEvent);

				currentScene.MouseMove -= new MouseEventHandler(OnViewerMouseMove);
				currentScene.MouseDown -= new MouseEventHandler(OnViewerMouseDown);
				currentScene.MouseUp -= new MouseEventHandler(OnViewerMouseUp);
				currentScene.MouseDoubleClick -= new MouseEventHandler(OnViewerMouseDoubleClick);
				currentScene.OnBeginFrame -= new OnBeginFrameEvent(my_OnBeginFrameEvent);
			}

			if (onOff)
			{
				foreach (Tooth to in Teeth)
				{
					to.OnToothAxesChanged += new OnToothAxesChangedEventHandler(OnToothAxisChanged);
				}
				OnMouseDownObject += new OnMouseDownObjectEvent(_mouseDownObjectEvent);
				currentScene.OnMouseDownObject += new OnMouseDownObjectEvent(_mouseDownObjectEvent);

				currentScene.MouseMove += new MouseEventHandler(OnViewerMouseMove);
				currentScene.MouseDown += new MouseEventHandler(OnViewerMouseDown);
				currentScene.MouseUp += new MouseEventHandler(OnViewerMouseUp);
				currentScene.MouseDoubleClick += new MouseEventHandler(OnViewerMouseDoubleClick);
			}
		}

		/// <summary>
		/// called after object was deserialized from a file
		/// </summary>
		[OnDeserialized]
		protected void OnDeserialized(StreamingContext context)
		{
			// Subscriptions live in the scene and the teeth, not in the saved data, so they are
			// restored here unless the object was already disposed.
			RegisterEvents(!IsDisposedViewerObject);
		}

		/// <summary>
		/// A null tooth gives NaN rather than an exception. Subclasses may override where the axis
		/// is read from.
		/// </summary>
		protected virtual Vec3 GetAxisInsertion(Tooth t)
		{
			if (t == null)
			{
				return Vec3.NaN;
			}
			Vec3 v = t.AxisInsertion;
			GC.KeepAlive(this);
			return v;
		}

		/// <summary>
		/// A null tooth is ignored.
		/// </summary>
		protected virtual void SetAxisInsertion(Tooth t, Vec3 v)
		{
			if (t != null)
			{
				t.AxisInsertion = v;
				GC.KeepAlive(this);
			}
		}

		private void my_OnBeginFrameEvent(Viewer viewer)
		{
		}

		protected override void Dispose(bool A_0)
		{
			if (A_0)
			{
				try
				{
					DestructorWork();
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
					DestructorWorkNoParameterWorks();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		private void DestructorWork()
		{
			DestructorWorkNoParameterWorks();
		}

		private void DestructorWorkNoParameterWorks()
		{
			// Disposal detaches this object from its teeth and its scene, so a disposed part gets
			// no more callbacks.
			RegisterEvents(false);
		}

		public void OnViewerMouseDown(object sender, MouseEventArgs args)
		{
		}


		public void OnViewerMouseDoubleClick(object sender, MouseEventArgs args)
		{
		}

		public void OnToothAxisChanged(Tooth tooth)
		{
			// Notifications that arrive after disposal are ignored.
			if (tooth != null && !IsDisposedViewerObject)
			{
				UpdateAxisFromTeeth();
			}
		}


		/// <summary>
		/// Every callback message triggers a recompute, whatever its text.
		/// </summary>
		public override void OnViewerCallbackMessage(object sender, string message)
		{
			UpdateAxisFromTeeth();
		}

		public override void OnRemovedFromTooth(Tooth tooth)
		{
			if (tooth != null)
			{
				// Only the handler on the removed tooth is detached; other teeth keep notifying.
				tooth.OnToothAxesChanged -= new OnToothAxesChangedEventHandler(OnToothAxisChanged);
			}
			GC.KeepAlive(this);
		}

		public unsafe void SetAngleVisualization(Tooth t, Int32 onOff, Double angleDangerousLimit)
		{
			InsertionDirectionEditObject* o = GetInsertionDirectionEditObject();
			// Without a native edit object the call does nothing.
			if (o != null)
			{
				int toothNumber = t.ToothNumber;
				// The degree limit is converted to radians as a float, e.g. 30 gives 30 / 180 × π
				// ≈ 0.5236.
				float R3 = (float)(angleDangerousLimit / 180.0 * System.Math.PI);
				InsertionDirectionEditObjectNative.SetAngleVisualization(
					(AxisEditObject*)o,
					toothNumber,
					onOff,
					R3);
			}
		}

		#region properties

		public ToothPartTypeCollection ChangeOcclusalAxisOfThesePartsInsteadOfInsertionAxis { get { return m_changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis; } set { m_changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis = value; } }

		#endregion /* properties */
	}
}
