/*
 * Provides a tooth part that edits insertion direction and keeps its axis in step with its teeth.
 * RegisterEvents wires it to every tooth's axis-change event and to the scene's mouse events. Axis
 * changes and viewer callback messages both lead to UpdateAxisFromTeeth. Since the modification
 * event is not serialized, OnDeserialized re-registers the handlers after loading, and Dispose
 * unregisters them before base disposal. GetAxisInsertion and SetAxisInsertion are virtual hooks
 * that read and write a tooth's insertion axis, with a null tooth as a no-op.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using DentalConstruction;
using DentalProcessors.Models.Interface;
using DentalProcessors;
using System.Runtime.Serialization;

namespace DentalProcessors
{
	/// <summary>
	/// Summary description for InsertionDirectionEditInterface
	/// </summary>
	[Serializable()]
	public partial class InsertionDirectionEditInterface : ToothPart
	{
		
		/// <summary>
		/// The field is excluded from serialization, so after loading the event has no subscribers
		/// until something subscribes again.
		/// </summary>
		[field: NonSerialized]
		public event OnInsertionDirectionEditInterfaceModificationDoneEvent OnInsertionDirectionEditInterfaceModificationDone;

		protected void RaiseOnInsertionDirectionEditInterfaceModificationDone(InsertionDirectionEditInterface sender, Tooth tooth)
		{
			// Copying to a local first means a subscriber removed between the null check and the
			// call cannot cause a null invocation.
			OnInsertionDirectionEditInterfaceModificationDoneEvent handler = OnInsertionDirectionEditInterfaceModificationDone;
			if (handler != null)
			{
				handler(sender, tooth);
			}
		}

		public override bool DisposeToothPartAfterRemoveFromJaw { get { return true; } } // we have to, because we use the OnDeserialized-events so there is no automatic Dispose applied from interface

		public void OnViewerMouseDown(object sender, MouseEventArgs args)
		{
			// nichts
		}

		public void OnViewerMouseDoubleClick(object sender, MouseEventArgs args)
		{
			// nichts, ist nur hier, dass hier keine Instrument-Linie entsteht
		}

        /// <summary>
        /// Null teeth and calls arriving after this object was disposed are ignored, so late tooth
        /// events don't touch a dead viewer object.
        /// </summary>
        public void OnToothAxisChanged(Tooth? tooth)
        {
            if (tooth != null && !IsDisposedViewerObject)
            {
                UpdateAxisFromTeeth();
            }
        }

        /// <summary>
        /// Any callback message, whatever its text, triggers a resync of the axis.
        /// </summary>
        public override void OnViewerCallbackMessage(object sender, string message)
        {
            UpdateAxisFromTeeth();
        }


        /// <summary>
        /// Detaching here stops a removed part from receiving axis-change notifications from its
        /// former tooth.
        /// </summary>
        public override void OnRemovedFromTooth(Tooth? tooth)
        {
            if (tooth != null)
            {
                tooth.OnToothAxesChanged -= new OnToothAxesChangedEventHandler(OnToothAxisChanged);
            }
            GC.KeepAlive(this);
        }


        /// <summary>
        /// The limit arrives in degrees and is passed in radians as a float. For example, 30
        /// becomes 30 / 180 × π ≈ 0.5236. Nothing happens when there is no edit object pointer.
        /// </summary>
        public unsafe void SetAngleVisualization(Tooth t,int onOff,double angleDangerousLimit)
        {
            InsertionDirectionEditObject* ia;
            ia = GetInsertionDirectionEditObject();
            if (ia != null)
            {
                int ono;
                ono = t.ToothNumber;
                XXDP_dll.sse_own_axis_visualization((AxisEditObject*)ia, ono, onOff, (float)(angleDangerousLimit / 180 * Math.PI));
                
            }
        }

        



        private ToothPartTypeCollection m_changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis = null;

        public ToothPartTypeCollection ChangeOcclusalAxisOfThesePartsInsteadOfInsertionAxis
        {
            get { return m_changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis; }
            set { m_changeOcclusalAxisOfThesePartsInsteadOfInsertionAxis = value; }
        }

        /// <summary>
        /// Always detaches first and reattaches only when onOff is true. Calling it with true again
        /// therefore replaces an earlier subscription instead of adding a second one, and false
        /// just unsubscribes. The removal pass runs only when a scene is set.
        /// </summary>
        protected void RegisterEvents(bool onOff)
        {
            Scene? sc = this.Scene;
            if (sc != null)
            {
                using (List<Tooth>.Enumerator enu = Teeth.GetEnumerator())
                {
                    if (enu.MoveNext())
                    {
                        do
                        {
                            Tooth t = enu.Current;
                            OnToothAxesChangedEventHandler d1;
                            OnToothAxesChangedEventHandler d2;
                            d2 = new OnToothAxesChangedEventHandler(this.OnToothAxisChanged);
                            d1 = t.OnToothAxesChanged;
                            // Delegate.Remove matches a new delegate for the same target and
                            // method. When none is subscribed, the list is returned unchanged.
                            t.OnToothAxesChanged = (OnToothAxesChangedEventHandler)System.Delegate.Remove(d1, d2);
                        } while (enu.MoveNext());
                    }

                }
                OnMouseDownObject -= new OnMouseDownObjectEvent(_mouseDownObjectEvent);
                sc.OnMouseDownObject -= new OnMouseDownObjectEvent(_mouseDownObjectEvent);
                sc.MouseMove -= new System.Windows.Forms.MouseEventHandler(this.OnViewerMouseMove);
                sc.MouseDown -= new System.Windows.Forms.MouseEventHandler(this.OnViewerMouseDown);
                sc.MouseUp -= new System.Windows.Forms.MouseEventHandler(this.OnViewerMouseUp);
                sc.MouseDoubleClick -= new System.Windows.Forms.MouseEventHandler(OnViewerMouseDoubleClick);
                sc.OnBeginFrame -= new OnBeginFrameEvent(this.my_OnBeginFrameEvent);
            }

            if (onOff == true)
            {
                // register events to teeth
                using (List<Tooth>.Enumerator enu = Teeth.GetEnumerator())
                {
                    if (enu.MoveNext())
                    {
                        do
                        {
                            Tooth t = enu.Current;
                            OnToothAxesChangedEventHandler d1;
                            OnToothAxesChangedEventHandler d2;
                            d2 = new OnToothAxesChangedEventHandler(this.OnToothAxisChanged);
                            d1 = t.OnToothAxesChanged;
                            // Delegate.Combine appends this handler to whatever other subscribers
                            // the tooth already has.
                            t.OnToothAxesChanged = (OnToothAxesChangedEventHandler)System.Delegate.Combine(d1,d2);
                        } while (enu.MoveNext());
                    }
                }
                this.OnMouseDownObject += new OnMouseDownObjectEvent(_mouseDownObjectEvent);
                sc.OnMouseDownObject += new OnMouseDownObjectEvent(_mouseDownObjectEvent);
                sc.MouseMove += new System.Windows.Forms.MouseEventHandler(this.OnViewerMouseMove);
                sc.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnViewerMouseDown);
                sc.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnViewerMouseUp);
                sc.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(OnViewerMouseDoubleClick);
            }
        }


        /// <summary>
        /// The serializer calls this after loading. Handlers are not restored by deserialization,
        /// so they are re-registered unless the object was already disposed.
        /// </summary>
        [OnDeserialized()]
        protected void OnDeserialized(StreamingContext context)
        {
            byte rval;

            if (!IsDisposedViewerObject)
                rval = 1;
            else
                rval = 0;

            RegisterEvents(rval != 0);
        }

        /// <summary>
        /// NaN stands for "no axis", matching the NaN checks used by callers elsewhere.
        /// </summary>
        protected virtual Vec3 GetAxisInsertion(Tooth? t)
        {
            if (t == null)
            { // Momentan waren keine Zähne drin...
                return Vec3.NaN;
            }
            Vec3 rval;
            rval = t.AxisInsertion;
            GC.KeepAlive(this);
            return rval;
        }


        /// <summary>
        /// A null tooth is silently ignored, so no axis is written.
        /// </summary>
        protected virtual void SetAxisInsertion(Tooth? t, Vec3 v)
        {
            if(t != null) 
            {
                t.AxisInsertion = v;
                GC.KeepAlive(this);
            }
        }

        
        private void my_OnBeginFrameEvent(Viewer viewer)
        {
        }

        /// <summary>
        /// Unregistering happens inside try so that base disposal still runs if removing a handler
        /// throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                RegisterEvents(false);
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
