/*
 * Polls a stump's networked data and, once the configured regrowth time has passed, spawns the
 * recorded tree and removes the stump. Update throttles the check to once per second. Only the
 * network owner spawns the tree. The same remaining-time calculation also feeds the hover text.
 */
using UnityEngine;

namespace EncounterQoL.Modules;

internal sealed class StumpRegrowthBehaviour : MonoBehaviour
{
    /// <summary>
    /// Seconds between regrowth checks.
    /// </summary>
    private const float CheckInterval = 1f;
    private ZNetView _nview;
    private float _nextCheck;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (Time.time < _nextCheck)
            return;

        // The next check is scheduled before the attempt, so a failed attempt is retried one
        // second later rather than every frame.
        _nextCheck = Time.time + CheckInterval;
        TryRegrow();
    }

    internal string GetRegrowthHoverDetail()
    {
        // Returns empty when there is no regrowth data, and the hover postfix then adds nothing.
        if (!TryGetRemainingSeconds(out double remaining))
            return string.Empty;

        if (remaining > 0)
            return "Regrows in: " + HoverDetailsModule.FormatRemainingTime(remaining);

        return "Ready to regrow";
    }

    private bool TryGetRemainingSeconds(out double remaining)
    {
        remaining = 0;

        // RegrowthMinutes stays null until the module's Initialize binds the config.
        if (_nview == null || !_nview.IsValid() || ZNet.instance == null || StumpRegrowthModule.RegrowthMinutes == null)
            return false;

        var zdo = _nview.GetZDO();
        if (zdo == null)
            return false;

        // Ticks of the ZNet time recorded when the stump was stamped; 0 means the stump was never
        // stamped.
        long startTicks = zdo.GetLong(StumpRegrowthModule.RegrowStartKey, 0L);
        if (startTicks <= 0)
            return false;

        var start = new System.DateTime(startTicks);
        double elapsed = (ZNet.instance.GetTime() - start).TotalSeconds;
        // Example: 5 minutes gives 300 s, and after 120 s elapsed the remainder is 180 s. The
        // value goes negative once the time is overdue.
        double totalSeconds = StumpRegrowthModule.RegrowthMinutes.Value * 60.0;
        remaining = totalSeconds - elapsed;
        return true;
    }

    private void TryRegrow()
    {
        // Owner-only, so just one peer instantiates the replacement tree.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            return;

        if (!TryGetRemainingSeconds(out double remaining) || remaining > 0)
            return;

        var zdo = _nview.GetZDO();
        if (zdo == null || ZNetScene.instance == null)
            return;

        int treePrefabHash = zdo.GetInt(StumpRegrowthModule.TreePrefabKey, 0);
        if (treePrefabHash == 0)
            return;

        var treePrefab = ZNetScene.instance.GetPrefab(treePrefabHash);
        if (treePrefab == null)
            return;

        var position = transform.position;
        var rotation = transform.rotation;
        // Scale is read before the stump is destroyed and then copied onto the tree's ZNetView.
        var localScale = transform.localScale;

        var instance = Object.Instantiate(treePrefab, position, rotation);
        if (instance == null)
            return;

        var treeView = instance.GetComponent<ZNetView>();
        if (treeView != null)
            treeView.SetLocalScale(localScale);

        // This point is reached only after Instantiate returned an object. If any earlier step
        // bailed out, the stump stays and the check runs again a second later.
        _nview.Destroy();
    }
}
