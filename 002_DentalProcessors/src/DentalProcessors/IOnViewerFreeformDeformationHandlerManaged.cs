/*
 * Managed receiver for viewer freeform deformation. It gets the viewer object plus
 * nDeformedVertices raw CVertex pointers, so implementations must use unsafe code.
 */
using DentalBase;
using DentalBaseDotNet;

namespace DentalProcessors;

internal interface IOnViewerFreeformDeformationHandlerManaged
{
    unsafe void OnViewerFreeformDeformation(DentalBaseDotNet.ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices);
}
