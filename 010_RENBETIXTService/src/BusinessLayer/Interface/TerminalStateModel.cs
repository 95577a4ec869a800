/*
 * Holds one terminal's status as plain get/set properties over private backing fields, with no
 * logic of its own. Nothing is computed, checked or synchronized here, so whatever code updates
 * the counts, times and messages must keep them consistent. Until a caller sets them, counts are
 * zero, the quality value is 100, every timestamp holds one fixed parsed date, and strings are
 * empty, except firmware and controller type, which start as null.
 */
using System;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    /// <summary>
    /// Model für einen Terminalstatus
    /// </summary>
    public class TerminalStateModel
    {
        /// <summary>
        /// Host von Terminal
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Starts at zero, so a model whose number was never assigned reads as device 0.
        /// </summary>
        private int _DeviceId = 0;
        // --- ConnState ---

        private long _ConnStates = 0;
        /// <summary>
        /// Counts and timestamps are independent fields, and setting one never updates another, so
        /// a caller recording a test result must bump the counter and set the matching time itself.
        /// </summary>
        private long _ConnTests = 0;
        /// <summary>
        /// Every timestamp field is initialized by parsing the same fixed string, so an untouched
        /// field compares equal to all other untouched timestamps and can be recognized by
        /// comparing against that value.
        /// </summary>
        private DateTime _ConnLastOk = DateTime.Parse("01.01.2000");
        private DateTime _ConnLastErr = DateTime.Parse("01.01.2000");
        private long _ConnQoSPercent = 100;
        /// <summary>
        /// Starts as an empty string rather than null, so readers can use it without a null check
        /// until someone assigns null explicitly.
        /// </summary>
        private string _LastErrorMessage = string.Empty;

        ~TerminalStateModel()
        {
        }

        /// <summary>
        /// Liefert / setzt die Anzahl der ausgeführten HW-Manager-Ops.
        /// </summary>
        public long ConnStates { get => _ConnStates; set => _ConnStates = value; }

        /// <summary>
        /// Liefert / setzt die Anzahl der ausgeführten HW-Manager-Tests.
        /// </summary>
        public long ConnTests { get => _ConnTests; set => _ConnTests = value; }

        /// <summary>
        /// The class enforces no range here: it starts at 100 and then holds whatever value is
        /// assigned, including values below 0 or above 100.
        /// </summary>
        public long ConnQoSPercent { get => _ConnQoSPercent; set => _ConnQoSPercent = value; }

        /// <summary>
        /// Liefert / setzt den Zeitpunkt des letzten korrekt ausgeführten Tests.
        /// </summary>
        public DateTime ConnLastOk { get => _ConnLastOk; set => _ConnLastOk = value; }

        /// <summary>
        /// Liefert / setzt den Zeitpunkt des letzten fehlerhaft ausgeführten Tests.
        /// </summary>
        public DateTime ConnLastErr { get => _ConnLastErr; set => _ConnLastErr = value; }

        /// <summary>
        /// Liefert / setzt die Nachricht des letzten Fehlers.
        /// </summary>
        public string LastErrorMessage { get => _LastErrorMessage; set => _LastErrorMessage = value; }


        /// <summary>
        /// Defaults to false, so a terminal whose licence was never queried reads as unlicensed.
        /// </summary>
        private bool _IsLicensed = false;
        /// <summary>
        /// Terminal ist lizensiert
        /// </summary>
        public bool IsLicensed { get => _IsLicensed; set => _IsLicensed = value; }


        /// <summary>
        /// Starts empty rather than null, unlike FirmwareVersion and ControllerType below.
        /// </summary>
        private string _SerialNumber = String.Empty;
        /// <summary>
        /// Seriennummer des Terminals
        /// </summary>
        public string SerialNumber { get => _SerialNumber; set => _SerialNumber = value; }


        /// <summary>
        /// Backing field for TEGetLastCompleteOk, whose property is declared further down, after
        /// DeviceId.
        /// </summary>
        private DateTime _TEGetLastCompleteOk = DateTime.Parse("01.01.2000");
        private DateTime _LastGetOpModeOk = DateTime.Parse("01.01.2000");

        /// <summary>
        /// Liefert / setzt den Zeitpunkt der letztem erfolgreichen Abfrage der Betriebsart.
        /// </summary>
        public DateTime LastGetOpModeOk { get => _LastGetOpModeOk; set => _LastGetOpModeOk = value; }

        private DateTime _HWDefLastCompleteOk = DateTime.Parse("01.01.2000");

        /// <summary>
        /// Liefert / setzt den Zeitpunkt der letztem erfolgreichen Abfrage der Hardwaredefinitionen.
        /// </summary>
        public DateTime HWDefLastCompleteOk { get => _HWDefLastCompleteOk; set => _HWDefLastCompleteOk = value; }

        /// <summary>
        /// Liefert / setzt die Terminal-DeviceId
        /// </summary>
        public int DeviceId { get => _DeviceId; set => _DeviceId = value; }


        /// <summary>
        /// Liefert / setzt den Zeitpunkt der letztem erfolgreichen Abfrage der Terminalevents.
        /// </summary>
        public DateTime TEGetLastCompleteOk { get => _TEGetLastCompleteOk; set => _TEGetLastCompleteOk = value; }

        private DateTime _SetTimeLastCompleteOk = DateTime.Parse("01.01.2000");

        /// <summary>
        /// Liefert / setzt den Zeitpunkt der letztem erfolgreichen Funktion.
        /// </summary>
        public DateTime SetTimeLastCompleteOk { get => _SetTimeLastCompleteOk; set => _SetTimeLastCompleteOk = value; }

        private DateTime _ResetLastCompleteOk = DateTime.Parse("01.01.2000");

        /// <summary>
        /// Liefert / setzt den Zeitpunkt der letztem erfolgreichen Funktion.
        /// </summary>
        public DateTime ResetLastCompleteOk { get => _ResetLastCompleteOk; set => _ResetLastCompleteOk = value; }

        private DateTime _SyncLastOk = DateTime.Parse("01.01.2000");

        /// <summary>
        /// Liefert / setzt den Zeitpunkt der letztem erfolgreichen Synchronisation.
        /// </summary>
        public DateTime SyncLastOk { get => _SyncLastOk; set => _SyncLastOk = value; }

        private DateTime _LastTermBoot = DateTime.Parse("01.01.2000");

        /// <summary>
        /// Liefert / setzt den Zeitpunkt des letztem Terminalboot.
        /// </summary>
        public DateTime LastTermBoot { get => _LastTermBoot; set => _LastTermBoot = value; }

        private DateTime _LastRamInit = DateTime.Parse("01.01.2000");

        /// <summary>
        /// Liefert / setzt den Zeitpunkt der letztem RAM Initialisierung.
        /// </summary>
        public DateTime LastRamInit { get => _LastRamInit; set => _LastRamInit = value; }
        /// <summary>
        /// Both counts start at zero and accept any int, including negative values, because the
        /// setters store values unchanged.
        /// </summary>
        private int _IdCardCount = 0;
        public int IdCardCount { get => _IdCardCount; set => _IdCardCount = value; }

        private int _TerminalEventCount = 0;
        public int TerminalEventCount { get => _TerminalEventCount; set => _TerminalEventCount = value; }

        /// <summary>
        /// Has no initializer, so this and ControllerType are null until assigned, and readers must
        /// handle null here.
        /// </summary>
        private string _FirmwareVersion;
        public string FirmwareVersion { get => _FirmwareVersion; set => _FirmwareVersion = value; }

        private string _ControllerType;
        public string ControllerType { get => _ControllerType; set => _ControllerType = value; }
    }
}
