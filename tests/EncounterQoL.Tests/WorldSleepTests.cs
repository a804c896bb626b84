/*
 * Builds a one-process game session for the plug-in's tests and checks its sleep vote with it.
 * WorldScene extends Scene: its constructor sets the ZDO session id and adds a ZNet, and its
 * helpers create tracked objects, portals, dormant prefabs, items and players, registering every
 * non-local player as a peer of that ZNet. WorldSleepTests makes a new scene for each test and
 * disposes it afterwards, so objects do not carry over between tests. StartVote puts one other
 * player in bed and runs two frames so the vote shows. Each test then answers with a key or waits,
 * and reads the vote text from the Hud.
 */
using System;
using TMPro;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>A one-process session: a server with this process's player and other peers' players.</summary>
    internal sealed class WorldScene : Scene
    {
        /// <summary>
        /// The session's ZNet; tests read its clock and add peers to its list.
        /// </summary>
        public readonly ZNet Net;
        /// <summary>
        /// Inactive holder, made on the first Prefab call and tracked so that Dispose removes it
        /// together with every prefab under it.
        /// </summary>
        private GameObject _prefabs;

        public WorldScene()
            : base(true)
        {
            // Set before any networked object is made; ResetStatics puts the same value back.
            ZDOMan.SetSessionID(1L);
            Net = Add<ZNet>("ZNet");
        }

        /// <summary>
        /// Creates a tracked object carrying the component and returns that component; Track ties
        /// the object's lifetime to the scene.
        /// </summary>
        public T Add<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name, typeof(T));
            Track(go);
            return go.GetComponent<T>();
        }

        /// <summary>A networked object at a place (its ZDO there too).</summary>
        public GameObject AddAt(string name, Vector3 position, params Type[] components)
        {
            GameObject go = new GameObject(name, components);
            Track(go);
            go.transform.position = position;
            ZNetView view = go.GetComponent<ZNetView>();
            // The ZDO moves too only when the object has a ZNetView with a ZDO, so its transform
            // and ZDO positions agree; an object without one just moves.
            if (view != null && view.GetZDO() != null)
            {
                view.GetZDO().SetPosition(position);
            }
            return go;
        }

        /// <summary>A portal with the tag; its trigger is thinner than the exit distance, so one arriving is not sent back.</summary>
        public TeleportWorld Portal(string tag, Vector3 position)
        {
            GameObject go = AddAt("Portal", position, typeof(ZNetView), typeof(TeleportWorld), typeof(BoxCollider));
            BoxCollider trigger = go.GetComponent<BoxCollider>();
            trigger.isTrigger = true;
            // With no rotation the trigger reaches 1 unit either side in x and y but only 0.25 in
            // z, so a body placed at the portal's own position is inside it.
            trigger.size = new Vector3(2f, 2f, 0.5f);
            TeleportWorld portal = go.GetComponent<TeleportWorld>();
            // The tag is stored in the portal's ZDO; the tests give both ends of a pair the same
            // tag.
            portal.m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
            return portal;
        }

        /// <summary>A prefab: active itself, kept asleep under an inactive holder, so its copies wake.</summary>
        public GameObject Prefab(string name, params Type[] components)
        {
            // The holder is deactivated before any prefab is parented to it, so no prefab's
            // components run while it sits there, but a copy made with Instantiate starts active.
            if (_prefabs == null)
            {
                _prefabs = new GameObject("WorldPrefabs");
                _prefabs.SetActive(false);
                Track(_prefabs);
            }
            GameObject go = new GameObject(name, components);
            // Passing false keeps the prefab's local transform at its defaults under the holder.
            go.transform.SetParent(_prefabs.transform, false);
            return go;
        }

        public static ItemDrop.ItemData Item(string name, int stack, GameObject dropPrefab = null)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            // A maximum of 100 keeps each stack the tests make, such as 5 wood, in one slot.
            item.m_shared.m_maxStackSize = 100;
            item.m_stack = stack;
            // Null is allowed and leaves the item without a drop prefab.
            item.m_dropPrefab = dropPrefab;
            return item;
        }

        /// <summary>A player with a body (a capsule, which triggers see) whose ZDO belongs to uid; uid 1 is this process's own player.</summary>
        public Player AddPlayer(long uid, string name, Vector3 position)
        {
            GameObject go = new GameObject(name, typeof(ZNetView), typeof(Player), typeof(CapsuleCollider));
            go.transform.position = position;
            Track(go);
            Player player = go.GetComponent<Player>();
            player.SetPlayerID(uid, name);
            // The ZDO's owner is set to uid, so a remote uid makes this another peer's player.
            player.m_nview.GetZDO().SetOwner(uid);
            // Only the player whose uid matches ZNet.GetUID becomes the local player; any other
            // uid is added as a ZNet peer, so peer counts include it.
            if (uid == ZNet.GetUID())
            {
                player.SetLocalPlayer();
            }
            else
            {
                Net.m_peers.Add(new ZNetPeer(uid, name, false));
            }
            return player;
        }

        /// <summary>
        /// Lets the plug-in's welcome window come up (a second after a player enters a world) and
        /// closes it, as a player does before playing on; while it is open it takes all input.
        /// </summary>
        public static void CloseWelcome()
        {
            // The count is truncated: with 0.02-second frames, 1.1 seconds is 55 frames, which
            // covers the one-second delay before the window opens.
            EngineHost.RunFrames((int)(1.1f / EngineHost.FrameSeconds));
            // The window is closed only if one was drawn with exactly this kind and title; 0.3
            // seconds more then pass so the close takes effect before the test goes on.
            if (GUI.Drawn.Exists(e => e.Kind == "window" && e.Text == "Welcome to Encounter QoL!"))
            {
                GUI.Click("Close");
                EngineHost.RunFrames((int)(0.3f / EngineHost.FrameSeconds));
            }
        }

        /// <summary>
        /// Puts the static session id back to 1, the value the constructor set.
        /// </summary>
        protected override void ResetStatics()
        {
            ZDOMan.SetSessionID(1L);
        }

        public override void Dispose()
        {
            // The local player goes too, even one the game made itself.
            if (Player.m_localPlayer != null)
            {
                // Tracking it before base.Dispose lets the base class remove it along with
                // everything else.
                Track(Player.m_localPlayer.gameObject);
            }
            base.Dispose();
        }
    }

    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so these do not clash with other
    /// plug-in tests over static game state.
    /// </summary>
    [Collection("Plugin")]
    public sealed class WorldSleepTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own scene.
        /// </summary>
        private readonly WorldScene _scene = new WorldScene();

        public void Dispose()
        {
            _scene.Dispose();
        }

        private static string VoteText(Hud hud)
        {
            // Finds the label by path under the Hud; a missing or inactive label gives null, which
            // the tests read as no vote shown.
            Transform text = hud.transform.Find("EncounterQoL_BetterSleepVote/VoteText");
            return text != null && text.gameObject.activeInHierarchy ? text.GetComponent<TextMeshProUGUI>().text : null;
        }

        private Hud StartVote()
        {
            _scene.Add<EnvMan>("EnvMan");
            _scene.Add<Game>("Game");
            Hud hud = _scene.Add<Hud>("Hud");
            _scene.AddPlayer(1L, "Host", Vector3.zero);
            // The host is the local player and stays awake; the other player is a peer who is
            // already asleep, and that starts the vote.
            _scene.AddPlayer(2L, "Other", Vector3.zero).SetSleeping(true);
            // Two frames let the plug-in see the sleeper and show the vote.
            EngineHost.RunFrames(2);
            return hud;
        }

        [Fact]
        public void SomeoneInBedStartsAVoteAndAYesStartsSleep()
        {
            Hud hud = StartVote();
            // The exact text pins down the 30-second countdown, the two keys, and the rule that no
            // answer counts as yes.
            Assert.Equal("Sleep Vote - 30s\n[Enter] YES     [Backspace] NO\nNo response = YES", VoteText(hud));

            // Return is the yes key; six frames later net time must be at least 300 seconds,
            // nobody is asleep and the label is gone.
            Input.PressKey(KeyCode.Return);
            EngineHost.RunFrames(6);

            Assert.True(_scene.Net.GetTimeSeconds() >= 300.0);
            Assert.DoesNotContain(Player.GetAllPlayers(), p => p.IsSleeping());
            Assert.Null(VoteText(hud));
        }

        [Fact]
        public void OneNoCancelsTheVoteAndNoNewVoteOpensWhileSomeoneStaysInBed()
        {
            Hud hud = StartVote();

            // Backspace is the no key: the clock stays under 300 seconds and no label comes back,
            // though the other player is still in bed.
            Input.PressKey(KeyCode.Backspace);
            EngineHost.RunFrames(3);

            Assert.True(_scene.Net.GetTimeSeconds() < 300.0);
            Assert.Null(VoteText(hud));
        }

        [Fact]
        public void KeysTypedIntoTheChatBoxAreNotVotes()
        {
            Hud hud = StartVote();
            Chat chat = _scene.Add<Chat>("Chat");
            // While the chat's input field is active, Backspace must not count as a vote, so the
            // label stays; once the field is deactivated, the same key cancels the vote.
            chat.m_input = chat.gameObject.AddComponent<TMP_InputField>();
            chat.m_input.ActivateInputField();

            Input.PressKey(KeyCode.Backspace);
            EngineHost.RunFrames(3);

            Assert.StartsWith("Sleep Vote", VoteText(hud));

            chat.m_input.DeactivateInputField();
            Input.PressKey(KeyCode.Backspace);
            EngineHost.RunFrames(3);

            Assert.Null(VoteText(hud));
        }

        [Fact]
        public void SilenceCountsAsYesWhenTheThirtySecondsRunOut()
        {
            StartVote();

            // 30.5 seconds of frames run past the 30-second countdown with no key pressed, after
            // which sleep must have begun.
            EngineHost.RunFrames((int)(30.5f / EngineHost.FrameSeconds));

            Assert.True(_scene.Net.GetTimeSeconds() >= 300.0);
        }
    }
}
