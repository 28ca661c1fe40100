/*
 * Declares two enums numbered from zero: a list of product values, and the ProxyMode values that
 * ProxyStrategy is constructed with.
 */
namespace TaasWebServiceClient
{
    public enum ObrotroProduct
    {
        NetScaler = 0x00,
        XenDesktop,
        XenApp,
        XenServer,
        XenClient
    }

    public enum ProxyMode
    {
        Direct = 0x00,
        System,
        User
    }
}
