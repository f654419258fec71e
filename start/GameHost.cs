// The host's part of the game, for the start and the tests: a stand-in, not a rebuild of the game.
// It creates what the game has before plug-ins load, builds the plug-in's asset bundle from blank
// placeholders, starts the plug-in as the loader does and plays a round on 11 Apollo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Apollo11Mod;
using Apollo11Mod.Enemies;
using Apollo11Mod.Items;
using Apollo11Mod.Moon;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Apollo11Start
{
    /// <summary>
    /// Static state shared by every step. CreateWorld fills Network, Round, Manager, Game, Moons
    /// and Apollo. BuildBundle sets Tile, Bundle and ApolloMod and reads Apollo. StartPlugin sets
    /// Plugin, LoadApolloScene sets MoonScene and GenerateInterior sets MainEntrance. Calls
    /// therefore have an order: Boot runs the first four in sequence, and Land or PlayRound come
    /// after it.
    /// </summary>
    public static class GameHost
    {
        /// <summary>
        /// Fixed step in seconds: 0.02 gives 50 steps per second of game time.
        /// </summary>
        public const float Step = 0.02f;
        public static NetworkManager Network;
        public static StartOfRound Round;
        public static RoundManager Manager;
        public static GameNetworkManager Game;
        /// <summary>
        /// Players and LocalPlayer read through Round and Game on every access, so they throw a
        /// NullReferenceException until CreateWorld has set those fields.
        /// </summary>
        public static PlayerControllerB[] Players => Round.allPlayerScripts;
        public static PlayerControllerB LocalPlayer => Game.localPlayerController;
        /// <summary>
        /// CreateWorld clears and refills this list, so a second call replaces the moons rather
        /// than appending. Apollo goes in last, at index 3, equal to its levelID.
        /// </summary>
        public static List<SelectableLevel> Moons = new List<SelectableLevel>();
        public static SelectableLevel Apollo;
        public static AssetBundle Bundle;
        public static ExtendedMod ApolloMod;
        public static Apollo11Mod.Plugin Plugin;
        public static Scene MoonScene;
        public static GameObject MainEntrance;
        public static GameObject Tile;

        /// <summary>
        /// CreateWorld sets these. Mat, Enemy, Moon and the scene builders read them, so calling
        /// those helpers before CreateWorld leaves them with a null shader or controller.
        /// </summary>
        static Shader lit;
        static RuntimeAnimatorController gasGiant;

        // ---------------------------------------------------------------- the game before plug-ins

        /// <summary>Network host, StartOfRound with two players (0 local), RoundManager,
        /// GameNetworkManager, the moons and TimeOfDay, as the game has them before plug-ins load.</summary>
        public static void CreateWorld()
        {
            // Looked up first because the Enemy calls further down build materials on it.
            lit = Shader.Find("HDRP/Lit");
            // This object is not stored. Its mixer and group names, Diagetic and SFX, are the path
            // that the "mixer:Diagetic/SFX" references in BuildBundle and TilePrefab name.
            new AudioMixerGroup { name = "SFX", audioMixer = new AudioMixer { name = "Diagetic" } };
            // Named GasGiant, the name TilePrefab's asset reference and the labels ask for. Moon
            // gives it to the planet prefabs of the first three moons (ids 0 to 2).
            gasGiant = new RuntimeAnimatorController { name = "GasGiant" };

            var systems = new GameObject("Systems");
            // Kept across scene loads, so loading and unloading the moon scene leaves the network,
            // managers and time of day in place.
            Object.DontDestroyOnLoad(systems);
            Network = systems.AddComponent<NetworkManager>();
            // The host starts before client 1 is added, which gives clients 0 and 1 to match the
            // two players built below.
            Network.StartHost();
            Network.AddClient(1);
            Game = systems.AddComponent<GameNetworkManager>();
            systems.AddComponent<TimeOfDay>();
            systems.AddComponent<HUDManager>().playerScreenShakeAnimator = systems.AddComponent<Animator>();

            var ship = new GameObject("HangarShip");
            // ShipInside serves both as the elevator transform and as the parent of both players.
            var elevator = Child(ship, "ShipInside");
            // A 12 by 8 floor collider, 0.2 thick, under the ship's players.
            Child(ship, "ShipFloor").AddComponent<BoxCollider>().size = new Vector3(12f, 0.2f, 8f);
            Round = ship.AddComponent<StartOfRound>();
            Round.shipAnimatorObject = ship;
            Round.elevatorTransform = elevator.transform;
            Round.voiceChatModule = ship.AddComponent<DissonanceComms>();
            // Each player's id is both its client id and its index in allPlayerScripts. Index 0
            // becomes the local player on the next line.
            Round.allPlayerScripts = new[] { NewPlayer("Player", 0, elevator), NewPlayer("Player (1)", 1, elevator) };
            Game.localPlayerController = Players[0];
            Manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            // Round-spawned scrap is parented here.
            Manager.spawnedScrapContainer = new GameObject("Scrap").transform;

            // These six types are built without an asset list. Each therefore keeps the exact name
            // given, such as "Flowerman", and gets no terminal node or keyword. The dog and worm
            // are flagged outside and the bees daytime.
            var bracken = Enemy<EnemyAI>("Flowerman", "Flowerman", null).enemyType;
            var thumper = Enemy<EnemyAI>("Crawler", "Crawler", null).enemyType;
            var bug = Enemy<EnemyAI>("HoarderBug", "Hoarding bug", null).enemyType;
            var dog = Enemy<EnemyAI>("MouthDog", "MouthDog", null, outside: true).enemyType;
            var worm = Enemy<EnemyAI>("SandWorm", "Earth Leviathan", null, outside: true).enemyType;
            var bees = Enemy<EnemyAI>("RedLocustBees", "Circuit Bees", null, daytime: true).enemyType;
            // Plain scrap shared by every moon and also added to allItemsList at the end.
            var axle = ScrapItem("BigBolt", "Big bolt", false);
            Moons.Clear();
            // Each tuple is (EnemyType, rarity). The fifth argument is the power:
            // Experimentation's 2 gives outside and daytime budgets of 8.
            Moons.Add(Moon("ExperimentationLevel", "Experimentation", "Level1Experimentation", 0, 2,
                new[] { (bracken, 20), (thumper, 40), (bug, 30) }, new[] { (dog, 30) }, new[] { (bees, 50) }, axle));
            Moons.Add(Moon("VowLevel", "Vow", "Level3Vow", 1, 3,
                new[] { (bracken, 40) }, new[] { (dog, 20), (worm, 10) }, new[] { (bees, 30) }, axle));
            // March gets an empty daytime array, which Moon turns into an empty DaytimeEnemies
            // list.
            Moons.Add(Moon("MarchLevel", "March", "Level4March", 2, 3,
                new[] { (thumper, 60) }, new[] { (worm, 25) }, new (EnemyType, int)[0], axle));
            // 11 Apollo as its bundle ships it: a broken entry, a duplicate, no outside budget
            var broken = ScriptableObject.CreateInstance<EnemyType>();
            // Only the names are set on this type. Its enemyName equals the game's "Flowerman"
            // while its asset name does not, and enemyPrefab stays null.
            broken.name = "FlowermanRef";
            broken.enemyName = "Flowerman";
            // Power 0 makes both budgets 0 and both spawn-chance curves a flat 0. Id 3 leaves the
            // planet Animator's controller null, which the ref below describes.
            Apollo = Moon("Apollo11Level", "11 Apollo", "Apollo11Level", 3, 0,
                new[] { (broken, 25), (thumper, 30), (thumper, 30) }, new[] { (worm, 10) }, new (EnemyType, int)[0], axle);
            // The ref names Vow's level by asset name as its source and Animator.m_Controller on
            // both sides, labelled GasGiant, the controller Vow's planet Animator carries.
            Apollo.planetPrefab.AddComponent<VanillaRefs>().refs = new[]
            {
                new VRef { comp = "Animator", prop = "m_Controller", src = "level:VowLevel", srcComp = "Animator", srcProp = "m_Controller", label = "GasGiant" },
            };
            Moons.Add(Apollo);
            // ToArray takes a snapshot, so later changes to Moons do not reach Round.levels.
            Round.levels = Moons.ToArray();
            Round.allItemsList.itemsList.Add(axle);
        }

        /// <summary>
        /// Builds one player under the given parent. The id sets both client ids and the local x
        /// offset, so player 1 stands 1.5 units beside player 0.
        /// </summary>
        static PlayerControllerB NewPlayer(string name, int id, GameObject ship)
        {
            var go = new GameObject(name) { tag = "Player" };
            go.transform.SetParent(ship.transform, false);
            go.transform.localPosition = new Vector3(id * 1.5f, 0f, 0f);
            var p = go.AddComponent<PlayerControllerB>();
            p.thisController = go.AddComponent<CharacterController>();
            // The controller's centre sits 1.1 above the player's feet, and the eye camera below
            // sits at 1.6.
            p.thisController.center = Vector3.up * 1.1f;
            p.playerClientId = (ulong)id;
            p.actualClientId = (ulong)id;
            // Id 0 is named Host and every other id Crewmate.
            p.playerUsername = id == 0 ? "Host" : "Crewmate";
            p.isPlayerControlled = true;
            p.isInHangarShipRoom = true;
            go.layer = LayerMask.NameToLayer("Player");
            p.gameplayCamera = Child(go, "PlayerEye").AddComponent<Camera>();
            p.gameplayCamera.transform.localPosition = Vector3.up * 1.6f;
            return p;
        }

        /// <summary>A moon as the game ships it: spawn lists, scrap, power budgets, planet prefab.</summary>
        public static SelectableLevel Moon(string name, string planet, string scene, int id, int power,
            (EnemyType, int)[] inside, (EnemyType, int)[] outside, (EnemyType, int)[] daytime, Item scrap)
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.name = name;
            l.PlanetName = planet;
            l.sceneName = scene;
            l.levelID = id;
            l.spawnEnemiesAndScrap = true;
            // One spawn entry per tuple, in array order and with duplicates kept, so Apollo's two
            // thumper tuples stay two entries.
            l.Enemies = inside.Select(e => new SpawnableEnemyWithRarity(e.Item1, e.Item2)).ToList();
            l.OutsideEnemies = outside.Select(e => new SpawnableEnemyWithRarity(e.Item1, e.Item2)).ToList();
            l.DaytimeEnemies = daytime.Select(e => new SpawnableEnemyWithRarity(e.Item1, e.Item2)).ToList();
            // The one scrap item has rarity 100 and is the only scrap the level offers.
            l.spawnableScrap = new List<SpawnableItemWithRarity> { new SpawnableItemWithRarity(scrap, 100) };
            // The power drives both budgets and both curves. For example, power 3 gives budgets of
            // 12 and a spawn chance of 3 across the whole day.
            l.maxOutsideEnemyPowerCount = l.maxDaytimeEnemyPowerCount = power * 4;
            l.outsideEnemySpawnChanceThroughDay = AnimationCurve.Constant(0f, 1f, power);
            l.daytimeEnemySpawnChanceThroughDay = AnimationCurve.Constant(0f, 1f, power);
            // The name swaps "Level" for "Planet": "VowLevel" becomes "VowPlanet" and
            // "Apollo11Level" becomes "Apollo11Planet".
            l.planetPrefab = EngineHost.NewAsset(name.Replace("Level", "Planet"));
            l.planetPrefab.AddComponent<Animator>().runtimeAnimatorController = id < 3 ? gasGiant : null;
            return l;
        }

        // ---------------------------------------------------------------- the asset bundle

        /// <summary>Builds the placeholder assets the plug-in loads from "apollo11assets" in dir,
        /// writes the bundle file there and registers it; returns the bundle.</summary>
        public static AssetBundle BuildBundle(string dir)
        {
            // Each object added to this list becomes one bundle asset. Enemy adds each type,
            // terminal node and keyword, but neither the enemy prefabs nor the item prefabs are
            // added.
            var assets = new List<Object>();
            // One controller shared by all four enemies built below.
            var anim = new RuntimeAnimatorController { name = "DeanieController" };
            // The two materials differ only in _NORMALMAP, which the hull has and the frame lacks.
            var hull = Mat("LB_DropshipHull", "_DISABLE_SSR_TRANSPARENT", "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE");
            var frame = Mat("LB_Frame", "_DISABLE_SSR_TRANSPARENT", "_NORMALMAP_TANGENT_SPACE");
            // Also kept in the static field because GenerateInterior instantiates it later.
            Tile = TilePrefab();
            assets.AddRange(new Object[] { anim, hull, frame, Tile });

            // With the list given, "WallCrack" yields the assets "WallCrackEnemy", "WallCrackTN"
            // and "WallCrackTK", with the keyword "wall crack". The fields set after each Enemy
            // call are the ones that AI reads.
            var crack = Enemy<WallCrackAI>("WallCrack", "Wall Crack", assets, controller: anim);
            crack.pinPoint = Child(crack.gameObject, "PinPoint").transform;
            crack.freeTrigger = Child(crack.gameObject, "FreeTrigger").AddComponent<InteractTrigger>();
            crack.idleClips = new[] { Clip("CrackIdle") };
            crack.grabClip = Clip("CrackGrab");
            crack.crushLoopClip = Clip("CrackCrush");
            // A named child only, with no component.
            Child(crack.gameObject, "CrackGlow");

            var deanie = Enemy<DeanieAI>("Deanie", "Deanie", assets, controller: anim);
            deanie.petTrigger = Child(deanie.gameObject, "PetTrigger").AddComponent<InteractTrigger>();
            deanie.purrClip = Clip("DeaniePurr");
            deanie.transformClip = Clip("DeanieTransform");
            deanie.grabClip = Clip("DeanieGrab");

            var doppel = Enemy<DoppelAI>("Doppel", "Doppel", assets, controller: anim);
            doppel.radioClips = new[] { Clip("DoppelRadio") };
            doppel.flashlightModel = Child(doppel.gameObject, "Flashlight");
            doppel.shovelModel = Child(doppel.gameObject, "Shovel");

            var zombie = Enemy<ZombieAI>("Zombie", "Zombie", assets, controller: anim);
            zombie.animationContainer = Child(zombie.gameObject, "AnimContainer").transform;
            zombie.headTiltTarget = Child(zombie.animationContainer.gameObject, "Head").transform;
            // Body and Arms each get a SkinnedMeshRenderer under the animation container, in that
            // order.
            zombie.suitRenderers = new[] { "Body", "Arms" }.Select(n => Child(zombie.animationContainer.gameObject, n).AddComponent<SkinnedMeshRenderer>()).ToArray();
            zombie.movementAudio = Child(zombie.gameObject, "Steps").AddComponent<AudioSource>();
            zombie.groanClips = new[] { Clip("ZombieGroan") };
            zombie.attackClip = Clip("ZombieAttack");

            foreach (string n in new[] { "GoldBolt", "GoldMug", "GoldBell" })
            {
                // Replace turns "GoldBolt" into the display name "Gold Bolt". Passing true puts
                // CursedGoldItem on each prefab.
                var item = ScrapItem(n, n.Replace("Gold", "Gold "), true);
                assets.Add(item);
            }
            // Suit materials named Apollo11Suit_ plus the key, such as "Apollo11Suit_Sokol", each
            // with only the tangent-space normal keyword.
            foreach (string key in new[] { "Moonwalker", "Pumpkin", "Sokol", "ApolloA7L" })
                assets.Add(Mat("Apollo11Suit_" + key, "_NORMALMAP_TANGENT_SPACE"));

            var manifest = ScriptableObject.CreateInstance<VanillaAssetRefs>();
            manifest.name = "Apollo11GoldMixers";
            // OfType<Item> picks only the three gold items, because they are the only Items in the
            // list at this point. The manifest must be built after that loop, or it would have no
            // entries. Each entry points an item prefab's AudioSource at the mixer group named by
            // src.
            manifest.entries = assets.OfType<Item>().Select(i => new VanillaAssetRefs.Entry
            {
                target = i.spawnPrefab.GetComponent<AudioSource>(),
                r = new VRef { prop = "OutputAudioMixerGroup", src = "mixer:Diagetic/SFX", label = "SFX" },
            }).ToArray();
            assets.Add(manifest);

            var level = ScriptableObject.CreateInstance<ExtendedLevel>();
            level.name = "Apollo11ExtendedLevel";
            // Wraps Apollo, so CreateWorld must already have run.
            level.SelectableLevel = Apollo;
            ApolloMod = ScriptableObject.CreateInstance<ExtendedMod>();
            ApolloMod.name = ApolloMod.ModName = "Apollo11";
            ApolloMod.ExtendedLevels.Add(level);
            assets.Add(level);
            assets.Add(ApolloMod);

            string path = Path.Combine(dir, "apollo11assets");
            // Registering comes first because the file is text: one header line, then one line per
            // asset name the registered bundle reports.
            Bundle = AssetBundle.Register(path, assets.ToArray());
            File.WriteAllLines(path, new[] { "placeholder asset bundle (built by the start)" }.Concat(Bundle.GetAllAssetNames()));
            return Bundle;
        }

        /// <summary>
        /// HDRP/Lit material whose keyword list is replaced by the given keywords, with a white
        /// base colour, material id 1 and smoothness 0.5.
        /// </summary>
        static Material Mat(string name, params string[] keywords)
        {
            var m = new Material(lit) { name = name, shaderKeywords = keywords };
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_MaterialID", 1f);
            m.SetFloat("_Smoothness", 0.5f);
            // the other HDRP/Lit properties the plug-in sets, at the shader's defaults
            m.SetTexture("_BaseColorMap", null);
            m.SetTexture("_NormalMap", null);
            m.SetFloat("_NormalScale", 1f);
            m.SetColor("_EmissiveColor", Color.black);
            m.SetFloat("_UseEmissiveIntensity", 0f);
            return m;
        }

        /// <summary>
        /// One channel of 4410 samples at 44100 Hz, so every clip built here lasts 0.1 seconds.
        /// </summary>
        static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

        /// <summary>
        /// SetParent with worldPositionStays false keeps the identity local transform, so the child
        /// starts at the parent's pivot and later localPosition values are relative to the parent.
        /// </summary>
        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static void Scan(GameObject owner, string header)
        {
            // A trigger box on the ScanNode layer, with the item's display name as its header.
            var node = Child(owner, "ScanNode");
            node.layer = LayerMask.NameToLayer("ScanNode");
            node.AddComponent<BoxCollider>().isTrigger = true;
            node.AddComponent<ScanNodeProperties>().headerText = header;
        }

        /// <summary>An enemy prefab (asset) with its AI and what the AI reads, and its EnemyType
        /// (with TN/TK when assets are collected for the bundle).</summary>
        public static T Enemy<T>(string name, string enemyName, List<Object> assets, bool outside = false, bool daytime = false,
            RuntimeAnimatorController controller = null) where T : EnemyAI
        {
            // The AI gets its agent, animator, two audio sources and an eye 1.6 above the root,
            // all on this prefab.
            var p = EngineHost.NewAsset(name);
            p.layer = LayerMask.NameToLayer("Enemies");
            p.AddComponent<NetworkObject>();
            var ai = p.AddComponent<T>();
            ai.agent = p.AddComponent<NavMeshAgent>();
            ai.creatureAnimator = p.AddComponent<Animator>();
            ai.creatureAnimator.runtimeAnimatorController = controller;
            ai.creatureSFX = Child(p, "CreatureSFX").AddComponent<AudioSource>();
            ai.creatureVoice = Child(p, "CreatureVoice").AddComponent<AudioSource>();
            ai.eye = Child(p, "Eye").transform;
            ai.eye.localPosition = Vector3.up * 1.6f;
            // Five states, named State0 to State4.
            ai.enemyBehaviourStates = Enumerable.Range(0, 5).Select(i => new EnemyBehaviourState { name = "State" + i }).ToArray();
            // The body material takes the prefab name plus "Body", for example "DoppelBody".
            Child(p, "Model").AddComponent<MeshRenderer>().sharedMaterial = new Material(lit) { name = name + "Body" };
            // The collision child shares the Enemies layer. Its 1 by 2 by 1 trigger box is raised
            // by one unit, so it spans from y 0 to y 2, and EnemyAICollisionDetect ties hits back
            // to this AI.
            var hit = Child(p, "Collision");
            hit.layer = p.layer;
            var box = hit.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = Vector3.up;
            box.size = new Vector3(1f, 2f, 1f);
            hit.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

            var type = ScriptableObject.CreateInstance<EnemyType>();
            // With an asset list "Doppel" becomes "DoppelEnemy". Without one the game's own types
            // keep their plain name, such as "Crawler".
            type.name = assets != null ? name + "Enemy" : name;
            type.enemyName = enemyName;
            type.enemyPrefab = p;
            // Every type gets power 1, at most 3 instances and a flat probability curve of 1.
            type.PowerLevel = 1f;
            type.MaxCount = 3;
            type.isOutsideEnemy = outside;
            type.isDaytimeEnemy = daytime;
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            ai.enemyType = type;
            if (assets != null)
            {
                var tn = ScriptableObject.CreateInstance<TerminalNode>();
                tn.name = name + "TN";
                tn.creatureName = enemyName;
                var tk = ScriptableObject.CreateInstance<TerminalKeyword>();
                tk.name = name + "TK";
                // The keyword is the enemy name in lower case, so "Wall Crack" gives "wall crack".
                tk.word = enemyName.ToLowerInvariant();
                assets.AddRange(new Object[] { type, tn, tk });
            }
            // The AI is returned. CreateWorld reads only its enemyType, while BuildBundle sets
            // fields on the AI itself.
            return ai;
        }

        /// <summary>A scrap Item whose prefab carries CursedGoldItem (gold) or the game's plain
        /// grabbable, with an audio source and a scan node.</summary>
        public static Item ScrapItem(string name, string itemName, bool gold)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = name;
            item.itemName = itemName;
            // Scrap value ranges from 40 to 80 for every item built here.
            item.minValue = 40;
            item.maxValue = 80;
            var p = EngineHost.NewAsset(name);
            p.AddComponent<NetworkObject>();
            // Each prefab gets its own new group named SFX. For gold items the manifest entry in
            // BuildBundle targets this AudioSource.
            p.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
            // Gold items get CursedGoldItem; all others get the game's PhysicsProp.
            GrabbableObject g = gold ? p.AddComponent<CursedGoldItem>() : p.AddComponent<PhysicsProp>();
            g.itemProperties = item;
            if (g is CursedGoldItem c)
            {
                c.whisperClips = new[] { Clip("Whisper") };
                c.beepClip = Clip("Beep");
            }
            // The scan header is the display name, such as "Gold Bell".
            Scan(p, itemName);
            item.spawnPrefab = p;
            return item;
        }

        // ---------------------------------------------------------------- the loader

        /// <summary>Fills the loader's plug-in list and creates the Plugin, so its Awake runs.</summary>
        public static Apollo11Mod.Plugin StartPlugin()
        {
            // These entries make the two libraries appear loaded, so code that looks up their ids
            // in Chainloader.PluginInfos finds them. Each Location is the assembly that defines a
            // type from that library.
            Chainloader.PluginInfos["evaisa.lethallib"] = new PluginInfo
            { Metadata = new BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2"), Location = typeof(LethalLib.Modules.Enemies).Assembly.Location };
            Chainloader.PluginInfos["imabatby.lethallevelloader"] = new PluginInfo
            { Metadata = new BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.4.0"), Location = typeof(ExtendedMod).Assembly.Location };
            // The mod's own entry has only a Location, the same assembly location Boot passes to
            // BuildBundle.
            Chainloader.PluginInfos["alravio.apollo11mod"] = new PluginInfo { Location = typeof(Apollo11Mod.Plugin).Assembly.Location };
            var go = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(go);
            // AddComponent runs the plug-in's Awake at once, so the plugin infos above must be
            // filled first.
            Plugin = go.AddComponent<Apollo11Mod.Plugin>();
            return Plugin;
        }

        /// <summary>The level loader registers the 11 Apollo mod, completes setup and opens the lobby.</summary>
        public static void RegisterLevels()
        {
            // The mod is registered before CompleteSetup, and the lobby is opened only after setup
            // is complete.
            LethalBundleManager.RegisterExtendedMod(ApolloMod);
            LethalLevelLoader.Plugin.CompleteSetup();
            LethalLevelLoader.Plugin.InitializeLobby();
        }

        /// <summary>Everything the start does before the round: world, bundle beside the plug-in
        /// DLL, plug-in, level loader.</summary>
        public static void Boot()
        {
            // The world comes first because the bundle needs Apollo and the lit shader. The bundle
            // file must exist before the plug-in starts, and the level loader runs last.
            CreateWorld();
            BuildBundle(Path.GetDirectoryName(typeof(Apollo11Mod.Plugin).Assembly.Location));
            StartPlugin();
            RegisterLevels();
        }

        // ---------------------------------------------------------------- the round

        /// <summary>Runs the engine for the given seconds at the fixed step.</summary>
        public static void RunFrames(float seconds) => EngineHost.Run(seconds, Step);

        /// <summary>StartOfRound.Start on the first frame; then the ship is routed to the level and
        /// the lever pulled (StartGame: a new map seed, RoundManager.LoadNewLevel). A ship still on
        /// a moon first leaves it.</summary>
        public static void LoadLevel(SelectableLevel level)
        {
            // A ship that is not in ship phase leaves first, and one engine step runs before the
            // level changes.
            if (!Round.inShipPhase) Round.ShipHasLeft();
            EngineHost.Step(Step);
            // The level's index in Round.levels, 3 for Apollo as CreateWorld built it. IndexOf
            // gives -1 for a level that is not in the array.
            Round.ChangeLevel(Array.IndexOf(Round.levels, level));
            Round.StartGame();
        }

        /// <summary>Loads the "Apollo11Level" scene: sun quad, dropship, surface fire exit, local
        /// fog, laser bridge, crater hazard, the outside ship nav mesh.</summary>
        public static Scene LoadApolloScene()
        {
            // The scene is named after Apollo's sceneName, "Apollo11Level".
            MoonScene = EngineHost.CreateScene(Apollo.sceneName);
            var env = new GameObject("Environment");
            // Environment is built inactive and activated only at the end, so its components get
            // Awake once the whole hierarchy exists.
            env.SetActive(false);
            var sun = Child(Child(env, "Sky"), "SunTexture");
            var quad = new Mesh { name = "Quad" };
            // A unit square in the XY plane, centred on the origin and drawn as the two triangles
            // 0-2-1 and 2-3-1.
            quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            quad.RecalculateBounds();
            sun.AddComponent<MeshFilter>().sharedMesh = quad;
            sun.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "SunMat" };

            var itemShip = Child(env, "ItemShip");
            var hull = Child(itemShip, "LB_DropshipHull");
            Child(hull, "LB_DropshipPart1").AddComponent<MeshRenderer>();
            // Two doors, Door1 and Door2, each showing the quad.
            for (int i = 1; i <= 2; i++)
            {
                var door = Child(itemShip, "Door" + i);
                door.AddComponent<MeshFilter>().sharedMesh = quad;
                door.AddComponent<MeshRenderer>();
            }
            var exit = Child(env, "BunkerFireExitHatch");
            // The surface fire exit sits at (60, 0, 40).
            exit.transform.position = new Vector3(60f, 0f, 40f);
            Child(exit, "V2_Bunker_Concrete__Pad").AddComponent<MeshRenderer>();
            Child(exit, "V2_Bunker_HatchLid").AddComponent<MeshRenderer>();
            Child(env, "DustFog").AddComponent<LocalVolumetricFog>();
            Child(env, "PlayerShipNavmesh");

            var bridgeGo = Child(env, "LaserBridge");
            bridgeGo.transform.position = new Vector3(-40f, 0f, 10f);
            var bridge = bridgeGo.AddComponent<LaserBridge>();
            var deck = Child(bridgeGo, "Deck");
            var deckBox = deck.AddComponent<BoxCollider>();
            // The deck is 4 wide and 26 long, centred 13 forward. It therefore spans local z 0 to
            // 26, and its top lies at y 0 (from -0.2 to 0).
            deckBox.center = new Vector3(0f, -0.1f, 13f);
            deckBox.size = new Vector3(4f, 0.2f, 26f);
            bridge.solidColliders = new Collider[] { deckBox };
            bridge.deckRenderers = new Renderer[] { deck.AddComponent<MeshRenderer>() };
            bridge.laserRenderers = new Renderer[] { Child(bridgeGo, "Beam").AddComponent<MeshRenderer>() };
            bridge.obstacle = bridgeGo.AddComponent<NavMeshObstacle>();
            bridge.pylonLights = new[] { Child(bridgeGo, "PylonLight").AddComponent<Light>() };
            bridge.glowLights = new[] { Child(bridgeGo, "GlowLight").AddComponent<Light>() };
            // Eight segments, named Segment0 to Segment7.
            bridge.segments = Enumerable.Range(0, 8).Select(i => (Renderer)Child(bridgeGo, "Segment" + i).AddComponent<MeshRenderer>()).ToArray();
            bridge.lamps = new Renderer[] { Child(bridgeGo, "Lamp").AddComponent<MeshRenderer>() };
            bridge.matOff = new Material(lit) { name = "BridgeOff" };
            bridge.matCyan = new Material(lit) { name = "BridgeCyan" };
            bridge.matAmber = new Material(lit) { name = "BridgeAmber" };
            bridge.matRed = new Material(lit) { name = "BridgeRed" };
            bridge.hum = Child(bridgeGo, "Hum").AddComponent<AudioSource>();
            bridge.hum.clip = Clip("BridgeHum");
            bridge.hum.loop = true;
            bridge.speakers = new[] { Child(bridgeGo, "Speaker").AddComponent<AudioSource>() };
            bridge.beepClip = Clip("BridgeBeep");
            bridge.powerDownClip = Clip("BridgeDown");
            bridge.powerUpClip = Clip("BridgeUp");

            // The crater object sits at y -8 and z 120, with centre (0, 0, 120), killY -6 and rimY
            // 1. Its 74 by 4 by 74 trigger spans x ±37, z 83 to 157 and y -10 to -6.
            var craterGo = Child(env, "Crater");
            craterGo.transform.position = new Vector3(0f, -8f, 120f);
            var crater = craterGo.AddComponent<CraterHazard>();
            crater.centre = new Vector3(0f, 0f, 120f);
            crater.killY = -6f;
            crater.rimY = 1f;
            var ring = craterGo.AddComponent<BoxCollider>();
            ring.isTrigger = true;
            ring.size = new Vector3(74f, 4f, 74f);

            var ground = Child(env, "Ground");
            // The ground is 400 by 400 and 1 thick, centred at y -0.5, so its top is at y 0.
            ground.transform.position = Vector3.down * 0.5f;
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            env.SetActive(true);
            // Called only after Environment is active.
            EngineHost.FinishLoading(MoonScene);
            return MoonScene;
        }

        /// <summary>The dungeon generator's part: a walled room deep below with inside AI nodes and
        /// the main entrance, the surface entrance and outside AI nodes, a tile prefab (with
        /// VanillaRefs) instantiated; then the game's finish (RefreshEnemyVents, SpawnScrapInLevel).</summary>
        public static void GenerateInterior()
        {
            var dungeon = new GameObject("LevelGeneration");
            // The interior sits 150 below the surface.
            dungeon.transform.position = new Vector3(0f, -150f, 0f);
            int room = LayerMask.NameToLayer("Room");
            // Each box is a child on the Room layer, placed at a local position with a collider of
            // the given size.
            void Box(string name, Vector3 at, Vector3 size)
            {
                var b = Child(dungeon, name);
                b.layer = room;
                b.transform.localPosition = at;
                b.AddComponent<BoxCollider>().size = size;
            }
            // The floor's top is at local y 0. The four walls, 4 tall and 1 thick, stand at ±15 to
            // enclose a 30 by 30 room.
            Box("LB_Floor", new Vector3(0f, -0.5f, 0f), new Vector3(30f, 1f, 30f));
            Box("LB_Wall_N", new Vector3(0f, 2f, 15f), new Vector3(30f, 4f, 1f));
            Box("LB_Wall_S", new Vector3(0f, 2f, -15f), new Vector3(30f, 4f, 1f));
            Box("LB_Wall_E", new Vector3(15f, 2f, 0f), new Vector3(1f, 4f, 30f));
            Box("LB_Wall_W", new Vector3(-15f, 2f, 0f), new Vector3(1f, 4f, 30f));
            // A 5 by 5 grid of nodes 6 apart, from -12 to 12 on each axis. The names join the
            // shifted indices, from AINode00 to AINode44.
            for (int x = -2; x <= 2; x++)
                for (int z = -2; z <= 2; z++)
                {
                    var node = Child(dungeon, $"AINode{x + 2}{z + 2}");
                    node.tag = "AINode";
                    node.transform.localPosition = new Vector3(x * 6f, 0f, z * 6f);
                }
            var inside = Child(dungeon, "EntranceTeleportA");
            // 1.5 units in from the inner face of the south wall (-14.5).
            inside.transform.localPosition = new Vector3(0f, 0f, -13f);
            var main = inside.AddComponent<EntranceTeleport>();
            main.entranceId = 0;
            // The outside door below uses the same entranceId 0, with isEntranceToBuilding set to
            // true.
            main.isEntranceToBuilding = false;
            main.entrancePoint = inside.transform;
            MainEntrance = inside;

            var outside = new GameObject("EntranceTeleportA (outside)");
            // Created unparented, at world position (0, 0, 60) on the surface.
            outside.transform.position = new Vector3(0f, 0f, 60f);
            var door = outside.AddComponent<EntranceTeleport>();
            door.entranceId = 0;
            door.isEntranceToBuilding = true;
            door.entrancePoint = outside.transform;
            // Eight nodes at 45° steps, each 10 further out than the last. Node 0 is at (50, 0,
            // 0), node 2 at (0, 0, 70) and node 7 at radius 120.
            for (int i = 0; i < 8; i++)
            {
                var node = new GameObject("OutsideAINode" + i);
                node.tag = "OutsideAINode";
                float a = i * Mathf.PI / 4f;
                node.transform.position = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (50f + 10f * i);
            }

            // Placed 80 east of the room's centre, outside its walls. The rename drops the
            // "(Clone)" suffix that Instantiate adds.
            var tile = Object.Instantiate(Tile, new Vector3(80f, -150f, 0f), Quaternion.identity);
            tile.name = "LB_CorridorTile";
            // what the round spawns from now on lives in the game's own scene, as in the game
            SceneManager.SetActiveScene(Round.gameObject.scene);
            // Called last, so the nodes, entrances and tile already exist when the game's
            // finishing step runs.
            Manager.FinishGeneratingNewLevelClientRpc();
        }

        /// <summary>An interior tile prefab as the bundle's dungeon has it: VanillaRefs (animator
        /// controller and mixer from the live game), a corridor shell collider, a fire exit group,
        /// an airlock door model (with VanillaRefs) past the corridor's end whose lock holds the
        /// closed door's solid box.</summary>
        public static GameObject TilePrefab()
        {
            var p = EngineHost.NewAsset("LB_CorridorTile");
            p.AddComponent<Animator>();
            p.AddComponent<AudioSource>();
            // Two refs: the Animator's controller is found by type and the name GasGiant, and the
            // AudioSource's output group by the mixer path Diagetic/SFX.
            p.AddComponent<VanillaRefs>().refs = new[]
            {
                new VRef { comp = "Animator", prop = "m_Controller", src = "asset:UnityEngine.RuntimeAnimatorController:GasGiant", label = "GasGiant" },
                new VRef { comp = "AudioSource", prop = "OutputAudioMixerGroup", src = "mixer:Diagetic/SFX", label = "SFX" },
            };
            var shell = new Mesh { name = "LB_CorridorShell_A" };
            // Six vertices. Triangles 0-1-2 and 1-3-2 form a floor that is 5 wide at z -3 and
            // narrows to 2.4 at z 3, and 0-4-5 rises from the back-left corner to y 3 at z 0.
            shell.vertices = new[] { new Vector3(-2.5f, 0f, -3f), new Vector3(2.5f, 0f, -3f), new Vector3(-1.2f, 0f, 3f),
                new Vector3(1.2f, 0f, 3f), new Vector3(-2.5f, 3f, 0f), new Vector3(2.5f, 3f, 0f) };
            shell.triangles = new[] { 0, 1, 2, 1, 3, 2, 0, 4, 5 };
            shell.RecalculateBounds();
            Child(p, "Shell").AddComponent<MeshCollider>().sharedMesh = shell;
            Child(Child(p, "FireExitGroup"), "LB_FireExitHatch").AddComponent<MeshRenderer>();
            var door = Child(p, "LB_AirlockDoorModel_A");
            // The door sits 2 beyond the shell's far edge at z 3.
            door.transform.localPosition = new Vector3(0f, 0f, 5f);
            // This VanillaRefs gets no refs assigned.
            door.AddComponent<VanillaRefs>();
            var solid = Child(door, "DoorLock");
            solid.AddComponent<DoorLock>();
            // The box is 2 wide, 3 tall and 0.2 thick, with its centre at 1.5 so it rests on y 0.
            // It shares the DoorLock's object.
            var box = solid.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.5f, 0f);
            box.size = new Vector3(2f, 3f, 0.2f);
            return p;
        }

        /// <summary>The ship leaves: ShipHasLeft, props despawned, the moon scene unloaded.</summary>
        public static void EndRound()
        {
            // The same leave-then-step order as LoadLevel, and the unload comes after that step.
            Round.ShipHasLeft();
            EngineHost.Step(Step);
            // Only what lies in MoonScene is unloaded with it.
            EngineHost.UnloadScene(MoonScene);
        }

        /// <summary>The ship lands on 11 Apollo: the level, its scene, the interior.</summary>
        public static void Land()
        {
            // Level, scene, interior: GenerateInterior needs Round, Manager and the Tile from
            // BuildBundle, so Boot must have run first.
            LoadLevel(Apollo);
            LoadApolloScene();
            GenerateInterior();
        }

        /// <summary>One round on 11 Apollo as the game plays it.</summary>
        public static void PlayRound(float seconds)
        {
            // Boot must have run before this; the round then lasts the given seconds of fixed
            // steps.
            Land();
            RunFrames(seconds);
            EndRound();
        }
    }
}
