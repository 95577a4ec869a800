/*
 * Classifies an event type code as presence by a bitwise AND with the fixed mask from
 * GetPresences; zero or negative codes always return false.
 */
namespace RENBETIX.TService.BusinessLayer.Helper
{
    public static class PresenceHelper
    {
        public static bool IsPresence(int eventType)
        {
            if (eventType <= 0)
                return false;

            int presenceCodes = GetPresences();

            bool isPresenceType = (eventType & presenceCodes) > 0;

            return isPresenceType;
        }

        public static int GetPresences()
        {
            int codes = 63;

            return codes;
        }

    }
}
