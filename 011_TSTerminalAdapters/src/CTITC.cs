// TC1 access reader (obsolete device): the TService talks to it directly over TCP at the row's
// IPAddress ("host[:port]", port 10001 if none), one UTF-8 text line per request and answer:
//   INFO             -> "SerialNumber=..;FirmwareVersion=..;ControllerType=..;Host=..;TECount=n;IDCardCount=n;Time=<ISO 8601>;"
//   TIME <ISO 8601>  -> OK          RESET -> OK
//   PROFILE <base64> -> OK          (signed access-profile document; its persons are the cards)
//   EVENTS           -> one line "<id>;<booking as BuchungModel JSON>" per stored booking, then "."
//   ACK <id>         -> OK          (the reader deletes its bookings up to that id)
// Any other answer ("ERR <text>") is a failure.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.Configuration;
using RENBETIX.TService.Licence;
using RENBETIX.TService.TerminalLayer.Models;
using Newtonsoft.Json;
using TService;

namespace TS.TerminalAdapters.TerminalAdapters
{
    /// <summary>
    /// Each request opens or reuses one TCP connection and exchanges text lines; results are
    /// reported through the base class's terminal state, log and booking storage.
    /// </summary>
    public class CTITC : TerminalAdapterBase
    {
        public const int DefaultPort = 10001;
        /// <summary>
        /// Used for the connect wait and for every socket send and receive.
        /// </summary>
        private const int TimeoutMilliseconds = 10000;

        private readonly IEntranceService _EntranceService;
        private readonly IBerechtigungsprofilService _BerechtigungsprofilService;

        private TcpClient _TcpClient;
        private StreamReader _Reader;
        private StreamWriter _Writer;
        /// <summary>
        /// Stays DateTime.MinValue until an INFO answer holds a parseable Time.
        /// </summary>
        private DateTime _DeviceTime = DateTime.MinValue;

        public CTITC(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IEntranceService entranceService, IBerechtigungsprofilService berechtigungsprofilService)
            : base(idCardService, terminalService, terminalEventService, terminalModel)
        {
            _EntranceService = entranceService ?? throw new ArgumentNullException(nameof(entranceService));
            _BerechtigungsprofilService = berechtigungsprofilService ?? throw new ArgumentNullException(nameof(berechtigungsprofilService));
        }

        /// <summary>
        /// Licences for this reader are checked against the TCX protocol.
        /// </summary>
        protected override TSTerminalProtocols LicenceProtocol => TSTerminalProtocols.TCX;

        #region link

