namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// The DASAP units this unit has heard from.
    /// </summary>
    public interface IDasapUnitsInRange
    {
        void AddUnitOrUpdate(ServiceProviderType serviceProviderType, ulong dasapUnitCmId);
    }
}
