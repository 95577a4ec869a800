using RENBETIX.Extensions.BerechtigungsProfil.Abstracts.Profil;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IBerechtigungsprofilService
    {
        /// <summary>
        /// Holt das Berechtigungsprofil für ein Terminal.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        /// <param name="schemaVersion">Schemaversion des Profils</param>
        /// <param name="publicRsaKey">Öffentlicher RSA-Schlüssel</param>
        BerechtigungsprofilModel GetBerechtigungsprofil(int deviceId, string schemaVersion, string publicRsaKey = null);

        /// <summary>
        /// Holt das Berechtigungsprofil zu einem vorhandenen Profil.
        /// </summary>
        /// <param name="berechtigungsprofil">Berechtigungsprofil</param>
        /// <param name="publicRsaKey">Öffentlicher RSA-Schlüssel</param>
        BerechtigungsprofilModel GetBerechtigungsprofil(Berechtigungsprofil berechtigungsprofil, string publicRsaKey = null);

        /// <summary>
        /// Erstellt das Berechtigungsprofil für ein Terminal.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        /// <param name="schemaVersion">Schemaversion des Profils</param>
        Berechtigungsprofil CreateBerechtigungsprofil(int deviceId, string schemaVersion);

        /// <summary>
        /// Führt die Berechtigungsprofile zweier Terminals zusammen.
        /// </summary>
        BerechtigungsprofilModel MergeBerechtigungsprofile(int srcDeviceId, int addDeviceId, string addRegionName, string schemaVersion);

        /// <summary>
        /// Vergleicht zwei Berechtigungsprofile.
        /// </summary>
        bool EqualsBerechtigungsprofile(byte[] newBerechtigungsprofilBuffer, byte[] lastlastBerechtigungsprofilBuffer);
    }
}