        public override bool Connect()
        {
            // Any earlier connection is closed first, so Connect always starts from a fresh
            // socket.
            Disconnect();
            string address = (_TerminalModel.IPAddress ?? "").Trim();
            if (address.Length == 0)
            {
                Log(TSLogCategories.Error, "Keine IP-Adresse für das Terminal.");
                return false;
            }
            int colon = address.LastIndexOf(':');
            string host = colon > 0 ? address.Substring(0, colon) : address;
            int port = colon > 0 && int.TryParse(address.Substring(colon + 1), out var p) ? p : DefaultPort;
            try
            {
                var client = new TcpClient { ReceiveTimeout = TimeoutMilliseconds, SendTimeout = TimeoutMilliseconds };
                // The connect is bounded by the timeout; a refused connection surfaces as an
                // exception from Wait and goes to the catch below.
                if (!client.ConnectAsync(host, port).Wait(TimeoutMilliseconds))
                {
                    client.Close();
                    throw new TimeoutException($"{host}:{port} antwortet nicht.");
                }
                _TcpClient = client;
                var stream = client.GetStream();
                // UTF8Encoding(false) writes no byte-order mark, so the first request starts
                // directly with the command text.
                _Reader = new StreamReader(stream, new UTF8Encoding(false));
                // "\n" ends every request line, and AutoFlush sends each line immediately instead
                // of buffering it.
                _Writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                return true;
            }
            catch (Exception ex)
            {
                Log(TSLogCategories.Error, $"Verbindung zu '{address}' fehlgeschlagen: {ex.Message}");
                UpdateTerminalState(TSSetToDeviceResult.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// All three may already be null, so this can be called when nothing is open. Disposing the
        /// reader closes the shared network stream.
        /// </summary>
        public override void Disconnect()
        {
            _Reader?.Dispose();
            _Writer?.Dispose();
            _TcpClient?.Close();
            _TcpClient = null;
            _Reader = null;
            _Writer = null;
        }

        /// <summary>
        /// Exactly one line out and one line in. A read that outlasts the receive timeout throws,
        /// and a null line means the reader closed the connection.
        /// </summary>
        private string Request(string line)
        {
            if (_Writer == null) throw new InvalidOperationException($"DeviceId '{DeviceId}': keine Verbindung zum Terminal.");
            _Writer.WriteLine(line);
            return _Reader.ReadLine() ?? throw new IOException("Verbindung vom Terminal geschlossen.");
        }

        /// <summary>
        /// Only the exact answer "OK" counts as success. The log names just the command word, e.g.
        /// "PROFILE" instead of the whole base64 document.
        /// </summary>
        private TSSetToDeviceResult Command(string line)
        {
            try
            {
                string answer = Request(line);
                if (answer == "OK") return TSSetToDeviceResult.Ok;
                Log(TSLogCategories.Error, $"'{line.Split(' ')[0]}': {answer}");
            }
            catch (Exception ex)
            {
                Log(TSLogCategories.Exception, $"'{line.Split(' ')[0]}': {ex.Message}");
            }
            return TSSetToDeviceResult.Error;
        }

        #endregion

        #region base data / cards

        public override TSSetToDeviceResult SendTime() => Command("TIME " + DateTimeOffset.Now.ToString("o"));

        public override TSSetToDeviceResult SendReset() => Command("RESET");

        /// <summary>The reader holds no base data besides its access profile.</summary>
        protected override TSSetToDeviceResult SendHardwareDefinition() => SendProfil();

        /// <summary>
        /// The card count and the sent marks are updated only after the reader accepted the
        /// profile.
        /// </summary>
        protected override TSSetToDeviceResult SendAllIdCards()
        {
            var result = SendProfil();
            if (result == TSSetToDeviceResult.Ok)
            {
                var idCards = GetValidIdCards();
                _IdCardCount = idCards.Length;
                MarkIdCardsSent(idCards);
            }
            return result;
        }

        private TSSetToDeviceResult SendProfil()
        {
            // The schema version configured for this serial number is used, otherwise the default.
            var version = TerminalSettings.GetBerechtigungsprofilSchemaVersion(_SerialNumber) ?? ProfilTerminalAdapterBase.DefaultSchemaVersion;
            var profil = _BerechtigungsprofilService.GetBerechtigungsprofil(DeviceId, version);
            if (profil?.DokumentBuffer == null)
            {
                Log(TSLogCategories.Error, "Kein Berechtigungsprofil für das Terminal erstellt.");
                return TSSetToDeviceResult.Error;
            }
            return Command("PROFILE " + Convert.ToBase64String(profil.DokumentBuffer));
        }

        #endregion

        #region events / info

        public override TSGetTEResult ReceiveTerminalEvents(bool forceAll = false)
        {
            try
            {
                string line = Request("EVENTS");
                var received = new List<(string id, string json)>();
                // Request already returned the first line, and reading stops at the "." line. A
                // line without an id before ';' aborts the whole fetch, before anything is stored
                // or acknowledged.
                for (; line != "."; line = _Reader.ReadLine() ?? throw new IOException("Verbindung vom Terminal geschlossen."))
                {
                    int sep = line.IndexOf(';');
                    if (sep <= 0) throw new InvalidDataException($"Ungültige Ereigniszeile '{line}'.");
                    received.Add((line.Substring(0, sep), line.Substring(sep + 1)));
                }

                int stored = 0;
                foreach (var (id, json) in received)
                {
                    var buchung = JsonConvert.DeserializeObject<BuchungModel>(json);
                    // Each booking gets a key from device type, serial number and reader id, e.g.
                    // "<type>/<serial>/17". A line whose JSON yields null is skipped but still
                    // acknowledged below.
                    if (buchung != null && StoreReceivedBooking($"{_TerminalModel.DeviceType}/{_SerialNumber}/{id}", buchung, json, DateTimeOffset.Now))
                        stored++;
                }
                // The ACK carries the last id, so the reader deletes every booking received in
                // this fetch.
                if (received.Count > 0 && Command("ACK " + received.Last().id) != TSSetToDeviceResult.Ok)
                    Log(TSLogCategories.Error, "Ereignisse nicht quittiert; sie werden beim nächsten Abruf übersprungen.");
                AfterBookingsStored(stored);
                // Eof means the reader had no bookings; Ok means at least one line arrived, even
                // if none was stored.
                var result = received.Count > 0 ? TSGetTEResult.Ok : TSGetTEResult.Eof;
                UpdateTerminalState(result, null);
                return result;
            }
            catch (Exception ex)
            {
                Log(TSLogCategories.Exception, $"ReceiveTerminalEvents: {ex}");
                UpdateTerminalState(TSGetTEResult.Error, ex.Message);
                return TSGetTEResult.Error;
            }
        }

        protected override void ApplyBooking(TerminalEventModel te, BuchungModel buchung)
        {
            base.ApplyBooking(te, buchung);
            // The base booking fields are applied first, then the entrance data.
            ApplyEntrance(_EntranceService, te, buchung);
        }

        /// <summary>A serial-number licence counts only for the serial number the reader reports, not the one in its row.</summary>
        public override bool CheckTerminalLicence(TSLicence licence)
        {
            string rowSerialNumber = _SerialNumber;
            // Clearing the row's serial number lets only a number reported by INFO reach the base
            // check; if connecting or INFO fails, the check runs with null.
            _SerialNumber = null;
            if (Connect()) { ReceiveTerminalInfo(); Disconnect(); }
            bool licensed = base.CheckTerminalLicence(licence);
            // After the check, a reported serial number is kept, otherwise the row's is restored.
            _SerialNumber = _SerialNumber ?? rowSerialNumber;
            return licensed;
        }

        public override bool ReceiveTerminalInfo()
        {
            try
            {
                string info = Request("INFO");
                if (info.StartsWith("ERR", StringComparison.Ordinal)) throw new InvalidDataException(info);
                // A missing or blank SerialNumber keeps the current one, while the other text
                // fields become null.
                _SerialNumber = NonEmpty(TSEnvironment.GetKeyValue("SerialNumber", info)) ?? _SerialNumber;
                _FirmwareVersion = NonEmpty(TSEnvironment.GetKeyValue("FirmwareVersion", info));
                _ControllerType = NonEmpty(TSEnvironment.GetKeyValue("ControllerType", info));
                _Host = NonEmpty(TSEnvironment.GetKeyValue("Host", info));
                // Counts that do not parse leave the previous values unchanged.
                if (int.TryParse(TSEnvironment.GetKeyValue("TECount", info), out var te)) _TerminalEventCount = te;
                if (int.TryParse(TSEnvironment.GetKeyValue("IDCardCount", info), out var cards)) _IdCardCount = cards;
                // The offset in the ISO time is converted to the local clock of the service.
                if (DateTimeOffset.TryParse(TSEnvironment.GetKeyValue("Time", info), out var time)) _DeviceTime = time.LocalDateTime;
                UpdateTerminalState(TSSetToDeviceResult.Ok, null);
                return true;
            }
            catch (Exception ex)
            {
                Log(TSLogCategories.Exception, $"ReceiveTerminalInfo: {ex.Message}");
                UpdateTerminalState(TSSetToDeviceResult.Error, ex.Message);
                return false;
            }
        }

        public override DateTime ReceiveTime()
        {
            // If INFO fails, the previous device time is returned, or DateTime.MinValue if none
            // was ever read.
            ReceiveTerminalInfo();
            return _DeviceTime;
        }

        /// <summary>
        /// Blank or whitespace-only values become null; all others are trimmed.
        /// </summary>
        private static string NonEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        #endregion
    }
}
