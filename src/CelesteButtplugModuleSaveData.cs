/*
 * Empty per-save data type reached through the module's SaveData accessor.
 */
namespace Celeste.Mod.CelesteButtplug
{
    public class CelesteButtplugModuleSaveData : EverestModuleSaveData
    {

    }
}
