using System;
using RENBETIX.Extensions.ClientCore;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.Licence;
using RENBETIX.TService.TerminalLayer.Models;
using TService;

namespace RENBETIX.TService.TerminalLayer.Interface
{
    /// <summary>
    /// base c# class with TService compatible, physical terminal class method
    /// description, called by stub implementaions as a base class
    /// default interface for all type of terminals
    /// provides method for all possible actions
    /// </summary>
    public interface ITerminalAdapter
    {
        /// <summary>
        /// work on basic stuff before terminal handling starts.
        /// </summary>
        void Init();

        /// <summary>
        /// cancel all operations, close open resources 
        /// terminal object will not used anymore.
        /// </summary>
        void DeInit();

        /// <summary>
        /// Prepare the connection to a terminal, depending the concrete implementation.
        /// </summary>
        bool Connect();

        /// <summary>
        /// Disconnect from the terminal.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Create subsets for operation SetHardwareToDevice.
        /// </summary>
        /// <param name="toDeviceActions">needed data for the operation.</param>
        /// <param name="priority">The order in which the subsets will be executed.</param>
        TSSubSet[] CreateSubSetsSetHardwareDefToDevice(TSSetHardwareDefToDeviceActions toDeviceActions, int priority);

        /// <summary>
        /// Create subsets for operation SetHardwareToDevice.
        /// </summary>
        /// <param name="toDeviceAction">needed data for the operation.</param>
        /// <param name="priority">The order in which the subsets will be executed.</param>
        TSSubSet[] CreateSubSetsSetIdCardsToDevice(TSSetIDCardToDeviceModes toDeviceAction, int priority);

        /// <summary>
        /// Creates the subsets for the operation GetOpModeFromDevice.
        /// </summary>
        /// <param name="fromDeviceActions">Set of actions.</param>
        /// <param name="priority">The order in which the subsets will be executed.</param>
        TSSubSet[] CreateSubSetsGetOpModeFromDevice(TSGetOPModeFromDeviceActions fromDeviceActions, int priority);

        /// <summary>
        /// Creates the subsets for the operation GetTEFromDevice.
        /// </summary>
        /// <param name="fromDeviceActions">Set of actions.</param>
        /// <param name="priority">The order in which the subsets will be executed.</param>
        TSSubSet[] CreateSubSetsGetTEFromDevice(TSGetTEFromDeviceActions fromDeviceActions, int priority);

        /// <summary>
        /// Creates a sub set for operation ParseTE.
        /// </summary>
        /// <param name="priority">The order in which the subset will be executed.</param>
        /// <returns>Returns the created subsets.</returns>
        TSSubSet[] CreateSubSetsParseTE(int priority);

        /// <summary>
        /// Just sends a TS_RESET command.
        /// </summary>
        TSSetToDeviceResult SendReset();

        /// <summary>
        /// Sends the current TService time to the terminal.
        /// </summary>
        TSSetToDeviceResult SendTime();

        /// <summary>
        /// Receive the device time. Invoke of the device driver uses a DateTime with offset value.
        /// </summary>
        /// <returns>Device time.</returns>
        System.DateTime ReceiveTime();

        /// <summary>
        /// Sends parameter data to the terminal, like holidays, operation data, profiles, etc.
        /// </summary>
        /// <param name="toDeviceActions">Which actions shold be excecuted.</param>
        TSSetToDeviceResult SendBaseData(TSSetHardwareDefToDeviceActions toDeviceActions);

        /// <summary>
        /// Receives the base hardware data from a device.
        /// </summary>
        /// <returns>
        /// Returns the count of subset paramater names where write to the database.
        /// If null returns zero.
        /// </returns>
        int ReceiveBaseData();

        /// <summary>
        /// Sends an id card to terminal.
        /// </summary>
        /// <param name="idCardModel">The <see cref="IdCardModel"/> to send.</param>
        TSSetToDeviceResult SendIdCard(IdCardModel idCardModel);

        /// <summary>
        /// Receives id cards via TSReceiveIdCards in a loop.
        /// </summary>
        /// <returns>Returns the count of written id cards.</returns>
        int ReceiveIdCards();

        /// <summary>
        /// <para>
        /// Receives the command TSgetIDCardCount from a device.
        /// </para>
        /// <para>
        /// If the return value is less then zero then or means the id card count is not readed,
        /// all id cards will be beeing received from the devices with the command TSgetIDCard from the device.
        /// </para>
        /// </summary>
        /// <returns>Returns the count of id cards.</returns>
        int ReceiveIdCardCount();

        /// <summary>
        /// <para>
        /// Receives time registration terminal data, always relevant to the data type 'TerminalEvent'
        /// </para>
        /// <para>
        /// If TSDeviceData.ParaGetTECount returns true then it try to call TSgetTEcount to get the count of available terminal events.
        /// </para>
        /// <para>
        /// Calls TSgetTE from then device in a loop until all events are received and returns to the service application.
        /// </para>
        /// </summary>
        TSGetTEResult ReceiveTerminalEvents(bool forceAll = false);

        /// <summary>
        /// Gets the count of available terminalevents from device.
        /// </summary>
        /// <returns>Returns the count. If an error appeared, ACTERMINALWARMUSER.ErrorCode is set and -1 is returned.</returns>
        int ReceiveTerminalEventCount();

        /// <summary>
        /// Check the terminal licence.
        /// </summary>
        bool CheckTerminalLicence(TSLicence licence);

        /// <summary>
        /// Parses all events, which are still not been parsed and stored in the database after receiving.
        /// </summary>
        void TerminalEventsParse();

        /// <summary>
        /// Deletes all TerminalEvents with state 'NotIncludeLicence'.
        /// </summary>
        void TerminalEventsNoLicenceDelete();

        /// <summary>
        /// Senail number of the device.
        /// </summary>
        string ReceiveSerialNumber();

        /// <summary>
        /// Firmware version of the device.
        /// </summary>
        string ReceiveFirmwareVersion();

        /// <summary>
        /// Type of the controller, where the application is running on.
        /// </summary>
        string ReceiveControllerType();

        /// <summary>
        /// Updates the TERMINALSTATE-table.
        /// </summary>
        /// <param name="deviceResult">Result for updating.</param>
        /// <param name="lastErrorMsg">Result of TService application before.</param>
        void UpdateTerminalState(TSSetToDeviceResult deviceResult, string lastErrorMsg);

        /// <summary>
        /// Updates the TERMINALSTATE-table.
        /// </summary>
        /// <param name="deviceResult">Result for updating.</param>
        /// <param name="lastErrorMsg">Result of TService application before.</param>
        void UpdateTerminalState(TSGetTEResult deviceResult, string lastErrorMsg);

        /// <summary>
        /// Receives terminal infos like host and other information.
        /// </summary>
        bool ReceiveTerminalInfo();

        /// <summary>
        /// IPv4 address of the device.
        /// </summary>
        string ReceiveHost();
    }
}
