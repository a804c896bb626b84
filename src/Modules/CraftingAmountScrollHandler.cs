/*
 * Tracks in one static flag, shared by all instances, whether the pointer is over an object
 * carrying this component; the flag is cleared on exit, on disable, or by an explicit Reset.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace EncounterQoL.Modules;

internal sealed class CraftingAmountScrollHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal static bool Hovered { get; private set; }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Hovered = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hovered = false;
    }

    /// <summary>
    /// Clearing on disable keeps the flag from staying true when the object is hidden while
    /// hovered.
    /// </summary>
    private void OnDisable()
    {
        Hovered = false;
    }

    internal static void Reset()
    {
        Hovered = false;
    }
}
