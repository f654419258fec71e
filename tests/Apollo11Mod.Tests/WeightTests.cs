using Apollo11Start;
using Xunit;

namespace Apollo11Mod.Tests
{
    // Our enemies' indoor weights per moon, set by the LoadNewLevel prefixes.
    public class WeightTests
    {
        static readonly string[] Ours = { "Wall Crack", "Deanie", "Doppel", "Zombie" };

        [Fact]
        public void EachMoonGetsTheWeightItsRuleGives()
        {
            World.Boot();
            SelectableLevel Moon(string name) => GameHost.Moons.Find(m => m.PlanetName == name);

            GameHost.LoadLevel(GameHost.Apollo);
            Assert.Equal(new int?[] { 40, 30, 25, 20 }, System.Array.ConvertAll(Ours, n => World.InsideWeight(GameHost.Apollo, n)));
            // another moon in "All": the other-moons weights
            GameHost.LoadLevel(Moon("Experimentation"));
            Assert.Equal(new int?[] { 15, 10, 10, 8 }, System.Array.ConvertAll(Ours, n => World.InsideWeight(Moon("Experimentation"), n)));
            // other-moons weight 0: the existing entry goes; the Zombie's legacy VanillaRarity instead
            var saved = (MoonFeatures.OtherRarity, ZombieRegistration.OtherRarity, ZombieRegistration.VanillaRarity);
            (MoonFeatures.OtherRarity, ZombieRegistration.OtherRarity, ZombieRegistration.VanillaRarity) = (0, 0, 5);
            try
            {
                GameHost.LoadLevel(Moon("Experimentation"));
                Assert.Equal(new int?[] { null, 10, 10, 5 }, System.Array.ConvertAll(Ours, n => World.InsideWeight(Moon("Experimentation"), n)));
            }
            finally { (MoonFeatures.OtherRarity, ZombieRegistration.OtherRarity, ZombieRegistration.VanillaRarity) = saved; }
            // excluded with "!": none of ours
            GameHost.LoadLevel(Moon("March"));
            Assert.All(Ours, n => Assert.Null(World.InsideWeight(Moon("March"), n)));
            // on the test list: the forced weights
            GameHost.LoadLevel(Moon("Vow"));
            Assert.All(Ours, n => Assert.Equal(1000, World.InsideWeight(Moon("Vow"), n)));
        }
    }
}
