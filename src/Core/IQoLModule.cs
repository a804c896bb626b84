/*
 * Contract for feature modules: a display name plus startup and shutdown hooks.
 */
namespace EncounterQoL.Core
{
    public interface IQoLModule
    {
        string Name { get; }
        void Initialize();
        void Shutdown();
    }
}
