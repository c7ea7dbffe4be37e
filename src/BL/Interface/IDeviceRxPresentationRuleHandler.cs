namespace Encore.BL.Interface
{
    /// <summary>
    /// An object that device presentation rules run against. The rules reach its members by
    /// reflection, so the interface names none.
    /// </summary>
    public interface IDeviceRxPresentationRuleHandler
    {
    }
}
