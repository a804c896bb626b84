/*
 * Adds timing and status lines to creature hover text. Tamed creatures get a hunger countdown,
 * then either growth time, when they have Growup, or breeding status. Untamed tameables get their
 * remaining taming time, scaled by any active taming boost. Characters with Growup but no Tameable
 * have their hover text replaced with their name plus growth time. A Hud crosshair postfix
 * raycasts up to 10 units from the camera when the player hovers nothing and writes the same kind
 * of text into the hover label. Each postfix discards exceptions, leaving whatever text was built
 * up to that point.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules;

internal static class TameableHoverDetails
{
    private const float ExtendedHoverRange = 10f;

    /// <summary>
    /// Growth and breeding are mutually exclusive here: AppendGrowthDetails returns true whenever a
    /// Growup exists, so young tamed creatures never show breeding lines.
    /// </summary>
    internal static void GetHoverTextPostfix(Tameable __instance, ref string __result)
    {
        if (__instance == null || string.IsNullOrEmpty(__result) || __instance.m_nview == null || !__instance.m_nview.IsValid())
            return;

        try
        {
            if (__instance.IsTamed())
            {
                AppendFedTime(__instance, ref __result);

                if (AppendGrowthDetails(__instance.gameObject, ref __result))
                    return;

                AppendBreedingDetails(__instance, ref __result);
                return;
            }

            AppendTamingTime(__instance, ref __result);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tameable creatures are left to the other postfix. For the rest, the original hover text is
    /// replaced by the name plus growth details.
    /// </summary>
    internal static void CharacterGetHoverTextPostfix(Character __instance, ref string __result)
    {
        if (__instance == null)
            return;

        try
        {
            if (__instance.GetComponent<Tameable>() != null)
                return;

            var growup = __instance.GetComponent<Growup>();
            if (growup == null)
                return;

            string name = __instance.GetHoverName();
            if (string.IsNullOrEmpty(name))
                name = Localization.instance.Localize(__instance.m_name);

            if (string.IsNullOrEmpty(name))
                return;

            AppendGrowthDetails(__instance.gameObject, ref name);
            __result = name;
        }
        catch
        {
        }
    }

    /// <summary>
    /// __0 is the player passed to the crosshair update. This runs only when the player has no
    /// regular hover object, so normal hovering takes precedence.
    /// </summary>
    internal static void UpdateCrosshairPostfix(Hud __instance, Player __0)
    {
        var localPlayer = __0;
        if (__instance == null || localPlayer == null || localPlayer.GetHoverObject() != null || localPlayer.m_eye == null || __instance.m_hoverName == null || __instance.m_crosshair == null)
            return;

        try
        {
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
                return;

            var gameCamera = GameCamera.instance;
            if (gameCamera == null)
                return;

            // Casts from the camera, not the player's eye, using the player's interact mask and a
            // 10-unit range.
            if (!Physics.Raycast(gameCamera.transform.position, gameCamera.transform.forward, out var hit, ExtendedHoverRange, localPlayer.m_interactMask) || hit.collider == null)
                return;

            var character = hit.collider.GetComponentInParent<Character>();
            if (character == null || character == localPlayer)
                return;

            string hoverText;
            var tameable = character.GetComponent<Tameable>();
            if (tameable != null && tameable.m_nview != null && tameable.m_nview.IsValid())
            {
                hoverText = tameable.GetHoverText();
            }
            else
            {
                if (character.GetComponent<Growup>() == null)
                    return;

                hoverText = character.GetHoverName();
                if (string.IsNullOrEmpty(hoverText))
                    hoverText = Localization.instance.Localize(character.m_name);
                if (string.IsNullOrEmpty(hoverText))
                    return;

                AppendGrowthDetails(character.gameObject, ref hoverText);
            }

            if (string.IsNullOrEmpty(hoverText))
                return;

            // On a gamepad, the bracket, bold and color wrapper around sprite tags is stripped so
            // that only the sprite tag remains.
            if (ZInput.IsGamepadActive())
            {
                hoverText = hoverText.Replace("[<color=yellow><b><sprite=", "<sprite=");
                hoverText = hoverText.Replace("\"></b></color>]", "\">");
            }

            __instance.m_hoverName.text = hoverText;
            // Tints the crosshair yellow while the extended hover text is shown.
            __instance.m_crosshair.color = Color.yellow;
        }
        catch
        {
        }
    }

    private static void AppendTamingTime(Tameable tameable, ref string result)
    {
        // Clamped so that a zero or negative remaining time adds no line.
        float remaining = Mathf.Max(0f, tameable.GetRemainingTime());
        if (remaining <= 0f)
            return;

        // Hunger or an alerted AI shows the raw time marked as paused, with no boost applied.
        bool paused = tameable.IsHungry() || (tameable.m_monsterAI != null && tameable.m_monsterAI.IsAlerted());
        if (paused)
        {
            result += "\nTaming remaining: " + HoverDetailsModule.FormatRemainingTime(remaining) + " (paused)";
            return;
        }

        float currentMultiplier = GetCurrentTamingBoostMultiplier(tameable);
        // The threshold ignores float noise around 1. Example: 600 s remaining with a 2×
        // multiplier is shown as ~300 s.
        if (currentMultiplier > 1.0001f)
            result += "\nTaming remaining: ~" + HoverDetailsModule.FormatRemainingTime(remaining / currentMultiplier);
        else
            result += "\nTaming remaining: " + HoverDetailsModule.FormatRemainingTime(remaining);
    }

    /// <summary>
    /// Multiplies by the boost once per player in range who has the TamingBoost attribute. Two such
    /// players with a 2× boost give 4×. It returns 1 when the range or the boost is not positive.
    /// </summary>
    private static float GetCurrentTamingBoostMultiplier(Tameable tameable)
    {
        if (tameable.m_tamingSpeedMultiplierRange <= 0f || tameable.m_tamingBoostMultiplier <= 0f)
            return 1f;

        var playersInRange = new List<Player>();
        Player.GetPlayersInRange(tameable.transform.position, tameable.m_tamingSpeedMultiplierRange, playersInRange);

        float multiplier = 1f;
        foreach (var player in playersInRange)
        {
            if (player == null)
                continue;

            var seMan = player.GetSEMan();
            if (seMan != null && seMan.HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost))
                multiplier *= tameable.m_tamingBoostMultiplier;
        }

        // Floored at 1, so a boost below 1 never makes the estimate longer.
        return Mathf.Max(1f, multiplier);
    }

    /// <summary>
    /// Returns true whenever a Growup exists, even when no line is appended, which tells callers to
    /// skip breeding details.
    /// </summary>
    private static bool AppendGrowthDetails(GameObject source, ref string result)
    {
        if (source == null)
            return false;

        var growup = source.GetComponent<Growup>();
        if (growup == null)
            return false;

        if (growup.m_growTime <= 0f)
            return true;

        var nview = growup.m_nview;
        if (nview == null)
            nview = growup.GetComponent<ZNetView>();

        if (nview == null || !nview.IsValid())
            return true;

        var zdo = nview.GetZDO();
        if (zdo == null)
            return true;

        // Defaults to the full grow time when no spawn time is stored. Example: 3000 s grow time
        // with 1000 s elapsed gives 2000 s.
        double remaining = growup.m_growTime;
        long spawnTimeTicks = zdo.GetLong(ZDOVars.s_spawnTime, 0L);

        if (spawnTimeTicks > 0 && ZNet.instance != null)
        {
            var spawnTime = new DateTime(spawnTimeTicks);
            double elapsed = (ZNet.instance.GetTime() - spawnTime).TotalSeconds;
            remaining = growup.m_growTime - elapsed;
        }

        if (remaining > 0)
            result += "\nAdult in: " + HoverDetailsModule.FormatRemainingTime(remaining);
        else
            result += "\nReady to grow up";

        return true;
    }

    private static void AppendBreedingDetails(Tameable tameable, ref string result)
    {
        var procreation = tameable.GetComponent<Procreation>();
        if (procreation == null || procreation.m_nview == null || !procreation.m_nview.IsValid())
            return;

        var zdo = procreation.m_nview.GetZDO();
        if (zdo == null)
            return;

        // Nonzero pregnancy ticks mean the creature is pregnant, and the pregnancy lines replace
        // the love-point and blocking lines.
        long pregnantTicks = zdo.GetLong(ZDOVars.s_pregnant, 0L);
        if (pregnantTicks > 0)
        {
            AppendPregnancyDetails(procreation, pregnantTicks, ref result);
            return;
        }

        if (procreation.m_requiredLovePoints <= 0)
            return;

        int lovePoints = zdo.GetInt(ZDOVars.s_lovePoints, 0);
        result += "\nBreeding: " + lovePoints + " / " + procreation.m_requiredLovePoints + " love points";

        // While hungry or alerted, only the love points are shown and no blocking reason is given.
        if (tameable.IsHungry() || (procreation.m_baseAI != null && procreation.m_baseAI.IsAlerted()))
            return;

        if (!TryResolveBreedingPrefabs(procreation, zdo, out var myPrefab, out var offspringPrefab))
            return;

        var center = procreation.transform.position;
        // Counts own and offspring prefabs within the total check range. Example: a maximum of 4
        // with 3 adults and 1 offspring nearby gives 4, which is blocked.
        int totalNearby = SpawnSystem.GetNrOfInstances(myPrefab, center, procreation.m_totalCheckRange)
            + SpawnSystem.GetNrOfInstances(offspringPrefab, center, procreation.m_totalCheckRange);
        if (totalNearby >= procreation.m_maxCreatures)
        {
            result += "\nBreeding blocked: Too many animals nearby";
            return;
        }

        // Creatures that reproduce without a partner skip the mate check.
        if (procreation.m_noPartnerOffspring != null)
            return;

        bool usesPartner = procreation.m_seperatePartner != null;
        int nearbyPartners = SpawnSystem.GetNrOfInstances(
            usesPartner ? procreation.m_seperatePartner : myPrefab,
            center,
            procreation.m_partnerCheckRange,
            false,
            true);

        // A separate partner prefab needs 1 instance in range; the same prefab needs 2 counted
        // instances.
        int requiredCount = usesPartner ? 1 : 2;
        if (nearbyPartners < requiredCount)
            result += "\nBreeding blocked: No mate nearby";
    }

    private static void AppendPregnancyDetails(Procreation procreation, long pregnantTicks, ref string result)
    {
        result += "\nPregnant";

        if (ZNet.instance == null)
            return;

        var pregnantStart = new DateTime(pregnantTicks);
        double elapsed = (ZNet.instance.GetTime() - pregnantStart).TotalSeconds;
        // Example: a 600 s pregnancy with 450 s elapsed leaves 150 s until birth.
        double remaining = procreation.m_pregnancyDuration - elapsed;

        if (remaining > 0)
            result += "\nBirth in: " + HoverDetailsModule.FormatRemainingTime(remaining);
        else
            result += "\nReady to give birth";
    }

    /// <summary>
    /// Fills in missing prefabs from the ZDO's prefab hash and the offspring's prefab name. It
    /// returns false unless both prefabs resolve, and the crowding and mate checks are then
    /// skipped.
    /// </summary>
    private static bool TryResolveBreedingPrefabs(Procreation procreation, ZDO zdo,
        out GameObject myPrefab, out GameObject offspringPrefab)
    {
        myPrefab = procreation.m_myPrefab;
        offspringPrefab = procreation.m_offspringPrefab;

        var scene = ZNetScene.instance;
        if (scene == null)
            return false;

        if (myPrefab == null)
        {
            int prefabHash = zdo.GetPrefab();
            if (prefabHash != 0)
                myPrefab = scene.GetPrefab(prefabHash);
        }

        if (offspringPrefab == null && procreation.m_offspring != null)
        {
            string offspringName = Utils.GetPrefabName(procreation.m_offspring);
            if (!string.IsNullOrEmpty(offspringName))
                offspringPrefab = scene.GetPrefab(offspringName);
        }

        return myPrefab != null && offspringPrefab != null;
    }

    private static void AppendFedTime(Tameable tameable, ref string result)
    {
        // No countdown is shown once the creature is hungry or when it has no fed duration.
        if (tameable.m_fedDuration <= 0f || tameable.IsHungry() || ZNet.instance == null)
            return;

        var zdo = tameable.m_nview.GetZDO();
        if (zdo == null)
            return;

        long lastFedTicks = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
        if (lastFedTicks <= 0)
            return;

        var lastFeeding = new DateTime(lastFedTicks);
        double elapsed = (ZNet.instance.GetTime() - lastFeeding).TotalSeconds;
        double remaining = tameable.m_fedDuration - elapsed;

        // Once the fed duration has elapsed, no hunger line is added.
        if (remaining <= 0)
            return;

        result += "\nHungry in: " + HoverDetailsModule.FormatRemainingTime(remaining);
    }
}
