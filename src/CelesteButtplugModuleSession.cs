/*
 * Empty per-session type reached through the module's Session accessor.
 */
namespace Celeste.Mod.CelesteButtplug
{
    public class CelesteButtplugModuleSession : EverestModuleSession
    {

    }
}
