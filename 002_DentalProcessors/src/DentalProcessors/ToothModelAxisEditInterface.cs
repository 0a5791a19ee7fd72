/*
 * A tooth part that keeps its axis display in step with the teeth it belongs to. RegisterEvents
 * subscribes OnToothAxisChanged to each tooth's axes-changed delegate and hooks mouse events on
 * the scene, so axis changes, mouse interaction and viewer messages lead to UpdateAxisFromTeeth.
 * Because the modification-done event is not serialized, OnDeserialized re-registers the handlers
 * unless the object is already disposed. Both dispose paths release resources before calling the
 * base dispose.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System.Runtime.Serialization;

namespace DentalProcessors
{
	/// <summary>
	/// Allows the user to manipulate the Axis Matrix.
	/// </summary>
	[Serializable]
	public partial class ToothModelAxisEditInterface : ToothPart
	{
		/// <summary>
		/// A null value reads as false through the public getters.
		/// </summary>
		protected bool? m_UserInteractionDisabled;
		
		protected bool? m_UseToothModelInitialMatrixZeroCenter;
		
		/// <summary>
		/// Marked NonSerialized, so subscribers are dropped when the object is serialized and
		/// restored.
		/// </summary>
		[NonSerialized]
		private OnToothModelAxisEditInterfaceModificationDoneEvent m_OnToothModelAxisEditInterfaceModificationDone;
		
		public event OnToothModelAxisEditInterfaceModificationDoneEvent OnToothModelAxisEditInterfaceModificationDone
		{
			// The add and remove accessors lock on the instance, so concurrent subscriptions do
			// not lose each other's delegates.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_OnToothModelAxisEditInterfaceModificationDone = (OnToothModelAxisEditInterfaceModificationDoneEvent)Delegate.Combine(m_OnToothModelAxisEditInterfaceModificationDone, value);
			}
			
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_OnToothModelAxisEditInterfaceModificationDone = (OnToothModelAxisEditInterfaceModificationDoneEvent)Delegate.Remove(m_OnToothModelAxisEditInterfaceModificationDone, value);
			}
		}
		
		protected void raise_OnToothModelAxisEditInterfaceModificationDone(ToothModelAxisEditInterface toothModelAxisEditInterface, Tooth tooth, int axisId)
		{
			// The handler is copied to a local first, so a removal between the null check and the
			// call cannot leave it null.
			OnToothModelAxisEditInterfaceModificationDoneEvent handler = m_OnToothModelAxisEditInterfaceModificationDone;
			if (handler != null)
			{
				handler(toothModelAxisEditInterface, tooth, axisId);
			}
		}
		
		private void DisposeManaged()
		{
			ReleaseResources();
		}
		
		/// <summary>
		/// Both paths call ReleaseResources; the disposing path goes through DisposeManaged. The
		/// finally blocks make sure base.Dispose runs even if the release throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					DisposeManaged();
				}
				finally
				{
					base.Dispose(true);
				}
				return;
			}
			try
			{
				ReleaseResources();
			}
			finally
			{
				base.Dispose(false);
			}
		}
		
		public override bool DisposeToothPartAfterRemoveFromJaw
		{
			
			get
			{
				return true;
			}
		}
		
		/// <summary>
		/// Reacts when One of the associated teeth' axises has changed.
		/// </summary>
		public void OnToothAxisChanged(Tooth tooth)
		{
			// Null teeth and calls arriving after disposal are ignored.
			if (tooth != null && !IsDisposedViewerObject)
			{
				UpdateAxisFromTeeth();
			}
		}
		
		public override void OnViewerCallbackMessage(object sender, string message)
		{
			UpdateAxisFromTeeth();
		}
		
		public override void OnRemovedFromTooth(Tooth tooth)
		{
			if (tooth != null)
			{
				// Delegate.Remove matches on target and method, so a newly created delegate for
				// this method removes the one added earlier.
				OnToothAxesChangedEventHandler currentHandlers = tooth.OnToothAxesChanged;
				OnToothAxesChangedEventHandler axisChangedHandler = OnToothAxisChanged;
				tooth.OnToothAxesChanged = (OnToothAxesChangedEventHandler)Delegate.Remove(currentHandlers, axisChangedHandler);
			}
		}
		
		public bool UserInteractionDisabled
		{
			
			get
			{
				return m_UserInteractionDisabled.GetValueOrDefault(false);
			}
		}
		
		public bool UseToothModelInitialMatrixZeroCenter
		{
			
			get
			{
				return m_UseToothModelInitialMatrixZeroCenter.GetValueOrDefault(false);
			}
			
			// Meshes are rebuilt only when the effective value changes. Going from unset, which
			// reads as false, to false triggers no update.
			set
			{
				bool oldValue = UseToothModelInitialMatrixZeroCenter;
				m_UseToothModelInitialMatrixZeroCenter = value;
				if (UseToothModelInitialMatrixZeroCenter != oldValue)
				{
					UpdateTeethMeshes();
				}
			}
		}
		
		/// <summary>
		/// Handlers are always removed first and added back only when onOff is true. Repeated calls
		/// therefore never stack duplicates. Without a scene, nothing is added or removed.
		/// </summary>
		protected void RegisterEvents(bool onOff)
		{
			Scene scene = Scene;
			if (scene != null)
			{
				List<Tooth>.Enumerator enumerator = Teeth.GetEnumerator();
				Tooth tooth;
				while (enumerator.MoveNext())
				{
					tooth = enumerator.Current;
					OnToothAxesChangedEventHandler currentHandlers = tooth.OnToothAxesChanged;
					OnToothAxesChangedEventHandler axisChangedHandler = OnToothAxisChanged;
					tooth.OnToothAxesChanged = (OnToothAxesChangedEventHandler)Delegate.Remove(currentHandlers, axisChangedHandler);
				}
				// The mouse-down handler is attached both to this object and to the scene as a
				// Viewer.
				OnMouseDownObject -= new OnMouseDownObjectEvent(_mouseDownObjectEvent);
				Viewer viewer = scene;
				viewer.OnMouseDownObject -= new OnMouseDownObjectEvent(_mouseDownObjectEvent);
				scene.MouseMove -= new MouseEventHandler(OnViewerMouseMove);
				scene.MouseUp -= new MouseEventHandler(OnViewerMouseUp);
			}
			if (onOff && scene != null)
			{
				List<Tooth>.Enumerator enumerator = Teeth.GetEnumerator();
				Tooth tooth;
				while (enumerator.MoveNext())
				{
					tooth = enumerator.Current;
					OnToothAxesChangedEventHandler currentHandlers = tooth.OnToothAxesChanged;
					OnToothAxesChangedEventHandler axisChangedHandler = OnToothAxisChanged;
					tooth.OnToothAxesChanged = (OnToothAxesChangedEventHandler)Delegate.Combine(currentHandlers, axisChangedHandler);
				}
				Viewer viewer = scene;
				viewer.OnMouseDownObject += new OnMouseDownObjectEvent(_mouseDownObjectEvent);
				scene.MouseMove += new MouseEventHandler(OnViewerMouseMove);
				scene.MouseUp += new MouseEventHandler(OnViewerMouseUp);
				OnMouseDownObject += new OnMouseDownObjectEvent(_mouseDownObjectEvent);
			}
		}
		
		/// <summary>
		/// Runs after deserialization to rebuild the subscriptions that were not saved.
		/// </summary>
		[OnDeserialized()]
		protected void OnDeserialized(StreamingContext context)
		{
			RegisterEvents(!IsDisposedViewerObject);
		}
	}
}
