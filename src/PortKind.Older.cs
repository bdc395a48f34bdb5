/*
 * Enumerates internal port categories, numbered implicitly from zero in declaration order.
 */
namespace QuavaVex.QuantumConduit;

internal enum PortKind
{
    AssemblerInput, AssemblerOutput, LabInput, LabOutput, ResearchInput, MinerOutput, Fuel, Catalyst,
    GammaOutput, ExchangerEmpty, ExchangerFull, FractionInput, FractionFluidOutput, FractionProductOutput,
    /// <summary>
    /// Count stays last, so its value, 23, equals the number of kinds before it.
    /// </summary>
    Ejector, Silo, Turret, Box, Tank, Station, Warper, Trash, Mecha, Count
}
