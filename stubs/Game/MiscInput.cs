// Stand-in for the game's input layer (not the real game code): named buttons bound to keys, read from the engine's Input.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keys and named buttons. A button is bound to one key; both are read from the engine's Input
/// state, which the host sets. After ResetAllButtonStates nothing reads as pressed for the rest
/// of that frame.
/// </summary>
public partial class ZInput
{
    public static ZInput instance = new ZInput();

    public static bool m_gamepadActive;

    private static int s_resetFrame = -1;

    public readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "Hide", KeyCode.R },
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Hotbar1", KeyCode.Alpha1 },
        { "Hotbar2", KeyCode.Alpha2 },
        { "Hotbar3", KeyCode.Alpha3 },
        { "Hotbar4", KeyCode.Alpha4 },
        { "Hotbar5", KeyCode.Alpha5 },
        { "Hotbar6", KeyCode.Alpha6 },
        { "Hotbar7", KeyCode.Alpha7 },
        { "Hotbar8", KeyCode.Alpha8 }
    };

    private static bool WasReset()
    {
        return s_resetFrame == Time.frameCount;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return !WasReset() && Input.GetKey(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return !WasReset() && Input.GetKeyDown(key);
    }

    public static bool GetButton(string name)
    {
        KeyCode key;
        return instance.m_buttons.TryGetValue(name, out key) && GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode key;
        return instance.m_buttons.TryGetValue(name, out key) && GetKeyDown(key);
    }

    public static float GetMouseScrollWheel()
    {
        return WasReset() ? 0f : Input.mouseScrollDelta.y;
    }

    public static bool IsGamepadActive()
    {
        return m_gamepadActive;
    }

    public static void ResetAllButtonStates()
    {
        s_resetFrame = Time.frameCount;
    }

    public string GetBoundKeyString(string name, bool emptyNoneKey = false)
    {
        KeyCode key;
        if (!m_buttons.TryGetValue(name, out key))
        {
            return emptyNoneKey ? "" : "None";
        }
        return key.ToString();
    }
}

/// <summary>Decides whether the local player's character takes keyboard input; hands it the movement keys and the mouse look.</summary>
public partial class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;

    public Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer)
        {
            return;
        }
        Vector3 dir = Vector3.zero;
        if (TakeInput(false))
        {
            if (ZInput.GetButton("Forward"))
            {
                dir.z += 1f;
            }
            if (ZInput.GetButton("Backward"))
            {
                dir.z -= 1f;
            }
            if (ZInput.GetButton("Left"))
            {
                dir.x -= 1f;
            }
            if (ZInput.GetButton("Right"))
            {
                dir.x += 1f;
            }
        }
        if (TakeInput(true))
        {
            m_character.SetMouseLook(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")) * m_mouseSens);
        }
        m_character.SetControls(transform.rotation * dir.normalized, false, false, false, false, false, false, false, false, false, false, false);
    }

    /// <summary>No input while a menu, the console or a text prompt is open; the player can still walk with the inventory open.</summary>
    public bool TakeInput(bool look)
    {
        return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible();
    }
}
