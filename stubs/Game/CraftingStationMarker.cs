// Stand-in for the game's ground circle marker (not the real game code): the ring a crafting station draws around its range.
using UnityEngine;

public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}
