/*
 * Contract that loads a device's time-recording profile for a mandant and schema versions,
 * optionally signed, and compares two serialized profile buffers.
 */
using System;
using CTPTO = RENBETIX.Extensions.ZEProfil.Abstracts.ProjektPause.Profil;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IZeiterfassungsprofilService
    {
        ZeiterfassungsprofilTSModel Get(int deviceId, string mandantToken, Version zeProfilSchemaVersion, Version mitarbeiterProfilSchemaVersion, bool isEnabledSignZEProfil);
        bool EqualsZEProfile(byte[] newZEProfilBuffer, byte[] lastZEProfilBuffer, bool isSignedBuffer);
    }
}
