/*
 * Checks VanillaRefs, a component whose refs entries each name a target component and property on
 * its GameObject and a source in the running game to copy into it. The first test gives one entry
 * of each source kind to a fresh instance, and checks that the bundle's manifest was applied at
 * round start. The second shows that misses while StartOfRound.Instance is null are logged once
 * and retried on each enable. The third drives VanillaResolver.FindPath and PropAccess directly on
 * hand-built objects.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Apollo11Start;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // Vanilla references set from the live game, on waking prefabs and from the bundle's
    // manifests at round start.
    public class VanillaRefsTests
    {
        /// <summary>
        /// Optional parts default to empty strings and component index 0, so each entry spells out
        /// only what its source kind needs.
        /// </summary>
        static VRef R(string comp, string prop, string src, string srcPath = "", string srcComp = "", string srcProp = "", int compIndex = 0, string target = "") =>
            new VRef { target = target, comp = comp, compIndex = compIndex, prop = prop, src = src, srcPath = srcPath, srcComp = srcComp, srcProp = srcProp };

        [Fact]
        public void EachSourceKindIsSetFromTheGameAndManifestsApplyAtRoundStart()
        {
            World.Boot();
            GameHost.RunFrames(GameHost.Step);  // the round's first frame: StartOfRound.Start
            // The manifest applied at round start put every bundle item's prefab AudioSource on a
            // Diagetic mixer group.
            Assert.All(GameHost.Bundle.LoadAllAssets<Item>(), i => Assert.Equal("Diagetic", i.spawnPrefab.GetComponent<AudioSource>().outputAudioMixerGroup.audioMixer?.name));
            Assert.Contains("VanillaAssetRefs applied from 1 manifest(s), 0 missing; running totals", World.Log);

            var prefab = EngineHost.NewAsset("T9bProp");
            // Two Animators: the first entry targets index 0 by default, the second sets compIndex
            // 1, and both must end with GasGiant.
            prefab.AddComponent<Animator>();
            prefab.AddComponent<Animator>();
            prefab.AddComponent<AudioSource>();
            prefab.AddComponent<EntranceTeleport>();
            prefab.AddComponent<PhysicsProp>();
            var body = new GameObject("Mesh");
            body.transform.SetParent(prefab.transform, false);
            // One empty slot gives data[0] a place to be written.
            body.AddComponent<MeshRenderer>().sharedMaterials = new Material[1];
            // One entry per source kind: an asset by type and name, a level's component, a mixer
            // group by path, a named object's child, a singleton's field, an item's
            // ScriptableObject, a child of an item's prefab, and the player.
            prefab.AddComponent<VanillaRefs>().refs = new[]
            {
                R("Animator", "m_Controller", "asset:UnityEngine.RuntimeAnimatorController:GasGiant"),
                R("Animator", "m_Controller", "level:VowLevel", srcComp: "Animator", srcProp: "m_Controller", compIndex: 1),
                R("AudioSource", "OutputAudioMixerGroup", "mixer:Diagetic/SFX"),
                R("MeshRenderer", "m_Materials.Array.data[0]", "go:Flowerman", "Model", "MeshRenderer", "m_Materials.Array.data[0]", target: "Mesh#0"),
                R("EntranceTeleport", "entrancePoint", "single:RoundManager", srcProp: "spawnedScrapContainer"),
                R("PhysicsProp", "itemProperties", "itemSO:BigBolt"),
                R("PhysicsProp", "parentObject", "item:BigBolt", "ScanNode", "Transform"),
                R("PhysicsProp", "radarIcon", "player", srcComp: "Transform"),
            };
            // The copy resolves its refs on waking; no further call is made before the checks.
            var live = Object.Instantiate(prefab);
            try
            {
                Assert.All(live.GetComponents<Animator>(), a => Assert.Equal("GasGiant", a.runtimeAnimatorController?.name));
                Assert.Equal("Diagetic", live.GetComponent<AudioSource>().outputAudioMixerGroup?.audioMixer.name);
                // Target "Mesh#0" picked the child Mesh; the material came from Flowerman's Model
                // renderer.
                Assert.Equal("FlowermanBody", live.transform.Find("Mesh").GetComponent<MeshRenderer>().sharedMaterials[0]?.name);
                // "single:" read RoundManager's spawnedScrapContainer field.
                Assert.Same(GameHost.Manager.spawnedScrapContainer, live.GetComponent<EntranceTeleport>().entrancePoint);
                var prop = live.GetComponent<PhysicsProp>();
                Item bolt = GameHost.Round.allItemsList.itemsList.First(i => i.name == "BigBolt");
                Assert.Same(bolt, prop.itemProperties);
                // "item:" with a path and component gives that Transform inside the item's spawn
                // prefab.
                Assert.Same(bolt.spawnPrefab.transform.Find("ScanNode"), prop.parentObject);
                Assert.Same(GameHost.Players[0].transform, prop.radarIcon);
                // The summary counts resolved entries out of all eight.
                Assert.Contains("VanillaRefs 'T9bProp(Clone)': 8/8 vanilla refs resolved from the game", World.Log);
            }
            finally
            {
                Object.Destroy(live);
                Object.Destroy(prefab);
            }
        }

        [Fact]
        public void MissesAreLoggedOnceAndRetriedUntilTheGameIsReady()
        {
            World.Boot();
            var prefab = EngineHost.NewAsset("T9bEarlyProp");
            prefab.AddComponent<EntranceTeleport>();
            prefab.AddComponent<VanillaRefs>().refs = new[]
            {
                R("EntranceTeleport", "entrancePoint", "player", srcComp: "Transform"),
                R("EntranceTeleport", "entrancePoint", "asset:NoTypeGiven"),  // throws: one failing entry
            };
            // Setting Instance to null by reflection makes the game look not ready; the finally
            // block below puts the round back.
            var instance = typeof(StartOfRound).GetProperty("Instance");
            // Baselines for the running totals checked after the retries.
            int ok = VanillaResolver.TotalOk, fail = VanillaResolver.TotalFail;
            GameObject live;
            VanillaResolver.Flush();  // as a scene load does: nothing cached from earlier tests
            instance.SetValue(null, null);  // no StartOfRound yet: the game is not ready
            try
            {
                live = Object.Instantiate(prefab);  // Awake, then OnEnable tries again
                // The toggle reruns OnEnable: a third attempt, still not ready.
                live.SetActive(false);
                live.SetActive(true);
            }
            finally { instance.SetValue(null, GameHost.Round); }
            try
            {
                var refs = live.GetComponent<VanillaRefs>();
                // Nothing resolves while StartOfRound is absent.
                Assert.False(refs.resolved);
                Assert.Null(live.GetComponent<EntranceTeleport>().entrancePoint);
                live.SetActive(false);
                live.SetActive(true);  // ready: the player is found, the other miss is final
                // resolved is set although the throwing entry still misses, so a final miss stops
                // the retries.
                Assert.True(refs.resolved);
                Assert.Same(GameHost.Players[0].transform, live.GetComponent<EntranceTeleport>().entrancePoint);
                live.SetActive(false);
                live.SetActive(true);  // resolved: no more tries
                // Three unready attempts miss both entries (6 fails); the ready one finds the
                // player (1 ok) and misses the throwing entry (1 fail); the attempt after
                // resolution counts nothing.
                Assert.Equal((ok + 1, fail + 7), (VanillaResolver.TotalOk, VanillaResolver.TotalFail));
                // Repeated attempts log each miss once; the throwing entry's line carries the
                // exception type.
                Assert.Single(Regex.Matches(World.Log, @"MISS on 'T9bEarlyProp\(Clone\)'.* player .*source not found"));
                Assert.Single(Regex.Matches(World.Log, @"MISS on 'T9bEarlyProp\(Clone\)'.*asset:NoTypeGiven.*ArgumentOutOfRangeException"));
                // A summary is logged per attempt, so both the 0/2 and 1/2 lines appear.
                Assert.Contains("VanillaRefs 'T9bEarlyProp(Clone)': 0/2 vanilla refs resolved from the game, 2 MISSING", World.Log);
                Assert.Contains("VanillaRefs 'T9bEarlyProp(Clone)': 1/2 vanilla refs resolved from the game, 1 MISSING", World.Log);
            }
            finally
            {
                Object.Destroy(live);
                Object.Destroy(prefab);
            }
        }

        [Fact]
        public void PropertyPathsAndIndexedChildPaths()
        {
            World.Boot();
            var root = new GameObject("T9bRoot");
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            try
            {
                Transform Child(Transform parent, string n)
                {
                    var c = new GameObject(n).transform;
                    c.SetParent(parent, false);
                    return c;
                }
                // The third child is literally named "#1".
                Transform a = Child(root.transform, "A"), b = Child(root.transform, "B"), hash = Child(root.transform, "#1");
                Transform c = Child(b, "C");
                // "B#1" means the child named B at sibling index 1, then its child C.
                Assert.Same(c, VanillaResolver.FindPath(root.transform, "B#1/C"));
                Assert.Null(VanillaResolver.FindPath(root.transform, "B#0"));  // child 0 is A: a reordered tree misses
                // An index past the children misses without throwing.
                Assert.Null(VanillaResolver.FindPath(root.transform, "B#7"));
                Assert.Same(hash, VanillaResolver.FindPath(root.transform, "#1"));  // nothing before '#': a plain name
                // An empty path gives the root itself.
                Assert.Same(root.transform, VanillaResolver.FindPath(root.transform, ""));

                var r = root.AddComponent<MeshRenderer>();
                r.sharedMaterials = new Material[2];
                var mat = new Material(Shader.Find("HDRP/Lit")) { name = "T9bMat" };
                // Set returns true when the path lands and false when it does not, as with
                // data[2]; Get then returns null.
                Assert.True(PropAccess.Set(r, "m_Materials.Array.data[1]", mat));
                Assert.Same(mat, PropAccess.Get(r, "m_Materials.Array.data[1]"));
                Assert.False(PropAccess.Set(r, "m_Materials.Array.data[2]", mat));
                Assert.Null(PropAccess.Get(r, "m_Materials.Array.data[2]"));
                // a path below a built-in accessor or alias reads and writes into what it gives
                Assert.True(PropAccess.Set(r, "m_Materials.Array.data[1].name", "T9bMat2"));
                Assert.Equal("T9bMat2", PropAccess.Get(r, "m_Materials.Array.data[1].name"));
                // The rename changed the material object itself, still in slot 1.
                Assert.Same(mat, r.sharedMaterials[1]);
                Assert.True(PropAccess.Set(a, "m_LocalPosition.x", 3f));  // the alias's struct is set back
                Assert.Equal(3f, PropAccess.Get(a, "m_LocalPosition.x"));
                Assert.True(PropAccess.Set(r, "m_Enabled", false));  // m_ name -> its property
                Assert.False(r.enabled);
                Assert.True(PropAccess.Set(a, "localPosition.y", 2f));  // a struct member is written back
                Assert.Equal(2f, a.localPosition.y);
                // A List field takes the same Array.data[i] form as an array.
                level.Enemies.Add(new SpawnableEnemyWithRarity(null, 5));
                Assert.True(PropAccess.Set(level, "Enemies.Array.data[0].rarity", 7));
                Assert.Equal(7, PropAccess.Get(level, "Enemies.Array.data[0].rarity"));
                // Index 1 is past the single entry.
                Assert.False(PropAccess.Set(level, "Enemies.Array.data[1].rarity", 7));
                // An unknown member fails on both sides: Set gives false, Get null even with a
                // subpath.
                Assert.False(PropAccess.Set(level, "noSuchField", 1));
                Assert.Null(PropAccess.Get(level, "noSuchField.x"));
                Object.Destroy(mat);
            }
            finally
            {
                Object.Destroy(root);
                Object.Destroy(level);
            }
        }
    }
}
