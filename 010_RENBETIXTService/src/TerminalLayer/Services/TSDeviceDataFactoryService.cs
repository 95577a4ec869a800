/*
 * Turns a device id into the matching TSDeviceData object for that terminal. It loads the stored
 * terminal record through the environment's TerminalService. For every device type except CTIKFS,
 * it first asks the injected ITerminalAdapterFactoryService for an initialised adapter. It then
 * picks the device data class by DeviceType and hands it the shared logger, environment, id and,
 * where used, that adapter. Unknown types end in an exception instead of a null result.
 */
namespace RENBETIX.TService.TerminalLayer.Services
{
    using RENBETIX.TService.BusinessLayer.Interface;
    using RENBETIX.TService.BusinessLayer.Service;
    using RENBETIX.TService.TerminalLayer.Interfaces;
    using RENBETIX.TService.TerminalLayer.Models;
    using System;
    using global::TService;

    /// <summary>
    /// TSDeviceDataFactoryService
    /// </summary>
    public class TSDeviceDataFactoryService
    {
        /// <summary>
        /// Set once in the constructor and passed unchanged to every device data object Create
        /// builds; _SysEnv also supplies the terminal lookup.
        /// </summary>
        private readonly TSEnvironment _SysEnv;
        private readonly TSLogger _Logger;
        private readonly ITerminalAdapterFactoryService _TerminalAdapterFactoryService;

        /// <summary>
        /// .ctor
        /// </summary>
        public TSDeviceDataFactoryService(TSLogger logger, TSEnvironment sysenv, ITerminalAdapterFactoryService terminalAdapterFactoryService)
        {
            // All three dependencies are required, so a null argument fails here at construction
            // rather than later inside Create.
            this._Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this._SysEnv = sysenv ?? throw new ArgumentNullException(nameof(sysenv));
            this._TerminalAdapterFactoryService = terminalAdapterFactoryService ?? throw new ArgumentException(nameof(terminalAdapterFactoryService));
        }

        /// <summary>
        /// Erstellt Endgerät
        /// </summary>
        public TSDeviceData Create(int deviceId)
        {
            // The stored record is needed because every branch below is chosen from its
            // DeviceType, and the DataHub branch also reads its Protocol.
            TerminalModel terminalModel = this._SysEnv.TerminalService.Get(deviceId);
            if (terminalModel == null)
            {
                throw new NullReferenceException($"DeviceId '{deviceId}' terminalModel nicht initialisiert.");
            }

            TSDeviceData result;

            // CTIKFS is the one type built without an adapter, so the adapter factory is never
            // called for it.
            if (terminalModel.DeviceType == TSDeviceTypes.CTIKFS)
            {
                result = new CTIKFSDeviceData(
                    this._Logger,
                    this._SysEnv,
                    deviceId);
            }
            else
            {
                // The adapter is created before the type checks below.
                // TerminalAdapterFactoryService.Create rewrites a Timi3 DeviceType on this same
                // model to RENBETIXKaro, so a Timi3 terminal then reaches the Karo branch. Any
                // failure to build or initialise the adapter propagates out of Create.
                var terminalAdapter = this._TerminalAdapterFactoryService.Create(terminalModel);

                if (terminalModel.DeviceType == TSDeviceTypes.RENBETIXDataHub)
                {
                    result = new RENBETIXDataHubDeviceData(
                        this._Logger,
                        this._SysEnv,
                        deviceId,
                        terminalAdapter,
                        terminalModel.Protocol);
                }
                else if (terminalModel.DeviceType == TSDeviceTypes.CTITC)
                {
                    result = new CTITCDeviceData(
                        this._Logger,
                        this._SysEnv,
                        deviceId,
                        terminalAdapter);
                }
                else if (terminalModel.DeviceType == TSDeviceTypes.CTITC2)
                {
                    result = new CTITC2DeviceData(
                        this._Logger,
                        this._SysEnv,
                        deviceId,
                        terminalAdapter);
                }
                else if (terminalModel.DeviceType == TSDeviceTypes.CTIKFS2)
                {
                    result = new CTIKFS2DeviceData(
                        this._Logger,
                        this._SysEnv,
                        deviceId,
                        terminalAdapter);
                }
                else if (terminalModel.DeviceType == TSDeviceTypes.RENBETIXKaro || terminalModel.DeviceType == TSDeviceTypes.RENBETIXKaroTouch)
                {
                    // Karo and KaroTouch terminals, and Timi3 ones after the rewrite mentioned
                    // above, all share Timi3DeviceData.
                    result = new Timi3DeviceData(
                        this._Logger,
                        this._SysEnv,
                        deviceId,
                        terminalAdapter);
                }
                else if (terminalModel.DeviceType == TSDeviceTypes.RENBETIXMobileApp)
                {
                    result = new RENBETIXMobileAppDeviceData(
                        this._Logger,
                        this._SysEnv,
                        deviceId,
                        terminalAdapter);
                }
                else if (terminalModel.DeviceType == TSDeviceTypes.RENBETIXWebApp)
                {
                    result = new RENBETIXWebAppDeviceData(
                        this._Logger,
                        this._SysEnv,
                        deviceId,
                        terminalAdapter);
                }
                else
                {
                    // When the injected factory is TerminalAdapterFactoryService, this line is not
                    // reached. That factory throws for every type it has no branch for, and its
                    // branches cover exactly the types handled above.
                    throw new Exception("TSTerminal.DeviceType not supported");
                }
            }

            return result;
        }
    }
}
