// Stand-in for the game's networked animator (not the real game code): keeps the animation parameters and triggers a character set.
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    public Dictionary<string, int> m_ints = new Dictionary<string, int>();
    public List<string> m_triggers = new List<string>();

    public void SetInt(string name, int value)
    {
        m_ints[name] = value;
    }

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
    }
}
