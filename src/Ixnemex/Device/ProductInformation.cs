namespace Ixnemex.Device
{
    /// <summary>
    /// Information about the product behind a device, filled from its ProductInformation.json.
    /// </summary>
    public class ProductInformation
    {
    }
}
