/*
 * Checks the deaths counter the plugin adds under the Hud root. It shows the deaths stat of the
 * Game's profile at the top left and hides when there is no local player. The constructor gives
 * Game a fresh profile that the tests change.
 */
using System;
using TMPro;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class HudDeathCounterTests : IDisposable
    {
        private const string Counter = "EncounterQoL_PersonalDeathCounter/Deaths";
        private readonly HudWorld _world = new HudWorld();
        private readonly PlayerProfile _profile = new PlayerProfile();

        public HudDeathCounterTests()
        {
            GameObject go = _world.Add("Game", Vector3.zero);
            go.AddComponent<Game>().m_playerProfile = _profile;
            go.SetActive(true);
        }

        public void Dispose()
        {
            _world.Dispose();
        }

        [Fact]
        public void DeathsFromTheProfileShowAtTheTopLeft()
        {
            // A fractional stat shows rounded: 2.9999 becomes "Deaths: 3".
            _profile.m_playerStats[0].m_stats[PlayerStatType.Deaths] = 2.9999f;
            Hud hud = _world.StartHud();

            EngineHost.RunFrames(1);

            RectTransform counter = (RectTransform)hud.m_rootObject.transform.Find(Counter);
            Assert.Equal("Deaths: 3", counter.GetComponent<TMP_Text>().text);
            Assert.True(counter.gameObject.activeInHierarchy);
            Assert.Equal(new Vector2(0f, 1f), counter.anchorMin);
            Assert.Equal(new Vector2(18f, -18f), counter.anchoredPosition);

            // One more death must show after a single frame: 4.
            _profile.IncrementStat(PlayerStatType.Deaths);
            EngineHost.RunFrames(1);

            Assert.Equal("Deaths: 4", counter.GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void CounterIsHiddenWithoutALocalPlayer()
        {
            Hud hud = _world.StartHud();
            // Clearing the local player after the Hud starts must hide the counter.
            Player.m_localPlayer = null;

            EngineHost.RunFrames(1);

            Assert.False(hud.m_rootObject.transform.Find(Counter).gameObject.activeSelf);
        }
    }
}
