/*
 * Represents a terminal type marked obsolete that keeps the adapter-based behaviour of
 * RENBETIXTerminalAdapterDevice with two differences. It creates CTITCDeviceData as its device
 * data. It also accepts a card send only when the selection covers all cards; any narrower
 * selection is logged as unsupported and returns Error.
 */
using System;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using global::TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    /// <summary>
    /// Repäsentiert ein CTITC1 Gerät
    /// </summary>
    [Obsolete]
    public class CTITCDevice : RENBETIXTerminalAdapterDevice
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="logger"></param>
        /// <param name="sysenv"></param>
        public CTITCDevice(int deviceID, TSLogger logger, TSEnvironment sysenv) : base(deviceID, logger, sysenv)
        {

        }
        /// <summary>
        /// Static and declared new, so it hides rather than overrides. It is reached only by calls
        /// that name CTITCDevice; the base Init names RENBETIXTerminalAdapterDevice and so gets
        /// None.
        /// </summary>
        public static new TSUpdateEffectModes GetUpdateEffectMode()
        {
            return TSUpdateEffectModes.Validity;
        }
        /// <summary>
        /// Erzeugt die abgeleitete DeviceData
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="sysEnv"></param>
        /// <param name="deviceID"></param>
        /// <param name="terminalAdapter"></param>
        /// <param name="terminalProtocol"></param>
        /// <returns></returns>
        protected override TSDeviceData CreateDeviceData(TSLogger logger, TSEnvironment sysEnv, int deviceID, ITerminalAdapter terminalAdapter, TSTerminalProtocols terminalProtocol)
        {
            // Called from the base Init during the base constructor, so it runs before this
            // class's constructor body; terminalProtocol is not passed on.
            return new CTITCDeviceData(logger, sysEnv,deviceID,terminalAdapter);
        }
        /// <summary>
        /// Sendet Kartendaten an das Terminal, Parameter nicht verwenden
        /// </summary>
        public override TSSetToDeviceResult SendIDCardsFromDB(string whereIDCardsClausel)
        {
            if (Disposed == true) throw new Exception($"DeviceId '{DeviceID}' CTITCDevice-Objekt disposed. Methode nicht ausführbar.");
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            TSSetToDeviceResult result = TSSetToDeviceResult.Error;
            _Watch.Restart();

            if (string.IsNullOrWhiteSpace(whereIDCardsClausel))
                whereIDCardsClausel = "1=1";

            try
            {
                // Plain substring test. An empty clause (rewritten to 1=1 above) or one such as
                // 'A=2 OR 1=1' sends all cards. 'CardCode=5' is logged as unsupported and result
                // stays Error.
                if (whereIDCardsClausel.Contains("1=1"))
                {
                    result = _TerminalAdapter.SendBaseData(TSSetHardwareDefToDeviceActions.SendAllCards);
                }
                else
                {
                    // The log entry carries the milliseconds since the stopwatch restart above.
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Senden einzelner Ausweise nicht unterstützt.",
                        DeviceID,
                        ProtocolType, result.ToString(), _Watch.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendIDCards"),
                     $"Ausnahmefehler beim Senden der Ausweise. {ex}",
                    DeviceID,
                    ProtocolType);
            }
            return result;
        }
    }
}
