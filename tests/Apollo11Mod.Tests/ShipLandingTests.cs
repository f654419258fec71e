/*
 * Checks that loading the moon scene lowers the ship 0.9 m and puts the outside navmesh at y −0.9.
 * A non-Apollo scene leaves the ship where it is. A second Apollo scene does not lower the ship
 * again, and unloading that second scene does not restore it. Only unloading the scene that
 * lowered the ship, or disconnecting, puts it back, and the finally blocks restart the host if
 * needed and unload the scenes.
 */
using Apollo11Start;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The ship is lowered 0.9 m on 11 Apollo and put back afterwards.
    public class ShipLandingTests
    {
        [Fact]
        public void ShipAndOutsideNavmeshAreLoweredOnApolloAndTheShipRestoredWhenItLeaves()
        {
            World.Boot();
            Transform ship = GameHost.Round.shipAnimatorObject.transform;
            Vector3 home = ship.localPosition;
            GameHost.LoadLevel(GameHost.Apollo);
            var env = GameHost.LoadApolloScene().GetRootGameObjects()[0].transform;
            try
            {
                // Four decimals of precision allow for float error after subtracting 0.9.
                Assert.Equal(home.y - 0.9f, ship.localPosition.y, 4);
                Assert.Equal(-0.9f, env.Find("PlayerShipNavmesh").position.y, 4);
                Assert.Contains("[Landing] Apollo ship lowered 0.90 m (container HangarShip).", World.Log);
            }
            finally { GameHost.EndRound(); }
            Assert.Equal(home, ship.localPosition);
        }

        [Fact]
        public void OnlyApolloLowersItOnceAndOnlyTheUnloadOfThatSceneOrADisconnectRestores()
        {
            World.Boot();
            Transform ship = GameHost.Round.shipAnimatorObject.transform;
            Vector3 home = ship.localPosition;
            // Vow is used as a moon other than Apollo, so loading its scene must leave the ship at
            // home.
            GameHost.LoadLevel(GameHost.Moons.Find(m => m.PlanetName == "Vow"));
            var vow = EngineHost.CreateScene("Level3Vow");
            EngineHost.FinishLoading(vow);
            Assert.Equal(home, ship.localPosition);
            EngineHost.UnloadScene(vow);

            GameHost.LoadLevel(GameHost.Apollo);
            var first = GameHost.LoadApolloScene();
            // The second load must not lower the ship a further 0.9 m.
            var second = GameHost.LoadApolloScene();
            UnityEngine.SceneManagement.Scene third = default;
            try
            {
                Assert.Equal(home.y - 0.9f, ship.localPosition.y, 4);
                // Unloading the second scene keeps the ship lowered, because it was the first
                // scene that lowered it.
                EngineHost.UnloadScene(second);
                Assert.Equal(home.y - 0.9f, ship.localPosition.y, 4);
                EngineHost.UnloadScene(first);
                Assert.Equal(home, ship.localPosition);
                // leaving the session puts it back too
                third = GameHost.LoadApolloScene();
                Assert.Equal(home.y - 0.9f, ship.localPosition.y, 4);
                GameHost.Game.Disconnect();
                Assert.Equal(home, ship.localPosition);
            }
            finally
            {
                // A disconnect stops the network. The host and client 1 are restarted and the
                // players marked as controlled, so later tests have a session.
                if (!GameHost.Network.IsListening)
                {
                    GameHost.Network.StartHost();
                    GameHost.Network.AddClient(1);
                    foreach (var p in GameHost.Players) p.isPlayerControlled = true;
                }
                EngineHost.UnloadScene(third);
                EngineHost.UnloadScene(second);
                EngineHost.UnloadScene(first);
                GameHost.Round.ShipHasLeft();
            }
        }
    }
}
