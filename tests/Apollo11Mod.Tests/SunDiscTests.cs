using System.Linq;
using System.Reflection;
using Apollo11Mod.Moon;
using Apollo11Start;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // Loading the 11 Apollo scene turns every SunTexture quad into a round disc.
    public class SunDiscTests
    {
        [Fact]
        public void TheSunQuadBecomesA64SegmentDiscWithItsMaterialKept()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            var scene = GameHost.LoadApolloScene();
            try
            {
                var sun = scene.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<Transform>(true)).Single(t => t.name == "SunTexture");
                var mesh = sun.GetComponent<MeshFilter>().sharedMesh;
                Assert.Equal(("Apollo11_SunDisc", 66, 64 * 6), (mesh.name, mesh.vertexCount, mesh.triangles.Length));
                // the 1 x 1 quad in the XY plane: a rim of radius 0.5 in that plane
                Assert.All(mesh.vertices.Skip(1), v => Assert.Equal((0.5f, 0f), ((float)System.Math.Round(new Vector2(v.x, v.y).magnitude, 4), v.z)));
                Assert.Equal("SunMat", sun.GetComponent<MeshRenderer>().sharedMaterial.name);
                Assert.Contains("SunDiscFix: 1 sun quad(s) replaced with a round disc on Apollo11Level.", World.Log);
            }
            finally { GameHost.EndRound(); }
        }

        [Fact]
        public void TheDiscLiesInTheTwoLargestAxesWithHalfTheSmallerAsRadiusAndShowsBothSides()
        {
            var disc = typeof(SunDiscFix).GetMethod("Disc", BindingFlags.NonPublic | BindingFlags.Static);
            // a quad thin along x, 1.5 high and 2 deep, centred at (1, 2, 3)
            var m = (Mesh)disc.Invoke(null, new object[] { new Bounds(new Vector3(1f, 2f, 3f), new Vector3(0f, 1.5f, 2f)) });
            Assert.All(m.vertices.Skip(1), v => Assert.Equal((1f, 0.75f), (v.x, (float)System.Math.Round((v - new Vector3(1f, 2f, 3f)).magnitude, 4))));
            var tri = m.triangles;
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 1 }, tri.Take(6));
            // flat bounds of no size: radius 0.5
            m = (Mesh)disc.Invoke(null, new object[] { new Bounds(Vector3.zero, Vector3.zero) });
            Assert.Equal(0.5f, m.vertices[1].magnitude, 4);
        }
    }
}
