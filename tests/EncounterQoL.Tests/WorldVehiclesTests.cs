/*
 * Tests four plug-in changes, each in its own WorldScene. A dedicated server with no peers keeps
 * time running but starts no random event. The boat camera zooms out further. Using a cart from a
 * distance hitches the player unless the cart is tipped over. Walking into a ledge climbs it. Each
 * test builds only the objects it needs, runs frames, and checks positions or state. Dispose
 * clears the scroll input set by the camera test before disposing the scene, because Input is
 * static and would carry over into later tests.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class WorldVehiclesTests : IDisposable
    {
        private readonly WorldScene _scene = new WorldScene();

        public void Dispose()
        {
            Input.mouseScrollDelta = Vector2.zero;
            _scene.Dispose();
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        public void AnEmptyServerKeepsTimeRunningButStartsNoRandomEvent(int peers, bool eventStarts)
        {
            _scene.Net.m_isDedicated = true;
            for (int i = 0; i < peers; i++)
            {
                _scene.Net.m_peers.Add(new ZNetPeer(2L + i, "Peer", false));
            }
            RandEventSystem events = _scene.Add<RandEventSystem>("RandEventSystem");
            // A 0.5-second interval with a 100% chance makes an event due within the one second
            // that is run, so only the peer count decides whether it starts.
            events.m_eventIntervalMin = 0.5f;
            events.m_eventChance = 100f;
            events.m_events.Add("army_eikthyr");
            EngineHost.RunFrames(1);
            double start = _scene.Net.GetTimeSeconds();

            EngineHost.RunFrames((int)(1f / EngineHost.FrameSeconds));

            // In both cases time moves by one second, to three decimals, so an empty server is not
            // paused.
            Assert.Equal(1.0, _scene.Net.GetTimeSeconds() - start, 3);
            Assert.Equal(eventStarts ? "army_eikthyr" : "", events.m_activeEvent);
        }

        [Fact]
        public void OnABoatTheCameraZoomsOutToThreeTimesTheGamesMaximum()
        {
            GameObject prefab = _scene.Prefab("GameCamera", typeof(GameCamera));
            // The maximum is set on the prefab before Instantiate, so the copy starts with it;
            // three times 10 gives the expected 30.
            prefab.GetComponent<GameCamera>().m_maxDistanceBoat = 10f;
            GameCamera camera = UnityEngine.Object.Instantiate(prefab).GetComponent<GameCamera>();
            _scene.Track(camera.gameObject);
            Player player = _scene.AddPlayer(1L, "Helmsman", Vector3.zero);
            player.m_attached = true;
            player.m_attachedToShip = true;

            // A large outward scroll pushes the distance all the way to its cap in a single frame.
            Input.mouseScrollDelta = new Vector2(0f, -100f);
            EngineHost.RunFrames(1);

            Assert.Equal(30f, camera.m_distance);
        }

        [Theory]
        [InlineData(0f, true)]
        [InlineData(180f, false)]
        public void UsingACartFromAwayMovesThePlayerToItsHitchUnlessTheCartIsTipped(float roll, bool hitched)
        {
            Player player = _scene.AddPlayer(1L, "Hauler", new Vector3(0f, 0f, -5f));
            GameObject cart = _scene.AddAt("Cart", new Vector3(0f, 0f, 0f), typeof(ZNetView), typeof(Vagon));
            Transform hitch = new GameObject("AttachPoint").transform;
            hitch.SetParent(cart.transform, false);
            hitch.localPosition = new Vector3(0f, 0.8f, 2f);
            // A roll of 180 degrees turns the cart upside down; 0 leaves it upright.
            cart.transform.rotation = Quaternion.Euler(0f, 0f, roll);
            Vagon vagon = cart.GetComponent<Vagon>();
            vagon.m_attachPoint = hitch;
            // Read before Interact, so the expected spot comes from where the hitch stood; a
            // hitched player stands there minus the cart's attach offset, and an unhitched one
            // stays at (0,0,-5).
            Vector3 hitchPosition = hitch.position;

            Assert.True(vagon.Interact(player, false, false));
            EngineHost.RunFrames(1);

            Assert.Equal(hitched, vagon.IsAttached());
            Assert.Equal(hitched ? hitchPosition - vagon.m_attachOffset : new Vector3(0f, 0f, -5f), player.transform.position);
        }

        [Theory]
        [InlineData(8f, 0.06f, 0.08f)]
        [InlineData(30f, 0.1f, 0.1f)]
        public void WalkingIntoALedgeWhileFacingItClimbsSmoothlyInsteadOfJumping(float facing, float up, float forward)
        {
            // The trigger at z=1 sits just ahead of the player at the origin, who walks forward.
            GameObject ledge = _scene.AddAt("Ladder", new Vector3(0f, 0f, 1f), typeof(BoxCollider), typeof(AutoJumpLedge));
            ledge.GetComponent<BoxCollider>().isTrigger = true;
            Player player = _scene.AddPlayer(1L, "Climber", Vector3.zero);
            player.transform.rotation = Quaternion.Euler(0f, facing, 0f);
            player.m_walk = true;
            player.SetMoveDir(Vector3.forward);
            Vector3 start = player.transform.position;

            EngineHost.RunFrames(1);

            Vector3 step = player.transform.position - start;
            // At 8 degrees, within 12, the step follows the player's own forward, 0.06 up and 0.08
            // ahead; at 30 degrees it is 0.1 up and 0.1 along world forward.
            Vector3 expected = Vector3.up * up + (facing <= 12f ? player.transform.forward : Vector3.forward) * forward;
            Assert.True((step - expected).magnitude < 0.001f, step + " vs " + expected);
        }
    }
}
