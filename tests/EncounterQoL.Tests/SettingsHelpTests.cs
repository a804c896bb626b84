/*
 * Checks the welcome popup and the F7 keybind reference window in a world with a local player. The
 * constructor builds a ZNet, a Player at (0, 0, 10) with a PlayerController, and a GameCamera, all
 * recorded in _made. Each test makes the player local, runs frames, and reads what the GUI drew.
 * Dismissing the welcome is recorded twice, in the player's custom data under DismissedKey and in
 * the Show Welcome On Login setting. Dispose destroys the objects, clears the local player, runs
 * frames, and turns the setting back on, since the dismiss tests turn it off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>The welcome popup and the F7 keybind reference, in a world with a local player.</summary>
    [Collection("Plugin")]
    public sealed class SettingsHelpTests : IDisposable
    {
        private const string Welcome = "Welcome to Encounter QoL!";
        private const string Reference = "Encounter QoL - Keybind Reference";
        /// <summary>
        /// Custom-data key that "Do Not Show Again" sets to "true". A character that already has it
        /// gets no popup.
        /// </summary>
        private const string DismissedKey = "EncounterQoL.WelcomeDismissed";

        /// <summary>
        /// Holds the GameObjects made by Make, so Dispose can destroy them even when a test fails.
        /// </summary>
        private readonly List<Object> _made = new List<Object>();
        private readonly ConfigFile _config = Chainloader.PluginInfos["com.taltavia.encounterqol"].Instance.Config;
        private readonly Player _player;
        private readonly PlayerController _controller;
        private readonly GameCamera _camera;

        public SettingsHelpTests()
        {
            Make<ZNet>("ZNet");
            _player = Make<Player>("Player");
            // Starting position. The F7 test later moves the player to x 5 to show the camera does
            // not follow while the reference is open.
            _player.transform.position = new Vector3(0f, 0f, 10f);
            _controller = _player.gameObject.AddComponent<PlayerController>();
            _camera = Make<GameCamera>("Camera");
        }

        public void Dispose()
        {
            foreach (Object made in _made)
            {
                if (made != null)
                {
                    Object.DestroyImmediate(made);
                }
            }
            Player.m_localPlayer = null;
            // With the local player cleared, these frames let the plugin react to the player being
            // gone before the next test builds a new one.
            EngineHost.RunFrames(15);
            ShowWelcome.Value = true;
        }

        private ConfigEntry<bool> ShowWelcome =>
            (ConfigEntry<bool>)_config.First(e => e.Key.Section == "Help & Welcome" && e.Key.Key == "Show Welcome On Login").Value;

        private T Make<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name);
            _made.Add(go);
            // Returns the component, while the GameObject itself is what gets tracked for cleanup.
            return go.AddComponent<T>();
        }

        private static bool Drawn(string window)
        {
            return GUI.Drawn.Any(e => e.Kind == "window" && e.Text == window);
        }

        private static string[] Labels(string window)
        {
            return GUI.Drawn.Where(e => e.Window == window && e.Kind == "label").Select(e => e.Text).ToArray();
        }

        /// <summary>Enters the world and waits the welcome's second (50 frames of 0.02 s) and a frame to draw it.</summary>
        private void EnterWorldAndWait()
        {
            _player.SetLocalPlayer();
            // 52 frames: the 50 frames of the one-second delay, plus the frames needed to draw the
            // popup.
            EngineHost.RunFrames(52);
        }

        private static void Press(KeyCode key)
        {
            Input.PressKey(key);
            EngineHost.RunFrames(1);
        }

        [Fact]
        public void Help_WelcomeAfterASecondCanBeDismissedAndF7OpensTheReferenceAndLocksInput()
        {
            _player.SetLocalPlayer();
            // 49 frames is just short of the 50-frame delay, so the popup must still be absent.
            // The 3 frames that follow carry it past the delay.
            EngineHost.RunFrames(49);
            Assert.False(Drawn(Welcome));
            EngineHost.RunFrames(3);

            Assert.True(Drawn(Welcome));
            // Both keys appear as separate labels in the popup: F8 for settings and F7 for the
            // reference.
            Assert.Contains("F8", Labels(Welcome));
            Assert.Contains("F7", Labels(Welcome));

            GUI.Click("Do Not Show Again");
            // 15 frames give the popup time to close before its absence and the saved choice are
            // checked.
            EngineHost.RunFrames(15);

            Assert.False(Drawn(Welcome));
            Assert.Equal("true", _player.m_customData[DismissedKey]);
            Assert.False(ShowWelcome.Value);
            // After the welcome closes, the controller takes input again and the cursor is locked,
            // so the popup no longer holds either.
            Assert.True(_controller.TakeInput(false));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            Press(KeyCode.F7);
            // The camera position is read before the player moves. An unchanged camera afterwards
            // shows it stays put while the reference is open.
            Vector3 cameraAt = _camera.transform.position;
            _player.transform.position = new Vector3(5f, 0f, 10f);
            EngineHost.RunFrames(1);

            string[] rows = Labels(Reference);
            Assert.Contains("Alt + Left Click", rows);
            int toggle = Array.IndexOf(rows, "Config Manager / Toggle Key");
            // In the reference each key label comes just before its action label. So the row
            // before "Config Manager / Toggle Key" is its key, and the row after "LeftShift + End"
            // is its action.
            Assert.Equal("F8", rows[toggle - 1]);
            Assert.Contains("LeftShift + End", rows);
            Assert.Equal("Inventory / Trash Key", rows[Array.IndexOf(rows, "LeftShift + End") + 1]);
            // While the reference is open the controller refuses input and the cursor is unlocked.
            // The welcome test above shows the opposite once the popup has closed.
            Assert.False(_controller.TakeInput(false));
            Assert.Equal(cameraAt, _camera.transform.position);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }
    

        [Fact]
        public void Help_DismissedCharacterGetsNoPopupAndTurnsTheSettingOff()
        {
            // Marks the character as dismissed before it enters the world, the same as after an
            // earlier "Do Not Show Again".
            _player.m_customData[DismissedKey] = "true";

            EnterWorldAndWait();

            Assert.False(Drawn(Welcome));
            // The setting is turned off even though no popup was shown, so the dismissed character
            // alone drives it.
            Assert.False(ShowWelcome.Value);
        }

        [Fact]
        public void Help_CloseOnlyClosesTheWelcome()
        {
            EnterWorldAndWait();
            Assert.True(Drawn(Welcome));

            GUI.Click("Close");
            EngineHost.RunFrames(2);

            Assert.False(Drawn(Welcome));
            // Close only hides the popup. It writes no custom data and leaves the setting on, so
            // the popup comes back next login.
            Assert.False(_player.m_customData.ContainsKey(DismissedKey));
            Assert.True(ShowWelcome.Value);
        }

        [Theory]
        [InlineData(KeyCode.F7)]
        [InlineData(KeyCode.F8)]
        [InlineData(KeyCode.Escape)]
        public void Help_ReferenceClosesOnF7F8OrEscapeAndInputReturns(KeyCode key)
        {
            // The welcome is pre-dismissed, so no popup is open to catch the F7 press.
            _player.m_customData[DismissedKey] = "true";
            EnterWorldAndWait();
            Press(KeyCode.F7);
            // A frame beyond Press is run before the reference is expected to be drawn.
            EngineHost.RunFrames(1);
            Assert.True(Drawn(Reference));

            Press(key);
            EngineHost.RunFrames(15);

            Assert.False(Drawn(Reference));
            // Each of the three keys closes the window and gives input back to the controller.
            Assert.True(_controller.TakeInput(false));
        }
    }
}
