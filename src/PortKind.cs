/*
 * Lists the kinds of port the conduit can link, each an implicit int counting up from zero.
 */
namespace QuavaVex.QuantumConduit
{
    enum PortKind
    {
        AssemblerInput,
        AssemblerOutput,
        LabInput,
        LabOutput,
        ResearchInput,
        MinerOutput,
        Fuel,
        Catalyst,
        GammaOutput,
        ExchangerEmpty,
        ExchangerFull,
        FractionInput,
        FractionFluidOutput,
        FractionProductOutput,
        Ejector,
        Silo,
        Turret,
        Box,
        Tank,
        Station,
        Warper,
        Trash,
        Mecha,
        AioInput,
        AioOutput,
        /// <summary>
        /// Not a kind itself: its value, 25, equals the number of kinds above it.
        /// </summary>
        Count
    }
}
