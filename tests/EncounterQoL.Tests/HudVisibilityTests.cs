/*
 * Checks two visibility changes: the fog density applied at half the environment's value, and a
 * spawned wisplight ball's demister range tripled. Each test builds its objects through HudWorld,
 * which destroys them on dispose. The fog test runs one frame so that EnvMan applies the forced
 * environment.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class HudVisibilityTests : IDisposable
    {
        private readonly HudWorld _world = new HudWorld();

        public void Dispose()
        {
            _world.Dispose();
        }

        [Fact]
        public void FogIsAppliedAtHalfDensityAndTheEnvironmentKeepsItsOwn()
        {
            GameObject go = _world.Add("Weather", Vector3.zero);
            go.AddComponent<ZNet>();
            EnvMan env = go.AddComponent<EnvMan>();
            go.SetActive(true);
            EnvSetup mist = new EnvSetup { m_name = "Misty", m_fogDensityDay = 0.02f, m_fogDensityNight = 0.04f };
            env.m_environments.Add(mist);
            // Forcing Misty makes it the environment that the frame applies, which the first
            // assertion confirms.
            env.m_forceEnv = "Misty";

            EngineHost.RunFrames(1);

            Assert.Same(mist, env.GetCurrentEnvironment());
            // 0.01 is half of the 0.02 day density, while the setup still holds 0.02 and 0.04
            // afterwards. The halving therefore lands only on the live density and never on the
            // EnvSetup.
            Assert.Equal(0.01f, env.m_fogDensity, 5);
            Assert.Equal(0.02f, mist.m_fogDensityDay);
            Assert.Equal(0.04f, mist.m_fogDensityNight);
        }

        [Fact]
        public void ASpawnedWisplightBallClearsThreeTimesTheRange()
        {
            GameObject prefab = _world.Add("demister_ball", new Vector3(0f, -1000f, 0f));
            GameObject field = new GameObject("Demister");
            field.transform.SetParent(prefab.transform, false);
            field.AddComponent<ParticleSystemForceField>().endRange = 6f;
            field.AddComponent<Demister>();
            prefab.SetActive(true);

            // Unity names an instantiated copy with a (Clone) suffix. Tracking the copy makes the
            // world destroy it on dispose.
            GameObject ball = UnityEngine.Object.Instantiate(prefab, _world.Player.transform.position, Quaternion.identity);
            _world.Track(ball);

            Assert.Equal("demister_ball(Clone)", ball.name);
            // The clone's range is 18, the prefab's 6 times three.
            Assert.Equal(18f, ball.GetComponentInChildren<Demister>().m_forceField.endRange);
            // The prefab itself is no wisplight ball in the world, so it keeps its range.
            Assert.Equal(6f, prefab.GetComponentInChildren<Demister>().m_forceField.endRange);
        }
    }
}
