// Stand-in for the game's small UI and helper classes (not the real game code): text lookup, menus, prompts, start screen.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public static partial class Utils
{
    /// <summary>The name of the prefab an object was cloned from: "Stone(Clone)" gives "Stone".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    public static byte[] Compress(byte[] inputArray)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream gzip = new GZipStream(output, CompressionLevel.Fastest))
            {
                gzip.Write(inputArray, 0, inputArray.Length);
            }
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using (MemoryStream input = new MemoryStream(inputArray))
        using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream())
        {
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }
}

/// <summary>
/// Replaces "$word" tokens by their translation; "$KEY_Name" gives the key bound to button Name.
/// Words without a translation stay as written.
/// </summary>
public partial class Localization
{
    public static Localization instance = new Localization();

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private static readonly Regex s_word = new Regex(@"\$([A-Za-z0-9_]+)");

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return s_word.Replace(text, match =>
        {
            string word = match.Groups[1].Value;
            string translation;
            if (word.StartsWith("KEY_"))
            {
                return ZInput.instance.GetBoundKeyString(word.Substring(4));
            }
            return m_translations.TryGetValue(word, out translation) ? translation : match.Value;
        });
    }
}

/// <summary>The tooltip of a UI element: the topic and text shown while it is hovered.</summary>
public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }
}

/// <summary>Cut scenes; a dream may be queued for the next sleep.</summary>
public partial class CinematicsManager
{
    public static string m_dreamCinematic = "";
    public static string m_playingCinematic = "";

    /// <summary>Plays the queued dream, if any.</summary>
    public static void OnSleep()
    {
        if (string.IsNullOrEmpty(m_dreamCinematic))
        {
            return;
        }
        m_playingCinematic = m_dreamCinematic;
        m_dreamCinematic = "";
    }
}

/// <summary>The developer console; open while its window is shown.</summary>
public partial class Console : MonoBehaviour
{
    public static Console instance;

    public RectTransform m_chatWindow;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeSelf;
    }
}

/// <summary>The chat box; it has focus while its input field is being typed in.</summary>
public partial class Chat : MonoBehaviour
{
    public static Chat instance;

    public TMP_InputField m_input;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_input != null && m_input.isFocused;
    }
}

/// <summary>The pause menu; open while its root is shown.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu m_instance;

    public Transform m_root;

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_root != null && m_instance.m_root.gameObject.activeSelf;
    }
}

/// <summary>Something whose text can be edited through the text prompt (a sign, a portal tag).</summary>
public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

/// <summary>
/// The text prompt: RequestText opens it for a receiver; Enter hands the typed text to the
/// receiver and closes it.
/// </summary>
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic;
    public TMP_InputField m_inputField;

    private TextReceiver m_queuedSign;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (m_visible && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)))
        {
            string text = m_inputField != null ? m_inputField.text : "";
            TextReceiver receiver = m_queuedSign;
            Hide();
            receiver.SetText(text);
        }
        else if (m_visible && ZInput.GetKeyDown(KeyCode.Escape))
        {
            Hide();
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_visible = true;
        if (m_panel != null)
        {
            m_panel.SetActive(true);
        }
        if (m_topic != null)
        {
            m_topic.text = Localization.instance.Localize(topic);
        }
        if (m_inputField != null)
        {
            m_inputField.characterLimit = charLimit;
            m_inputField.text = sign.GetText();
        }
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
        if (m_panel != null)
        {
            m_panel.SetActive(false);
        }
    }
}

/// <summary>The start screen: character selection with a preview of the selected character.</summary>
public partial class FejdStartup : MonoBehaviour
{
    private static bool s_firstStartup = true;

    public Animator m_menuAnimator;
    public GameObject m_characterSelectScreen;
    public TMP_Text m_csName;
    public TMP_Text m_csSourceInfo;
    public Transform m_mainCamera;
    public Transform m_cameraMarkerMain;
    public Transform m_cameraMarkerCharacter;
    public Transform m_characterPreviewPoint;
    public GameObject m_playerPrefab;
    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    public int m_profileIndex;

    private GameObject m_playerInstance;

    private void Start()
    {
        if (m_menuAnimator != null)
        {
            m_menuAnimator.SetBool("FirstStartup", s_firstStartup);
        }
        s_firstStartup = false;
        UpdateCharacterList();
    }

