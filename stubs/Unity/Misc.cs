// Stand-in for smaller engine components (not the real engine code): Animator parameters, particle force fields.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Holds the animation parameters scripts set and read.</summary>
    public partial class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value)
        {
            m_bools[name] = value;
        }

        public bool GetBool(string name)
        {
            return m_bools.TryGetValue(name, out bool value) && value;
        }
    }

    public partial class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 5f;
    }
}
