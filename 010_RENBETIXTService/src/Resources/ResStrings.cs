// Strongly typed access to ResStrings.resx (display names of the booking actions of the time-recording profile).
using System.Resources;

namespace RENBETIX.TService.Resources
{
    /// <summary>
    /// Each property looks up its string by key on every access, through the ResourceManager for
    /// the current UI culture, so a localized resx supplies other texts; GetString returns null for
    /// a key the resources lack.
    /// </summary>
    internal static class ResStrings
    {
        /// <summary>
        /// The base name must match the embedded resource name of ResStrings.resx in this assembly,
        /// or every lookup throws MissingManifestResourceException.
        /// </summary>
        internal static readonly ResourceManager ResourceManager = new ResourceManager("RENBETIX.TService.Resources.ResStrings", typeof(ResStrings).Assembly);

        internal static string sZEBuchungAktionAnzeigeName_Kommen => ResourceManager.GetString("sZEBuchungAktionAnzeigeName_Kommen");
        internal static string sZEBuchungAktionAnzeigeName_Gehen => ResourceManager.GetString("sZEBuchungAktionAnzeigeName_Gehen");
        internal static string sZEBuchungAktionAnzeigeName_Dienstgang => ResourceManager.GetString("sZEBuchungAktionAnzeigeName_Dienstgang");
        internal static string sZEBuchungAktionAnzeigeName_Beginn => ResourceManager.GetString("sZEBuchungAktionAnzeigeName_Beginn");
        internal static string sZEBuchungAktionAnzeigeName_Ende => ResourceManager.GetString("sZEBuchungAktionAnzeigeName_Ende");
    }
}
