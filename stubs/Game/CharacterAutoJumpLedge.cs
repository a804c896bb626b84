// Stand-in for the game's ledge trigger (not the real game code): a character walking into it is lifted over the ledge.
using UnityEngine;

public partial class AutoJumpLedge : MonoBehaviour
{
    public float m_upVel = 1f;
    public float m_forwardVel = 1f;

    protected void OnTriggerStay(Collider collider)
    {
        Character character = collider.GetComponent<Character>();
        if (character != null)
        {
            character.OnAutoJump(transform.forward, m_upVel, m_forwardVel);
        }
    }
}
