// The test side of the host: one start of the plug-in per test process (its patches and static
// state are global), through the start's own GameHost, with the log captured; and a way to run the
// start itself as the user does, with a settings file of the test's own.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Apollo11Start;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apollo11Mod.Tests
{
    public static class World
    {
        /// <summary>The settings of the shared start: our enemies off on March ("!"), forced
        /// test weights on Vow.</summary>
        public const string Settings = @"
[WallCrack]
OtherMoons = All,!March
[Testing]
ForceSpawn = true
ForceSpawnMoons = Vow
[Deanie]
OtherMoons = All,!March
TestForceSpawn = true
TestMoons = Vow
[Doppel]
OtherMoons = All,!March
TestForceSpawn = true
TestMoons = Vow
[Zombie]
OtherMoons = All,!March
TestForceSpawn = true
TestMoons = Vow
";

        static readonly StringWriter log = new StringWriter();
        static bool booted;

        /// <summary>Everything logged since the start (console lines).</summary>
        public static string Log => log.ToString();

        /// <summary>Starts the plug-in once per process, as the host does, with Settings.</summary>
        public static void Boot()
        {
            if (booted) return;
            booted = true;
            Console.SetOut(new Tee(Console.Out, log));
            string dir = Path.Combine(Path.GetTempPath(), "apollo11-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            BepInEx.Paths.ConfigPath = dir;
            File.WriteAllText(Path.Combine(dir, "alravio.apollo11mod.cfg"), Settings);
            GameHost.Boot();
        }

        /// <summary>Runs the start program (as the README's start command does) in a fresh working
        /// folder holding the given settings file; returns its console output.</summary>
        public static string RunStart(string settings, float seconds = 1f)
        {
            string dir = Path.Combine(Path.GetTempPath(), "apollo11-start-" + Guid.NewGuid().ToString("N"));
            string cfgDir = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(cfgDir);
            if (settings != null) File.WriteAllText(Path.Combine(cfgDir, "alravio.apollo11mod.cfg"), settings);
            var psi = new ProcessStartInfo("dotnet", $"\"{typeof(GameHost).Assembly.Location}\" {seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, output);
            return output;
        }

        /// <summary>The settings file the start wrote in the folder of its last RunStart call.</summary>
        public static string SettingsFileOf(string output)
        {
            string line = output.Split('\n').First(l => l.StartsWith("[Host] settings: "));
            return File.ReadAllText(Path.Combine(line.Substring("[Host] settings: ".Length).Trim(), "alravio.apollo11mod.cfg"));
        }

        /// <summary>Spawns the enemy as the game does (its Start runs on the next frame).</summary>
        public static T Spawn<T>(EnemyType type, Vector3 at) where T : Component
        {
            Assert.True(GameHost.Manager.SpawnEnemyGameObject(at, 0f, -1, type).TryGet(out Unity.Netcode.NetworkObject no));
            return no.GetComponent<T>();
        }

        /// <summary>Runs frames until done holds or the seconds pass; whether it holds.</summary>
        public static bool Until(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += GameHost.Step) EngineHost.Step(GameHost.Step);
            return done();
        }

        /// <summary>Puts a player back as the round found them: alive, empty-handed, in the ship.</summary>
        public static void Revive(PlayerControllerB p)
        {
            p.DropAllHeldItems();
            p.isPlayerDead = p.isInsideFactory = p.inSpecialInteractAnimation = false;
            p.isPlayerControlled = p.isInHangarShipRoom = true;
            p.health = 100;
            p.inAnimationWithEnemy = null;
            p.deadBody = null;
            p.transform.localPosition = Vector3.right * 1.5f * p.playerClientId;
            p.ResetFallGravity();
            StartOfRound.Instance.allPlayersDead = false;
        }

        /// <summary>Geometry a test adds to the moon's level: it lives in the moon scene and goes
        /// with it (what the round spawns lives in the game's own scene).</summary>
        public static GameObject InLevel(GameObject go)
        {
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, GameHost.MoonScene);
            return go;
        }

        /// <summary>The level's inside weight of the enemy named, or null when it has none.</summary>
        public static int? InsideWeight(SelectableLevel level, string enemyName) =>
            level.Enemies.Where(e => e.enemyType != null && e.enemyType.enemyName == enemyName)
                .Select(e => (int?)e.rarity).FirstOrDefault();

        sealed class Tee : TextWriter
        {
            readonly TextWriter a, b;
            public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
            public override System.Text.Encoding Encoding => a.Encoding;
            public override void Write(char value) { a.Write(value); lock (b) b.Write(value); }
            public override void Write(string value) { a.Write(value); lock (b) b.Write(value); }
            public override void WriteLine(string value) { a.WriteLine(value); lock (b) b.WriteLine(value); }
        }
    }
}
