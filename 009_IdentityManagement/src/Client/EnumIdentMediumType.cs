/*
 * Lists the kinds of identification medium, each pinned to an explicit integer value.
 */
namespace IdentityManagement.Client
{
    public enum EnumIdentMediumType
    {
        Transponder = 0,
        Nutzer = 1,
        PinVerifikation = 2,
        PinIdentifikation = 3,
        Finger = 4,
    }
}
