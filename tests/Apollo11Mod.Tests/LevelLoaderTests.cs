/*
 * Checks that the moon's level reaches the level loader's patched list with a usable planet
 * animator controller, both at boot and for a mod built by hand with a broken controller, and that
 * the level is registered again if it is missing after setup. Each test boots the shared World,
 * then calls LethalBundleManager.RegisterExtendedMod or Plugin.CompleteSetup and reads
 * PatchedContent.ExtendedLevels, the prefab's Animator and the collected World.Log. Tests that
 * change shared lists or the prefab undo the change in finally blocks, so later tests see the
 * booted registration unchanged.
 */
using Apollo11Start;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The planet prefab gets an animator controller before the level loader registers it;
    // 11 Apollo missing after setup is registered again.
    public class LevelLoaderTests
    {
        /// <summary>
        /// The mod's first ExtendedLevel is the level the tests look for in
        /// PatchedContent.ExtendedLevels, and the list is searched by reference.
        /// </summary>
        static ExtendedLevel ApolloLevel => GameHost.ApolloMod.ExtendedLevels[0];

        [Fact]
        public void ApolloIsRegisteredWithItsPlanetControllerResolvedFirst()
        {
            World.Boot();
            Assert.Contains(ApolloLevel, PatchedContent.ExtendedLevels);
            // The '?.' makes a null controller fail as a wrong name instead of throwing.
            Assert.Equal("GasGiant", GameHost.Apollo.planetPrefab.GetComponent<Animator>().runtimeAnimatorController?.name);
            Assert.Contains("LllPreRegisterFix patched LethalBundleManager.RegisterExtendedMod", World.Log);
            Assert.Contains("VanillaRefs 'Apollo11Planet': 1/1 vanilla refs resolved", World.Log);
            Assert.DoesNotContain("Failed to register", World.Log);
        }

        [Fact]
        public void APlanetWithNoUsableControllerIsGivenOneBeforeRegistration()
        {
            World.Boot();
            // Builds its own SelectableLevel, ExtendedLevel and ExtendedMod, so the patched
            // registration is tested without the bundle's level.
            var sl = ScriptableObject.CreateInstance<SelectableLevel>();
            sl.name = sl.PlanetName = "T9b Planetoid";
            sl.planetPrefab = EngineHost.NewAsset("T9bPlanet");
            var animator = sl.planetPrefab.AddComponent<Animator>();
            var noBase = new AnimatorOverrideController();  // an override without its base is as bad as none
            animator.runtimeAnimatorController = noBase;
            var level = ScriptableObject.CreateInstance<ExtendedLevel>();
            level.name = "T9bExtendedLevel";
            level.SelectableLevel = sl;
            var mod = ScriptableObject.CreateInstance<ExtendedMod>();
            mod.ModName = "T9b";
            mod.ExtendedLevels.Add(level);
            try
            {
                // The controller has to be replaced during this call, before the loader adds the
                // level.
                LethalBundleManager.RegisterExtendedMod(mod);
                Assert.Contains(level, PatchedContent.ExtendedLevels);
                Assert.Equal("GasGiant", animator.runtimeAnimatorController.name);
                Assert.Contains("Planet animator: assigned 'GasGiant' before LLL registration.", World.Log);
            }
            finally
            {
                // Removes the test level and mod from the loader's lists and destroys every object
                // the test made, so later tests see only the booted content.
                PatchedContent.ExtendedLevels.Remove(level);
                PatchedContent.ExtendedMods.Remove(mod);
                foreach (Object o in new Object[] { sl.planetPrefab, sl, noBase, level, mod }) Object.Destroy(o);
            }
        }

        [Fact]
        public void ApolloMissingAfterSetupIsRegisteredAgain()
        {
            World.Boot();
            var animator = GameHost.Apollo.planetPrefab.GetComponent<Animator>();
            var controller = animator.runtimeAnimatorController;
            // Taking the level out and clearing the controller leaves the state that
            // CompleteSetup's recovery has to detect and repair.
            PatchedContent.ExtendedLevels.Remove(ApolloLevel);
            animator.runtimeAnimatorController = null;
            try
            {
                LethalLevelLoader.Plugin.CompleteSetup();
                Assert.Contains(ApolloLevel, PatchedContent.ExtendedLevels);
                Assert.Equal("GasGiant", animator.runtimeAnimatorController?.name);
                Assert.Contains("11 Apollo not in LLL ExtendedLevels after setup", World.Log);
                Assert.Contains("Recovery: re-registered Apollo11ExtendedLevel", World.Log);
            }
            finally
            {
                // The level is added back only if recovery did not add it, which avoids a
                // duplicate entry, and the saved controller instance is restored.
                if (!PatchedContent.ExtendedLevels.Contains(ApolloLevel)) PatchedContent.ExtendedLevels.Add(ApolloLevel);
                animator.runtimeAnimatorController = controller;
            }
        }
    }
}
