/*
 * Restacks the HUD's status-effect list into a single column of 32-unit icons with text to their
 * right, pins that column just below the small minimap, and moves the ship wind indicator and
 * power icon to fixed spots that depend on whether the map is disabled. Three Harmony postfixes
 * drive it: the Hud's Awake records original positions and places the ship widgets, each
 * status-effect update lays out the entries and realigns the list, and each no-map update places
 * the ship widgets again. The static fields hold the last Hud seen and its original positions,
 * which Shutdown writes back after removing the patches.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace EncounterQoL.Modules;

internal sealed class CompactStatusHudModule : IQoLModule
{
    /// <summary>
    /// StatusSize plus StatusSpacing gives the 40-unit row step used both for the Hud's spacing
    /// field and for each entry's vertical offset.
    /// </summary>
    private const float StatusSize = 32f;
    private const float StatusSpacing = 8f;
    private const float StatusTextWidth = 200f;
    private const float StatusTextCenterX = 64f;
    private const float StatusTextMinFontSize = 11f;
    /// <summary>
    /// Gap kept between the minimap's bottom edge and the top of the highest visible status
    /// element.
    /// </summary>
    private const float StatusBelowMapOffset = 41f;
    private readonly ManualLogSource _log;
    private Harmony? _harmony;

    private static Hud? _hud;
    /// <summary>
    /// Captured by CaptureHud; the status position resets the list on each update, and all three
    /// are restored in Shutdown.
    /// </summary>
    private static Vector2 _originalStatusPosition;
    private static Vector2 _originalWindPosition;
    private static Vector2 _originalPowerPosition;
    /// <summary>
    /// The ship HUD child named "PowerIcon"; null when there is no such child or it has no
    /// RectTransform, and then the power icon is left alone.
    /// </summary>
    private static RectTransform? _powerIcon;

    internal CompactStatusHudModule(ManualLogSource log)
    {
        _log = log;
    }

    public string Name => "Compact Status HUD";

    public void Initialize()
    {
        var hudAwake = AccessTools.Method(typeof(Hud), nameof(Hud.Awake));
        var statusUpdate = AccessTools.Method(typeof(Hud), nameof(Hud.UpdateStatusEffects));
        var noMapUpdate = AccessTools.Method(typeof(Game), nameof(Game.UpdateNoMap));
        var awakePostfix = AccessTools.Method(typeof(CompactStatusHudModule), nameof(HudAwakePostfix));
        var updatePostfix = AccessTools.Method(typeof(CompactStatusHudModule), nameof(StatusUpdatePostfix));
        var noMapPostfix = AccessTools.Method(typeof(CompactStatusHudModule), nameof(NoMapUpdatePostfix));

        if (hudAwake == null || statusUpdate == null || noMapUpdate == null ||
            awakePostfix == null || updatePostfix == null || noMapPostfix == null)
        {
            _log.LogError("Compact Status HUD could not locate the required methods.");
            return;
        }

        // One Harmony instance owns all three patches, so Shutdown's UnpatchSelf removes them
        // together.
        _harmony = new Harmony("com.taltavia.encounterqol.compactstatushud");
        _harmony.Patch(hudAwake, postfix: new HarmonyMethod(awakePostfix));
        _harmony.Patch(statusUpdate, postfix: new HarmonyMethod(updatePostfix));
        _harmony.Patch(noMapUpdate, postfix: new HarmonyMethod(noMapPostfix));
        _log.LogInfo("Compact Status HUD initialized.");
    }

    /// <summary>
    /// Capture must run first so the original wind and power positions are stored before
    /// ApplySailingPositions overwrites them.
    /// </summary>
    private static void HudAwakePostfix(Hud __instance)
    {
        CaptureHud(__instance);
        ApplySailingPositions(__instance);
    }

    private static void StatusUpdatePostfix(Hud __instance, List<StatusEffect> statusEffects)
    {
        if (__instance == null)
        {
            return;
        }

        // Recaptures when a different Hud instance shows up, so the restore targets and the power
        // icon reference follow the live Hud rather than a previous one.
        if (!ReferenceEquals(_hud, __instance))
        {
            CaptureHud(__instance);
        }

        // Resets the list root to its original position on every update; when placement below the
        // minimap is skipped (map disabled, map not small, no entries), the list falls back to the
        // game's position instead of keeping an old offset.
        if (__instance.m_statusEffectListRoot != null)
        {
            __instance.m_statusEffectListRoot.anchoredPosition = _originalStatusPosition;
        }

        // Sets the Hud's own per-row count and spacing to the single column and 40-unit step that
        // CompactLiveEntries applies below.
        __instance.m_effectsPerRow = 1;
        __instance.m_statusEffectSpacing = StatusSize + StatusSpacing;

        CompactLiveEntries(__instance);
        PlaceStatusEffectsBelowMinimap(__instance);
    }

    /// <summary>
    /// Runs after each Game.UpdateNoMap call so the ship widgets follow a no-map change made after
    /// Awake.
    /// </summary>
    private static void NoMapUpdatePostfix()
    {
        if (Hud.instance == null)
        {
            return;
        }

        ApplySailingPositions(Hud.instance);
    }

    private static void CaptureHud(Hud hud)
    {
        if (hud == null)
        {
            return;
        }

        _hud = hud;

        if (hud.m_statusEffectListRoot != null)
        {
            _originalStatusPosition = hud.m_statusEffectListRoot.anchoredPosition;
        }

        if (hud.m_shipWindIndicatorRoot != null)
        {
            _originalWindPosition = hud.m_shipWindIndicatorRoot.anchoredPosition;
        }

        // Cleared before the lookup so a Hud without a power icon does not keep the previous Hud's
        // reference.
        _powerIcon = null;

        if (hud.m_shipHudRoot != null)
        {
            var found = hud.m_shipHudRoot.transform.Find("PowerIcon");

            if (found != null)
            {
                _powerIcon = found.GetComponent<RectTransform>();

                if (_powerIcon != null)
                {
                    _originalPowerPosition = _powerIcon.anchoredPosition;
                }
            }
        }
    }

    /// <summary>
    /// Lays out each entry again: entry i sits at y = -40·i (index 2 gives -80), its icon and
    /// cooldown overlay share a 32×32 box left of the entry origin, and the name and time texts
    /// share one 200×36 box to the right.
    /// </summary>
    private static void CompactLiveEntries(Hud hud)
    {
        if (hud == null || hud.m_statusEffects == null)
        {
            return;
        }

        float step = StatusSize + StatusSpacing;

        for (int index = 0; index < hud.m_statusEffects.Count; index++)
        {
            var entryRect = hud.m_statusEffects[index];

            if (entryRect == null)
            {
                continue;
            }

            // One live vertical stack near the top-right of the screen.
            entryRect.anchoredPosition = new Vector2(0f, -index * step);

            var icon = FindRect(entryRect, "Icon");

            if (icon != null)
            {
                icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, StatusSize);
                icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, StatusSize);
                icon.anchoredPosition = new Vector2(-StatusSize, 0f);
            }

            var cooldown = FindRect(entryRect, "Cooldown");

            if (cooldown != null && icon != null)
            {
                // The cooldown overlay copies the icon's size and position after the icon is
                // resized, so it keeps covering the icon exactly.
                cooldown.sizeDelta = icon.sizeDelta;
                cooldown.anchoredPosition = icon.anchoredPosition;
            }

            var nameRect = FindRect(entryRect, "Name");

            if (nameRect != null)
            {
                nameRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, StatusTextWidth);
                nameRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, StatusSize + 4f);
                // Anchoring to the parent's top-right corner, with x at 64 and y at the icon's
                // height, puts the label to the right of the icon.
                nameRect.anchorMin = Vector2.one;
                nameRect.anchorMax = Vector2.one;
                nameRect.localPosition = new Vector2(StatusTextCenterX, icon != null ? icon.localPosition.y : 0f);

                var tmp = nameRect.GetComponent<TMP_Text>();

                if (tmp != null)
                {
                    tmp.fontSize = 16f;
                    // Auto-sizing between 11 and 16 with no wrapping and an ellipsis keeps long
                    // effect names on one line within the 200-unit width.
                    tmp.enableAutoSizing = true;
                    tmp.fontSizeMax = 16f;
                    tmp.fontSizeMin = StatusTextMinFontSize;
                    tmp.textWrappingMode = TextWrappingModes.NoWrap;
                    tmp.overflowMode = TextOverflowModes.Ellipsis;
                    tmp.alignment = TextAlignmentOptions.TopLeft;
                }
            }

            var time = FindRect(entryRect, "TimeText");

            if (time != null && nameRect != null)
            {
                // The time text reuses the name's box; with the name aligned top-left and the time
                // bottom-left, the two lines stack inside the shared 36-unit height.
                time.sizeDelta = nameRect.sizeDelta;
                time.anchorMin = nameRect.anchorMin;
                time.anchorMax = nameRect.anchorMax;
                time.localPosition = nameRect.localPosition;

                var tmp = time.GetComponent<TMP_Text>();

                if (tmp != null)
                {
                    tmp.fontSize = 16f;
                    tmp.textWrappingMode = TextWrappingModes.NoWrap;
                    tmp.overflowMode = TextOverflowModes.Ellipsis;
                    tmp.alignment = TextAlignmentOptions.BottomLeft;
                }
            }
        }
    }

    /// <summary>
    /// Shifts the whole list root so the right edge of its visible content lines up with the small
    /// minimap's right edge and its top sits 41 units below the minimap's bottom. Every corner is
    /// first converted into the list root's parent space so the map bounds and the status bounds
    /// can be compared directly.
    /// </summary>
    private static void PlaceStatusEffectsBelowMinimap(Hud hud)
    {
        // Returns when there is nothing to align or the small minimap is not on screen: map
        // disabled, minimap missing, or map in any mode other than Small.
        if (hud == null ||
            hud.m_statusEffectListRoot == null ||
            hud.m_statusEffects == null ||
            hud.m_statusEffects.Count == 0 ||
            Game.m_noMap ||
            Minimap.instance == null ||
            Minimap.instance.m_mode != Minimap.MapMode.Small ||
            Minimap.instance.m_smallRoot == null)
        {
            return;
        }

        var statusRoot = hud.m_statusEffectListRoot;
        var hudRoot = statusRoot.parent as RectTransform;
        var mapRoot = Minimap.instance.m_smallRoot.GetComponent<RectTransform>();

        if (hudRoot == null || mapRoot == null)
        {
            return;
        }

        var corners = new Vector3[4];
        mapRoot.GetWorldCorners(corners);

        // Starting from the extreme float values lets the first corner set both bounds; only the
        // map's largest x and smallest y are needed.
        float mapRight = float.MinValue;
        float mapBottom = float.MaxValue;

        for (int index = 0; index < corners.Length; index++)
        {
            var local = hudRoot.InverseTransformPoint(corners[index]);
            mapRight = Mathf.Max(mapRight, local.x);
            mapBottom = Mathf.Min(mapBottom, local.y);
        }

        float statusRight = float.MinValue;
        float statusTop = float.MinValue;
        bool hasVisibleEntry = false;
        string[] visualChildren = { "Icon", "Name", "TimeText" };

        foreach (var entryRect in hud.m_statusEffects)
        {
            // Inactive entries and children are skipped so hidden slots do not widen the bounds;
            // if none is visible, the list stays where the reset put it.
            if (entryRect == null || !entryRect.gameObject.activeInHierarchy)
            {
                continue;
            }

            foreach (string childName in visualChildren)
            {
                var childRect = FindRect(entryRect, childName);

                if (childRect == null || !childRect.gameObject.activeInHierarchy)
                {
                    continue;
                }

                childRect.GetWorldCorners(corners);

                for (int index = 0; index < corners.Length; index++)
                {
                    var local = hudRoot.InverseTransformPoint(corners[index]);
                    statusRight = Mathf.Max(statusRight, local.x);
                    statusTop = Mathf.Max(statusTop, local.y);
                }

                hasVisibleEntry = true;
            }
        }

        if (!hasVisibleEntry)
        {
            return;
        }

        // Example: map right 900 and bottom 400 with status right 880 and top 380 give a target
        // top of 359 and a delta of (20, -21), which is rounded and added to the root's anchored
        // position.
        float targetRight = mapRight;
        float targetTop = mapBottom - StatusBelowMapOffset;
        var delta = new Vector2(
            targetRight - statusRight,
            targetTop - statusTop);

        statusRoot.anchoredPosition += new Vector2(
            Mathf.Round(delta.x),
            Mathf.Round(delta.y));
    }

    private static RectTransform? FindRect(RectTransform root, string name)
    {
        var child = root.Find(name);
        return child != null ? child.GetComponent<RectTransform>() : null;
    }

    /// <summary>
    /// Places the wind indicator and power icon at fixed anchored positions; with the map disabled,
    /// both sit 30 units lower and are scaled by 1.1, otherwise they use scale 1.
    /// </summary>
    private static void ApplySailingPositions(Hud hud)
    {
        if (hud == null)
        {
            return;
        }

        bool noMap = Game.m_noMap;

        if (hud.m_shipWindIndicatorRoot != null)
        {
            hud.m_shipWindIndicatorRoot.anchoredPosition = noMap
                ? new Vector2(-350f, -170f)
                : new Vector2(-350f, -140f);
            hud.m_shipWindIndicatorRoot.localScale = Vector3.one * (noMap ? 1.1f : 1f);
        }

        if (_powerIcon != null)
        {
            _powerIcon.anchoredPosition = noMap
                ? new Vector2(-350f, -320f)
                : new Vector2(-350f, -290f);
            _powerIcon.localScale = Vector3.one * (noMap ? 1.1f : 1f);
        }
    }

    public void Shutdown()
    {
        // Patches are removed before restoring so no postfix can move the elements again
        // afterwards.
        _harmony?.UnpatchSelf();
        _harmony = null;

        if (_hud != null)
        {
            if (_hud.m_statusEffectListRoot != null)
            {
                _hud.m_statusEffectListRoot.anchoredPosition = _originalStatusPosition;
            }

            if (_hud.m_shipWindIndicatorRoot != null)
            {
                _hud.m_shipWindIndicatorRoot.anchoredPosition = _originalWindPosition;
                // Scale is set back to one because ApplySailingPositions may have set it to 1.1
                // and no original scale is stored.
                _hud.m_shipWindIndicatorRoot.localScale = Vector3.one;
            }

            if (_powerIcon != null)
            {
                _powerIcon.anchoredPosition = _originalPowerPosition;
                _powerIcon.localScale = Vector3.one;
            }
        }

        _hud = null;
        _powerIcon = null;
    }
}
