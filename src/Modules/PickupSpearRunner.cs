/*
 * Unity component that advances PickupAndSpearModule's pending returns once per frame.
 */
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class PickupSpearRunner : MonoBehaviour
    {
        private void Update()
        {
            PickupAndSpearModule.UpdatePendingReturns();
        }
    }
}
