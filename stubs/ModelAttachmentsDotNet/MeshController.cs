// Stand-in for the CAD host's ModelAttachmentsDotNet.MeshController (the handles that reshape an attachment's mesh
// in the viewer); not the host's code. No handle is shown; it keeps whether it has the input.
using System;

namespace ModelAttachmentsDotNet
{
    public class MeshController : IMeshController
    {
        /// <summary>Raised at each step of a reshaping by the handles.</summary>
        public event Action MeshControllerStep;

        /// <summary>Raised when a reshaping by the handles ends.</summary>
        public event Action MeshControllerStop;

        /// <summary>Whether the controller's handles take the mouse before the viewer (while it is focused).</summary>
        public bool InputPriority { get; set; }

        public bool HasInputPriority()
        {
            return InputPriority;
        }
    }
}
