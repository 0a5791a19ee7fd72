// Stand-in for the CAD host's ModelAttachmentsDotNet.MeshControllerManager (the mesh controllers of the attachments
// of one step, one of them focused); not the host's code. The undo of the attachments keeps nothing of theirs here.
using System.Collections.Generic;
using DentalHelperLib;

namespace ModelAttachmentsDotNet
{
    public class MeshControllerManager
    {
        private readonly List<MeshController> m_Controllers = new List<MeshController>();
        private MeshController m_Focused;

        public MeshControllerManager(UndoRedoControlInformation undoRedo, IModelAttachmentManager manager)
        {
        }

        public void Add(MeshController controller)
        {
            if (controller != null && !m_Controllers.Contains(controller))
                m_Controllers.Add(controller);
        }

        /// <summary>Gives the controller the focus (null: none has it); the focused one takes the input.</summary>
        public void SetFocus(MeshController controller)
        {
            if (m_Focused != null)
                m_Focused.InputPriority = false;
            m_Focused = controller != null && m_Controllers.Contains(controller) ? controller : null;
            if (m_Focused != null)
                m_Focused.InputPriority = true;
        }

        public MeshController GetFocusedController()
        {
            return m_Focused;
        }
    }
}
