using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Jobs P35-P36: freeforming, tooth library switch and library model editing.</summary>
    public class FreeformingTests
    {
        /// <summary>A part with the given corners (x, y, z each) and triangles (three corner indices each).</summary>
        private static unsafe ToothPart Part(ToothPartType type, Scene scene, double[] corners, params int[] triangles)
        {
            IMesh* mesh = IMesh.Create(corners.Length / 3, triangles.Length / 3);
            for (int i = 0; i < corners.Length; i++)
                mesh->Vertices[i] = corners[i];
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            var part = new ToothPart(type, scene);
            part.SetMesh(mesh);
            part.RenderMaterial = new RenderMaterial("test");
            return part;
        }

        [Fact]
        public void P35_DistanceTextureScalesSignedDistancesIntoTheRange()
        {
            var scene = new Scene();
            // The floor triangle faces up (+z); the points lie 1 above it, on it and 0.5 below it.
            ToothPart floor = Part(ToothPartType.AnatomicPart, scene, new double[] { -10, -10, 0, 10, -10, 0, 0, 10, 0 }, 0, 1, 2);
            ToothPart points = Part(ToothPartType.AnatomicPart, scene, new double[] { 0, 0, 1, 0, 0, 0, 0, 0, -0.5 });
            var pairs = new List<Tuple<ViewerObject, ViewerObject>> { Tuple.Create<ViewerObject, ViewerObject>(points, floor) };

            using (var signed = new FreeformDistanceVisualizationTexture(new Viewer(), pairs, -1, 1, 2, true))
            {
                Assert.Equal(new[] { 1.0, 0.5, 0.25 }, Enumerable.Range(0, 3).Select(i => points.GetVertexAt(i).TextureCoord.x));
                Assert.StartsWith("FreeformDistanceVisualizationTexture", points.GetTexture(2).Name);
            }
            // Disposing takes the tool's texture off again.
            Assert.Null(points.GetTexture(2));

            using (var unsigned = new FreeformDistanceVisualizationTexture(new Viewer(), pairs, 0, 2, 2, false))
                Assert.Equal(new[] { 0.5, 0.0, 0.25 }, Enumerable.Range(0, 3).Select(i => points.GetVertexAt(i).TextureCoord.x));
        }
    }
}
