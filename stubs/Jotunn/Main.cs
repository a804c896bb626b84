// Stand-in for the library mod the plug-in depends on (not the real library code): its plug-in entry, which hosts load first; at load it starts the settings sync.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Library Mod", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "library.mod";

        private void Awake()
        {
            Managers.SynchronizationManager.Instance.Init();
        }
    }
}
