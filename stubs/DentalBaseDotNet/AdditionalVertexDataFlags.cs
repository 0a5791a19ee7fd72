// Stand-in for the CAD host's DentalBaseDotNet.AdditionalVertexDataFlags (the per-vertex data a mesh
// backup stores besides positions); not the host's code. Members: every name the sources use.
using System;

namespace DentalBaseDotNet
{
    [Flags]
    public enum AdditionalVertexDataFlags
    {
        None = 0,
        TextureCoord = 1 << 0,
        TextureCoord1 = 1 << 1,
        TextureCoord2 = 1 << 2,
        TextureCoord_HasEclusiveBackup = 1 << 3,
        TextureCoord_KeepIfFlag = 1 << 4,
        TriangleTextureCoordinates = 1 << 5,
        Colors = 1 << 6,
        VertexColors = Colors,
        Tangents = 1 << 7,
        VertexData_AdjacentTrianglesIndices = 1 << 8,
        VertexData_UserPointMarker_1 = 1 << 9,
        All = (1 << 10) - 1,
    }
}
