/*
 * Lists the kinds of message, each pinned to an explicit integer value.
 */
namespace IdentityManagement.Client
{
    public enum EnumMessageType
    {
        Message = 0,
        AccountInfo = 1,
        TService = 2,
    }
}
