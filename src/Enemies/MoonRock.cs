/*
 * Builds the Moon Rock enemy at load time from embedded resources: a JSON layout and a flat float
 * vertex buffer become a six-bone rig of mesh pieces, pebbles and a thrown-chunk mesh, dressed
 * with materials cloned from the plugin's asset bundle and with procedurally synthesised sounds.
 * Build calls MakeMaterials first because the mesh loop reads the static materials it fills, and
 * Build stores the projectile mesh that MakeThrownRock later reads. The finished hierarchy gets
 * colliders, a scan node, audio sources, a zero-speed NavMeshAgent and a MoonRockAI that is handed
 * the bones, both postures, materials and clips. MoonRockAudio renders each clip sample by sample
 * from a fixed seed.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// A boulder on the surface of 11 Apollo that later in the day unfolds into a tall rock
    /// creature and lobs chunks of itself at anything that moves.
    ///
    /// The rock mesh is generated and shipped as embedded resources (moonrock.json/.bin).
    /// Every vertex belongs to one of six bones (MoonRockFactory.BoneOrder): Body, Head,
    /// ArmL, ArmR, LegL, LegR.  MoonRockAI poses those bones between their rest and raised
    /// postures.
    /// </summary>
    internal static class MoonRockFactory
    {
        /// <summary>
        /// Bone indices into BoneOrder and into every per-bone array passed to MoonRockAI; the
        /// numbers must stay in step with the order of the names below.
        /// </summary>
        internal const int Body = 0, Head = 1, ArmL = 2, ArmR = 3, LegL = 4, LegR = 5;
        /// <summary>
        /// Build creates bones in this order and looks up layout entries and mesh parents by these
        /// exact names, so a layout bone name outside this list cannot be placed.
        /// </summary>
        internal static readonly string[] BoneOrder = { "Body", "Head", "ArmL", "ArmR", "LegL", "LegR" };

        //------------------------------------------------------------------
        // Mesh + rig layout
        //------------------------------------------------------------------
        [Serializable] public class BoneDef
        {
            /// <summary>
            /// Matched against BoneOrder entries; a BoneOrder name with no matching entry makes
            /// Build throw from First().
            /// </summary>
            public string name;
            /// <summary>
            /// All four vectors are three-float arrays read through V, so a missing or short array
            /// becomes Vector3.zero; rotations are Euler angles in degrees, fed to
            /// Quaternion.Euler.
            /// </summary>
            public float[] restPos;   // rest posture (= as modeled), local to the creature root
            public float[] restRot;
            public float[] upPos;     // posed
            public float[] upRot;
        }
        /// <summary>
        /// One renderable piece of the shared vertex buffer; JsonUtility fills it from the layout
        /// file.
        /// </summary>
        [Serializable] public class MeshDef
        {
            /// <summary>
            /// Only "", the BoneOrder names and the two '#' prefixes are handled; any other value
            /// gives Array.IndexOf -1 and an out-of-range bone lookup in Build.
            /// </summary>
            public string bone;       // bone it is parented to; "" = ground, "#pebble*" = floor rock, "#thrown" = projectile
            /// <summary>
            /// Any value other than "glow" or "dust" falls through to the plain rock material.
            /// </summary>
            public string mat;        // "" | "dust" | "glow"
            /// <summary>
            /// Counted in vertices, not floats: MakeMesh multiplies by the five floats each vertex
            /// takes, so vstart 10 starts at float 50.
            /// </summary>
            public int vstart, vcount;
            /// <summary>
            /// Used only for pebbles; bone-parented pieces keep their vertices' own coordinates at
            /// the bone origin.
            /// </summary>
            public float[] pos;       // the mesh's own local position
        }
        [Serializable] public class Layout
        {
            /// <summary>
            /// texSize is the width and height of the square raw textures read by RawTex; version
            /// is only logged.
            /// </summary>
            public int version, texSize;
            public BoneDef[] bones;
            /// <summary>
            /// handBone and eyeBone must be BoneOrder names, since Build indexes the bone array
            /// with Array.IndexOf on them.
            /// </summary>
            public string handBone, eyeBone;
            public float[] handPos, eyePos;
            public MeshDef[] meshes;
        }

        /// <summary>
        /// Reads a whole manifest resource of this assembly into memory; a missing name throws
        /// instead of returning null, so every resource Build needs is mandatory except the normal
        /// map, whose failure is caught.
        /// </summary>
        static byte[] Res(string name)
        {
            using var s = typeof(MoonRockFactory).Assembly.GetManifestResourceStream(name);
            if (s == null) throw new FileNotFoundException("embedded resource missing: " + name);
            var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
        }
        /// <summary>
        /// Tolerates absent JSON arrays by returning zero; elements past the third are ignored.
        /// </summary>
        static Vector3 V(float[] a) => a != null && a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;

        /// <summary>
        /// Builds the creature prefab, its EnemyType and its terminal node and keyword.
        /// </summary>
        internal static EnemyType Build(int maxCount, out TerminalNode node, out TerminalKeyword keyword)
        {
            // The layout is decoded from UTF-8 JSON by Unity's JsonUtility, which only fills the
            // public fields of the Serializable classes above.
            var layout = UnityEngine.JsonUtility.FromJson<Layout>(System.Text.Encoding.UTF8.GetString(Res("moonrock.json")));
            var raw = Res("moonrock.bin");
            // The .bin is a packed float buffer: every 4 bytes are one float, copied byte for byte
            // in the machine's native byte order.
            var verts = new float[raw.Length / 4];
            System.Buffer.BlockCopy(raw, 0, verts, 0, raw.Length);
            // Must come before the mesh loop, which assigns rockMat, dustMat and crackMat to
            // renderers.
            MakeMaterials(layout.texSize);

            // hidden, inactive container for the prefab
            holder = new GameObject("Apollo11_MoonRockPrefabs");
            // Parenting the prefab under this inactive, hidden, scene-surviving object keeps it
            // out of the live scene while it serves as a template.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
            var root = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("Apollo11MoonRock");
            // Only reparented when the new prefab is active in the hierarchy; once under the
            // inactive holder it no longer is.
            if (root.activeInHierarchy) root.transform.SetParent(holder.transform, false);
            root.layer = LayerMask.NameToLayer("Enemies");

            var enemy = ScriptableObject.CreateInstance<EnemyType>();
            enemy.name = "MoonRockEnemy";
            enemy.enemyName = "Moon Rock";
            enemy.enemyPrefab = root;
            // A constant of 1 across the whole day, so spawn weight does not change with time of
            // day.
            enemy.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            enemy.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            enemy.useNumberSpawnedFalloff = false;
            enemy.spawnInGroupsOf = 1;
            enemy.PowerLevel = 2;
            enemy.MaxCount = maxCount;
            enemy.isOutsideEnemy = true;
            enemy.isDaytimeEnemy = false;
            enemy.canDie = true;
            enemy.canBeStunned = true;
            enemy.canBeDestroyed = true;
            enemy.destroyOnDeath = false;
            enemy.stunTimeMultiplier = 0.5f;
            enemy.doorSpeedMultiplier = 1f;
            enemy.stunGameDifficultyMultiplier = 0f;
            enemy.canSeeThroughFog = true;
            enemy.loudnessMultiplier = 1f;
            enemy.timeToPlayAudio = 0.5f;
            // Both push values at zero so touching the creature never pushes the player.
            enemy.pushPlayerForce = 0f;       // a boulder doesn't shoulder the player
            enemy.pushPlayerDistance = 0f;
            enemy.normalizedTimeInDayToLeave = 1f;

            // Each clip is synthesised once here and shared by the enemy type fields and the AI
            // fields below.
            var rumbleClip = MoonRockAudio.Rumble();
            var throwClip = MoonRockAudio.Whoosh();
            var impactClip = MoonRockAudio.Crash();
            var stepClip = MoonRockAudio.Step();
            var hurtClip = MoonRockAudio.Hurt();
            enemy.hitBodySFX = hurtClip;
            enemy.deathSFX = impactClip;
            enemy.stunSFX = hurtClip;
            enemy.hitEnemyVoiceSFX = hurtClip;
            // Order is rumble, throw, impact, step, hurt, giving each clip a fixed index 0 to 4 in
            // this array.
            enemy.audioClips = new[] { rumbleClip, throwClip, impactClip, stepClip, hurtClip };

            // ---- skeleton ----------------------------------------------------
            var model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            // Five parallel arrays indexed by the bone constants; the prefab starts in the rest
            // posture and the AI receives both postures to pose between.
            var bones = new Transform[BoneOrder.Length];
            var restPos = new Vector3[bones.Length]; var upPos = new Vector3[bones.Length];
            var restRot = new Vector3[bones.Length]; var upRot = new Vector3[bones.Length];
            for (int i = 0; i < BoneOrder.Length; i++)
            {
                // Bones are looked up by name, so the layout may list them in any order; a missing
                // name throws.
                var def = layout.bones.First(b => b.name == BoneOrder[i]);
                bones[i] = new GameObject(def.name).transform;
                bones[i].SetParent(model.transform, false);
                restPos[i] = V(def.restPos); restRot[i] = V(def.restRot);
                upPos[i] = V(def.upPos);   upRot[i] = V(def.upRot);
                bones[i].localPosition = restPos[i];
                bones[i].localRotation = Quaternion.Euler(restRot[i]);
            }

            // ---- visual pieces straight from moonrock.bin --------------------
            var glowRenderers = new System.Collections.Generic.List<Renderer>();
            var pebbles = new System.Collections.Generic.List<Transform>();
            foreach (var md in layout.meshes)
            {
                var mesh = MakeMesh(verts, md);
                // The projectile mesh is not placed in the prefab; it is kept statically for
                // MakeThrownRock, which yields chunks with no mesh if Build has not run.
                if (md.bone == "#thrown") { thrownMesh = mesh; continue; }          // the chunk model
                // Pebbles sit directly under the root at their own offset and always use the plain
                // rock material, whatever their mat field says.
                if (md.bone.StartsWith("#pebble"))
                {
                    var go = new GameObject("Pebble");
                    go.transform.SetParent(root.transform, false);
                    go.transform.localPosition = V(md.pos);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = rockMat;
                    pebbles.Add(go.transform);
                    continue;
                }

                // An empty bone name parents the piece to the root so it stays still while bones
                // move; otherwise the piece follows its bone.
                var parent = string.IsNullOrEmpty(md.bone) ? root.transform : bones[Array.IndexOf(BoneOrder, md.bone)];
                var piece = new GameObject((md.bone == "" ? "Ground" : md.bone) + "_" + md.mat);
                piece.transform.SetParent(parent, false);
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = piece.AddComponent<MeshRenderer>();
                r.sharedMaterial = md.mat == "glow" ? crackMat : (md.mat == "dust" ? dustMat : rockMat);
                // Only glow pieces are collected, in layout order, for MoonRockAI's glowRenderers.
                if (md.mat == "glow") glowRenderers.Add(r);
            }
            // Vertex total sums every mesh entry, including the thrown chunk and pebbles.
            Plugin.Log.LogInfo($"Moon Rock model: {layout.meshes.Length} meshes, {layout.meshes.Sum(m => m.vcount)} verts, " +
                               $"{glowRenderers.Count} glow parts, {pebbles.Count} pebbles, {bones.Length} bones (layout v{layout.version}).");

            // Each call adds another 3D AudioSource to the root: silent until played, no Doppler
            // shift, full volume within 4 m and fading linearly to nothing at 80 m.
            AudioSource Src()
            {
                var a = root.AddComponent<AudioSource>();
                a.playOnAwake = false; a.spatialBlend = 1f; a.dopplerLevel = 0f;
                a.rolloffMode = AudioRolloffMode.Linear; a.minDistance = 4f; a.maxDistance = 80f;
                return a;
            }

            // Parented to a bone, so the spawn point moves with that bone's pose rather than
            // staying at a fixed spot on the root.
            var hand = new GameObject("Hand").transform;             // projectile spawn
            hand.SetParent(bones[Array.IndexOf(BoneOrder, layout.handBone)], false);
            hand.localPosition = V(layout.handPos);
            var eye = new GameObject("Eye").transform;
            eye.SetParent(bones[Array.IndexOf(BoneOrder, layout.eyeBone)], false);
            eye.localPosition = V(layout.eyePos);

            // ---- network hitbox: sized to the chassis, never posed -----------
            int enemyLayer = LayerMask.NameToLayer("Enemies");
            var hit = new GameObject("Hitbox");
            hit.transform.SetParent(root.transform, false);
            hit.layer = enemyLayer;
            var triggerBox = hit.AddComponent<BoxCollider>();
            triggerBox.isTrigger = true;
            triggerBox.center = new Vector3(0f, 2.1f, 0.3f);
            triggerBox.size = new Vector3(4.4f, 4.2f, 4.4f);
            // Its mainScript is set to the AI further down, once the AI component exists.
            var detector = hit.AddComponent<EnemyAICollisionDetect>();

            // solid body collider: stops the player walking through the rock
            var solidObject = new GameObject("Solid"); solidObject.transform.SetParent(root.transform, false); solidObject.layer = 0;
            var solid = solidObject.AddComponent<BoxCollider>();
            solid.center = new Vector3(0f, 0.6f, 0.2f); solid.size = new Vector3(3.4f, 1.5f, 4.2f);
            // A kinematic Rigidbody without gravity gives the colliders a body for trigger
            // contacts without physics moving the rock.
            var body = root.AddComponent<Rigidbody>();
            body.isKinematic = true; body.useGravity = false;

            // scan node
            var scanRoot = new GameObject("ScanNode");
            scanRoot.transform.SetParent(root.transform, false);
            scanRoot.layer = LayerMask.NameToLayer("ScanNode");
            scanRoot.transform.localPosition = new Vector3(0f, 2f, 0.3f);
            var scanCol = scanRoot.AddComponent<BoxCollider>();
            scanCol.isTrigger = true; scanCol.size = Vector3.one;
            var scan = scanRoot.AddComponent<ScanNodeProperties>();
            scan.headerText = "Boulder";
            scan.subText = "Just a rock...?";
            // Scannable from 2 to 60 m, but only with line of sight.
            scan.nodeType = 0; scan.minRange = 2; scan.maxRange = 60;
            scan.requiresLineOfSight = true; scan.creatureScanID = -1;

            // ---- audio -------------------------------------------------------
            var sfx = Src(); var voice = Src();

            // ---- navigation (speed 0) and a disabled animator ----------------
            var nav = root.AddComponent<NavMeshAgent>();
            // Speed 0 means the agent does not move the rock on its own.
            nav.radius = 1.7f; nav.height = 4.8f; nav.speed = 0f; nav.angularSpeed = 90f; nav.acceleration = 6f;
            nav.stoppingDistance = 0.5f; nav.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            nav.autoBraking = true;
            // Disabled because the pose comes from the bone transforms, not from animation clips.
            var anim = root.AddComponent<Animator>(); anim.enabled = false;

            var ai = root.AddComponent<MoonRockAI>();
            ai.enemyType = enemy;
            ai.eye = eye;
            ai.creatureSFX = sfx;
            ai.creatureVoice = voice;
            ai.creatureAnimator = anim;
            ai.AIIntervalTime = 0.25f;
            ai.updatePositionThreshold = 0.6f;
            ai.syncMovementSpeed = 0.22f;
            // Read once when the prefab is built, so a later change to MaxHP does not reach this
            // prefab.
            ai.enemyHP = MoonRockSettings.MaxHP;
            ai.dieSFX = impactClip;
            ai.isOutside = true;
            // Two behaviour states; their indices 0 and 1 correspond to Dormant and Awake.
            ai.enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState { name = "Dormant" },
                new EnemyBehaviourState { name = "Awake" },
            };
            // Same arrays built in the skeleton loop, all indexed by the bone constants.
            ai.bones = bones; ai.restPos = restPos; ai.upPos = upPos;
            ai.restRot = restRot; ai.upRot = upRot;
            ai.hand = hand; ai.glowRenderers = glowRenderers.ToArray(); ai.pebbles = pebbles.ToArray();
            ai.glowMaterial = glowMat; ai.crackMaterial = crackMat;
            ai.scan = scan; ai.solid = solid;
            ai.rockMaterial = rockMat;
            ai.rumbleClip = rumbleClip; ai.throwClip = throwClip; ai.impactClip = impactClip;
            ai.stepClip = stepClip; ai.hurtClip = hurtClip;
            // Links hitbox contacts back to this AI instance.
            detector.mainScript = ai;

            // ---- terminal bestiary node -------------------------------------
            node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = "MoonRockTN";
            node.creatureName = "Moon Rock";
            node.clearPreviousText = true;
            node.maxCharactersToType = 35;
            node.displayText =
                "MOON ROCK\n\n" +
                "Sigurd's danger level: 60%\n\n" +
                "Scientific name: Petrosaurus lunaris\n\n" +
                "Found only on the surface of 11 Apollo. By day it is indistinguishable " +
                "from the other boulders, and crews have been known to sit on it for lunch. " +
                "Look closely and you may spot a thin dark crack near the front. Some time " +
                "in the afternoon (around 3 PM) it unfolds into a towering rock creature " +
                "with a glowing seam in its chest and lobs chunks of itself at anything that " +
                "moves.\n\n" +
                "Its aim is terrible. It throws slow, high arcs at where you are standing, " +
                "not where you are going - keep moving and you will be fine. It can be " +
                "broken apart with enough shovel hits, but hitting a sleeping one wakes it up.\n\n";

            keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = "MoonRockTK";
            // Lower-case, single word, the text typed in the terminal to look the creature up.
            keyword.word = "moonrock";
            return enemy;
        }

        //------------------------------------------------------------------
        // Meshes from the flat float array: [x,y,z,u,v] + recalc normals/tangents.
        //------------------------------------------------------------------
        static Mesh MakeMesh(float[] f, MeshDef md)
        {
            // Builds an unindexed triangle list: each run of three consecutive vertices forms one
            // triangle and no vertex is shared, so triangles map straight to vertex indices.
            int n = md.vcount;
            var vs = new Vector3[n]; var uvs = new Vector2[n]; var tris = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Five floats per vertex, position then UV: vertex vstart+i starts at float
                // (vstart+i)*5.
                int o = (md.vstart + i) * 5;
                vs[i] = new Vector3(f[o], f[o + 1], f[o + 2]);
                uvs[i] = new Vector2(f[o + 3], f[o + 4]);
                tris[i] = i;
            }
            var mesh = new Mesh { name = "Apollo11_MoonRock_" + md.bone + "_" + md.mat };
            // 16-bit indices reach at most 65535, so large pieces switch to 32-bit indices; 65000
            // leaves margin.
            if (n > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vs; mesh.uv = uvs; mesh.triangles = tris;
            // With no shared vertices, recalculated normals are per face, giving a faceted look;
            // tangents are computed for the normal map.
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A thrown chunk using the generated projectile mesh.</summary>
        internal static GameObject MakeThrownRock(Material mat, int seed)
        {
            var go = new GameObject("MoonRockThrown");
            // Scale steps by 0.06 over seed modulo 5: seeds 0 to 4 give 0.9 to 1.14, and seed 7
            // gives 0.9 + 2 × 0.06 = 1.02; negative seeds give smaller scales.
            go.transform.localScale = Vector3.one * (0.9f + (seed % 5) * 0.06f);
            // A seed-derived tilt, so different seeds give differently oriented chunks: seed 3
            // gives 111° about X and 183° about Y.
            go.transform.rotation = Quaternion.Euler(seed * 37 % 360, seed * 61 % 360, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = thrownMesh;
            // Falls back to the rock material when the caller passes none.
            go.AddComponent<MeshRenderer>().sharedMaterial = mat != null ? mat : rockMat;
            return go;
        }

        #region materials
        /// <summary>
        /// Filled by MakeMaterials during Build; MakeThrownRock's fallback and every prefab
        /// renderer depend on them.
        /// </summary>
        static Material rockMat, dustMat, glowMat, crackMat;
        static Mesh thrownMesh;
        static GameObject holder; // hidden container for the prefab
        /// <summary>
        /// Decodes a headerless RGB resource into an n × n texture, three bytes per pixel in row
        /// order with alpha forced to 255; the resource must hold at least 3·n² bytes.
        /// </summary>
        static Texture2D RawTex(string res, int n, bool linear, string name)
        {
            var raw = Res(res);
            var px = new Color32[n * n];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(raw[i * 3], raw[i * 3 + 1], raw[i * 3 + 2], 255);
            // The linear flag is set for the normal map so its values are read as data, not sRGB
            // colour; mipmaps are on for trilinear filtering.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, linear) { name = name };
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            // Apply(true, true) builds the mip chain and then drops the CPU-side copy, so the
            // pixels cannot be read back later.
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }
        /// <summary>
        /// Exact set match: order and repeats are ignored, but any extra or missing keyword fails.
        /// </summary>
        static bool SameKeywords(Material m, params string[] kws)
        {
            var set = new System.Collections.Generic.HashSet<string>(m.shaderKeywords ?? new string[0]);
            return set.SetEquals(kws);
        }
        /// <summary>Pick the bundle material to copy: prefer an opaque HDRP/Lit one with
        /// exactly the wanted keyword set and MaterialID 1, non-skin names first; then any
        /// with that keyword set; null if none is available.</summary>
        static Material PickTemplate(Material[] all, bool wantNormalMap)
        {
            // Candidates are HDRP/Lit materials with render queue 2500 or lower, the opaque range.
            var hdrp = all.Where(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit" && m.renderQueue <= 2500).ToArray();
            var kws = wantNormalMap
                ? new[] { "_DISABLE_SSR_TRANSPARENT", "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE" }
                : new[] { "_DISABLE_SSR_TRANSPARENT", "_NORMALMAP_TANGENT_SPACE" };
            // First pass requires the keyword set and a standard MaterialID, sorting names
            // containing Skin or Lid last; the second pass drops the MaterialID test.
            return hdrp.Where(m => SameKeywords(m, kws) && MaterialIDInRange(m)).OrderBy(m => m.name.Contains("Skin") || m.name.Contains("Lid") ? 1 : 0).FirstOrDefault()
                ?? hdrp.Where(m => SameKeywords(m, kws)).FirstOrDefault();
        }
        // MaterialID 1.0 = Standard; tolerate float rounding from Unity
        static bool MaterialIDInRange(Material m)
        {
            // Materials without the property pass; otherwise the float must be approximately 1.
            return !m.HasProperty("_MaterialID") || Mathf.Approximately(m.GetFloat("_MaterialID"), 1f);
        }
        static void MakeMaterials(int texSize)
        {
            // Clones a template and clears its texture slots so nothing from the source asset
            // carries over, then sets a rough, non-metallic, uncoated, non-emissive surface.
            Material Copy(Material t, string name)
            {
                var m = new Material(t) { name = name };
                foreach (var stale in new[] { "_MaskMap", "_EmissiveColorMap", "_DetailMap",
                                              "_SubsurfaceMaskMap", "_ThicknessMap", "_BaseColorMap",
                                              "_NormalMap", "_CoatMaskMap" })
                    if (m.HasProperty(stale)) m.SetTexture(stale, null);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                if (m.HasProperty("_CoatMask")) m.SetFloat("_CoatMask", 0f);
                if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
                return m;
            }
            // Sets both colour property names, covering HDRP and older shaders; whichever is
            // absent is skipped.
            void Col(Material m, Color c) { if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c); if (m.HasProperty("_Color")) m.SetColor("_Color", c); }
            Material[] all = Array.Empty<Material>();
            // A failed or absent bundle leaves the list empty, which drives the fallback below
            // instead of stopping the build.
            try { if (Plugin.Bundle != null) all = Plugin.Bundle.LoadAllAssets<Material>(); }
            catch (Exception e) { Plugin.Log.LogWarning("Moon Rock: bundle material scan failed: " + e.Message); }
            // Body prefers the normal-map keyword set and detail the set without it; each side
            // falls back to the other when only one kind is found.
            var body = PickTemplate(all, true);
            var detail = PickTemplate(all, false) ?? body;
            if (body == null) body = detail;
            if (body == null)
            {
                var shader = UnityEngine.Shader.Find("HDRP/Lit");
                Plugin.Log.LogWarning("Moon Rock: no matching bundle material, falling back to a fresh HDRP/Lit material (" + (shader ? "found" : "NOT found") + ").");
                // With no template at all, both roles share one fresh HDRP/Lit material, or
                // Unity's error shader if HDRP/Lit cannot be found.
                body = detail = new Material(shader != null ? shader : UnityEngine.Shader.Find("Hidden/InternalErrorShader"));
            }

            var albedo = RawTex("moonrock_albedo.raw", texSize, false, "Apollo11_MoonRockAlbedo");
            Texture2D normal = null;
            // The normal map is optional: on failure it stays null and the rock renders without
            // it.
            try { normal = RawTex("moonrock_normal.raw", texSize, true, "Apollo11_MoonRockNormal"); }
            catch (Exception e) { Plugin.Log.LogWarning("Moon Rock normal map: " + e.Message); }
            // The map is bound only when the template already has the _NORMALMAP keyword on, since
            // that keyword decides whether the shader samples it.
            bool normalsOn = body.IsKeywordEnabled("_NORMALMAP");

            rockMat = Copy(body, "Apollo11_MoonRock");
            if (rockMat.HasProperty("_BaseColorMap")) rockMat.SetTexture("_BaseColorMap", albedo);
            Col(rockMat, new Color(0.78f, 0.76f, 0.73f, 1f));                  // near-white: the texture carries the colour
            if (normalsOn && normal != null && rockMat.HasProperty("_NormalMap"))
            {
                rockMat.SetTexture("_NormalMap", normal);
                if (rockMat.HasProperty("_NormalScale")) rockMat.SetFloat("_NormalScale", 1f);
            }

            // Cloned after rockMat is configured, so dust keeps the albedo and normal map but is
            // lighter and almost fully matte.
            dustMat = new Material(rockMat) { name = "Apollo11_MoonRockDust" };
            Col(dustMat, new Color(0.92f, 0.9f, 0.86f, 1f));
            if (dustMat.HasProperty("_Smoothness")) dustMat.SetFloat("_Smoothness", 0.02f);

            // Crack and glow use the detail template, the one without the normal-map keyword.
            crackMat = Copy(detail, "Apollo11_MoonRockCrack");
            Col(crackMat, new Color(0.1f, 0.095f, 0.09f, 1f));                 // dark joint

            glowMat = Copy(detail, "Apollo11_MoonRockGlow");
            Col(glowMat, new Color(1f, 0.5f, 0.12f, 1f));
            if (glowMat.HasProperty("_EmissiveColor"))
                glowMat.SetColor("_EmissiveColor", new Color(1f, 0.45f, 0.08f) * 600f);
            if (glowMat.HasProperty("_UseEmissiveIntensity")) glowMat.SetFloat("_UseEmissiveIntensity", 0f);

            // One summary string of both templates, shader support, render queue and bundle count,
            // logged and kept in MaterialReport.
            MaterialReport = $"rock template '{body.name}' [{string.Join(" ", body.shaderKeywords)}] shader={rockMat.shader?.name} " +
                             $"supported={rockMat.shader != null && rockMat.shader.isSupported} queue={rockMat.renderQueue} normalMap={normalsOn && normal != null}; " +
                             $"glow/crack template '{detail.name}' [{string.Join(" ", detail.shaderKeywords)}]; scanned {all.Length} bundle materials";
            Plugin.Log.LogInfo("Moon Rock materials: " + MaterialReport);
        }
        /// <summary>
        /// Empty until MakeMaterials runs.
        /// </summary>
        internal static string MaterialReport = "";
        #endregion
    }

    #region audio
    /// <summary>
    /// Procedural one-shots, authored as PCM at 44.1 kHz.
    /// </summary>
    internal static class MoonRockAudio
    {
        /// <summary>
        /// Every clip is mono at this sample rate.
        /// </summary>
        const int Rate = 44100;
        /// <summary>
        /// Shared state of the brown-noise walk; each clip builder resets it to 0 first, so a
        /// clip's sound does not depend on which clips were made before it.
        /// </summary>
        static float br;
        static AudioClip Make(string name, float seconds, Func<float, float, System.Random, float> f, int seed)
        {
            // Sample count is seconds times rate: 3.2 s gives 141120 samples.
            int n = (int)(seconds * Rate);
            var d = new float[n];
            var rng = new System.Random(seed);
            // The generator receives time in seconds, progress u from 0 to just under 1, and a
            // generator seeded per clip, so each clip comes out the same every time; samples are
            // clamped to the valid -1..1 range.
            for (int i = 0; i < n; i++) { float t = (float)i / Rate; d[i] = Mathf.Clamp(f(t, t / seconds, rng), -1f, 1f); }
            // One channel, not streamed, so the whole clip is filled at once with SetData.
            var c = AudioClip.Create(name, n, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }
        /// <summary>
        /// A random walk: each sample adds a step in ±0.06, clamps to ±1, then decays by 0.995
        /// toward zero; from 0.5 with a step of +0.03 it becomes 0.53 × 0.995 ≈ 0.527.
        /// </summary>
        static float Brown(System.Random r) { br = Mathf.Clamp(br + ((float)r.NextDouble() * 2f - 1f) * 0.06f, -1f, 1f) * 0.995f; return br; }

        /// <summary>Slow grinding stone growl, 3.2 s.</summary>
        internal static AudioClip Rumble()
        {
            // Brown noise shaped by a sine envelope that rises and falls over the clip, with a
            // slow 23 rad/s wobble, plus a quiet 38 Hz hum under the same envelope.
            br = 0f;
            return Make("MoonRockRumble", 3.2f, (t, u, r) =>
                Brown(r) * 1.6f * Mathf.Sin(Mathf.PI * u) * (0.7f + 0.3f * Mathf.Sin(t * 23f)) +
                0.25f * Mathf.Sin(2f * Mathf.PI * 38f * t) * Mathf.Sin(Mathf.PI * u), 11);
        }
        /// <summary>Whoosh for a throw.</summary>
        internal static AudioClip Whoosh()
        {
            // White noise grows with u toward the end while brown noise follows the rise-and-fall
            // envelope.
            br = 0f;
            return Make("MoonRockWhoosh", 0.7f, (t, u, r) =>
                ((float)r.NextDouble() * 2f - 1f) * 0.25f * Mathf.Sin(Mathf.PI * u) * u +
                Brown(r) * 0.6f * Mathf.Sin(Mathf.PI * u), 12);
        }
        /// <summary>Stone-on-stone knock + debris: death and projectile impact.</summary>
        internal static AudioClip Crash()
        {
            // A white-noise crack that decays fastest, a longer brown-noise tail, and a low tone
            // whose frequency coefficient drops from 60 to 30 as u runs from 0 to 1.
            br = 0f;
            return Make("MoonRockCrash", 1.1f, (t, u, r) =>
                ((float)r.NextDouble() * 2f - 1f) * 0.7f * Mathf.Exp(-t * 9f) +
                Brown(r) * 1.4f * Mathf.Exp(-t * 3f) +
                0.8f * Mathf.Sin(2f * Mathf.PI * (60f - 30f * u) * t) * Mathf.Exp(-t * 5f), 13);
        }
        /// <summary>One heavy footfall.</summary>
        internal static AudioClip Step()
        {
            // A decaying 45 Hz thump with a short brown-noise scuff; progress is not used.
            br = 0f;
            return Make("MoonRockStep", 0.45f, (t, _, r) =>
                0.9f * Mathf.Sin(2f * Mathf.PI * 45f * t) * Mathf.Exp(-t * 12f) +
                Brown(r) * 0.8f * Mathf.Exp(-t * 10f), 14);
        }
        /// <summary>Chip-and-flinch (stun / being hit).</summary>
        internal static AudioClip Hurt()
        {
            // A short white-noise chip and a fast-decaying 180 Hz ping; progress is not used.
            br = 0f;
            return Make("MoonRockHurt", 0.5f, (t, _, r) =>
                ((float)r.NextDouble() * 2f - 1f) * 0.5f * Mathf.Exp(-t * 14f) +
                0.4f * Mathf.Sin(2f * Mathf.PI * 180f * t) * Mathf.Exp(-t * 20f), 15);
        }
    }
    #endregion
}
