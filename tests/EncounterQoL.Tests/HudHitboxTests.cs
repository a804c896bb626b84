/*
 * Checks that switching on the "Combat/Enable Enemy Hitbox Highlight" setting makes the plug-in
 * outline a nearby enemy's capsule. The outline is read back from the recorded GL lines by colour.
 * The constructor finds the setting and places a tagged camera at the player; each test adds a
 * creature, runs one engine frame and inspects the outline points.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// The local player (at z -500) sees through the game camera at his position; an enemy stands
    /// in front of him. "Combat/Enable Enemy Hitbox Highlight" is set back to off afterwards.
    /// </summary>
    [Collection("Plugin")]
    public sealed class HudHitboxTests : IDisposable
    {
        private readonly HudWorld _world = new HudWorld();
        private readonly ConfigEntry<bool> _setting;

        public HudHitboxTests()
        {
            // The plug-in is found by its full type name, so the "Plugin" collection fixture must
            // already have loaded it.
            ConfigFile config = Chainloader.PluginInfos.Values.Select(info => info.Instance)
                .First(plugin => plugin.GetType().FullName == "EncounterQoL.Plugin").Config;
            _setting = (ConfigEntry<bool>)config.First(pair =>
                pair.Key.Section == "Combat" && pair.Key.Key == "Enable Enemy Hitbox Highlight").Value;
            GameObject camera = _world.Add("Main Camera", _world.Player.transform.position);
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.SetActive(true);
        }

        public void Dispose()
        {
            // The setting lives in the plug-in's shared config, so it is switched back off here or
            // later tests would see outlines.
            _setting.Value = false;
            _world.Dispose();
        }

        /// <summary>A creature with a 2 m capsule (radius 0.5) standing on the ground the given distance ahead.</summary>
        private Character Creature(float distance)
        {
            GameObject go = _world.Add("Greyling", _world.Player.transform.position + new Vector3(0f, 0f, distance));
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            go.AddComponent<MonsterAI>();
            Character character = go.AddComponent<Character>();
            go.SetActive(true);
            return character;
        }

        private static Vector3[] OutlinePoints()
        {
            // The colour is compared by exact float equality, so a line counts only if drawn with
            // exactly these red and green values.
            return GL.Lines.Where(line => line.Value.r == 0.85f && line.Value.g == 0.72f)
                .SelectMany(line => line.Key).ToArray();
        }

        [Fact]
        public void WhenSwitchedOnANearbyEnemyGetsItsCapsuleOutlined()
        {
            Creature(10f);

            EngineHost.RunFrames(1);
            Assert.Empty(OutlinePoints());

            _setting.Value = true;
            EngineHost.RunFrames(1);

            // Two rings of 16 lines, two side lines and 4 quarter arcs of 6 lines.
            Vector3[] points = OutlinePoints();
            // 16 + 16 + 2 + 4 × 6 = 58 lines, each with two end points, gives 116.
            Assert.Equal(58 * 2, points.Length);
            Assert.Equal(2f, points.Max(p => p.y), 3);
            Assert.Equal(0f, points.Min(p => p.y), 3);
            // The player stands at z -500 and the creature 10 ahead at -490, so a 0.5 radius keeps
            // every point within -490.5 to -489.5.
            Assert.All(points, p => Assert.InRange(p.z, -490.5f, -489.5f));
        }

        [Theory]
        [InlineData(31f, false, false)]
        [InlineData(10f, true, false)]
        [InlineData(10f, false, true)]
        public void FarTameOrDeadCreaturesAreNotOutlined(float distance, bool tame, bool dead)
        {
            Character character = Creature(distance);
            character.m_tamed = tame;
            character.m_dead = dead;
            _setting.Value = true;

            EngineHost.RunFrames(1);

            Assert.Empty(OutlinePoints());
        }
    }
}
