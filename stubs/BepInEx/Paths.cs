// Stand-in for the mod loader's folder layout (not the real loader code); hosts set BepInExRootPath.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// The loader's root folder; config sits below it. Defaults to ./BepInEx.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
