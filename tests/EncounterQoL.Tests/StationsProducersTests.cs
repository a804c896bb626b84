/*
 * Checks the plugin's changes to production stations: fermenter time, sap collector capacity,
 * beehive pollination of nearby plants, and lights that burn without fuel. Every station is built
 * through Place, which sets the component up before activating its object, so the plugin sees
 * configured values. Time-based behaviour is driven by Wait, which moves the network clock forward
 * and runs one frame. The constructor activates a heightmap before each test. Dispose switches the
 * campfire setting back off so the next test in the shared collection starts with it off.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which matters here because they change
    /// shared settings and the network clock.
    /// </summary>
    [Collection("Plugin")]
    public sealed class StationsProducersTests : IDisposable
    {
        private readonly StationsScene _scene = new StationsScene();

        public StationsProducersTests()
        {
            // A heightmap 400 wide is active before any station is placed; every station sits
            // within 90 units of its origin.
            GameObject ground = _scene.Add("Heightmap", Vector3.zero);
            ground.AddComponent<Heightmap>().m_width = 400;
            StationsScene.Activate(ground);
        }

        public void Dispose()
        {
            // Turned off before the scene is disposed so a failed campfire test cannot leave
            // fuel-free fires on for later tests.
            StationsScene.Setting<bool>("Lighting", "Fuel-Free Campfires").Value = false;
            _scene.Dispose();
        }

        /// <summary>The world clock moves on by the seconds, then one frame runs.</summary>
        private static void Wait(double seconds)
        {
            // Only the network clock jumps; the single frame afterwards is what lets per-frame
            // logic see the elapsed seconds.
            ZNet.instance.m_netTime += seconds;
            EngineHost.RunFrames(1);
        }

        /// <summary>
        /// The ZNetView is added before the component, and the optional setup runs before Activate,
        /// so the component's fields are already set when its object becomes active.
        /// </summary>
        private T Place<T>(string name, Vector3 position, Action<T> setup = null) where T : MonoBehaviour
        {
            GameObject go = _scene.Add(name, position);
            go.AddComponent<ZNetView>();
            T component = go.AddComponent<T>();
            setup?.Invoke(component);
            StationsScene.Activate(go);
            return component;
        }

        [Fact]
        public void FermentersTakeTwoThirdsOfTheTime()
        {
            Fermenter fermenter = Place<Fermenter>("fermenter", new Vector3(50f, 0f, 0f));

            // Expects the plugin to have cut the fermentation time to two thirds, giving 1600
            // seconds.
            Assert.Equal(1600f, fermenter.m_fermentationDuration);
        }

        [Fact]
        public void SapCollectorsStore20()
        {
            SapCollector collector = Place<SapCollector>("piece_sapcollector", new Vector3(50f, 0f, 0f));

            // The collector's capacity must read 20 once it is placed.
            Assert.Equal(20, collector.m_maxLevel);
        }

        [Fact]
        public void PlantsNearAWorkingHiveGrowHalfAgainAsFast()
        {
            // The hive is at x 50, the near plant 20 units away and the far plant 40 units away,
            // so only the near one is in range.
            Beehive hive = Place<Beehive>("piece_beehive", new Vector3(50f, 0f, 0f));
            GameObject grown = _scene.Prefab("Carrot");
            Plant near = Place<Plant>("sapling_carrot", new Vector3(70f, 0f, 0f), p => { p.m_growTime = 120f; p.m_grownPrefabs = new[] { grown }; });
            Plant far = Place<Plant>("sapling_carrot", new Vector3(90f, 0f, 0f), p => { p.m_growTime = 120f; p.m_grownPrefabs = new[] { grown }; });

            // Worked example: both plants need 120 s; with the bonus the near plant counts 100 ×
            // 1.5 = 150 s and finishes, while the far plant stays at 100 s.
            Wait(100d);

            Assert.Equal(30, hive.m_maxHoney);
            // A grown plant is replaced and destroyed, and Unity's == reports a destroyed object
            // as null, which is how growth is detected.
            Assert.True(near == null, "the pollinated plant has grown");
            Assert.False(far == null, "the plant out of range is still growing");
            // The upper bound leaves one second of slack above the 100 seconds waited.
            Assert.InRange(far.TimeSincePlanted(), 100d, 101d);
        }

        [Fact]
        public void TheBonusIsBankedOnThePlant()
        {
            // The plant keeps its default grow time, so it is still a sapling after the wait and
            // its banked bonus can be read.
            Place<Beehive>("piece_beehive", new Vector3(50f, 0f, 0f));
            Plant plant = Place<Plant>("sapling_carrot", new Vector3(70f, 0f, 0f));
            // The bonus is stored in the plant's ZDO under the stable hash of this key.
            int bonusKey = "com.taltavia.encounterqol.pollinationBonus".GetStableHashCode();

            Wait(100d);

            // After 100 s near a hive the banked bonus is half the elapsed time, 50 s.
            Assert.InRange(plant.m_nview.GetZDO().GetFloat(bonusKey, 0f), 50f, 50.1f);
            // TimeSincePlanted adds the bonus to the real time, so 100 + 50 = 150 s.
            Assert.InRange(plant.TimeSincePlanted(), 150d, 150.2d);
        }

        [Theory]
        [InlineData(600d, true)]
        [InlineData(0d, false)]
        public void SomePlantsNearAHiveShowBeesInDaylight(double sinceMidnight, bool day)
        {
            // With a 1200 s day, 3600 s is exactly three days, so the time of day is sinceMidnight
            // alone: 600 is midday and 0 is midnight.
            StationsScene.Activate(_scene.Add("EnvMan", Vector3.zero)).AddComponent<EnvMan>().m_dayLengthSec = 1200L;
            ZNet.instance.m_netTime = 3600d + sinceMidnight;
            GameObject bees = _scene.Prefab("bees");
            Place<Beehive>("piece_beehive", new Vector3(50f, 0f, 0f), h => h.m_beeEffect = bees);
            // Twelve plants, one unit apart from x 52 to 63, all stand within a few units of the
            // hive.
            Plant[] plants = Enumerable.Range(0, 12)
                .Select(i => Place<Plant>("sapling_carrot", new Vector3(52f + i, 0f, 5f)))
                .ToArray();

            EngineHost.RunFrames(1);

            // A plant counts as showing bees only if its child named EncounterQoL_PollinationBees
            // exists and is itself active.
            int showing = plants.Count(p => p.transform.Find("EncounterQoL_PollinationBees") is Transform t && t.gameObject.activeSelf);
            if (day)
            {
                // In daylight some, but not all twelve, plants show bees.
                Assert.InRange(showing, 1, plants.Length - 1);
            }
            else
            {
                Assert.Equal(0, showing);
            }
        }

        /// <summary>
        /// Every fire gets a Piece; the smoke flag adds a child SmokeSpawner, and the campfire test
        /// sets that flag.
        /// </summary>
        private Fireplace Fire(string name, bool smoke)
        {
            return Place<Fireplace>(name, new Vector3(50f, 0f, 0f), f =>
            {
                f.gameObject.AddComponent<Piece>();
                if (smoke)
                {
                    GameObject smokeGo = new GameObject("smoke");
                    smokeGo.transform.SetParent(f.transform, false);
                    f.m_smokeSpawner = smokeGo.AddComponent<SmokeSpawner>();
                }
            });
        }

        [Fact]
        public void DedicatedLightsBurnWithoutFuelAndStayLit()
        {
            Fireplace torch = Fire("piece_groundtorch", false);
            // The ZDO state is zeroed before the wait, and the torch must still be burning
            // afterwards.
            torch.m_nview.GetZDO().Set(ZDOVars.s_state, 0);

            Wait(100d);

            Assert.True(torch.IsBurning());
            // A fuel-free light ends the wait with exactly 1 fuel and can't be turned off.
            Assert.Equal(1f, torch.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
            Assert.False(torch.m_canTurnOff);
        }

        [Fact]
        public void FuelFreeCampfiresFollowTheSetting()
        {
            Fireplace campfire = Fire("fire_pit", true);
            StationsScene.Setting<bool>("Lighting", "Fuel-Free Campfires").Value = true;

            // The first wait runs with the setting on; the second runs after it has been switched
            // back off.
            Wait(100d);
            bool burningWhileOn = campfire.IsBurning();
            StationsScene.Setting<bool>("Lighting", "Fuel-Free Campfires").Value = false;
            Wait(100d);

            Assert.True(burningWhileOn);
            // After the setting is turned off the campfire no longer has infinite fuel, and it has
            // gone out 100 s later.
            Assert.False(campfire.m_infiniteFuel);
            Assert.False(campfire.IsBurning());
        }
    }
}
