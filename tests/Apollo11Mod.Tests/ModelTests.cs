/*
 * Checks that landing on the moon gives the dropship hull, two of its doors and the surface and
 * interior fire exits new meshes built from embedded data. The old parts are kept but their
 * renderers are disabled. The second test creates two named materials before the level loads, then
 * checks which material fills each new slot. This shows that a missing material is replaced by the
 * first listed fallback that exists, or else by any material with a project prefix.
 */
using System.Linq;
using Apollo11Start;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The 1.0.7 models (dropship, doors, fire exits) built from the embedded model data.
    public class ModelTests
    {
        /// <summary>
        /// Returns the shared materials of the MeshRenderer at a child path. A wrong path makes
        /// Find return null, so the test fails with an exception rather than a false match.
        /// </summary>
        static Material[] Mats(Transform t, string path) => t.Find(path).GetComponent<MeshRenderer>().sharedMaterials;

        [Fact]
        public void ADropshipHullDoorsAndFireExitsGetTheNewModels()
        {
            World.Boot();
            GameHost.Land();
            var env = GameHost.MoonScene.GetRootGameObjects()[0].transform;
            try
            {
                Transform hull = env.Find("ItemShip/LB_DropshipHull");
                // The old hull part stays in the scene, but its renderer is turned off.
                Assert.False(hull.Find("LB_DropshipPart1").GetComponent<MeshRenderer>().enabled);
                Mesh mesh = hull.Find("LB_DropshipV107").GetComponent<MeshFilter>().sharedMesh;
                // The tuple compares the mesh name, vertex count and submesh count in one
                // assertion. The two submeshes line up with the material slots 0 and 1 that both
                // tests read.
                Assert.Equal(("Apollo11_dropship", 18, 2), (mesh.name, mesh.vertexCount, mesh.subMeshCount));
                Assert.Equal("LB_DropshipHull", Mats(hull, "LB_DropshipV107")[0].name);
                foreach (string d in new[] { "Door1", "Door2" })
                    Assert.Equal("Apollo11_dropship_door", env.Find("ItemShip/" + d).GetComponent<MeshFilter>().sharedMesh.name);
                // Of the eight doors the code counts, only two are expected to be re-skinned.
                Assert.Contains("2/8 doors re-skinned", World.Log);

                // surface fire exit: old hatch hidden, pad kept, the new hatch (Bunker_Steel -> LB_Frame) with two rails
                Transform exit = env.Find("BunkerFireExitHatch");
                Assert.False(exit.Find("V2_Bunker_HatchLid").GetComponent<MeshRenderer>().enabled);
                Assert.True(exit.Find("V2_Bunker_Concrete__Pad").GetComponent<MeshRenderer>().enabled);
                Assert.Equal("LB_Frame", Mats(exit, "LB_FireExitV107")[0].name);
                // The two BoxColliders under the new hatch are its two rails.
                Assert.Equal(2, exit.Find("LB_FireExitV107").GetComponentsInChildren<BoxCollider>().Length);

                // interior fire exit of the woken tile
                Transform group = GameHost.MoonScene.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<Transform>())
                    .First(t => t.name == "FireExitGroup");
                // The interior exit keeps its old hatch object but hides its renderer, the same as
                // the surface exit.
                Assert.False(group.Find("LB_FireExitHatch").GetComponent<MeshRenderer>().enabled);
                Assert.Equal("Apollo11_fireexit_interior", group.Find("LB_FireExitV107").GetComponent<MeshFilter>().sharedMesh.name);
            }
            finally { GameHost.EndRound(); }
        }

        [Fact]
        public void MissingMaterialsFallBackInListOrderElseToAnyProjectMaterial()
        {
            World.Boot();
            // Both materials are created before the level loads, so the lookup by name can find
            // them.
            Shader lit = Shader.Find("HDRP/Lit");
            var dark = new Material(lit) { name = "LB_Dark" };          // LB_DropshipDark -> LB_Dark
            var stripe = new Material(lit) { name = "Bunker_Stripe" };  // LB_Hazard -> LB_DropshipStripe (absent), Bunker_Stripe
            GameHost.LoadLevel(GameHost.Apollo);
            var env = GameHost.LoadApolloScene().GetRootGameObjects()[0].transform;
            try
            {
                // Assert.Same checks the exact instance, which proves the first fallback in the
                // list was chosen.
                Assert.Same(dark, Mats(env, "ItemShip/LB_DropshipHull/LB_DropshipV107")[1]);
                Assert.Same(stripe, Mats(env, "BunkerFireExitHatch/LB_FireExitV107")[1]);
                // LB_DropshipDoor: neither LB_DoorWhite nor LB_Panel is loaded
                Assert.Matches("^(LB_|LM_|SV3_|Bunker_)", Mats(env, "ItemShip/Door1")[0].name);
            }
            finally
            {
                // Cleanup ends the round and destroys both materials. It then steps one frame
                // because Object.Destroy only takes effect at the end of a frame.
                GameHost.EndRound();
                Object.Destroy(dark);
                Object.Destroy(stripe);
                GameHost.RunFrames(GameHost.Step);
            }
        }
    }
}
