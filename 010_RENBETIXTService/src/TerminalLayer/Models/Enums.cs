namespace RENBETIX.TService.TerminalLayer.Models
{
    /// <summary>
    /// Gets the result of the get operation from device to the TService.
    /// </summary>
    public enum TSGetTEResult
    {
        Error = -1,
        Ok,
        /// <summary>
        /// Requested refdata not available in device.
        /// </summary>
        Eof,
        /// <summary>GetTE2DB stopped with events left in the device (time limit, unlicensed terminal): its Ok.</summary>
        NotEOF = Ok,
    }

    /// <summary>
    /// <para>
    /// Kind of a Terminalventtyp. This is to differ telegram events concerning the same person/ID card, but report an entering and an exiting event.
    /// </para>
    /// <para>
    /// In Infosys the information of "Begehung" to 'A' refers to TSTeletype.CardWithCardCode and to 'B' it refers refers to TSTeletype.CardWithPin.
    /// </para>
    /// </summary>
    public enum Teletype
    {
        /// <summary>
        /// default value in TERMINALEVENT.Evtyp, if no value was set but IdCard detemined.
        /// </summary>
        Unknown,
        /// <summary>
        /// This kind of telegram event refers to Evtyp 'A' (means 'entre' ) or 'a' (means 'exit') in TERMINALEVENT.
        /// </summary>
        CardWithCardcode,
        /// <summary>
        /// This kind of telegram event refers to Evtyp 'B' (means 'entre' ) or 'b' (means 'exit') in TERMINALEVENT.
        /// </summary>
        CardWithPin,
    }

    public enum TSSetToDeviceResult
    {
        Error = -1,
        Ok,
        Fail = -2,
        ExceptionError = -3,
    }

    public enum TSUpdateParaStringProcessingMode
    {
        Update,
        Delete
    }

    public enum PreSetToDeviceActions
    {
        None = 0,
        DeleteFileCmd = 1,
    }
}
