/*
 * Tests the plug-in's tame helpers in a WorldScene with one local player at the origin and a
 * MessageHud that collects the shown messages. Creature builds a networked creature with
 * Character, MonsterAI and Tameable at a given place and sets whether it is tamed. Use holds keys
 * down for just one Tameable.Interact call. The tests cover modifier-key commands, healing that
 * depends on feeding time, tames joining a fight against a creature that attacks another tame, and
 * followers going through a portal.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class WorldTameTests : IDisposable
    {
        private readonly WorldScene _scene = new WorldScene();
        private readonly MessageHud _messages;
        private readonly Player _player;

        /// <summary>
        /// xUnit runs this once per test, so each test starts with a fresh message list and player.
        /// </summary>
        public WorldTameTests()
        {
            _messages = _scene.Add<MessageHud>("MessageHud");
            _player = _scene.AddPlayer(1L, "Host", Vector3.zero);
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        private MonsterAI Creature(string name, Vector3 position, bool tamed)
        {
            GameObject go = _scene.AddAt(name, position, typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable));
            Character character = go.GetComponent<Character>();
            character.m_name = name;
            character.SetTamed(tamed);
            return go.GetComponent<MonsterAI>();
        }

        private static bool Use(MonsterAI tame, Player player, params KeyCode[] held)
        {
            // Keys are pressed only for the call and released in finally, so an exception inside
            // Interact never leaves a modifier held down for later tests.
            foreach (KeyCode key in held)
            {
                Input.SetKey(key, true);
            }
            try
            {
                return tame.GetComponent<Tameable>().Interact(player, false, false);
            }
            finally
            {
                foreach (KeyCode key in held)
                {
                    Input.SetKey(key, false);
                }
            }
        }

        [Fact]
        public void CtrlUseTogglesOneTameAndShiftOrAltCommandEveryTameWithinTwentyMetres()
        {
            MonsterAI wolf = Creature("Wolf", new Vector3(2f, 0f, 0f), true);
            MonsterAI boar = Creature("Boar", new Vector3(15f, 0f, 0f), true);
            // The three creatures are 2, 15 and 25 metres from the player at the origin, so the
            // wolf and the boar are inside 20 metres and the Lox is outside.
            MonsterAI far = Creature("Lox", new Vector3(25f, 0f, 0f), true);

            Assert.True(Use(wolf, _player, KeyCode.LeftControl));
            Assert.Same(_player.gameObject, wolf.GetFollowTarget());

            // Ctrl with Shift makes both tames in range follow the player and leaves the Lox
            // alone; Ctrl with Alt then reports 2 tames and clears both follow targets.
            Assert.True(Use(wolf, _player, KeyCode.LeftControl, KeyCode.LeftShift));
            Assert.Equal("Follow All: command sent to 1 nearby tame(s).", _messages.m_messages.Last());
            Assert.Same(_player.gameObject, wolf.GetFollowTarget());
            Assert.Same(_player.gameObject, boar.GetFollowTarget());
            Assert.Null(far.GetFollowTarget());

            Assert.True(Use(wolf, _player, KeyCode.LeftControl, KeyCode.LeftAlt));
            Assert.Equal("Stay All: command sent to 2 nearby tame(s).", _messages.m_messages.Last());
            Assert.Null(wolf.GetFollowTarget());
            Assert.Null(boar.GetFollowTarget());
        }

        [Theory]
        [InlineData(true, 60f)]
        [InlineData(false, 50f)]
        public void AFedTameHealsOnePercentASecondAndAHungryOneNot(bool fed, float health)
        {
            MonsterAI wolf = Creature("Wolf", new Vector3(2f, 0f, 0f), true);
            Character character = wolf.GetComponent<Character>();
            character.SetHealth(50f);
            // With net time at 1000 seconds, a feeding stamped at the current time counts as just
            // fed, while tick 1 lies far in the past.
            _scene.Net.m_netTime = 1000.0;
            long feeding = fed ? _scene.Net.GetTime().Ticks : 1L;
            wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, feeding);

            // The 10.5 seconds give ten whole seconds of healing: a fed wolf goes from 50 to 60,
            // one point a second, and a hungry wolf stays at 50.
            EngineHost.RunFrames((int)(10.5f / EngineHost.FrameSeconds));

            Assert.Equal(health, character.GetHealth(), 3);
        }

        [Fact]
        public void ATameTakesOnACreatureThatAttacksAnotherTame()
        {
            MonsterAI wolf = Creature("Wolf", new Vector3(2f, 0f, 0f), true);
            MonsterAI boar = Creature("Boar", new Vector3(4f, 0f, 0f), true);
            // The boar cannot pick targets by itself, yet it must still go for the troll, and the
            // flag must stay set afterwards.
            boar.GetComponent<Character>().m_aiCannotTargetOthers = true;
            // The troll is wild and 40 metres away, aimed at the wolf; after one frame the boar is
            // targeting it.
            MonsterAI troll = Creature("Troll", new Vector3(40f, 0f, 0f), false);
            troll.m_targetCreature = wolf.GetComponent<Character>();

            EngineHost.RunFrames(1);

            Assert.Same(troll.GetComponent<Character>(), boar.m_targetCreature);
            Assert.True(boar.GetComponent<Character>().m_aiCannotTargetOthers);
        }

        [Fact]
        public void TamesFollowingThePlayerGoThroughAPortalWithThem()
        {
            MonsterAI wolf = Creature("Wolf", new Vector3(2f, 0f, 0f), true);
            MonsterAI stay = Creature("Boar", new Vector3(3f, 0f, 0f), true);
            // Only the wolf follows the player; the boar, which does not follow, must stay where
            // it is.
            wolf.SetFollowTarget(_player.gameObject);
            _scene.Portal("Pair", new Vector3(0f, 0f, 3f));
            _scene.Portal("Pair", new Vector3(500f, 0f, 0f));
            EngineHost.RunFrames((int)(0.6f / EngineHost.FrameSeconds));

            // The player is moved onto the first portal, inside its trigger, and one frame starts
            // the teleport.
            _player.transform.position = new Vector3(0f, 0f, 3f);
            EngineHost.RunFrames(1);

            Assert.True(_player.IsTeleporting());
            // The wolf ends up near the exit portal at (500,0,0), at (496,1,5), in both its
            // transform and its ZDO.
            Assert.Equal(new Vector3(496f, 1f, 5f), wolf.transform.position);
            Assert.Equal(new Vector3(496f, 1f, 5f), wolf.GetComponent<ZNetView>().GetZDO().GetPosition());
            Assert.Equal(new Vector3(3f, 0f, 0f), stay.transform.position);
        }
    }
}
