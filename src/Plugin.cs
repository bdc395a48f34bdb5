/*
 * Connects the transfer engine to the game through BepInEx and Harmony. Awake reads the
 * configuration, builds the Engine, links optional routing for two sibling plugins when they are
 * loaded, and applies patches unless Nebula Multiplayer is present. At the end of every factory
 * frame the Harmony postfix copies the current settings into the engine's Options and runs one
 * Tick. DSPModSave calls Export, Import and IntoOtherSave to save, load or reset the engine's
 * state along with the game save. An exception during a tick stops all further ticks until a save
 * is imported or another save is entered.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;

namespace QuavaVex.QuantumConduit {
[BepInPlugin(Guid, "Quantum Conduit", "1.2.0")]
[BepInDependency("QuavaVex.HoneyIShrunkTheFactory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("essium.DSP.PlanetWormhole")]
[BepInDependency("crecheng.DSPModSave")]
[BepInDependency("QuavaVex.AIOAssembler", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin, crecheng.DSPModSave.IModCanSave {
    public const string Guid = "QuavaVex.QuantumConduit";
    /// <summary>
    /// The static Harmony postfix reaches the live plugin through this field. While it is null, the
    /// postfix does nothing.
    /// </summary>
    static Plugin instance;
    /// <summary>
    /// factoryTicks goes up by one on each postfix run and is passed to Tick. runtimeFailed is set
    /// when Tick throws and is cleared only by a successful Import or by IntoOtherSave.
    /// </summary>
    Engine engine; long factoryTicks; bool runtimeFailed;
    Harmony harmony; ConfigEntry<bool> transfersEnabled, autoSpray, interstellar, autoFillMecha, smartTankOverflow;
    ConfigEntry<int> operations, stack; ConfigEntry<double> milliseconds;
    void Awake() {
        transfersEnabled = Config.Bind("General", "Enabled", true, "Enable automatic planetary item transfers.");
        autoSpray = Config.Bind("Logistics", "AutomaticSpraying", true, "Use available Proliferator Mk.I, Mk.II or Mk.III on this planet, preferring the strongest available tier, to coat incoming transfers and gradually top up station cargo, including native arrivals. Existing spray points always travel with items. Each tier retains separate spray credit saved by DSPModSave. Lower tiers cannot produce higher-tier coating.");
        interstellar = Config.Bind("Logistics", "EnableInterstellar", false,
            "Also connect ILS remote Supply to remote Demand on different planets. Planetary transfers ignore local slot modes and preserve all slot settings.");
        autoFillMecha = Config.Bind("Logistics", "AutoFillMechaLogistics", true,
            "Refill assigned, enabled Icarus logistics slots from production and storage on the current planet. Respects requested quantities, slot capacity, and incoming drone reservations. Does not recycle items or directly fill normal inventory.");
        operations = Config.Bind("Performance", "OperationsPerTick", 2048, new ConfigDescription("Maximum discovery/route probes per factory tick. Higher values improve transfer responsiveness at additional CPU cost.",new AcceptableValueRange<int>(64,65536)));
        milliseconds = Config.Bind("Performance", "TimeBudgetMilliseconds", 0.75, new ConfigDescription("Soft CPU time budget per factory tick. Checks run periodically; an individual operation or another mod's notification can overrun this budget.",new AcceptableValueRange<double>(0.1,10)));
        stack = Config.Bind("Compatibility", "FractionatorStackSize", 4, new ConfigDescription("Items per virtual fractionator cargo. Default 4 matches PlanetWormhole; adjust only if your fractionator/stacking setup requires it.",new AcceptableValueRange<int>(1,64)));
        smartTankOverflow = Config.Bind("Compatibility", "EnableSmartTankHydrogenOverflow", false,
            "Discard surplus hydrogen from multi-output recipes after checking planetary demand and storage. Requires SmartTank with hydrogen overflow enabled and a full, input-enabled hydrogen tank on the same planet.");
        // The engine is built before the multiplayer check, so the save callbacks always have an
        // engine even when no patches are applied.
        engine = new Engine(new Options(), message => Logger.LogError(message));
        if (Chainloader.PluginInfos.TryGetValue("QuavaVex.AIOAssembler", out var aio) && aio.Instance != null)
            AioRouting.Bind(aio.Instance.GetType());
        if (Chainloader.PluginInfos.TryGetValue("QuavaVex.HoneyIShrunkTheFactory", out var hits) && hits.Instance != null)
            HoneyRouting.Bind(hits.Instance.GetType());
        instance = this;
        // Returning here leaves harmony null, so the game is never patched and OnDestroy skips
        // unpatching.
        if (Chainloader.PluginInfos.ContainsKey("dsp.nebula-multiplayer")) {
            Logger.LogError("Quantum Conduit 1.2.0 supports single-player only. Transfers are disabled while Nebula Multiplayer is loaded.");
            return;
        }
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Quantum Conduit 1.2.0 ready. Planetary transfers preserve physical inventories and proliferation.");
    }
    /// <summary>
    /// instance is cleared only if it still points to this plugin, so a newer plugin instance stays
    /// reachable.
    /// </summary>
    void OnDestroy() { if(harmony!=null) harmony.UnpatchSelf(); if(instance==this) instance=null; }
    public void Export(BinaryWriter writer) => engine.Export(writer);
    public void Import(BinaryReader reader) {
        // A successful load clears an earlier tick failure, so transfers resume in the newly
        // loaded game.
        try { engine.Import(reader); runtimeFailed=false; }
        catch(Exception exception){ engine.Reset(true); Logger.LogError("Quantum Conduit could not read its spray credits. Physical game inventories were not changed. "+exception); }
    }
    public void IntoOtherSave(){ engine.Reset(true); runtimeFailed=false; }

    /// <summary>
    /// Returns true only when SmartTank is loaded, active and enabled, and its bool entry "H" in
    /// section "config" exists and is set. If any of these is missing, the result is false.
    /// </summary>
    static bool SmartTankAllowsHydrogenOverflow() =>
        Chainloader.PluginInfos.TryGetValue("GniMaerd.DSP.plugin.SmartTank", out var smartTank) &&
            smartTank.Instance != null && smartTank.Instance.isActiveAndEnabled &&
            smartTank.Instance.Config.TryGetEntry<bool>("config", "H", out var overflowEnabled) &&
            overflowEnabled.Value;

    [HarmonyPatch(typeof(GameLogic), nameof(GameLogic.OnFactoryFrameEnd))]
    static class FactoryEnd {
        /// <summary>
        /// Runs after other mods' postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix]
        static void Postfix(GameLogic __instance) {
            var plugin=instance; if(plugin==null||plugin.runtimeFailed||__instance==null||__instance.main==null||__instance.main.isMenuDemo) return;
            var options=plugin.engine.Options;
            // Options are refreshed on every frame, so configuration changes take effect on the
            // next factory tick.
            options.Enabled=plugin.transfersEnabled.Value; options.AutoSpray=plugin.autoSpray.Value;
            options.Interstellar=plugin.interstellar.Value; options.OperationsPerTick=plugin.operations.Value;
            options.AutoFillMecha=plugin.autoFillMecha.Value;
            // Hydrogen overflow needs both this mod's setting and SmartTank's own overflow
            // setting. Both are checked again on every frame.
            options.SmartTankHydrogenOverflow=plugin.smartTankOverflow.Value&&SmartTankAllowsHydrogenOverflow();
            options.MillisecondsPerTick=plugin.milliseconds.Value; options.FractionatorStack=plugin.stack.Value;
            // The counter is pre-incremented, so the first tick passes 1.
            try { plugin.engine.Tick(__instance.data,++plugin.factoryTicks); }
            catch(Exception exception){ options.Enabled=false; plugin.runtimeFailed=true; plugin.Logger.LogError("Quantum Conduit stopped after an unexpected error. Committed items remain in game inventories. "+exception); }
        }
    }
}
}
