// Stand-in for the library mod's config types (not the real library code): setting display attributes and skill definitions.
namespace Jotunn.Configs
{
    /// <summary>
    /// Tag on a setting's ConfigDescription read by setting editors (by type name and member name).
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? ReadOnly;
        public bool? IsAdminOnly;
        public int? Order;
    }

    public class SkillConfig
    {
        /// <summary>
        /// Unique name; the skill's type number is derived from it, so it must not change.
        /// </summary>
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; } = 1f;
    }
}
