// Stand-in for the CAD host's editable viewer object (DentalBaseDotNet.BasicEditInterface); not the host's code.
// Holds the native edit object (Object3D) that its subclasses read and write; draws nothing.
namespace DentalBaseDotNet
{
    public unsafe class BasicEditInterface : ViewerObject
    {
        private void* m_Object3D;

        /// <summary>The native edit object, or null.</summary>
        public void* GetObject3D()
        {
            return m_Object3D;
        }

        protected void SetObject3D(void* object3D)
        {
            m_Object3D = object3D;
        }

        /// <summary>Raised when the user finished an edit with the object's controls.</summary>
        public event EditActionEventHandler EditActionFinishedEvent;

        protected void raise_EditActionFinishedEvent(BasicEditInterface sender)
        {
            EditActionFinishedEvent?.Invoke(sender);
        }

        /// <summary>Raised at each step, and at the start, of the user's edit; and when the user deletes part of the shape.</summary>
        public event EditActionEventHandler EditActionStepEvent;

        public event EditActionEventHandler EditActionStartEvent;

        public event EditActionEventHandler DeleteActionEvent;

        /// <summary>The user can edit the object.</summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>Raised when the part of the object under the mouse or being dragged (its tag) changed.</summary>
        public event EditActionEventHandler FocusedTagChanged;

        protected void raise_FocusedTagChanged(BasicEditInterface sender)
        {
            FocusedTagChanged?.Invoke(sender);
        }
    }
}
