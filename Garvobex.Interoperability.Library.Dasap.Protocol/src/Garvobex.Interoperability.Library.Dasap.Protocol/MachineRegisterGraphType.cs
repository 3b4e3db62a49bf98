/*
 * Declares register graph kinds, valued 0 to 2 in the listed order.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public enum MachineRegisterGraphType
    {
        LineGraph,
        BarGraphGroupBySum,
        BarGraphGroupBySumDelta
    }
}