    private void Update()
    {
        UpdateCamera(Time.deltaTime);
    }

    /// <summary>Shows the selected profile's name and a preview of its character.</summary>
    private void UpdateCharacterList()
    {
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, Mathf.Max(0, m_profiles.Count - 1));
        PlayerProfile profile = m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex] : null;
        if (m_csName != null)
        {
            m_csName.text = profile != null ? profile.GetName() : "";
        }
        if (m_playerInstance != null)
        {
            Object.Destroy(m_playerInstance);
            m_playerInstance = null;
        }
        if (profile != null && m_playerPrefab != null && m_characterPreviewPoint != null)
        {
            m_playerInstance = Object.Instantiate(m_playerPrefab, m_characterPreviewPoint.position, m_characterPreviewPoint.rotation);
        }
    }

    public Player GetPreviewPlayer()
    {
        return m_playerInstance != null ? m_playerInstance.GetComponent<Player>() : null;
    }

    /// <summary>Moves the camera toward the marker of the screen that is shown.</summary>
    private void UpdateCamera(float dt)
    {
        Transform marker = m_characterSelectScreen != null && m_characterSelectScreen.activeSelf ? m_cameraMarkerCharacter : m_cameraMarkerMain;
        if (m_mainCamera == null || marker == null)
        {
            return;
        }
        float t = Mathf.Clamp01(dt * 5f);
        m_mainCamera.position = Vector3.Lerp(m_mainCamera.position, marker.position, t);
        m_mainCamera.rotation = Quaternion.Slerp(m_mainCamera.rotation, marker.rotation, t);
    }
}

/// <summary>The loading scene: shows the logos one after another, then marks the game loaded.</summary>
public partial class SceneLoader : MonoBehaviour
{
    public bool _showLogos = true;
    public GameObject gameLogo;
    public GameObject coffeeStainLogo;
    public GameObject ironGateLogo;
    public float m_logoDuration = 1f;
    public bool m_loaded;

    private void Awake()
    {
        SetLogos(false);
    }

    private void Start()
    {
        StartCoroutine(LoadSceneAsync());
    }

    private void SetLogos(bool active)
    {
        foreach (GameObject logo in new[] { gameLogo, coffeeStainLogo, ironGateLogo })
        {
            if (logo != null)
            {
                logo.SetActive(active);
            }
        }
    }

    private IEnumerator LoadSceneAsync()
    {
        if (_showLogos)
        {
            SetLogos(true);
            yield return new WaitForSeconds(m_logoDuration);
            SetLogos(false);
        }
        m_loaded = true;
    }
}

/// <summary>Random raids: the server rolls for one each time the event interval has passed.</summary>
public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public float m_eventIntervalMin = 60f;
    public float m_eventChance = 25f;
    public List<string> m_events = new List<string>();
    public string m_activeEvent = "";
    public float m_eventTimer;

    private void Awake()
    {
        instance = this;
    }

    private void FixedUpdate()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            UpdateRandomEvent(Time.fixedDeltaTime);
        }
    }

    private void UpdateRandomEvent(float dt)
    {
        m_eventTimer += dt;
        if (m_eventTimer < m_eventIntervalMin)
        {
            return;
        }
        m_eventTimer = 0f;
        if (m_events.Count > 0 && Random.Range(0f, 100f) <= m_eventChance)
        {
            m_activeEvent = m_events[Random.Range(0, m_events.Count)];
        }
    }
}

/// <summary>The build menu: remembers which piece button the mouse is over.</summary>
public partial class BuildUi : MonoBehaviour
{
    public List<PieceButton> m_pieceButtons = new List<PieceButton>();

    private PieceButton m_currentHoveredPieceButton;

    public class PieceButton
    {
        public RectTransform m_rect;

        public PieceButton(Piece piece, RectTransform rect)
        {
            Piece = piece;
            m_rect = rect;
        }

        public Piece Piece { get; private set; }
    }

    private void Update()
    {
        m_currentHoveredPieceButton = null;
        foreach (PieceButton button in m_pieceButtons)
        {
            if (button.m_rect != null && button.m_rect.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(button.m_rect, Input.mousePosition))
            {
                m_currentHoveredPieceButton = button;
            }
        }
    }
}
