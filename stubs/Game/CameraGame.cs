// Stand-in for the game's third-person camera (not the real game code): follows the local player, the wheel zooms.
using UnityEngine;

/// <summary>
/// Sits m_distance behind the local player's eye. The mouse wheel zooms between m_minDistance
/// and m_maxDistance, or m_maxDistanceBoat while the player steers a ship. The cursor is locked
/// while the player takes input.
/// </summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_zoomSens = 1f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
        UpdateMouseCapture();
    }

    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (player.IsAttachedToShip())
        {
            m_distance -= ZInput.GetMouseScrollWheel() * m_zoomSens;
            m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistanceBoat);
        }
        else
        {
            m_distance -= ZInput.GetMouseScrollWheel() * m_zoomSens;
            m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        }
        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
        transform.rotation = eye.rotation;
        transform.position = eye.position - transform.forward * m_distance;
    }

    private void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
    }
}
