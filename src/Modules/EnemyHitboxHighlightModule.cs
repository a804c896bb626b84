/*
 * Draws faint wireframe outlines of the collision capsules of nearby living enemies, in world
 * space, during each game-camera render. A Harmony postfix on Character.Awake adds every new
 * character to a static list that all instances share. A component added to the plugin's
 * GameObject builds a blended line material on first use and calls Render from OnRenderObject.
 * Render filters that list by setting, camera, hostility and distance, then hands each capsule to
 * DrawCapsule, which emits GL line pairs. Initialize binds the config entry that gates Render, and
 * Shutdown unpatches, destroys the component and clears the shared state.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EncounterQoL.Modules;

/// <summary>
/// Visualizes the authoritative runtime Character.GetCollider capsule for nearby
/// hostile NPCs/creatures. Uses Jotunn/BepInEx/Harmony automatic hooking and
/// graphics callbacks only; no tick polling or continuous animation.
/// </summary>
internal sealed class EnemyHitboxHighlightModule : Core.IQoLModule
{
    private const float MaxDisplayDistance = 30f;
    /// <summary>
    /// Squared so the distance check can compare against sqrMagnitude without a square root: 30
    /// becomes 900.
    /// </summary>
    private const float MaxDisplayDistanceSqr = MaxDisplayDistance * MaxDisplayDistance;
    /// <summary>
    /// Static so the static Render can read it; null before Initialize and after Shutdown, and
    /// Render treats null as off.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Static copy of the logger for WarnMaterialUnavailable, which the render component calls
    /// without a module instance.
    /// </summary>
    private static ManualLogSource _logger;

    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    private Harmony _harmony;
    private EnemyHitboxRenderBehaviour _renderBehaviour;
    /// <summary>
    /// Filled by the Awake postfix, which also drops destroyed characters, as does Render.
    /// Shared by every instance because Harmony postfixes are static.
    /// </summary>
    private static readonly List<Character> TrackedCharacters = new();

    internal EnemyHitboxHighlightModule(ConfigFile config, ManualLogSource log)
    {
        _config = config;
        _log = log;
    }

    public string Name => "Enemy Hitbox Highlight";

    public void Initialize()
    {
        // EmptyTypes selects the parameterless Awake overload.
        MethodInfo original = AccessTools.Method(typeof(Character), "Awake", System.Type.EmptyTypes);
        MethodInfo postfix = AccessTools.Method(typeof(EnemyHitboxHighlightModule), nameof(CharacterAwakePostfix));
        // All lookups are checked before any state changes, so a failure leaves nothing patched,
        // bound or attached.
        if (original == null || postfix == null || Plugin.Instance == null)
        {
            throw new System.InvalidOperationException("Enemy Hitbox Highlight could not resolve its initialization hooks.");
        }

        _logger = _log;
        _enabled = _config.BindConfig(
            "Combat",
            "Enable Enemy Hitbox Highlight",
            false,
            "Show a subtle outline of nearby hostile creatures' primary collision capsules. Client-side visual only; does not change damage, targeting, or combat physics.");
        // The Harmony id scopes UnpatchSelf in Shutdown to the patches this instance made.
        _harmony = new Harmony("com.taltavia.encounterqol.enemyhitboxhighlight");
        _harmony.Patch(original, postfix: new HarmonyMethod(postfix));
        _renderBehaviour = Plugin.Instance.gameObject.AddComponent<EnemyHitboxRenderBehaviour>();
        _log.LogInfo("[HitboxHighlight] Hostile collider outlines initialized; client-local F8 toggle, default OFF; current " + (_enabled.Value ? "ON." : "OFF."));
    }

    public void Shutdown()
    {
        if (_harmony != null)
        {
            _harmony.UnpatchSelf();
            _harmony = null;
        }

        if (_renderBehaviour != null)
        {
            // Destroying the component runs its OnDestroy, which releases the material.
            Object.Destroy(_renderBehaviour);
            _renderBehaviour = null;
        }

        TrackedCharacters.Clear();
        _enabled = null;
        _logger = null;
    }

    private static void CharacterAwakePostfix(Character __instance)
    {
        // Destroyed Unity objects compare equal to null, so this prunes them on every Awake. The
        // Contains check keeps duplicates out if Awake runs twice on one object.
        TrackedCharacters.RemoveAll(c => c == null);
        if (__instance != null && !TrackedCharacters.Contains(__instance))
        {
            TrackedCharacters.Add(__instance);
        }
    }

    internal static void Render(Material material)
    {
        if (_enabled == null || !_enabled.Value || material == null || Player.m_localPlayer == null)
        {
            return;
        }

        // During OnRenderObject, Camera.current is the camera now rendering; the type check
        // rejects scene-view and preview cameras.
        Camera camera = Camera.current;
        if (camera == null || camera.cameraType != CameraType.Game)
        {
            return;
        }
        Camera main = Camera.main;
        // When a main camera exists, other game cameras are skipped, so outlines are drawn once
        // per frame. With no main camera, every game camera draws them.
        if (main != null && camera != main)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (player.IsDead())
        {
            return;
        }
        Vector3 eye = camera.transform.position;
        // Applies pass 0 of the material for the GL calls below; if that fails, nothing is drawn.
        if (!material.SetPass(0))
        {
            return;
        }
        GL.PushMatrix();
        try
        {
            // An identity matrix means the vertices below are plain world coordinates.
            GL.MultMatrix(Matrix4x4.identity);
            GL.Begin(GL.LINES);
            try
            {
                // Iterating backwards keeps RemoveAt from skipping the element that follows a
                // removed one.
                for (int i = TrackedCharacters.Count - 1; i >= 0; i--)
                {
                    Character character = TrackedCharacters[i];
                    if (character == null)
                    {
                        TrackedCharacters.RemoveAt(i);
                        continue;
                    }
                    // Only non-player characters that have a BaseAI and that BaseAI.IsEnemy
                    // reports hostile to the local player get an outline.
                    if (character == player || character.IsPlayer() || character.IsDead() || character.GetComponent<BaseAI>() == null || !BaseAI.IsEnemy(player, character))
                    {
                        continue;
                    }
                    CapsuleCollider capsule = character.GetCollider();
                    // The distance is measured from the camera to the character's root, not to the
                    // capsule center.
                    if (capsule == null || !capsule.enabled || !capsule.gameObject.activeInHierarchy || (character.transform.position - eye).sqrMagnitude > MaxDisplayDistanceSqr)
                    {
                        continue;
                    }
                    DrawCapsule(capsule, eye);
                }
            }
            finally
            {
                // The finally blocks close GL.Begin and GL.PushMatrix even if a character throws
                // partway through the loop.
                GL.End();
            }
        }
        finally
        {
            GL.PopMatrix();
        }
    }

    private static void DrawCapsule(CapsuleCollider capsule, Vector3 eye)
    {
        Transform t = capsule.transform;
        // CapsuleCollider.direction uses 0 for X, 1 for Y and 2 for Z; any other value falls
        // through to Y.
        Vector3 localAxis = capsule.direction == 0 ? Vector3.right : capsule.direction == 2 ? Vector3.forward : Vector3.up;
        Vector3 axis = t.TransformDirection(localAxis).normalized;
        Vector3 scale = t.lossyScale;
        float length;
        float radiusScale;
        // The scale along the axis stretches the height, and the radius takes the larger of the
        // other two scales. For example, direction 1 with scale (2, 1, 0.5) gives length 1 and
        // radiusScale 2.
        if (capsule.direction == 0) { length = Mathf.Abs(scale.x); radiusScale = Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)); }
        else if (capsule.direction == 2) { length = Mathf.Abs(scale.z); radiusScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)); }
        else { length = Mathf.Abs(scale.y); radiusScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)); }
        float radius = capsule.radius * radiusScale;
        // Half the distance between the two hemisphere centers. Height 2 and radius 0.5 give 0.5;
        // when height is at most 2r it is 0 and both caps are centered on the middle.
        float segment = Mathf.Max(0f, (capsule.height * length) * 0.5f - radius);
        if (radius <= 0.001f)
        {
            return;
        }

        Vector3 center = t.TransformPoint(capsule.center);
        // Near-vertical axes switch to forward as the reference, so the cross product does not
        // collapse to zero.
        Vector3 reference = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
        Vector3 ortho1 = Vector3.Cross(axis, reference).normalized;
        Vector3 ortho2 = Vector3.Cross(axis, ortho1).normalized;
        float distance = Vector3.Distance(eye, center);
        // Alpha fades linearly from 0.12 at the eye to 0.04 at 30 m, so 15 m gives 0.08; larger
        // distances clamp to 0.04.
        float alpha = Mathf.Lerp(0.12f, 0.04f, Mathf.Clamp01(distance / MaxDisplayDistance));
        GL.Color(new Color(0.85f, 0.72f, 0.55f, alpha));
        const int rings = 16;
        // Two 16-segment circles, one at each end of the cylinder.
        for (int i = 0; i < rings; i++)
        {
            float a0 = i * Mathf.PI * 2f / rings;
            float a1 = (i + 1) * Mathf.PI * 2f / rings;
            Vector3 p0 = ortho1 * Mathf.Cos(a0) + ortho2 * Mathf.Sin(a0);
            Vector3 p1 = ortho1 * Mathf.Cos(a1) + ortho2 * Mathf.Sin(a1);
            DrawLine(center + axis * segment + p0 * radius, center + axis * segment + p1 * radius);
            DrawLine(center - axis * segment + p0 * radius, center - axis * segment + p1 * radius);
        }
        // Angles 0 and π give two opposite side lines, each extended by two 6-segment quarter arcs
        // over the caps, so together they form a pole-to-pole profile in one plane.
        for (int i = 0; i < 2; i++)
        {
            float a = i * Mathf.PI;
            Vector3 p = ortho1 * Mathf.Cos(a) + ortho2 * Mathf.Sin(a);
            DrawLine(center - axis * segment + p * radius, center + axis * segment + p * radius);
            for (int j = 0; j < 6; j++)
            {
                // As the angle goes from 0 to π/2, the point moves from the rim (cos 1) to the
                // pole (sin 1).
                float s = j * Mathf.PI * 0.5f / 6f;
                float e = (j + 1) * Mathf.PI * 0.5f / 6f;
                DrawLine(center + axis * (segment + radius * Mathf.Sin(s)) + p * (radius * Mathf.Cos(s)),
                         center + axis * (segment + radius * Mathf.Sin(e)) + p * (radius * Mathf.Cos(e)));
                DrawLine(center - axis * (segment + radius * Mathf.Sin(s)) + p * (radius * Mathf.Cos(s)),
                         center - axis * (segment + radius * Mathf.Sin(e)) + p * (radius * Mathf.Cos(e)));
            }
        }
    }

    /// <summary>
    /// GL.LINES takes vertices in pairs, and each pair forms a separate segment.
    /// </summary>
    private static void DrawLine(Vector3 a, Vector3 b)
    {
        GL.Vertex(a);
        GL.Vertex(b);
    }

    /// <summary>
    /// Silent before Initialize or after Shutdown, because the logger is null then.
    /// </summary>
    internal static void WarnMaterialUnavailable()
    {
        if (_logger != null)
        {
            _logger.LogWarning("[HitboxHighlight] Unity's internal color shader was not found; visualization disabled to avoid unsafe rendering.");
        }
    }
}

/// <summary>
/// Its OnRenderObject is the per-camera render hook; Initialize attaches it and Shutdown destroys
/// it.
/// </summary>
internal sealed class EnemyHitboxRenderBehaviour : MonoBehaviour
{
    private Material _material;
    /// <summary>
    /// A latch, so the failed shader lookup and its warning happen once rather than on every
    /// render.
    /// </summary>
    private bool _failedMaterial;

    private void OnRenderObject()
    {
        if (_failedMaterial)
        {
            return;
        }
        if (_material == null)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                _failedMaterial = true;
                EnemyHitboxHighlightModule.WarnMaterialUnavailable();
                return;
            }
            // HideAndDontSave keeps the material out of the hierarchy and out of scene saves and
            // unloads, so OnDestroy must destroy it explicitly.
            _material = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Standard alpha blending lets DrawCapsule's alpha set the transparency. Culling is
            // off and depth writes are off, but LessEqual depth testing still hides lines behind
            // nearer geometry.
            _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _material.SetInt("_ZWrite", 0);
            _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        }
        EnemyHitboxHighlightModule.Render(_material);
    }

    private void OnDestroy()
    {
        if (_material != null)
        {
            Object.Destroy(_material);
            _material = null;
        }
    }
}
