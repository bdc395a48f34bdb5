/*
 * Stand-in for the SmartTank plugin (GniMaerd.DSP.plugin.SmartTank): only its hydrogen overflow
 * setting, H in section config, which other plugins read from its settings.
 */
using BepInEx;

namespace SmartTank
{
    [BepInPlugin("GniMaerd.DSP.plugin.SmartTank", "SmartTank", "1.0.0")]
    public sealed class SmartTankPlugin : BaseUnityPlugin
    {
        void Awake() { Config.Bind("config", "H", false, "Let full hydrogen tanks overflow."); }
    }
}
