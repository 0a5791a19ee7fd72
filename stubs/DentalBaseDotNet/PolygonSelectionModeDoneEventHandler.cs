// Stand-in for the CAD host's DentalBaseDotNet.PolygonSelectionModeDoneEventHandler (the user has
// drawn a polygon in the viewer); not the host's code. It hands on the polygon's corners, in world
// coordinates.
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public delegate void PolygonSelectionModeDoneEventHandler(List<Vec3> polygon);
}
