/*
 * Checks that pressing G over a piece in the build menu pulls the materials still missing from
 * nearby chests into the player's bag and reports the result through the message hud. PressGOver
 * shows the piece as a 64 × 64 button, puts the mouse on it, presses G, runs one frame and returns
 * the newest message. The message hud and build UI are created once in the constructor, and each
 * test builds its own piece, chest and stock.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class StationsQuickPullTests : IDisposable
    {
        private readonly StationsScene _scene = new StationsScene();
        private readonly ItemDrop _wood;
        private readonly MessageHud _messages;
        private readonly BuildUi _buildUi;

        public StationsQuickPullTests()
        {
            _wood = _scene.Item("Wood", "$item_wood");
            _messages = StationsScene.Activate(_scene.Add("MessageHud", Vector3.zero)).AddComponent<MessageHud>();
            _buildUi = StationsScene.Activate(_scene.Add("BuildUi", Vector3.zero)).AddComponent<BuildUi>();
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        /// <summary>Shows the piece as a button in the build menu, points at it and presses G.</summary>
        private string PressGOver(Piece piece)
        {
            GameObject button = StationsScene.Activate(_scene.Add("PieceButton", Vector3.zero));
            RectTransform rect = button.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(64f, 64f);
            // The button is registered with the build UI so a press over its rect can be matched
            // to this piece.
            _buildUi.m_pieceButtons.Add(new BuildUi.PieceButton(piece, rect));
            Input.mousePosition = rect.position;
            Input.PressKey(KeyCode.G);
            EngineHost.RunFrames(1);
            // Returns null when no message was shown, which is how a test sees that G did nothing.
            return _messages.m_messages.Count > 0 ? _messages.m_messages[_messages.m_messages.Count - 1] : null;
        }

        [Fact]
        public void GPullsTheMissingMaterialsFromANearbyChest()
        {
            // Worked example: the wall costs 10 wood, 4 are carried and the chest holds 8; G pulls
            // the missing 6, leaving 10 carried and 2 in the chest.
            Piece wall = _scene.MakePiece("wood_wall", _wood, 10);
            _scene.EquipHammer(wall);
            _scene.Player.GetInventory().AddItem(StationsScene.Stack(_wood, 4));
            Container chest = _scene.Chest(new Vector3(10f, 0f, 0f));
            chest.GetInventory().AddItem(StationsScene.Stack(_wood, 8));

            string message = PressGOver(wall);

            Assert.Equal("All materials gathered.", message);
            Assert.Equal(10, _scene.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(2, chest.GetInventory().CountItems("$item_wood"));
        }

        [Theory]
        [InlineData(10, 3, "Missing: $item_wood x3")]
        [InlineData(0, 0, "No materials required.")]
        public void GReportsWhatIsStillShort(int cost, int inChest, string expected)
        {
            // With cost 10, 4 carried and 3 in the chest, 4 + 3 = 7 still leaves 3 short; with
            // cost 0 nothing is needed at all.
            Piece wall = _scene.MakePiece("wood_wall", _wood, cost);
            _scene.EquipHammer(wall);
            _scene.Player.GetInventory().AddItem(StationsScene.Stack(_wood, 4));
            Container chest = _scene.Chest(new Vector3(10f, 0f, 0f));
            if (inChest > 0)
            {
                chest.GetInventory().AddItem(StationsScene.Stack(_wood, inChest));
            }

            Assert.Equal(expected, PressGOver(wall));
        }

        [Fact]
        public void GDoesNothingWithoutTheHammer()
        {
            // No hammer is equipped, so G shows no message and the chest keeps all 8 wood.
            Piece wall = _scene.MakePiece("wood_wall", _wood, 10);
            Container chest = _scene.Chest(new Vector3(10f, 0f, 0f));
            chest.GetInventory().AddItem(StationsScene.Stack(_wood, 8));

            Assert.Null(PressGOver(wall));
            Assert.Equal(8, chest.GetInventory().CountItems("$item_wood"));
        }
    }
}
