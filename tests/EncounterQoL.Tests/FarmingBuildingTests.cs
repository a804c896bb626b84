/*
 * Checks build-mode features on a FarmingScene: the detached build camera, rain wear and shelter,
 * area repair and vehicle protection, and the comfort radius. FarmingScene owns the player,
 * prefabs and every added object, and Dispose hands cleanup back to it. Pieces are made with
 * Built, or with Vehicle when a test must change them before activation. Damage then writes a
 * health of 40 straight into the piece's ZDO, so outcomes can be read back as a health percentage.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>Building: the build camera, weather protection, area repair, comfort radius.</summary>
    [Collection("Plugin")]
    public sealed class FarmingBuildingTests : IDisposable
    {
        private readonly FarmingScene _scene = new FarmingScene();

        public void Dispose()
        {
            _scene.Dispose();
        }

        /// <summary>A built piece: health 100, a box of the given size (none when zero), placed by a player.</summary>
        private GameObject Built(string name, Vector3 position, Vector3 size)
        {
            // Creator 1 marks the piece as player-built; the rain test sets it back to 0 for the
            // other case. A zero size adds no collider at all.
            GameObject go = _scene.Add(name, position);
            go.AddComponent<ZNetView>();
            if (size != Vector3.zero)
            {
                go.AddComponent<BoxCollider>().size = size;
            }
            go.AddComponent<Piece>().SetCreator(1L);
            go.AddComponent<WearNTear>();
            return FarmingScene.Activate(go);
        }

        private static float Health(GameObject piece)
        {
            return piece.GetComponent<WearNTear>().GetHealthPercentage();
        }

        private static void Damage(GameObject piece)
        {
            // Writing 40 into the ZDO health gives a percentage of 0.4 against the built piece's
            // health of 100, which the repair tests compare against.
            piece.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 40f);
        }

        // ---- build camera ----

        private GameCamera _camera;

        /// <summary>The hammer with a wall (no collider of its own), a player controller and the camera.</summary>
        private ItemDrop.ItemData Hammer()
        {
            // The wall prefab has no collider of its own, so placement in the flight test is
            // decided by the cliff's collider.
            GameObject wall = _scene.Prefab("wood_wall");
            wall.AddComponent<Piece>().m_name = "$piece_woodwall";
            ItemDrop.ItemData hammer = _scene.Equip("$item_hammer", wall);
            _scene.Player.gameObject.AddComponent<PlayerController>();
            // The camera is created after the controller and one frame is run, so it has already
            // taken its normal follow position when the test starts.
            _camera = FarmingScene.Activate(_scene.Add("GameCamera", Vector3.zero)).AddComponent<GameCamera>();
            EngineHost.RunFrames(1);
            return hammer;
        }

        private void ToggleBuildCamera()
        {
            _scene.Press(KeyCode.LeftShift, KeyCode.B);
        }

        private bool CameraFollowsThePlayer()
        {
            Transform eye = _scene.Player.m_eye;
            // Following means sitting m_distance behind the eye along its forward axis, within 1
            // mm.
            return Vector3.Distance(_camera.transform.position, eye.position - eye.forward * _camera.m_distance) < 0.001f;
        }

        [Fact]
        public void BuildCamera_ShiftBDetachesTheCameraWhileThePlayerStandsStill()
        {
            Hammer();
            Vector3 start = _camera.transform.position;

            ToggleBuildCamera();
            Input.SetKey(KeyCode.W, true);
            Input.SetAxis("Mouse X", 3f);
            // Ten frames of W and mouse-X must move the camera more than 1.5 m while the player
            // neither turns nor gets a move direction.
            EngineHost.RunFrames(10);
            Input.SetKey(KeyCode.W, false);
            Input.SetAxis("Mouse X", 0f);

            Assert.True(Vector3.Distance(start, _camera.transform.position) > 1.5f);
            Assert.Equal(Quaternion.identity, _scene.Player.transform.rotation);
            Assert.Equal(Vector3.zero, _scene.Player.m_moveDir);

            ToggleBuildCamera();
            Assert.True(CameraFollowsThePlayer());
        }

        [Fact]
        public void BuildCamera_FlightStaysWithin50mAndPlacingReachesThere()
        {
            Hammer();
            GameObject cliff = FarmingScene.Activate(_scene.Add("Cliff", new Vector3(0f, 5f, 40f)));
            cliff.AddComponent<BoxCollider>().size = new Vector3(20f, 40f, 1f);
            ToggleBuildCamera();

            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.S, true);
            // Shift plus S for 150 frames flies backwards, and the camera must stop 50 m from the
            // origin, checked to 3 decimal places.
            EngineHost.RunFrames(150);
            Input.SetKey(KeyCode.S, false);
            Input.SetKey(KeyCode.LeftShift, false);
            Assert.Equal(50f, Vector3.Distance(Vector3.zero, _camera.transform.position), 3);

            Input.SetKey(KeyCode.W, true);
            EngineHost.RunFrames(150);
            Input.SetKey(KeyCode.W, false);
            Input.SetAxis("Mouse Y", 45f);
            EngineHost.RunFrames(1);
            Input.SetAxis("Mouse Y", 0f);
            _scene.Press(KeyCode.Mouse0);

            Piece placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Single(p => p.name == "wood_wall(Clone)");
            // The cliff's centre is at z 40 and it is 1 m deep, so its near face is at z 39.5, and
            // the wall must be placed against that face.
            Assert.Equal(39.5f, placed.transform.position.z, 3);
        }

        [Theory]
        [InlineData("hotbar")]
        [InlineData("unequip")]
        [InlineData("moved")]
        public void BuildCamera_AHotbarKeyLosingTheHammerOrMovingThePlayerEndsIt(string exit)
        {
            ItemDrop.ItemData hammer = Hammer();
            ToggleBuildCamera();
            Input.SetKey(KeyCode.W, true);
            EngineHost.RunFrames(5);
            Input.SetKey(KeyCode.W, false);
            // Five frames of W must already have detached the camera, so each exit below is tested
            // from real flight.
            Assert.False(CameraFollowsThePlayer());

            if (exit == "hotbar")
            {
                _scene.Press(KeyCode.Alpha1);
            }
            else if (exit == "unequip")
            {
                _scene.Player.UnequipItem(hammer);
                EngineHost.RunFrames(1);
            }
            else
            {
                _scene.Player.transform.position = new Vector3(2f, 0f, 0f);
                EngineHost.RunFrames(1);
            }

            Assert.True(CameraFollowsThePlayer());
        }

        // ---- weather ----

        private void Rain()
        {
            EnvMan env = _scene.Add("EnvMan", Vector3.zero).AddComponent<EnvMan>();
            // Forcing a wet environment makes rain act on every piece for the whole test.
            env.m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
            env.m_forceEnv = "Rain";
            FarmingScene.Activate(env.gameObject);
        }

        [Theory]
        [InlineData(true, 1f)]
        [InlineData(false, 0.9995f)]
        public void BuildingWeather_PlayerBuiltPiecesTakeNoRainWear(bool playerBuilt, float health)
        {
            Rain();
            GameObject piece = Built("stone_wall", new Vector3(10f, 0.5f, 10f), Vector3.zero);
            if (!playerBuilt)
            {
                piece.GetComponent<Piece>().SetCreator(0L);
            }

            EngineHost.RunFrames(50);

            // Over 50 frames a player-built piece must stay at full health, while a piece with
            // creator 0 loses a little, down to 0.9995.
            Assert.Equal(health, Health(piece), 4);
        }

        [Theory]
        [InlineData(Piece.PieceUsage.Floor, true)]
        [InlineData(Piece.PieceUsage.Wall, false)]
        public void BuildingWeather_AFloorOverheadIsShelter(Piece.PieceUsage usage, bool sheltered)
        {
            // The piece sits 4 m above the player, and only its usage decides whether it counts as
            // shelter.
            GameObject floor = Built("wood_floor", new Vector3(0f, 4f, 0f), new Vector3(1f, 0.2f, 1f));
            floor.GetComponent<Piece>().m_usage = usage;

            Assert.Equal(sheltered, _scene.Player.InShelter());
        }

        // ---- area repair ----

        [Fact]
        public void AreaRepair_RepairingOnePieceRepairsEveryDamagedPieceWithin20m()
        {
            ItemDrop.ItemData hammer = Hammer();
            GameObject hovered = Built("wall_a", new Vector3(0f, 0.5f, 2f), Vector3.one);
            GameObject near = Built("wall_b", new Vector3(10f, 0.5f, 10f), Vector3.one);
            // Near is about 12.8 m from the hovered wall and 14.1 m from the origin, while far is
            // about 26 m from either, so only far must stay at 0.4 after one repair.
            GameObject far = Built("wall_c", new Vector3(25f, 0.5f, 10f), Vector3.one);
            foreach (GameObject piece in new[] { hovered, near, far })
            {
                Damage(piece);
            }
            EngineHost.RunFrames(1);

            _scene.Player.Repair(hammer, null);

            Assert.Equal(new[] { 1f, 1f, 0.4f }, new[] { Health(hovered), Health(near), Health(far) });
        }

        /// <summary>A boat or cart piece in front of the player with an empty hold, still inactive.</summary>
        private GameObject Vehicle<T>() where T : MonoBehaviour
        {
            GameObject go = _scene.Add(typeof(T).Name, new Vector3(0f, 0.5f, 2f));
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<Piece>().SetCreator(1L);
            go.AddComponent<WearNTear>();
            // The Container sits on a child object, which is why the tests reach it with
            // GetComponentInChildren.
            new GameObject("Hold").AddComponent<Container>().transform.SetParent(go.transform, false);
            // The vehicle is returned still inactive so a test can attach the cart before
            // FarmingScene.Activate runs.
            go.AddComponent<T>();
            return go;
        }

        [Theory]
        [InlineData("Ship", "items", true, "Boat must be empty to repair.")]
        [InlineData("Vagon", "items", false, "Cart must be empty to dismantle.")]
        [InlineData("Vagon", "attached", false, "Cart must be detached before dismantling.")]
        public void AreaRepair_LoadedOrOccupiedVehiclesCannotBeRepairedOrDismantled(string vehicle, string state, bool repair, string message)
        {
            ItemDrop.ItemData hammer = Hammer();
            GameObject go = vehicle == "Ship" ? Vehicle<Ship>() : Vehicle<Vagon>();
            if (state == "attached")
            {
                go.GetComponent<Vagon>().m_attachedObject = _scene.Player.gameObject;
            }
            FarmingScene.Activate(go);
            if (state == "items")
            {
                go.GetComponentInChildren<Container>().GetInventory().AddItem(_scene.Item("Wood", "$item_wood").m_itemData.Clone());
            }
            Damage(go);
            EngineHost.RunFrames(1);

            if (repair)
            {
                _scene.Player.Repair(hammer, null);
            }
            else
            {
                _scene.Press(KeyCode.Mouse1);
            }

            Assert.Equal(message, _scene.LastMessage);
            // Unity's overloaded comparison confirms the vehicle was not destroyed, and its health
            // must still be 0.4.
            Assert.True(go != null);
            Assert.Equal(0.4f, Health(go));
        }

        [Fact]
        public void AreaRepair_ABoatCannotBeDismantledWhileAPlayerIsAboard()
        {
            Hammer();
            GameObject boat = Vehicle<Ship>();
            BoxCollider deck = boat.AddComponent<BoxCollider>();
            deck.isTrigger = true;
            // The 2 m trigger around the boat at z 2 spans z 1 to 3, so a player at z 1.5 is
            // aboard and a player at the origin is not.
            deck.size = new Vector3(2f, 2f, 2f);
            FarmingScene.Activate(boat);
            // The player needs a collider of its own for the deck trigger to register it.
            _scene.Player.gameObject.AddComponent<CapsuleCollider>();

            _scene.Player.transform.position = new Vector3(0f, 0f, 1.5f);
            EngineHost.RunFrames(1);
            _scene.Press(KeyCode.Mouse1);
            Assert.True(boat.GetComponent<Ship>().HasPlayerOnboard());
            Assert.Equal("Boat cannot be dismantled while a player is aboard.", _scene.LastMessage);

            _scene.Player.transform.position = Vector3.zero;
            EngineHost.RunFrames(1);
            _scene.Press(KeyCode.Mouse1);

            // Once the player steps off, the same right-click dismantles the boat, and Unity's
            // null check confirms it was destroyed.
            Assert.True(boat == null);
        }

        // ---- comfort ----

        [Theory]
        [InlineData(12f, 1)]
        [InlineData(16f, 0)]
        public void IncreasedComfortRadius_ComfortPiecesCountWithin15m(float distance, int counted)
        {
            // A comfort piece 12 m away must count and one 16 m away must not, which places the
            // radius at 15 m.
            Built("bed", new Vector3(distance, 0.5f, 0f), Vector3.zero).GetComponent<Piece>().m_comfort = 1;

            Assert.Equal(counted, SE_Rested.GetNearbyComfortPieces(_scene.Player.transform.position).Count);
        }
    }
}
