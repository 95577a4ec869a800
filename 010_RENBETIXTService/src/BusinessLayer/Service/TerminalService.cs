/*
 * Turns persistence-layer terminal rows into business models and back, and keeps per-terminal
 * connection state. Reads go through a repository and then AutoMapper, and each terminal model
 * also gets its sub-hardware (doors and card readers) through a second repository call. Terminal
 * state rows store four values in an OpMode parameter string: controller type, firmware version,
 * event count and ID card count. Two static helpers unpack and repack them, and every state read
 * or write passes through them. Connection history is kept as two bit registers that shift by one
 * bit per device call, and a weighted quality percentage is derived from them. DataHub send
 * timestamps are stored per device and per DataHub URI string.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;
using RENBETIX.TService.TerminalLayer.Models;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using System.Data.Common;

namespace RENBETIX.TService.BusinessLayer.Service
{
    /// <summary>
    /// Stellt die Funktionen des Bereiches 'Terminal' in der Businesslogic bereit.
    /// </summary>
    public class TerminalService : ITerminalService
    {
        #region Fields
        /// <summary>
        /// Repository 'Terminal'.
        /// </summary>
        private readonly ITerminalRepository _TerminalRepository;

        /// <summary>
        /// Repository 'TerminalState'.
        /// </summary>
        private readonly ITerminalStateRepository _TerminalStatesRepository;

        /// <summary>
        /// Repository 'TerminalStateDataHubs'.
        /// </summary>
        private readonly ITerminalStateDataHubsRepository _TerminalStateDataHubsRepository;
        /// <summary>
        /// Converts between repository entries and business models in both directions; every read
        /// and write path in this class maps through it.
        /// </summary>
        private readonly IMapper _Mapper;
        /// <summary>
        /// Supplies the DataHub authentication secret used by
        /// CreateDataHubTSTerminalAuthentication.
        /// </summary>
        private readonly IAuthenticationService _AuthenticationTSService;
        /// <summary>
        /// Fixed mandant token written into every DataHub authentication model this class builds.
        /// </summary>
        private readonly string _DataHubTSMandantToken = "DefaultMandantToken";

        #endregion

        #region Konstruktor
        /// <summary>
        /// Initialisiert eine neue Instanz von <see cref="TerminalService"/>.
        /// </summary>
        /// <param name="mapper">AutoMapper Instanz.</param>
        /// <param name="terminalRepository">Repository 'Terminal'.</param>
        public TerminalService(IMapper mapper, ITerminalRepository terminalRepository, ITerminalStateRepository terminalStatesRepository, ITerminalStateDataHubsRepository tsDataHubsRepository, IAuthenticationService authenticationTSService)
        {
            // Null-Prüfung ungedingt erforderlich wenn der Aufruf nicht aus Unity kommt.
            _Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _TerminalRepository = terminalRepository ?? throw new ArgumentNullException(nameof(terminalRepository));
            _TerminalStatesRepository = terminalStatesRepository ?? throw new ArgumentNullException(nameof(terminalStatesRepository));
            _TerminalStateDataHubsRepository = tsDataHubsRepository ?? throw new ArgumentNullException(nameof(tsDataHubsRepository));
            _AuthenticationTSService = authenticationTSService ?? throw new ArgumentNullException(nameof(authenticationTSService));

        }
        #endregion

        #region Methods
        #region public

        #region TerminalModel

        /// <summary>
        /// Liefert ein TerminalModel zurück.
        /// </summary>
        /// <param name="deviceId">DeviceId des Terminals.</param>
        /// <returns></returns>
        public TerminalModel Get(int deviceId)
        {
            // A missing terminal arrives here as a null entry, and the helper then returns null
            // instead of throwing.
            TerminalEntry terminalEntry = _TerminalRepository.Get(deviceId);
            TerminalModel terminalModel = CreateTerminalModelFromTerminalEntry(terminalEntry);

            // Unknown ids are only logged; the caller receives null and must check for it.
            if (terminalModel == null)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sError"), "Terminal nicht gefunden.", deviceId);
            }

            return terminalModel;
        }

        /// <summary>
        /// Liefert ein TerminalModel zurück.
        /// </summary>
        /// <param name="deviceId">DeviceId des Terminals.</param>
        /// <returns></returns>
        public TerminalModel GetActual(int deviceId)
        {
            // Same lookup as Get, but disabled terminals are also filtered out below.
            TerminalEntry terminalEntry = _TerminalRepository.Get(deviceId);
            TerminalModel terminalModel = CreateTerminalModelFromTerminalEntry(terminalEntry);

            if (terminalModel == null)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sError"), "Terminal nicht gefunden.", deviceId);
                return null;
            }
            else if (terminalModel.Disabled == true)
            {
                // A disabled terminal is logged as a message rather than an error and is treated
                // like a missing one, so the caller gets null in both cases.
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sBusinessLayer"), "Terminal inaktiv", deviceId);
                return null;
            }

            return terminalModel;
        }

        /// <summary>
        /// Liefert alle Terminals.
        /// </summary>
        /// <returns></returns>
        public TerminalModel[] GetAll()
        {
            List<TerminalModel> listOfTerminalModels = new List<TerminalModel>();
            // Each entry goes through the same helper as Get, so every terminal costs one extra
            // repository call for its sub-hardware. A null element in the array becomes a null
            // model in the result.
            TerminalEntry[] terminalEntries = _TerminalRepository.GetAll();
            foreach (TerminalEntry terminalEntry in terminalEntries)
            {
                listOfTerminalModels.Add(CreateTerminalModelFromTerminalEntry(terminalEntry));
            }
            return listOfTerminalModels.ToArray();
        }

        /// <summary>
        /// Liefert alle Terminals eines bestimmten Terminaltypen.
        /// </summary>
        /// <param name="tsDeviceTypes"></param>
        /// <returns></returns>
        public TerminalModel[] GetAllByDeviceType(TSDeviceTypes tsDeviceTypes)
        {
            List<TerminalModel> listOfTerminalModels = new List<TerminalModel>();
            // Same conversion as GetAll, with the device-type filter applied by the repository; an
            // empty repository result gives an empty array.
            TerminalEntry[] terminalEntries = _TerminalRepository.GetAllByDeviceType(tsDeviceTypes);
            foreach (TerminalEntry terminalEntry in terminalEntries)
            {
                listOfTerminalModels.Add(CreateTerminalModelFromTerminalEntry(terminalEntry));
            }
            return listOfTerminalModels.ToArray();
        }
        #endregion

        #region TerminalState

        /// <summary>
        /// Liefert die Variablendaten eines Terminalstates.
        /// <para>Existiert für das Terminal kein Datensatz im TerminalState,wird dieser angelegt.</para>
        /// </summary>
        /// <param name="deviceId">DeviceId des Terminal zu dem die Varaiblendaten gelesen werden sollen.</param>
        /// <returns></returns>
        public TerminalStateModel GetTerminalState(int deviceId)
        {
            TerminalStateModel terminalStateModel = null;
            // Reading state for a device that has no TerminalStates row creates that row as a side
            // effect.
            TerminalStatesEntry terminalStatesEntry = _TerminalStatesRepository.Get(deviceId);

            if (terminalStatesEntry == null)
            {
                // The new row starts from a model that holds only the DeviceId.
                // TerminalStateModelToTerminalStateEntry then builds its OpMode from the model's
                // default field values.
                terminalStateModel = new TerminalStateModel() { DeviceId = deviceId };
                terminalStateModel = AddTerminalState(terminalStateModel);
            }
            else
            {
                // For an existing row, the entry is mapped and its OpMode values are unpacked into
                // the model.
                terminalStateModel = TerminalStateEntryToTerminalStateModel(terminalStatesEntry);
            }
            // This is logged in both branches, even when AddTerminalState returned null.
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalState für DeviceId '{0}' gelesen.", deviceId));
            return terminalStateModel;
        }

        /// <summary>
        /// Liefert ein TerminalStateModel aus einem terminalStatesEntry. Dabei wird der OpMode-string zerlegt und entsprechende Parameter ins TerminalStateModel transferiert.
        /// </summary>
        /// <param name="terminalStatesEntry"></param>
        /// <returns></returns>
        private TerminalStateModel TerminalStateEntryToTerminalStateModel(TerminalStatesEntry terminalStatesEntry)
        {
            // opMode ist ein ParaString, welcher auch die OpMode-Variablen enthält.
            TerminalStateModel terminalStateModel = _Mapper.Map<TerminalStateModel>(terminalStatesEntry);

            // SerialNumber and the OpMode-packed fields are filled in by hand after the mapping.
            // SerialNumber comes from the entry's SerialNumberOpMode column, which mirrors what
            // TerminalStateModelToTerminalStateEntry writes.
            if (terminalStateModel != null)
            {
                terminalStateModel.SerialNumber = terminalStatesEntry.SerialNumberOpMode;
                // Only fields whose key has a usable value in OpMode are overwritten; the rest
                // keep what the mapper set.
                UpdateTerminalStateModelFromOpModeString(terminalStatesEntry.OpMode, terminalStateModel);
            }
            return terminalStateModel;
        }

        /// <summary>
        /// Übernimmt Werte aus einem ParaString in die Variablenfelder eines TerminalStateModel.
        /// </summary>
        /// <param name="opMode"></param>
        /// <param name="editTerminalStateModel"></param>
        public static void UpdateTerminalStateModelFromOpModeString(string opMode, TerminalStateModel editTerminalStateModel)
        {
            // opMode ist ein ParaString, welcher auch die OpMode-Variablen enthält.

            if (editTerminalStateModel == null)
                return;

            // A null, empty or blank opMode leaves the model unchanged.
            if (!string.IsNullOrWhiteSpace(opMode))
            {
                // ControllerType ================================================================ 
                string Section = "Controller";
                // Each key is looked up in the parameter string. A missing or blank value leaves
                // the matching model field as it is rather than clearing it.
                string value = TSEnvironment.GetKeyValue(Section, opMode, true);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    editTerminalStateModel.ControllerType = value;
                }

                // FirmwareVersion =============================================================== 
                Section = "FirmwareVersion";
                // FirmwareVersion follows the same rule: only a non-blank value replaces the
                // model's value.
                value = TSEnvironment.GetKeyValue(Section, opMode, true);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    editTerminalStateModel.FirmwareVersion = value;
                }

                // TECount =============================================================== 
                Section = "TECount";
                // The counts are stored as text. A value that is not a valid int, for example
                // "12a" or a number above int.MaxValue, is skipped without notice and the old
                // count stays.
                value = TSEnvironment.GetKeyValue(Section, opMode, true);
                int tmpInteger;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (int.TryParse(value, out tmpInteger))
                        editTerminalStateModel.TerminalEventCount = tmpInteger;
                }

                // IDCardCount =============================================================== 
                Section = "IDCardCount";
                // Same parsing rule as TECount, written into IdCardCount.
                value = TSEnvironment.GetKeyValue(Section, opMode, true);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (int.TryParse(value, out tmpInteger))
                        editTerminalStateModel.IdCardCount = tmpInteger;
                }
            }
        }

        /// <summary>
        /// Schreibt die variablen Daten des Terminals in den TerminalStates.
        /// </summary>
        /// <param name="editTerminalStateModel"></param>
        /// <returns></returns>
        public TerminalStateModel EditTerminalState(TerminalStateModel editTerminalStateModel)
        {
            // Unlike the read paths, writes reject a null model with an exception.
            if (editTerminalStateModel == null)
            {
                throw new ArgumentNullException(nameof(editTerminalStateModel));
            }

            // The model is converted first, so OpMode is repacked from the model's current
            // ControllerType, FirmwareVersion and counts before it is stored.
            TerminalStatesEntry entry = TerminalStateModelToTerminalStateEntry(editTerminalStateModel);
            // The entry returned by the repository, not the input entry, is the basis of the
            // result, so the caller sees the values as stored.
            entry = _TerminalStatesRepository.Edit(entry);

            TerminalStateModel newTerminalStateModel = TerminalStateEntryToTerminalStateModel(entry);
            // A null result is logged as a missing TerminalStates row and is still returned as
            // null.
            if (newTerminalStateModel == null)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sError"), "Datensatz in TerminalStates nicht gefunden.", editTerminalStateModel.DeviceId);
            }
            else
            { TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), 
                    string.Format("ConnLastOk='{0}' ConnLastErr='{1}' ConnTests='{2}' ConnStates='{3}' ConnQosPercent='{4} IsLicensed='{5}'", 
                    newTerminalStateModel.ConnLastOk, newTerminalStateModel.ConnLastErr, newTerminalStateModel.ConnTests, newTerminalStateModel.ConnStates, newTerminalStateModel.ConnQoSPercent, newTerminalStateModel.IsLicensed)
                    , newTerminalStateModel.DeviceId);
            }
            return newTerminalStateModel;
        }

        /// <summary>
        /// Erstellt einen TerminalStatesEntry aus einem TerminalStateModel.
        /// </summary>
        /// <param name="editTerminalStateModel"></param>
        /// <returns>TerminalStatesEntry.</returns>
        private TerminalStatesEntry TerminalStateModelToTerminalStateEntry(TerminalStateModel editTerminalStateModel)
        {
            // The mapper also fills OpMode. That string is then passed to
            // UpdateOpModeStringFromTerminalStateModel below as the base for the four state
            // values.
            TerminalStatesEntry terminalStatesEntry = _Mapper.Map<TerminalStatesEntry>(editTerminalStateModel);

            // die in der Datenbank stehende SerialNumber muss beibehalten werden, da sie aus der (echten) Hardware zu lesen ist und ein aus irgendwelchen Gründen falschgesetztes (weil openMode) im TerminalState durchgängig falsch ist. Also aus opMode holen und nur im opMode falsch gesetzte Seriennummer behandeln.
            terminalStatesEntry.SerialNumberOpMode = editTerminalStateModel.SerialNumber;

            // This is the reverse of UpdateTerminalStateModelFromOpModeString: the same four keys
            // are written here and read back there.
            terminalStatesEntry.OpMode = UpdateOpModeStringFromTerminalStateModel(editTerminalStateModel, terminalStatesEntry.OpMode);

            return terminalStatesEntry;
        }



        #endregion

        #region AuthenticationTerminal
        /// <summary>
        /// Auflistung der <see cref="TerminalAuthenticationModel">aktuell gültigen OnlineTerminals</see>.
        /// </summary>
        /// <returns></returns>
        public TerminalAuthenticationModel[] GetAllActualTerminalAuthentication()
        {
            // Which authentications count as current is decided by the repository query; this
            // method only maps the result and logs the count.
            TerminalAuthenticationEntry[] terminalAuthenticationEntries = _TerminalRepository.GetAllActualTerminalAuthentication();
            TerminalAuthenticationModel[] terminalAuthenticationModel = _Mapper.Map<TerminalAuthenticationModel[]>(terminalAuthenticationEntries);
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("GetAllActualTerminalAuthentication Anzahl TerminalAuthent-Objekte = {0}", terminalAuthenticationModel.Length));
            return terminalAuthenticationModel;
        }

        /// <summary>
        /// <see cref="TerminalAuthenticationModel">Aktuell gültiger OnlineTerminal</see>.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public TerminalAuthenticationModel GetActualTerminalAuthentication(int deviceId)
        {
            // The entry goes straight through the mapper with no logging or null check, so callers
            // must handle a missing authentication themselves.
            TerminalAuthenticationEntry terminalAuthenticationEntry = _TerminalRepository.GetActualTerminalAuthentication(deviceId);
            TerminalAuthenticationModel terminalAuthenticationModel = _Mapper.Map<TerminalAuthenticationModel>(terminalAuthenticationEntry);
            return terminalAuthenticationModel;
        }

        /// <summary>
        /// Der DataHubTerminalAuthenticationModel entspricht dem Format des TerminalAuthentication, wie es beim GetAllTerminalAuthentications zurückgeliefert wird.
        /// <para>Das definierte Datenformat ist im Datahub einmalig definiert worden.</para>
        /// </summary>
        /// <param name="terminalModel"></param>
        /// <returns></returns>
        public TerminalAuthenticationModel CreateDataHubTSTerminalAuthentication(TerminalModel terminalModel)
        {
            // The terminal supplies DeviceId, SerialNumber, device type and connection type, so it
            // is required.
            if (terminalModel == null)
            {
                throw new ArgumentNullException(nameof(terminalModel));
            }

            // Zugangsdaten generieren
            TerminalAuthenticationModel tsTerminalAuthenticationModel = new TerminalAuthenticationModel()
            {
                DeviceId = terminalModel.DeviceId,
                SerialNumber = terminalModel.SerialNumber,
                MandantToken = _DataHubTSMandantToken,
                IsAuthSecret = true,
                DeviceAuthSecret = _AuthenticationTSService.GetDataHubAuthToken(),
                RefDeviceType = terminalModel.DeviceType,
                RefConnectionType = terminalModel.ConnectionType,
            };
            // Nothing is persisted here. The caller receives the model with the fixed mandant
            // token and the secret fetched from the authentication service during this call.
            return tsTerminalAuthenticationModel;
        }


        #endregion

        #region TerminalStateDataHubs

        /// <summary>
        /// Liest den Wert TELastMaxSendedDataHub für den deviceId & den dataHubConnectionUri aus. Existiert kein Eintrag wird DateTime.Now zurückgegeben.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="dataHubConnectionUri"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <returns></returns>
        public DateTimeOffset GetTerminalStateTELastMaxSendedDataHub(int deviceId, Uri dataHubConnectionUri)
        {
            // The URI is required because its string form is half of the lookup key.
            if (dataHubConnectionUri == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionUri));
            }

            // The key is dataHubConnectionUri.ToString(). Reads and the two update methods below
            // must pass URIs that render to the same string, or they will not reach the same row.
            TerminalStateDataHubsEntry entry = _TerminalStateDataHubsRepository.Get(deviceId, dataHubConnectionUri.ToString());
            // A missing row and a null TELastMaxSendedDataHub both fall back to the current local
            // time, so the first call for a new device/DataHub pair returns the present moment,
            // not an earliest date.
            if (entry == null)
                return DateTimeOffset.Now;

            // The cast unwraps the nullable column value once the null case has been replaced by
            // DateTimeOffset.Now.
            return (DateTimeOffset)(entry.TELastMaxSendedDataHub == null ? DateTimeOffset.Now : entry.TELastMaxSendedDataHub);
        }

        /// <summary>
        /// Setzt den Wert TELastMaxSendedDataHub für den deviceId & den dataHubConnectionUri in der Datenbank TerminalState.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="lastMaxSendedDataHub"></param>
        /// <param name="dataHubConnectionUri"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <returns></returns>
        public bool UpdateTerminalStateTELastMaxSendedDataHub(int deviceId, DateTimeOffset lastMaxSendedDataHub, Uri dataHubConnectionUri)
        {
            if (dataHubConnectionUri == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionUri));
            }

            // The repository's success flag is returned unchanged.
            return _TerminalStateDataHubsRepository.UpdateTELastMaxSendedDataHub(deviceId, dataHubConnectionUri.ToString(), lastMaxSendedDataHub);
        }

        /// <summary>
        /// Setzt den Wert LastSendMessage für den deviceId & den dataHubConnectionUri in der Datenbank TerminalState.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="lastSendMessage"></param>
        /// <param name="dataHubConnectionUri"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <returns></returns>
        public bool UpdateTerminalStateLastSendMessageDataHub(int deviceId, DateTimeOffset lastSendMessage, Uri dataHubConnectionUri)
        {
            if (dataHubConnectionUri == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionUri));
            }

            // Same key rule as above: deviceId together with the URI's string form selects the
            // row.
            return _TerminalStateDataHubsRepository.UpdateLastSendMessage(deviceId, dataHubConnectionUri.ToString(), lastSendMessage);
        }

        #endregion

        #region StaticsTerminalState
        /// <summary>
        /// Fügt spezielle Variablendaten auf string opMode.
        /// </summary>
        /// <param name="opMode"></param>
        /// <returns></returns>
        public static string UpdateOpModeStringFromTerminalStateModel(TerminalStateModel editTerminalStateModel, string opMode)
        {
            // All four keys are written in Update mode. Each call receives the string produced by
            // the previous one, so the changes build up on a single string.
            TSUpdateParaStringProcessingMode tsUpdateParaStringProcessingMode = TSUpdateParaStringProcessingMode.Update;
            // opMode enthält entsprechende Variablen, welche aktualisiert werden sollen. z.b. davon abhängige Businesslayer-Logiken, welche daraus lesen.
            opMode = TSEnvironment.UpdateParaString(opMode, "Controller=" + editTerminalStateModel.ControllerType, tsUpdateParaStringProcessingMode);
            opMode = TSEnvironment.UpdateParaString(opMode, "FirmwareVersion=" + editTerminalStateModel.FirmwareVersion, tsUpdateParaStringProcessingMode);
            // Counts are written as decimal text, which the int.TryParse calls in
            // UpdateTerminalStateModelFromOpModeString read back.
            opMode = TSEnvironment.UpdateParaString(opMode, "IDCardCount=" + editTerminalStateModel.IdCardCount.ToString(), tsUpdateParaStringProcessingMode);
            opMode = TSEnvironment.UpdateParaString(opMode, "TECount=" + editTerminalStateModel.TerminalEventCount.ToString(), tsUpdateParaStringProcessingMode);

            return opMode;
        }

        /// <summary>
        /// Bildet aus den ConnTests und ConnStates die Verhältnisprozentzahl und legt diese im Terminalstate ab.
        /// </summary>
        /// <param name="terminalStateModel"></param>
        /// <returns></returns>
        public static long ComputeConnQoSPercent(TerminalStateModel terminalStateModel)
        {
            if (terminalStateModel == null)
            {
                throw new ArgumentNullException(nameof(terminalStateModel));
            }
            // The value stays 0 when no test has been recorded, so a fresh state reports 0
            // percent, not 100.
            long qosPercent = 0;

            // ConnTests > 0 means at least one of bits 0 to 62 is set, and every set bit adds a
            // weight of at least 1. So tstSum is never zero at the division below.
            if (terminalStateModel.ConnTests > 0)
            {
                long tstMask = 1;
                int tstSum = 0;
                int staSum = 0;
                int bitValue;
                // The loop covers bits 0 to 62, which are all the bits of a positive long. Bit 0
                // holds the newest result because ComputeTerminalState shifts left before setting
                // it.
                for (int i = 0; i < 8 * sizeof(long) - 1; i++)
                {
                    // Weights fall by one every four bits: bits 0-3 count 16, bits 4-7 count 15,
                    // and so on down to 1 for bits 60-62. Recent calls therefore weigh more.
                    bitValue = 16 - i / 4;
                    if ((terminalStateModel.ConnTests & tstMask) > 0)
                    {
                        tstSum = tstSum + bitValue;
                        if ((terminalStateModel.ConnStates & tstMask) > 0)
                        {
                            staSum = staSum + bitValue;
                        }
                    }
                    tstMask = 2 * tstMask;
                }
                // Worked example: ConnTests=7 (tests in bits 0-2) and ConnStates=5 (bits 0 and 2
                // succeeded) give tstSum=48 and staSum=32, so the result is 100*32/48 = 66 after
                // integer division.
                qosPercent = 100 * staSum / tstSum;
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("Verbindungsqualität = {0}", qosPercent), terminalStateModel.DeviceId);
            }
            // The percentage is stored on the model as well as returned.
            terminalStateModel.ConnQoSPercent = qosPercent;
            return qosPercent;
        }

        /// <summary>
        /// Aktualisiert den Terminalstatus eines <see cref="TerminalStateModel">TerminalStateModel</see>.
        /// </summary>
        /// <param name="terminalStateModel">Das zu aktuallisierende TerminalStateModel.</param>
        /// <param name="toDeviceResult">Ergebniswert einer Adapterkommunikation.</param>
        /// <param name="lastErrorMsg">Letzte Fehlermeldungstext eines Adapteraufrufes.</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <returns></returns>
        public static TerminalStateModel ComputeTerminalState(TerminalStateModel terminalStateModel, TSSetToDeviceResult toDeviceResult, string lastErrorMsg = null)
        {
            if (terminalStateModel == null)
            {
                throw new ArgumentNullException(nameof(terminalStateModel));
            }
            int bitValue = 0;
            // Only TSSetToDeviceResult.Ok counts as success; every other result records an error
            // time.
            if (toDeviceResult == TSSetToDeviceResult.Ok)
            {
                bitValue = 1;
                terminalStateModel.ConnLastOk = DateTime.Now;
            }
            else
            {
                terminalStateModel.ConnLastErr = DateTime.Now;
                // A blank message keeps the previous LastErrorMessage.
                if (!string.IsNullOrWhiteSpace(lastErrorMsg))
                {
                    terminalStateModel.LastErrorMessage = lastErrorMsg;
                }
            }

            // Negative registers are reset to 0, so the shift below starts a clean history.
            if (terminalStateModel.ConnStates < 0) terminalStateModel.ConnStates = 0;
            if (terminalStateModel.ConnTests < 0) terminalStateModel.ConnTests = 0;

            // By operator precedence this is ((2*x) & int.MaxValue) | bit. The history shifts left
            // one place, the mask keeps it within 31 bits so older bits drop off, and the newest
            // result enters bit 0. Example: ConnStates=5 becomes 10 after a failed call and 11
            // after a successful one.
            terminalStateModel.ConnStates = 2 * terminalStateModel.ConnStates & int.MaxValue | bitValue;
            // ConnTests gets a 1 in bit 0 on every call, marking which positions of ConnStates
            // hold a real result. Both registers shift together, so they stay aligned.
            terminalStateModel.ConnTests = 2 * terminalStateModel.ConnTests & int.MaxValue | 1;

            // Recomputed on every call from the two updated registers.
            terminalStateModel.ConnQoSPercent = ComputeConnQoSPercent(terminalStateModel);

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), 
                string.Format("ComputeTerminalState. ConnLastOk='{0}' ConnLastErr='{1}' ConnTests='{2}' ConnStates='{3}' ConnQosPercent='{4}", terminalStateModel.ConnLastOk, terminalStateModel.ConnLastErr, terminalStateModel.ConnTests, terminalStateModel.ConnStates, terminalStateModel.ConnQoSPercent)
                , terminalStateModel.DeviceId);
            return terminalStateModel;
        }
        #endregion
        #endregion

        #region private

        #region TerminalState

        /// <summary>
        /// Fügt einen neuen Datensatz in TerminalStates hinzu.
        /// </summary>
        /// <param name="newTerminalStateModel"></param>
        /// <returns>TerminalStateModel oder null, wenn der Datensatz nicht hinzugefügt werden konnte.</returns>
        private TerminalStateModel AddTerminalState(TerminalStateModel newTerminalStateModel)
        {
            // Same null rule as EditTerminalState.
            if (newTerminalStateModel == null)
            {
                throw new ArgumentNullException(nameof(newTerminalStateModel));
            }

            // Uses the same conversion as EditTerminalState, so the stored OpMode already contains
            // the four packed keys.
            TerminalStatesEntry entry = TerminalStateModelToTerminalStateEntry(newTerminalStateModel);
            entry = _TerminalStatesRepository.Add(entry);

            // The result is rebuilt from what the repository returned, and only a non-null model
            // is logged as added.
            newTerminalStateModel = TerminalStateEntryToTerminalStateModel(entry);
            if (newTerminalStateModel != null)
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalState für DeviceId '{0}' hinzugefügt.", newTerminalStateModel.DeviceId), newTerminalStateModel.DeviceId);
            return newTerminalStateModel;
        }
        #endregion

        #region Terminal

        /// <summary>
        /// Liefert alle SubHardwares eines Terminals.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        private HardwareBaseModel[] GetAllSubHardware(int deviceId)
        {
            // One repository call per terminal. Entries of unsupported types come back null from
            // the converter and are left out, so the result can be shorter than hwEntries.
            HardwareEntry[] hwEntries = _TerminalRepository.GetAllSubHardware(deviceId);
            List<HardwareBaseModel> hwModels = new List<HardwareBaseModel>();

            foreach (HardwareEntry hwEntry in hwEntries)
            {
                HardwareBaseModel hwModel = CreateHardwareModelFromHardwareEntry(hwEntry);
                if (hwModel != null)
                {
                    hwModels.Add(hwModel);
                }

            }

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalModel DeviceId '{0}' gelesen. SubHardware = {1}", deviceId, hwModels.Count), deviceId);
            return hwModels.ToArray();
        }

        /// <summary>
        /// Erstellt ein HardwareModel von einem HardwareEntry.
        /// </summary>
        /// <param name="hwEntry">HradwareEntry von dem ein HardwareModel erstellt werden soll.</param>
        /// <returns></returns>
        private HardwareBaseModel CreateHardwareModelFromHardwareEntry(HardwareEntry hwEntry)
        {
            if (hwEntry == null)
            {
                throw new ArgumentNullException(nameof(hwEntry));
            }

            // The checks compare exact runtime types, so an entry whose type derives from
            // DoorEntry or CardReaderEntry falls into the unknown branch.
            Type type = hwEntry.GetType();
            HardwareBaseModel hwModel = null;

            if (type == typeof(DoorEntry))
            {
                hwModel = _Mapper.Map<HardwareDoorModel>((DoorEntry)hwEntry);
            }
            else if (type == typeof(CardReaderEntry))
            {
                hwModel = _Mapper.Map<HardwareCardReaderModel>((CardReaderEntry)hwEntry);
            }
            else
            {
                // Unknown types are logged as errors and returned as null rather than thrown.
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sError"), "Unbekannter SubHardwaretyp.", hwEntry.DeviceId);
            }
            return hwModel;
        }

        /// <summary>
        /// Erstellt ein TerminalModel aus einem TerminalEntry.
        /// </summary>
        /// <param name="terminalEntry"></param>
        /// <returns></returns>
        private TerminalModel CreateTerminalModelFromTerminalEntry(TerminalEntry terminalEntry)
        {
            TerminalModel terminalModel = null;
            // A null entry yields null without logging; callers such as Get do their own logging.
            if (terminalEntry != null)
            {

                terminalModel = _Mapper.Map<TerminalModel>(terminalEntry); // durch AutoMapper.
                // Sub-hardware is loaded right after mapping and replaces whatever the mapper put
                // into SubHardware.
                terminalModel.SubHardware = GetAllSubHardware(terminalModel.DeviceId);
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalAdapter für DeviceId '{0}' initialisiert.", terminalModel.DeviceId), terminalModel.DeviceId);
            }
            return terminalModel;
        }

        #endregion

        #region Authentications


        /// <summary>
        /// Löscht die Terminal-Authentifizierung eines Terminals.
        /// </summary>
        /// <param name="deviceId"></param>
        public void DeleteTerminalAuthentication(int deviceId)
        {
            // Delegates directly to the repository, with no check whether an authentication
            // existed.
            _TerminalRepository.DeleteTerminalAuthentication(deviceId);
        }
        #endregion

        #endregion 
        #endregion
    }
}
