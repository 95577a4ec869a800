using RENBETIX.Extensions.ZEProfil.Abstracts.Enums;
using RENBETIX.Extensions.ZEProfil.Abstracts.Models;
using RENBETIX.Extensions.ZEProfil.Services;
using RENBETIX.Extensions.ZW.Abstracts.Enums;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Interface.Enums;
using RENBETIX.TService.ComponentDataHub.Helpers;
using RENBETIX.TService.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TimeZoneConverter;
using TService;
using TS.SecurityHelperLib;

namespace RENBETIX.TService.BusinessLayer.Service
{
	/// <summary>
	/// TService Geschäftslogik Service für den relativen Zugriff auf Zeiterfassungsprofil.
	/// </summary>
	public class ZeiterfassungsprofilService : IZeiterfassungsprofilService
	{
		/// <summary>
		/// Node-Name für Reasis-Schaltung Buchungsbelag
		/// </summary>
		private static readonly string _RelaisSchaltungBuchungValueName = "System.ZT.Relais.Schaltung";

		/// <summary>
		/// Der Prefix für den Zeiterfassungsprofil-Filename sowie der Default Filename ohne das TSerial/Hardware-Id-Postfix
		/// </summary>
		private readonly string _ZEProfilFileNamePrefix = "ZEProfil";

		#region Konstruktor

		/// <summary>
		/// Initialisiert eine neue Instanz der <see cref="ZeiterfassungsprofilService"/> Klasse
		/// </summary>
		/// <exception cref="ArgumentException"></exception>
		public ZeiterfassungsprofilService(ITerminalService terminalService, IIdCardService idCardService, ISelectListService selectListService, ITimeZoneService timeZoneService, IMappingSelectListEntryBuchungaktionService mappingSelectListEntryBuchungaktionService, IMappingSelectListsService mappingSelectListsService)
		{
			_TerminalService = terminalService == null ? throw new ArgumentException("terminalService") : terminalService;
			_IdCardService = idCardService == null ? throw new ArgumentException("idCardService") : idCardService;
			_SelectListService = selectListService == null ? throw new ArgumentException("selectListService") : selectListService;
			_TimeZoneService = timeZoneService == null ? throw new ArgumentException("timeZoneService") : timeZoneService;
			_MappingSelectListEntryBuchungaktionService = mappingSelectListEntryBuchungaktionService == null ? throw new ArgumentException("mappingSelectListEntryBuchungaktionService") : mappingSelectListEntryBuchungaktionService;
			_MappingSelectListsService = mappingSelectListsService == null ? throw new ArgumentException("mappingSelectListsService") : mappingSelectListsService;
		}

		/// <summary>
		/// Instanz des <see cref="ITerminalService"/>
		/// </summary>
		private readonly ITerminalService _TerminalService = null;

		/// <summary>
		/// Instanz des <see cref="IIdCardService"/>
		/// </summary>
		private readonly IIdCardService _IdCardService = null;

		/// <summary>
		/// Instanz des <see cref="ISelectListService"/>
		/// </summary>
		private readonly ISelectListService _SelectListService = null;

		/// <summary>
		/// Instanz des <see cref="ITimeZoneService"/>
		/// </summary>
		private readonly ITimeZoneService _TimeZoneService = null;

		/// <summary>
		/// Instanz des <see cref="IMappingSelectListEntryBuchungaktionService"/>
		/// </summary>
		private readonly IMappingSelectListEntryBuchungaktionService _MappingSelectListEntryBuchungaktionService = null;

		/// <summary>
		/// Instanz des <see cref="IMappingSelectListsService"/>
		/// </summary>
		private readonly IMappingSelectListsService _MappingSelectListsService = null;
		#endregion

		#region Public Methods
		/// <summary>
		/// Erstellt das Zeiterfassungsprofil für ein Terminal
		/// </summary>
		/// <param name="deviceId">Einzigartige Terminal-Id (optional)</param>
		/// <param name="mandantToken">Bezeichner des Auftraggebers als Mandant</param>
		/// <param name="zeProfilSchemaVersion">Versionsnummer im 32-Bit für das ZEProfil-Xml-Schema</param>
		/// <param name="mitarbeiterProfilSchemaVersion">Versionsnummer im 32-Bit für das Mitarbeiterprofil-Xml-Schema</param>
		/// <param name="isEnabledSignZEProfil">Gibt an, ob das Profil signiert wird</param>
		/// <returns>Eine <see cref="ZeiterfassungsprofilTSModel"/>-Instanz oder Null</returns>
		/// <exception cref="ArgumentNullException"></exception>
		public ZeiterfassungsprofilTSModel Get(int deviceId, string mandantToken, Version zeProfilSchemaVersion, Version mitarbeiterProfilSchemaVersion, bool isEnabledSignZEProfil)
		{
			if (string.IsNullOrWhiteSpace(mandantToken))
				throw new ArgumentNullException("mandantToken");

			if (zeProfilSchemaVersion == null)
				throw new ArgumentNullException("zeProfilSchemaVersion");

			if (mitarbeiterProfilSchemaVersion == null)
				throw new ArgumentNullException("mitarbeiterProfilSchemaVersion");

			TerminalModel terminal = _TerminalService.GetActual(deviceId);

			if (terminal == null)
				return null;

			ZEProfilModel zEProfilModel = CreateZEProfil(terminal, mandantToken, zeProfilSchemaVersion, mitarbeiterProfilSchemaVersion);
			ZESaveResultModel saveResultModel = ProfilService.Save(zEProfilModel, false);

			if (saveResultModel.IsSuccess)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "ZEProfil-Dokument generiert.", terminal.DeviceId, terminal.Protocol.ToString());
				byte[] zeProfilDokument = saveResultModel.Dokument;

				if (isEnabledSignZEProfil)
				{
					// Holen vom OpenSSL-Public-RSA-Key
					string publicRsaKey = SecurityHelper.GetPublicTServiceRSAKey();

					// Privaten Schlüssel ermitteln
					string pemPrivateKeyContent;
					if (!string.IsNullOrWhiteSpace(publicRsaKey))
						pemPrivateKeyContent = SecurityHelper.ExtractPrivateRsaKey(publicRsaKey);
					else
						pemPrivateKeyContent = SecurityHelper.GetPrivateTServiceRSAKey();

					
					// Signieren
					zeProfilDokument = RENBETIX.Extensions.Signing.RSA.Services.RSASigningService.SignBuffer(pemPrivateKeyContent, saveResultModel.Dokument);
				}

				if (zeProfilDokument == null)
					throw new ArgumentNullException("zeProfilDokumentBuffer");

				var result = new ZeiterfassungsprofilTSModel()
				{
					ZeiterfassungsprofilModel = ZeiterfassungsprofilModel.Create(zeProfilDokument, isEnabledSignZEProfil),
					ZEProfil = zEProfilModel,
					DokumentBuffer = zeProfilDokument,
					IsSignedBuffer = isEnabledSignZEProfil
				};

				return result;
			}
			else
			{
				foreach (var message in saveResultModel.Messages)
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"FehlerCode = '{message.Code}' FehlerLevel = '{message.Level}' {message.Message}", deviceId);
			}

			return null;
		}

		/// <summary>
		/// Vergleicht die Profil miteinander
		/// </summary>
		/// <param name="newZEProfilBuffer">Aktuelles Profil als byte-Array</param>
		/// <param name="lastZEProfilBuffer">Letztes Profil am Terminal als byte-Array</param>
		/// <param name="isSignedBuffer">Handelt es sich beim übergeben Profil um ein signierte Profil </param>
		/// <returns>Rückgabewert <c>true</c>, wenn beide Profil gleich sind, andernfalls <c>false</c></returns>
		public bool EqualsZEProfile(byte[] newZEProfilBuffer, byte[] lastZEProfilBuffer, bool isSignedBuffer)
		{
			if (newZEProfilBuffer == null && lastZEProfilBuffer == null)
				return true;

			if (lastZEProfilBuffer == null)
				return false;

			if (newZEProfilBuffer == null)
				return false;

			if (isSignedBuffer)
			{
				var publicRsaKey = SecurityHelper.GetPublicTServiceRSAKey();
				var lastVerifyResultModel = RENBETIX.Extensions.Signing.RSA.Services.RSASigningService.VerifyBuffer(publicRsaKey, lastZEProfilBuffer);
				var newVerifyResultModel = RENBETIX.Extensions.Signing.RSA.Services.RSASigningService.VerifyBuffer(publicRsaKey, newZEProfilBuffer);

				if (!lastVerifyResultModel.Status)
					return false;

				if (!newVerifyResultModel.Status)
					return false;

				var result = lastVerifyResultModel.BufferSign.SequenceEqual(newVerifyResultModel.BufferSign);
				return result;
			}

			return lastZEProfilBuffer.SequenceEqual(newZEProfilBuffer);
		}
		#endregion

		#region private Methods

		/// <summary>
		/// Erstellt ein Zeiterfassungsprofil auf Basis des übergeben Terminals
		/// </summary>
		/// <param name="terminalModel">Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <param name="mandantToken">Mandanten-Token'</param>
		/// <param name="zeProfilSchemaVersion">Das ZEProfil-Schema</param>
		/// <param name="mitarbeiterProfilSchemaVersion">Das Mitarbeiterprofil-Schema</param>
		/// <returns>Eine <see cref="ZEProfilModel"/> Instanz</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEProfilModel CreateZEProfil(TerminalModel terminalModel, string mandantToken, Version zeProfilSchemaVersion, Version mitarbeiterProfilSchemaVersion)
		{
			if (terminalModel == null)
				throw new ArgumentNullException("terminalModel");

			if (zeProfilSchemaVersion == null)
				throw new ArgumentNullException("zeProfilSchemaVersion");

			if (mitarbeiterProfilSchemaVersion == null)
				throw new ArgumentNullException("mitarbeiterProfilSchemaVersion");

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEProfil ZEProfilSchemaVersion='{zeProfilSchemaVersion}' MitarbeiterprofilSchemaVersion='{mitarbeiterProfilSchemaVersion}' ...", terminalModel.DeviceId, terminalModel.Protocol.ToString());

			var zEAutomatikmodusModels = CreateZEAutomatikModusList(terminalModel);

			var zEProfil = new ZEProfilModel()
			{
				Version = zeProfilSchemaVersion,
				MandantToken = mandantToken,
				ZEMitarbeiterProfil = CreateZEMitarbeiterProfil(terminalModel, mitarbeiterProfilSchemaVersion),
				BookingRepeatedWarning = terminalModel.HandlingErrorMode.GetValueOrDefault(TSHandlingErrorModes.WarningOnSequenceError) == TSHandlingErrorModes.WarningOnSequenceError,
				BookingOkSeconds = terminalModel.BookOkTimeout,
				BookingWildCardMode = CreateBookingWildCardMode(terminalModel),
				BookingRepeatedPreventSeconds = CreateBookingPreventRepeatedSeconds(terminalModel, zEAutomatikmodusModels),
				ZEBuchungAktionList = CreateZEBuchungAktionList(terminalModel, zeProfilSchemaVersion),
				Identifikationsmodus = ZEIdentifikationsmodusEnum.Ausweise,
				ZEAutomatikmodusList = zEAutomatikmodusModels,
				Name = string.IsNullOrWhiteSpace(terminalModel.Description) ? null : terminalModel.Description,
				ServerZeitzone = CreateServerZeitzone(terminalModel),
				TeamerfassungErlaubt = true
			};

			if (CreateBookingWildCardMode(terminalModel).Equals(ZEBookingWildCardModeEnum.WithKategorie))
				zEProfil.BookingWildCardCategory = ((int)BuchungAktionKategorieTSEnum.Wildcard).ToString();

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"Mitarbeiter={zEProfil.ZEMitarbeiterProfil.ZEMitarbeiter.Count} ZEProfilSchemaVersion='{zeProfilSchemaVersion}' MitarbeiterprofilSchemaVersion='{mitarbeiterProfilSchemaVersion}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());
			return zEProfil;
		}

		/// <summary>
		/// Erstellt u.a. die Mitarbeiter für das ZEProfil
		/// </summary>
		/// <param name="terminalModel">Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <param name="zeMitarbeiterProfilSchemaVersion">Zeiterfassungsprofil-Schema</param>
		/// <returns>Eine <see cref="ZEMitarbeiterProfilModel"/> Instanz</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEMitarbeiterProfilModel CreateZEMitarbeiterProfil(TerminalModel terminalModel, Version zeMitarbeiterProfilSchemaVersion)
		{
			if (terminalModel == null)
				throw new ArgumentNullException("terminalModel");

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEMitarbeiterProfil ... MitarbeiterprofilSchemaVersion='{zeMitarbeiterProfilSchemaVersion}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());

			ZEMitarbeiterProfilModel zeMitarbeiterProfilModel = new ZEMitarbeiterProfilModel()
			{
				Version = zeMitarbeiterProfilSchemaVersion,
				ZEMitarbeiter = new List<ZEMitarbeiterModel>()
			};

			var idCardModels = _IdCardService.GetAllValidForTerminalGroup(terminalModel.TGroup);

			SelectListModel infoKontoselectListModel = null;
			if (terminalModel.RefIdInfoSelectList.HasValue)
				infoKontoselectListModel = _SelectListService.Get(terminalModel.RefIdInfoSelectList.Value);

			foreach (var iCM in idCardModels)
			{
				ZEMitarbeiterModel zEMitarbeiter = CreateZEMitarbeiterFromIdCardModel(iCM, infoKontoselectListModel, zeMitarbeiterProfilSchemaVersion);

				if (zEMitarbeiter != null)
					zeMitarbeiterProfilModel.ZEMitarbeiter.Add(zEMitarbeiter);
			}

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEMitarbeiterProfil erstellt. MitarbeiterprofilSchemaVersion='{zeMitarbeiterProfilSchemaVersion}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());
			return zeMitarbeiterProfilModel;
		}

		/// <summary>
		/// Erstellt der Mitarbeiter für das ZEProfil
		/// </summary>
		/// <param name="idCardModel">Ausweis als <see cref="IdCardModel"/> Instanz</param>
		/// <param name="infoSelectListModel">SelectList für Info Konto-Nachricht als <see cref="SelectListModel"/> Instanz</param>
		/// <param name="zeMitarbeiterProfilSchemaVersion">Schema-Version für Mitarbeiter.</param>
		/// <returns>Eine <see cref="ZEMitarbeiterModel"/> Instanz</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEMitarbeiterModel CreateZEMitarbeiterFromIdCardModel(IdCardModel idCardModel, SelectListModel infoSelectListModel, Version zeMitarbeiterProfilSchemaVersion)
		{
			if (idCardModel == null)
				throw new ArgumentNullException("idCardModel");

			if (string.IsNullOrWhiteSpace(idCardModel.CardCode))
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "CreateZEMitarbeiterFromIdCardModel CardCode='" + idCardModel.CardCode + "' null or whitspace. Ignore.");
				return null;
			}

			if (idCardModel.Disabled)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "CreateZEMitarbeiterFromIdCardModel CardCode='" + idCardModel.CardCode + "' disabled. Ignore.");
				return null;
			}

			if (idCardModel.ValidToDate < DateTime.Now)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "CreateZEMitarbeiterFromIdCardModel CardCode='" + idCardModel.CardCode + "' ValidToDate expired. Ignore.");
				return null;
			}

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "CreateZEMitarbeiterFromIdCardModel ... CardCode='" + idCardModel.CardCode + "'");

			string person = idCardModel.Description;

			var idCardPersonModel = IdCardPersonModel.CreateFromSemicolonSeparatedString(person);

			ZEMitarbeiterModel zEMitarbeiterModel = new ZEMitarbeiterModel()
			{
				PersonToken = string.IsNullOrWhiteSpace(idCardModel.PersonToken) ? idCardModel.CardCode : idCardModel.PersonToken,
				Nachname = idCardPersonModel?.PersonNachname,
				Vorname = idCardPersonModel?.PersonVorname,
				Personalnummer = idCardPersonModel?.PersonNummer,
				AnzeigeName = idCardPersonModel?.GetPersonVornameNachname(),
				ZEIdentmediumList = new List<ZEIdentmediumModel>(),
				ZEMessageList = new List<ZEMessageModel>(),
				Kategorien = new List<string>(),
				EnabledGPSTracking = idCardModel.PermGpsTracking,
				EnabledManualBooking = idCardModel.PermBookManual
			};

			if (idCardModel.Type.HasValue)
			{
				TSCardTypes cardType = (TSCardTypes)(byte)idCardModel.Type.Value;
				if ((cardType & TSCardTypes.DuoIdCard) > 0)
				{
					// Hat der Ausweis Duo-Flag gesetzt
					if (!(string.IsNullOrWhiteSpace(idCardModel.CardCode)))
						zEMitarbeiterModel.ZEIdentmediumList.Add(CreateZEIdentmediumModel(ZEIdentmediumTypeEnum.Code, idCardModel.CardCode, idCardPersonModel != null ? idCardPersonModel.GetIdCardInfo() : person));

					if ((cardType & TSCardTypes.HasPin) > 0)
					{
						// Hat der Ausweis Duo-Flag gesetzt und PIN Matching aktiv?
						if (!string.IsNullOrWhiteSpace(idCardModel.Pin))
							zEMitarbeiterModel.ZEIdentmediumList.Add(CreateZEIdentmediumModel(ZEIdentmediumTypeEnum.Pin, idCardModel.Pin, idCardPersonModel != null ? idCardPersonModel.GetIdCardInfo() : person));
					}
				}
				else if ((cardType & TSCardTypes.HasPin) > 0)
				{
					// Nur PIN
					if (!string.IsNullOrWhiteSpace(idCardModel.Pin))
					{
						zEMitarbeiterModel.ZEIdentmediumList.Add(CreateZEIdentmediumModel(ZEIdentmediumTypeEnum.PinWithCode, idCardModel.Pin, idCardPersonModel != null ? idCardPersonModel.GetIdCardInfo() : person));
					}
				}
			}
			else
			{
				// Wenn Flag nicht gesetzt ist dann gibt es einen Code und (optional) ein PIN
				if (!string.IsNullOrWhiteSpace(idCardModel.CardCode))
					zEMitarbeiterModel.ZEIdentmediumList.Add(CreateZEIdentmediumModel(ZEIdentmediumTypeEnum.Code, idCardModel.CardCode, idCardPersonModel != null ? idCardPersonModel.GetIdCardInfo() : person));

				if (!string.IsNullOrWhiteSpace(idCardModel.Pin))
					zEMitarbeiterModel.ZEIdentmediumList.Add(CreateZEIdentmediumModel(ZEIdentmediumTypeEnum.PinWithCode, idCardModel.Pin, idCardPersonModel != null ? idCardPersonModel.GetIdCardInfo() : person));
			}

			var infoMessage = CreateZEMessageModelForInfoSelectList(idCardModel, infoSelectListModel);
			if (infoMessage != null)
				zEMitarbeiterModel.ZEMessageList.Add(infoMessage);

			var kategories = CreateZEMitarbeiterKategorien(idCardModel);
			if (kategories != null)
				zEMitarbeiterModel.Kategorien.AddRange(kategories);

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "CreateZEMitarbeiterFromIdCardModel erstellt. CardCode='" + idCardModel.CardCode + "'");
			return zEMitarbeiterModel;
		}

		/// <summary>
		/// Erstellt eine Meldung am Besten als HTML für der SelectListModel, wenn die Benutzer berechtigt ist.
		/// </summary>
		/// <param name="idCardModel"></param>
		/// <param name="selectListModel"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEMessageModel CreateZEMessageModelForInfoSelectList(IdCardModel idCardModel, SelectListModel selectListModel)
		{
			if (idCardModel == null)
				throw new ArgumentNullException("idCardModel");

			if (selectListModel?.Entries == null)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "CreateZEMessageModelForInfoSelectList ... CardCode='" + idCardModel.CardCode + "' No SelectListEntries.");
				return null;
			}

			if (!idCardModel.PermKeyInfo)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "CreateZEMessageModelForInfoSelectList ... CardCode='" + idCardModel.CardCode + "' PermKeyInfo false.");
				return null;
			}
			
			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "CreateZEMessageModelForInfoSelectList ... CardCode='" + idCardModel.CardCode + "'");

			SelectListEntriesModel[] validSelectListEntries = selectListModel.Entries
				.Where(e=>!e.Disabled && DateTime.Now < e.ValidToDate.GetValueOrDefault(DateTime.MaxValue))
				.OrderBy(e => e.OrderKey).ToArray();

			List<string> messages = new List<string>();
			for (int i = 0; i < validSelectListEntries.Length; i++)
			{
				var validSelectListEntry = validSelectListEntries[i];

				if(string.IsNullOrWhiteSpace(validSelectListEntry.EntryText))
					continue;

				string kontoInformation = TSEnvironment.ResMgr.GetString("sKontoinformationKeineInformation");
				switch (i)
				{
					case 0:
						if (idCardModel.Account1 != null)
							kontoInformation = idCardModel.Account1;
						break;
					case 1:
						if (idCardModel.Account2 != null)
							kontoInformation = idCardModel.Account2;
						break;
					case 2:
						if (idCardModel.Account3 != null)
							kontoInformation = idCardModel.Account3;
						break;
					case 3:
						if (idCardModel.Account4 != null)
							kontoInformation = idCardModel.Account4;
						break;
					case 4:
						if (idCardModel.Account5 != null)
							kontoInformation = idCardModel.Account5;
						break;
				}

				messages.Add("<li style=\"text-align:left; margin-left: 10px;\"><small><i>" + validSelectListEntry.EntryText + ":</i> " + kontoInformation + "</small></li>");
			}

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEMessageModelForInfoSelectList CardCode='{idCardModel.CardCode}' Messages={messages.Count}");

			if (messages.Count > 0)
			{
				string infoStand = "<h4><i>" + TSEnvironment.ResMgr.GetString("sKontoinformationTitle");
				DateTimeOffset sended = idCardModel.AccountTime.GetValueOrDefault(new DateTime(2000, 1, 1, 0, 0, 0));
				if (idCardModel.AccountTime.HasValue)
					infoStand += $" {TSEnvironment.ResMgr.GetString("sKontoinformationPer")} {idCardModel.AccountTime}";

				infoStand += "</i></h4>";
				
				string messageContent = infoStand;
				messageContent += "<ul>";
				messageContent += string.Join(string.Empty, messages);
				messageContent += "</ul>";

				return CreateZEMessageModel(ZEMessageTypeEnum.Info, sended, messageContent, true);
			}

			return null;
		}

		/// <summary>
		/// Erstellt die Ausweisdaten für der Mitarbeiter vom ZEProfil
		/// </summary>
		/// <param name="identmediumType">Typ des Ausweismediums als <see cref="ZEIdentmediumTypeEnum"/> Wert</param>
		/// <param name="data">Ausweis Code</param>
		/// <param name="beschreibung">Zusätzliche Beschreibung oder Info</param>
		/// <returns>Eine <see cref="ZEIdentmediumModel"/> Instanz</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEIdentmediumModel CreateZEIdentmediumModel(ZEIdentmediumTypeEnum identmediumType, string data, string beschreibung)
		{
			if (string.IsNullOrWhiteSpace(data))
				throw new ArgumentNullException("data");

			return new ZEIdentmediumModel()
			{
				Type = identmediumType,
				Data = data,
				Beschreibung = beschreibung
			};
		}

		/// <summary>
		/// Erstellt eine Nachricht für das ZEProfil
		/// </summary>
		/// <param name="messageType">Nachrichtentyp der Wert <see cref="ZEMessageTypeEnum"/></param>
		/// <param name="sended">Versandzeit der Nachricht</param>
		/// <param name="content">Nachricht</param>
		/// <param name="isPermanent">Alarm temporär oder permanent</param>
		/// <returns>Eine <see cref="ZEMessageModel"/> Instanz</returns>
		private ZEMessageModel CreateZEMessageModel(ZEMessageTypeEnum messageType, DateTimeOffset sended, string content, bool isPermanent)
		{
			return new ZEMessageModel()
			{
				Type = messageType,
				Sended = sended.ToUniversalTime(),
				Content = content,
				IsPermanent = isPermanent
			};
		}

		/// <summary>
		/// Erstellt der Nachweiskontrolle Typen für das ZEProfil
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <returns>Der Wert aus der Enum <see cref="ZEBookingWildCardModeEnum"/></returns>
		private ZEBookingWildCardModeEnum CreateBookingWildCardMode(TerminalModel terminalModel)
		{
			if (terminalModel.EventLogMode.HasValue)
				if(terminalModel.EventLogMode.Value.Equals(TSEventLogModes.LogAllCards))
					return ZEBookingWildCardModeEnum.WithKategorie;

			return ZEBookingWildCardModeEnum.Without;
		}

		/// <summary>
		/// Ermittelt die IANA-Zeitzone des Servers
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <returns>Die IANA-Zeitzone oder Null</returns>
		private string CreateServerZeitzone(TerminalModel terminalModel)
		{
			try
			{
				TimeZoneInfo localZone = TimeZoneInfo.Local;
				var ianaTimeZoneId = TZConvert.TryIanaToWindows(localZone.Id, out _) ? localZone.Id : TZConvert.WindowsToIana(localZone.Id); // Mono: Local.Id ist bereits IANA
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), $"CreateServerZeitzone: Windows-TZ: '{localZone.Id}' to IANA-TZ: '{ianaTimeZoneId}'");
				return ianaTimeZoneId;
			}
			catch (Exception ex)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), $"CreateServerZeitzone: '{ex}'");
			}

			return null;
		}

		/// <summary>
		/// Erstellt für ein ZEProfile eine Buchungsaktion
		/// </summary>
		/// <param name="name">Technischer Name der Aktions.</param>
		/// <param name="anzeigeName">Anzeigename der Aktions.</param>
		/// <param name="buchungAktionType">Die Aktionsart der Aktions als <see cref="BuchungsTypeEnum"/> Aufzählungswert</param>
		/// <param name="kategorien">Die Kategorien <see cref="BuchungAktionKategorieTSEnum"/> für der Buchungsaktion</param>
		/// <param name="sortierung">Optional, die Sortierung der Aktions.</param>
		/// <param name="iconId">Optional, die die Icon der Aktions.</param>
		/// <param name="sortierungSpalte">Optional, die Spalte-Sortierung der Aktions im Anzeige-GUI.</param>
		/// <param name="sortierungZeile">Optional, die Zeile-Sortierung der Aktions im Anzeige-GUI.</param>
		/// <param name="zEBuchungValues">Optional, Liste von <see cref="ZEBuchungValueModel"/>-Instanzen.</param>
		/// <param name="buchungslogikDefaultAktionEnum">Optional, die Standardaktion <see cref="ZEBuchungslogikDefaultAktionEnum"/></param>
		/// <param name="buchungslogikFolgeaktion">Optional, die Folgeaktion <see cref="ZEBuchungslogikFolgeaktionModel"/></param>
		/// <returns>Eine ZEBuchungAktionModel ProfilModel Instanz</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEBuchungAktionModel CreateZEBuchungaktionModel(string name, string anzeigeName, BuchungsTypeEnum buchungAktionType, List<BuchungAktionKategorieTSEnum> kategorien, int sortierung = 0, string iconId = null, int sortierungSpalte = 0, int sortierungZeile = 0, List<ZEBuchungValueModel> zEBuchungValues = null, ZEBuchungslogikDefaultAktionEnum? buchungslogikDefaultAktionEnum = null, ZEBuchungslogikFolgeaktionModel buchungslogikFolgeaktion = null)
		{
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentNullException("name");

			if (string.IsNullOrWhiteSpace(anzeigeName))
				throw new ArgumentNullException("anzeigeName");

			if (kategorien == null)
				throw new ArgumentNullException("kategorien");

			var zEBuchungAktion = new ZEBuchungAktionModel()
			{
				AnzeigeName = anzeigeName,
				Kategorien = kategorien.Select(k => ((int)k).ToString()).ToList(),
				Name = name,
				Type = ((int)buchungAktionType).ToString(), 
				IconId = iconId,
				Sortierung = sortierung,
				SortierungSpalte = sortierungSpalte,
				SortierungZeile = sortierungZeile,
				ZEBuchungValueList = zEBuchungValues ?? new List<ZEBuchungValueModel>(),
				BuchungslogikStandardaktion = buchungslogikDefaultAktionEnum,
				ZEBuchungslogikFolgeaktion = buchungslogikFolgeaktion
			};

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungaktionModel BuchungAktion='{zEBuchungAktion.Name}' BuchungValues Anzahl='{zEBuchungAktion?.ZEBuchungValueList?.Count}'");

			return zEBuchungAktion;
		}

		/// <summary>
		/// Erstellt für ein ZEProfile ein Buchungsbelag mit Lookup-Values 
		/// </summary>
		/// <param name="buchungValueName">Technischer Name der Buchungsbelag Instanz.</param>
		/// <param name="buchungValueAnzeigeName">Anzeigename der Buchungsbelag Instanz.</param>
		/// <param name="selectListEntriesModels">SelectListenEntries Instanzen mit den Lookup-Values.</param>
		/// <param name="zEBuchungValueUseEnum">Typ der Belag als <see cref="ZEBuchungValueUseEnum"/></param>
		/// <param name="kategorien">Die Kategorien <see cref="BuchungAktionKategorieTSEnum"/> für der Buchungsaktion</param>
		/// <param name="zeProfilSchemaVersion">Tatsächliche Schemaversion des Profils.</param>
		/// <returns>ZEBuchungValueModel Instanz</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEBuchungValueModel CreateZEBuchungValueModelWithLookups(string buchungValueName, string buchungValueAnzeigeName, SelectListEntriesModel[] selectListEntriesModels, ZEBuchungValueUseEnum zEBuchungValueUseEnum, List<BuchungAktionKategorieTSEnum> kategorien, Version zeProfilSchemaVersion)
		{
			if (string.IsNullOrWhiteSpace(buchungValueName))
				throw new ArgumentNullException("buchungValueName");

			if (selectListEntriesModels == null)
				throw new ArgumentNullException("selectListEntriesModels");

			if (kategorien == null)
				throw new ArgumentNullException("kategorien");

			if (zeProfilSchemaVersion == null)
				throw new ArgumentNullException("zeProfilSchemaVersion");

			ZEBuchungValueLookup[] zEBuchungValueLookups = CreateZEBuchungValueLookupList(selectListEntriesModels, kategorien);
			if (zEBuchungValueLookups.Length == 0)
			{
				// Wenn keine Lookups gefunden wurden dann gib Null zurück
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "SelectList = '" + buchungValueName + "' enthaelt eine Entries");
				return null;
			}

			string defaultValue = null;
			// Bis 8.0.0.0-> ab 8.0.0.1
			if (zeProfilSchemaVersion.CompareTo(Version.Parse("8.0")) < 0)
			{
				// Wähle der erste Entry alphabetisch und setze als DefaultValue
				defaultValue = zEBuchungValueLookups.First().Key;
			}
			else
			{
				// LeerString damit in der XSL eine Typ-Konvertierung fehlt und der Wert im TD tag am Ende fehlt
				// siehe <sax:assign name="defaultValue"> in Transform-Action-to-PTerm-XML
				defaultValue = string.Empty;
			}

			var zEBuchungValue = new ZEBuchungValueModel()
			{
				Name = buchungValueName,
				AnzeigeName = string.IsNullOrWhiteSpace(buchungValueAnzeigeName) ? buchungValueName : buchungValueAnzeigeName,
				DefaultValue = defaultValue,
				Use = zEBuchungValueUseEnum,
				InputControl = ZEBuchungValueInputControlEnum.ComboBox,
				ScanOption = ZEScanOptionEnum.NumKeypad,
				ZEBuchungValueLookupList = zEBuchungValueLookups
			};

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungValueModelWithLookups BuchungValue='{zEBuchungValue.Name}' LookupValues Anzahl='{zEBuchungValue?.ZEBuchungValueLookupList?.Length}'");

			return zEBuchungValue;
		}

		/// <summary>
		/// Erstellt für ein ZEProfile Buchungsbelag-Lookup-Values
		/// </summary>
		/// <param name="selectListEntriesModels">SelectListenEntries Instanzen mit den Lookup-Values.</param>
		/// <param name="kategorien">Die Kategorien für den <see cref="BuchungAktionKategorieTSEnum"/> der Lookup-Values.</param>
		/// <returns>Eine Liste von ZEBuchungValueLookup Instanzen</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEBuchungValueLookup[] CreateZEBuchungValueLookupList(SelectListEntriesModel[] selectListEntriesModels, List<BuchungAktionKategorieTSEnum> kategorien)
		{
			if (selectListEntriesModels == null)
				throw new ArgumentNullException("selectListEntriesModels");

			if (kategorien == null)
				throw new ArgumentNullException("kategorien");

			List<ZEBuchungValueLookup> zEBuchungValueLookupList = new List<ZEBuchungValueLookup>();


			// 1. Filter erledigte Einträge
			// 2. Nur aktive Einträge
			selectListEntriesModels = selectListEntriesModels
				.Where(s => !s.Disabled)
				.Where(s => s.ValidToDate.GetValueOrDefault(DateTime.MaxValue).CompareTo(DateTime.Now) >= 0)
				.ToArray();

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungValueLookupList SelectListEntries. Anzahl = '{selectListEntriesModels.Length}'");

			foreach (SelectListEntriesModel selectListEntriesModel in selectListEntriesModels)
			{
				try
				{
					if (string.IsNullOrEmpty(selectListEntriesModel.EntryKey))
					{
						TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"SelectListEntry.EntryKey leer. SelectListEntryId = '{selectListEntriesModel.SelectListEntryId}' '{selectListEntriesModel.EntryText}'");
						continue;
					}

					ZEBuchungValueLookup zEBuchungValueLookup = CreateZEBuchungValueLookupModel(selectListEntriesModel, kategorien);

					zEBuchungValueLookupList.Add(zEBuchungValueLookup);
				}
				catch (Exception ex)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"SelectListEntryId='{selectListEntriesModel.SelectListEntryId}': {ex}");
				}
			}

			return zEBuchungValueLookupList.ToArray();
		}

		/// <summary>
		/// Erstellt für ein ZEProfile Buchungsbelag-Lookup-Value.
		/// </summary>
		/// <param name="selectListEntriesModel">Anzeigename der Buchungsbelag Instanz.</param>
		/// <param name="kategorien">Die Kategorien <see cref="BuchungAktionKategorieTSEnum"/> für der Buchungsaktion</param>
		/// <returns>ZEBuchungValueLookup Instanz</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEBuchungValueLookup CreateZEBuchungValueLookupModel(SelectListEntriesModel selectListEntriesModel, List<BuchungAktionKategorieTSEnum> kategorien)
		{
			if (selectListEntriesModel == null)
				throw new ArgumentNullException("selectListEntriesModel");

			if (kategorien == null)
				throw new ArgumentNullException("kategorien");

			var zEBuchungValueLookup = new ZEBuchungValueLookup()
			{
				Key = selectListEntriesModel.EntryKey,
				DisplayValue = selectListEntriesModel.EntryText,
				Sortierung = selectListEntriesModel.OrderKey,
			};
				
			zEBuchungValueLookup.Kategorien = kategorien.Select(k => ((int)k).ToString()).ToList();
			zEBuchungValueLookup.GiltBisDate = selectListEntriesModel.ValidToDate;

			return zEBuchungValueLookup;
		}


		/// <summary>
		/// Erstellt für die Aktion-Entry Gehen, ein BuchungValue GPS Instanz.
		/// </summary>
		/// <returns>Eine ZEBuchungValueModel Instanz oder Null.</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEBuchungValueModel CreateZEBuchungValueModelGPS()
		{
			return CreateZEBuchungValueModel("GPS", "GPS", "0", null, ZEBuchungValueInputControlEnum.Hidden, ZEBuchungValueUseEnum.Unknown, ZEScanOptionEnum.Allways);			
		}

		/// <summary>
		/// Erstellt für die Aktion-Entry Gehen, ein BuchungValue Relais Instanz.
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <returns>Eine ZEBuchungValueModel Instanz oder Null.</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEBuchungValueModel CreateZEBuchungValueModelRelaisSchaltung(TerminalModel terminalModel)
		{
			if (terminalModel == null)
				throw new ArgumentNullException("terminalModel");

			int defaultUnblockingTime = 5;

			if (!terminalModel.DoorOpenMode.HasValue)
				return null;

			TSDoorOpenModes tsDoorOpenModes = terminalModel.DoorOpenMode.Value;

			if (tsDoorOpenModes.Equals(TSDoorOpenModes.None))
				return null;

			if (tsDoorOpenModes == TSDoorOpenModes.WithPIN)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Device | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungValueModelRelaisSchaltung TSDoorOpenModes '{tsDoorOpenModes}' not supported");
				return null;
			}

			if (tsDoorOpenModes.HasFlag(TSDoorOpenModes.WithSpecialKey))
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Device | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungValueModelRelaisSchaltung TSDoorOpenModes '{TSDoorOpenModes.WithSpecialKey}' not supported");
				return null;
			}

			if (!tsDoorOpenModes.HasFlag(TSDoorOpenModes.WithIDCardReader1))
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Device | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungValueModelRelaisSchaltung TSDoorOpenModes Flag '{TSDoorOpenModes.WithIDCardReader1}' not found.");
				return null;
			}

			int? unblockingTime = null;

			if (terminalModel.SubHardware != null)
			{
				HardwareDoorModel doorHW = terminalModel.SubHardware.FirstOrDefault(h => h.GetType() == typeof(HardwareDoorModel)) as HardwareDoorModel;
				unblockingTime = doorHW?.UnblockingTime;
			}

			if(!unblockingTime.HasValue)
			{
				// Versuche das gesetzte Boheride
				if (terminalModel.BookOkTimeout.HasValue && terminalModel.BookOkTimeout > 0)
					unblockingTime = terminalModel.BookOkTimeout.Value;
			}

			if (!unblockingTime.HasValue)
			{
				// Nimme ein Default-Wert
				unblockingTime = defaultUnblockingTime;
			}

			string schaltDauerInSec = "SchaltdauerInSec";
			string defaultValue = $"{schaltDauerInSec}={unblockingTime.Value};";
			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungValueModelRelaisSchaltung TSDoorOPenModes '{tsDoorOpenModes}' BuchungValue='{_RelaisSchaltungBuchungValueName}' {schaltDauerInSec}='{defaultValue}'");

			return CreateZEBuchungValueModel(_RelaisSchaltungBuchungValueName, "Türöffnung", defaultValue, null, null, ZEBuchungValueUseEnum.Unknown, ZEScanOptionEnum.Allways);
		}

		/// <summary>
		/// Erstellt für ein ZEProfile Buchungsbelag Instanz.
		/// </summary>
		/// <param name="buchungValueName">Technischer Name der Buchungsbelag Instanz.</param>
		/// <param name="buchungValueAnzeigeName">Anzeigename der Buchungsbelag Instanz.</param>
		/// <param name="defaultValue">Standardwert bei der Anzeige.</param>
		/// <param name="sortierung">Optional, die Sortierung der Buchungsbelag.</param>
		/// <param name="zEBuchungValueInputControlEnum">Optional, das InputControl als <see cref="ZEBuchungValueInputControlEnum"/>.</param>
		/// <param name="zEBuchungValueUseEnum">Verwendung des Buchungsbelags als <see cref="ZEBuchungValueUseEnum"/>.</param>
		/// <param name="zEScanOptionEnum">Scan-Option als <see cref="ZEScanOptionEnum"/>.</param>
		/// <returns>Eine ZEBuchungValueModel Instanz</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private ZEBuchungValueModel CreateZEBuchungValueModel(string buchungValueName, string buchungValueAnzeigeName, string defaultValue, int? sortierung, 
			ZEBuchungValueInputControlEnum? zEBuchungValueInputControlEnum,
			ZEBuchungValueUseEnum zEBuchungValueUseEnum,
			ZEScanOptionEnum zEScanOptionEnum)
		{
			if (string.IsNullOrWhiteSpace(buchungValueName))
				throw new ArgumentNullException("buchungValueName");

			if (string.IsNullOrWhiteSpace(defaultValue))
				throw new ArgumentNullException("defaultValue");

			ZEBuchungValueModel zEBuchungValue = new ZEBuchungValueModel()
			{
				Name = buchungValueName,
				AnzeigeName = string.IsNullOrWhiteSpace(buchungValueAnzeigeName) ? buchungValueName : buchungValueAnzeigeName,
				DefaultValue = defaultValue,
				Use = zEBuchungValueUseEnum,
				InputControl = zEBuchungValueInputControlEnum,
				Sortierung = sortierung,
				ScanOption = zEScanOptionEnum
			};

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungValueModel BuchungValue='{zEBuchungValue.Name}' InputControl='{zEBuchungValueInputControlEnum}'");

			return zEBuchungValue;
		}

		/// <summary>
		/// Erstellt für ein ZEProfile die einzelnen Buchungsaktionen
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <param name="zeProfilSchemaVersion">Schema-Version von ZEProfil</param>
		/// <returns>Eine Liste von ZEBuchungAktionModel Instanzen</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEBuchungAktionModel> CreateZEBuchungAktionList(TerminalModel terminalModel, Version zeProfilSchemaVersion)
		{
			if (terminalModel == null)
				throw new ArgumentNullException("terminalModel");

			if (zeProfilSchemaVersion == null)
				throw new ArgumentNullException("zeProfilSchemaVersion");
			
			byte[] fileContentBuffer = ReadZEProfilFile(terminalModel);
			if (fileContentBuffer != null)
			{
				var buchungAktionListFromFile = GetCustomZEBuchungAktionListFromFile(fileContentBuffer, terminalModel);
				if (buchungAktionListFromFile != null)
				{
					// Die Lookups in den BuchungValues transformieren
					buchungAktionListFromFile = ReplaceCustomZEBuchungValueLookups(buchungAktionListFromFile, terminalModel);

					return buchungAktionListFromFile;
				}
			}

			List<ZEBuchungAktionModel> buchungaktionModels = CreateKommenGehenZEBuchungAktionen(terminalModel);
			int nextSortIndex = NextSortIndex(buchungaktionModels);
			int nextRowIndex = NextRowIndex(buchungaktionModels);

			// Fehlgruende als Unterbuchungen (optional) 
			if (terminalModel.RefIdFGSelectList.HasValue)
			{
				List<BuchungAktionKategorieTSEnum> kategorien = new List<BuchungAktionKategorieTSEnum>() { BuchungAktionKategorieTSEnum.Zusatzeingabe };
				var zEBuchungaktionModelFGList = CreateZEBuchungaktionModelsForFehlgrundList(terminalModel, kategorien, nextRowIndex, nextSortIndex, zeProfilSchemaVersion);
				buchungaktionModels.AddRange(zEBuchungaktionModelFGList);
				nextRowIndex = NextRowIndex(buchungaktionModels);
				nextSortIndex = NextSortIndex(buchungaktionModels);
			}

			// Dienstgangs Typen
			var zEBuchungaktionModelDienstList = CreateDienstZEBuchungAktionen(terminalModel, nextRowIndex, nextSortIndex);
			if (zEBuchungaktionModelDienstList != null)
			{
				buchungaktionModels.AddRange(zEBuchungaktionModelDienstList);
				nextRowIndex = NextRowIndex(buchungaktionModels);
				nextSortIndex = NextSortIndex(buchungaktionModels);
			}

			// Projekt-Lookups als Unterbuchungen (optional)
			var selectListModels = _SelectListService.GetAllForTerminal(terminalModel.DeviceId);
			if (selectListModels != null)
			{
				List<BuchungAktionKategorieTSEnum> kategorien = new List<BuchungAktionKategorieTSEnum>() { BuchungAktionKategorieTSEnum.Projekt };
				foreach (var selectListModel in selectListModels)
				{
					// Ignoriere im Terminal zugewiesene FG oder InfoKonto-SelectList
					if (terminalModel.RefIdFGSelectList.HasValue)
					{
						if (terminalModel.RefIdFGSelectList.Value == selectListModel.SelectListId)
						{
							TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungAktionList Ignore FGSelectListId '{terminalModel.RefIdFGSelectList.Value}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());
							continue;
						}
					}

					if (terminalModel.RefIdInfoSelectList.HasValue)
					{
						if (terminalModel.RefIdInfoSelectList.Value == selectListModel.SelectListId)
						{
							TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungAktionList Ignore InfoSelectListId '{terminalModel.RefIdInfoSelectList.Value}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());
							continue;
						}
					}
				
					var zEBuchungaktionModelPLList = CreateZEBuchungaktionenModelsForSelectList(terminalModel, selectListModel, kategorien, nextSortIndex, nextRowIndex, zeProfilSchemaVersion);
					buchungaktionModels.AddRange(zEBuchungaktionModelPLList);
					nextRowIndex = NextRowIndex(buchungaktionModels);
					nextSortIndex = NextSortIndex(buchungaktionModels);
				}
			}

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEBuchungAktionList Gesamtanzahl='{buchungaktionModels.Count}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());

			return buchungaktionModels;
		}

		/// <summary>
		/// Erstellt die Buchungsaktionen Kommen und Gehen.
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <returns>Eine Liste von ZEBuchungAktionModel Instanzen</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEBuchungAktionModel> CreateKommenGehenZEBuchungAktionen(TerminalModel terminalModel)
		{
			List<BuchungAktionKategorieTSEnum> kategorien = new List<BuchungAktionKategorieTSEnum>() { BuchungAktionKategorieTSEnum.KommenGehen };
			if (CreateBookingWildCardMode(terminalModel).Equals(ZEBookingWildCardModeEnum.WithKategorie))
				kategorien.Add(BuchungAktionKategorieTSEnum.Wildcard);

			ZEBuchungValueModel zEBuchungValueGPS = CreateZEBuchungValueModelGPS();

			List<ZEBuchungValueModel> buchungValueModelsKommen = new List<ZEBuchungValueModel>() { zEBuchungValueGPS };
			List<ZEBuchungValueModel> buchungValueModelsGehen = new List<ZEBuchungValueModel>() { zEBuchungValueGPS };

			if (terminalModel.DoorOpenMode.HasValue)
			{
				TSDoorOpenModes tsDoorOpenMode = terminalModel.DoorOpenMode.Value;
				ZEBuchungValueModel buchungValueRelaisSchaltung = CreateZEBuchungValueModelRelaisSchaltung(terminalModel);
				if (buchungValueRelaisSchaltung != null)
				{
					if (tsDoorOpenMode.HasFlag(TSDoorOpenModes.WithComeKey))
						buchungValueModelsKommen.Add(buchungValueRelaisSchaltung);

					if (tsDoorOpenMode.HasFlag(TSDoorOpenModes.WithGoKey))
						buchungValueModelsGehen.Add(buchungValueRelaisSchaltung);
				}
			}

			var zEBuchungAktionen = new List<ZEBuchungAktionModel>();

			#region Buchung Kommen
			zEBuchungAktionen.Add(
				CreateZEBuchungaktionModel(
					name: BuchungModelMappingHelper.DefaultBuchungaktionNameKommen,
					anzeigeName: ResStrings.sZEBuchungAktionAnzeigeName_Kommen,
					buchungAktionType: BuchungsTypeEnum.Come,
					kategorien: kategorien,
					sortierung: 1,
					iconId: "action_kommen",
					sortierungSpalte: 1,
					sortierungZeile: 1,
					zEBuchungValues: buchungValueModelsKommen,
					buchungslogikDefaultAktionEnum: ZEBuchungslogikDefaultAktionEnum.Come,
					buchungslogikFolgeaktion: new ZEBuchungslogikFolgeaktionModel() { Folgeaktion = BuchungModelMappingHelper.DefaultBuchungaktionNameGehen, LastBookingMaxAgeMinutes = 660 }));
			#endregion
			#region Buchung Gehen
			zEBuchungAktionen.Add(
				CreateZEBuchungaktionModel(
					name: BuchungModelMappingHelper.DefaultBuchungaktionNameGehen,
					anzeigeName: ResStrings.sZEBuchungAktionAnzeigeName_Gehen,
					buchungAktionType: BuchungsTypeEnum.Go,
					kategorien: kategorien,
					sortierung: 2,
					iconId: "action_gehen",
					sortierungSpalte: 2,
					sortierungZeile: 1,
					zEBuchungValues: buchungValueModelsGehen));
			#endregion

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateKommenGehenZEBuchungAktionen Anzahl='{zEBuchungAktionen.Count}'");
			return zEBuchungAktionen;
		}

		/// <summary>
		/// Erstellt die Buchungsaktionen für den Dienstgang.
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <param name="startRowIndex">Der Start-Zeilenindex für alle Aktionen der erzeugten Selectlist-Lookup-Values.</param>
		/// <param name="startSortIndex">Der Start-Sortierungsindex für die Aktionen.</param>
		/// <returns>Eine Liste von ZEBuchungAktionModel Instanzen</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEBuchungAktionModel> CreateDienstZEBuchungAktionen(TerminalModel terminalModel, int startRowIndex, int startSortIndex)
		{
			List<BuchungAktionKategorieTSEnum> kategorien = new List<BuchungAktionKategorieTSEnum>() { BuchungAktionKategorieTSEnum.Dienstgang };
			if (CreateBookingWildCardMode(terminalModel).Equals(ZEBookingWildCardModeEnum.WithKategorie))
				kategorien.Add(BuchungAktionKategorieTSEnum.Wildcard);

			ZEBuchungValueModel zEBuchungValueGPS = CreateZEBuchungValueModelGPS();

			List<ZEBuchungValueModel> buchungValueModelsKommen = new List<ZEBuchungValueModel>() { zEBuchungValueGPS };
			List<ZEBuchungValueModel> buchungValueModelsGehen = new List<ZEBuchungValueModel>() { zEBuchungValueGPS };

			if (terminalModel.DoorOpenMode.HasValue)
			{
				TSDoorOpenModes tsDoorOpenMode = terminalModel.DoorOpenMode.Value;
				ZEBuchungValueModel buchungValueRelaisSchaltung = CreateZEBuchungValueModelRelaisSchaltung(terminalModel);
				if (buchungValueRelaisSchaltung != null)
				{
					if (tsDoorOpenMode.HasFlag(TSDoorOpenModes.WithComeKey))
						buchungValueModelsKommen.Add(buchungValueRelaisSchaltung);

					if (tsDoorOpenMode.HasFlag(TSDoorOpenModes.WithGoKey))
						buchungValueModelsGehen.Add(buchungValueRelaisSchaltung);
				}
			}

			var zEBuchungAktionen = new List<ZEBuchungAktionModel>();

			#region Buchungaktion Kommen
			zEBuchungAktionen.Add(
				CreateZEBuchungaktionModel(
					name: BuchungModelMappingHelper.DefaultBuchungaktionNameKommenDienst,
					anzeigeName: ResStrings.sZEBuchungAktionAnzeigeName_Dienstgang,
					buchungAktionType: BuchungsTypeEnum.DesireKommen,
					kategorien: kategorien,
					sortierung: startSortIndex,
					iconId: "action_ende2",
					sortierungSpalte: 1,
					sortierungZeile: startRowIndex,
					zEBuchungValues: buchungValueModelsKommen,
					buchungslogikFolgeaktion: new ZEBuchungslogikFolgeaktionModel() { Folgeaktion = BuchungModelMappingHelper.DefaultBuchungaktionNameGehen, LastBookingMaxAgeMinutes = 660 }));
			#endregion

			#region Buchungaktion Gehen
			zEBuchungAktionen.Add(
				CreateZEBuchungaktionModel(
					name: BuchungModelMappingHelper.DefaultBuchungaktionNameGehenDienst,
					anzeigeName: ResStrings.sZEBuchungAktionAnzeigeName_Dienstgang,
					buchungAktionType: BuchungsTypeEnum.Dienstbeginn,
					kategorien: kategorien,
					sortierung: ++startSortIndex,
					iconId: "action_beginn2",
					sortierungSpalte: 2,
					sortierungZeile: startRowIndex,
					zEBuchungValues: buchungValueModelsGehen));
			#endregion

			return zEBuchungAktionen;
		}

		/// <summary>
		/// Erstellt die Ausweiskategorien
		/// </summary>
		/// <param name="idCardModel">Der Ausweis als <see cref="IdCardModel"/> Instanz</param>
		/// <returns></returns>
		private List<string> CreateZEMitarbeiterKategorien(IdCardModel idCardModel)
		{
			List<string> kategorien = new List<string>();

			if (idCardModel == null)
				return kategorien;

			// Kategorie Standard wird immer gesetzt
			kategorien.Add(((int)BuchungAktionKategorieTSEnum.Standard).ToString());

			// Optional, PermKeySel.FreischalteKeyPaketNummer 1='Sollarbeitszeit'
			if (idCardModel.PermKeySel)
				kategorien.Add(((int)BuchungAktionKategorieTSEnum.Sollarbeitszeit).ToString());

			// Optional, PermKeyOfficial.FreischalteKeyPaketNummer 2='Kommen gehen'
			if (idCardModel.PermKeyOfficial)
				kategorien.Add(((int)BuchungAktionKategorieTSEnum.KommenGehen).ToString());

			// Optional, PermKeySel = Fehlgruende
			if (idCardModel.PermKeySel)
				kategorien.Add(((int)BuchungAktionKategorieTSEnum.Zusatzeingabe).ToString());

			// Optional, PermKeySel.FreischalteKeyPaketNummer 5='Projekt'
			if (idCardModel.PermProject)
				kategorien.Add(((int)BuchungAktionKategorieTSEnum.Projekt).ToString());

			return kategorien;
		}

		/// <summary>
		/// Erstellt die Buchungsaktionen für ein Zusatzselectliste / FG oder Projekt.
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <param name="selectListModel">Die Selectliste als <see cref="SelectListModel"/> Instanz</param>
		/// <param name="kategorien">Die Kategorien für den <see cref="BuchungAktionKategorieTSEnum"/> der Buchungsvorgänge.</param>
		/// <param name="startSortIndex">Der Start-Sortierungsindex für alle Aktionen der erzeugten Selectlist-Lookup-Values.</param>
		/// <param name="startRowIndex">Der Start-Zeilenindex für alle Aktionen der erzeugten Selectlist-Lookup-Values.</param>
		/// <param name="zeProfilSchemaVersion">Schema-Version ZEProfile</param>
		/// <returns>Eine Liste von ZEBuchungAktionModel Instanzen</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEBuchungAktionModel> CreateZEBuchungaktionenModelsForSelectList(TerminalModel terminalModel, SelectListModel selectListModel, List<BuchungAktionKategorieTSEnum> kategorien, int startSortIndex, int startRowIndex, Version zeProfilSchemaVersion)
		{
			if (selectListModel == null)
				throw new ArgumentNullException("selectListModel");

			if (kategorien == null)
				throw new ArgumentNullException("kategorien");

			if (zeProfilSchemaVersion == null)
				throw new ArgumentNullException("zeProfilSchemaVersion");
			
			TSEnvironment.DbLogger.LogEvent( TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateBuchungaktionenModelsForSelectList SelectListId ='{selectListModel.SelectListId}' Name = '{selectListModel.Name}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());

			var buchungaktionModels = new List<ZEBuchungAktionModel>();

			string selectListAnzeigeName = GetSelectListAnzeigeName(terminalModel.DeviceId, selectListModel);

			ZEBuchungValueModel zEBuchungValueLookups = CreateZEBuchungValueModelWithLookups(selectListModel.Name, selectListAnzeigeName, selectListModel.Entries, ZEBuchungValueUseEnum.Required, kategorien, zeProfilSchemaVersion);

			if (zEBuchungValueLookups == null)
				return buchungaktionModels;

			// Gehe und Kommen Unterbuchung mit dem Lookup-Value
			int sortierungSpalte = 1;

			// Kommen
			var zEBuchungAktion = CreateZEBuchungaktionModel(
				name: "Lookup_" + selectListModel.Name + "_Beginn",
				anzeigeName: $"{selectListAnzeigeName?.Trim()} {ResStrings.sZEBuchungAktionAnzeigeName_Beginn}",
				buchungAktionType: BuchungsTypeEnum.WorkStart,
				kategorien: kategorien,
				sortierung: startSortIndex++,
				iconId: "action_beginn",
				sortierungSpalte: sortierungSpalte++,
				sortierungZeile: startRowIndex,
				zEBuchungValues: new List<ZEBuchungValueModel>() { zEBuchungValueLookups, CreateZEBuchungValueModelGPS() });

			buchungaktionModels.Add(zEBuchungAktion);

			// Gehen
			zEBuchungAktion = CreateZEBuchungaktionModel(
				name: "Lookup_" + selectListModel.Name + "_Ende",
				anzeigeName: $"{selectListAnzeigeName?.Trim()} {ResStrings.sZEBuchungAktionAnzeigeName_Ende}",
				buchungAktionType: BuchungsTypeEnum.WorkEnd,
				kategorien: kategorien,
				sortierung: startSortIndex++,
				iconId: "action_ende",
				sortierungSpalte: sortierungSpalte++,
				sortierungZeile: startRowIndex,
				zEBuchungValues: new List<ZEBuchungValueModel>() { CreateZEBuchungValueModelGPS() });

			buchungaktionModels.Add(zEBuchungAktion);

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateBuchungaktionenModelsForSelectList SelectListId ='{selectListModel.SelectListId}' LookupValues Anzahl='{zEBuchungValueLookups?.ZEBuchungValueLookupList?.Length}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());

			return buchungaktionModels;
		}

		/// <summary>
		/// Erstellt die Buchungsaktionen für die Fehlgrund-SelectList im Terminal. Definiert in Terminal -> Datenbasis
		/// </summary>
		/// <param name="terminalModel">Das Terminal mit der FG-Fremdschlüssel</param>
		/// <param name="kategorien">Die Kategorien <see cref="BuchungAktionKategorieTSEnum"/> für der Buchungsaktion</param>
		/// <param name="startRowIndex">Der Start-Zeilenindex für alle Aktionen der erzeugten Selectlist-Lookup-Values.</param>
		/// <param name="startSortIndex">Der Start-Sortierungsindex für alle Aktionen der erzeugten Selectlist-Lookup-Values.</param>
		/// <param name="zeProfilSchemaVersion">Schema-Version ZEProfile</param>
		/// <returns>Eine Liste von ZEBuchungAktionModel Instanzen</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEBuchungAktionModel> CreateZEBuchungaktionModelsForFehlgrundList(TerminalModel terminalModel, List<BuchungAktionKategorieTSEnum> kategorien, int startRowIndex, int startSortIndex, Version zeProfilSchemaVersion)
		{
			if (kategorien == null)
				throw new ArgumentNullException("kategorien");

			if (zeProfilSchemaVersion == null)
				throw new ArgumentNullException("zeProfilSchemaVersion");

			var baktionModels = new List<ZEBuchungAktionModel>();

			int refIdFGSelectList = terminalModel.RefIdFGSelectList ?? -100;

			SelectListModel selectListModel = _SelectListService.Get(refIdFGSelectList);

			if (selectListModel?.Entries == null)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateBuchungaktionModelsForFehlgrundList SelectListId = '{refIdFGSelectList}' Name = '{selectListModel?.Name}' keine SelectListEntries");
				return baktionModels;
			}

			// Optional: Wenn der TÜR-Relais-Schaltung aktiv ist!
			ZEBuchungValueModel zEBuchungValueRelais = null;
			if (terminalModel.DoorOpenMode.HasValue)
			{
				zEBuchungValueRelais = CreateZEBuchungValueModelRelaisSchaltung(terminalModel);
			}

			// Mapping von Fehlgruenden auf Aktionen
			MappingSelectListEntryBuchungaktionModel[] listEntryBuchungaktionMappings = GetAllMappingSelectListEntryBuchungaktion(terminalModel, selectListModel.Name);
			SelectListEntriesModel[] freeSelectListEntries = selectListModel.Entries;
			if (listEntryBuchungaktionMappings != null)
			{
				SelectListEntriesModel[] hasMappingSelectListEntries=null;
				// Verwende alle Einträge im Liste die Mapping vorhanden sind zuerst
				hasMappingSelectListEntries = selectListModel.Entries.Where(e => listEntryBuchungaktionMappings.Select(m => m.SelectListEntryText).Contains(e.EntryText)).OrderBy(e => e.OrderKey).ToArray();
				// Verwende alle Einträge im Liste die Mapping NICHT vorhanden sind zuletzt
				freeSelectListEntries = selectListModel.Entries.Where(e => !hasMappingSelectListEntries.Select(m => m.SelectListEntryId).Contains(e.SelectListEntryId)).OrderBy(e => e.OrderKey).ToArray();

				foreach (SelectListEntriesModel sourceSelectListEntry in hasMappingSelectListEntries)
				{
					MappingSelectListEntryBuchungaktionModel[] mappingSelectListEntryBuchungaktionModelsForSelectListEntry = listEntryBuchungaktionMappings
						.Where(m => m.SelectListEntryText.Equals(sourceSelectListEntry.EntryText, StringComparison.OrdinalIgnoreCase))
						.ToArray();

					if (mappingSelectListEntryBuchungaktionModelsForSelectListEntry == null || mappingSelectListEntryBuchungaktionModelsForSelectListEntry.Length == 0)
						continue;

					var zEBuchungValueKomptabilitaetslauf = new ZEBuchungValueModel()
					{
						Name = selectListModel.Name,
						AnzeigeName = sourceSelectListEntry.EntryText, // display Test
						DefaultValue = sourceSelectListEntry.EntryKey,
						Use = ZEBuchungValueUseEnum.Unknown
					};

					int buchungValuesCountForMapping = 1;

					foreach (var mappingModel in mappingSelectListEntryBuchungaktionModelsForSelectListEntry)
					{
						List<ZEBuchungValueModel> zEBuchungValueModels = new List<ZEBuchungValueModel>() { zEBuchungValueKomptabilitaetslauf, CreateZEBuchungValueModelGPS() };
						if (zEBuchungValueRelais != null)
						{
							TSDoorOpenModes tSDoorOpenMode = terminalModel.DoorOpenMode.GetValueOrDefault(TSDoorOpenModes.None);

							if (tSDoorOpenMode.HasFlag(TSDoorOpenModes.WithComeKey))
							{
								if (mappingModel.BuchungType == BuchungsTypeEnum.Come || mappingModel.BuchungType == BuchungsTypeEnum.DesireKommen || mappingModel.BuchungType == BuchungsTypeEnum.CompensateBreakBeginn)
								{
									zEBuchungValueModels.Add(zEBuchungValueRelais);
								}
							}

							if (tSDoorOpenMode.HasFlag(TSDoorOpenModes.WithGoKey))
							{
								if (mappingModel.BuchungType == BuchungsTypeEnum.Go || mappingModel.BuchungType == BuchungsTypeEnum.Dienstbeginn || mappingModel.BuchungType == BuchungsTypeEnum.CompensateBreakEnde)
								{
									zEBuchungValueModels.Add(zEBuchungValueRelais);
								}
							}
						}

						var zEBuchungAktionFG = CreateZEBuchungaktionModel(
							name: $"FG_{selectListModel.Name}_{sourceSelectListEntry.EntryText}_{mappingModel.BuchungType}",
							anzeigeName: $"{(string.IsNullOrWhiteSpace(mappingModel.AnzeigeName) ? sourceSelectListEntry.EntryText : mappingModel.AnzeigeName)}",
							buchungAktionType: mappingModel.BuchungType,
							kategorien: kategorien,
							sortierung: startSortIndex++,
							iconId: string.IsNullOrWhiteSpace(mappingModel.IconId) ? "action_beginn" : mappingModel.IconId,
							sortierungSpalte: mappingModel.SortierungSpalte,
							sortierungZeile: startRowIndex,
							zEBuchungValues: zEBuchungValueModels);

						baktionModels.Add(zEBuchungAktionFG);

						if (buchungValuesCountForMapping >= 2)
						{
							startRowIndex++;
							buchungValuesCountForMapping = 0;
						}

						buchungValuesCountForMapping++;
					}

					if (buchungValuesCountForMapping > 1)
						startRowIndex++;
				}
			}


			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateBuchungaktionModelsForFehlgrundList SelectListId = '{selectListModel.SelectListId}' Name = '{selectListModel.Name}' '{freeSelectListEntries.Length}' Entries fuer Lookups");

			string selectListAnzeigeName = GetSelectListAnzeigeName(terminalModel.DeviceId, selectListModel);

			List<ZEBuchungValueModel> zEBuchungValuesKommen = new List<ZEBuchungValueModel>();
			List<ZEBuchungValueModel> zEBuchungValuesGehen = new List<ZEBuchungValueModel>();

			int sortierungSpalte = 1;

			// FG für Kommen
			var zEBuchungValueLookups = CreateZEBuchungValueModelWithLookups(selectListModel.Name, selectListAnzeigeName, freeSelectListEntries, ZEBuchungValueUseEnum.Required, kategorien, zeProfilSchemaVersion);

			if (zEBuchungValueLookups != null)
			{
				zEBuchungValuesKommen.Add(zEBuchungValueLookups);
				zEBuchungValuesGehen.Add(zEBuchungValueLookups);
			}

			// FG zusätzlich GPS
			var zEBuchungValueGPS = CreateZEBuchungValueModelGPS();
			if (zEBuchungValueGPS != null)
			{
				zEBuchungValuesKommen.Add(zEBuchungValueGPS);
				zEBuchungValuesGehen.Add(zEBuchungValueGPS);
			}

			// FG optional Relais
			if (zEBuchungValueRelais != null)
			{
				TSDoorOpenModes tSDoorOpenMode = terminalModel.DoorOpenMode.GetValueOrDefault(TSDoorOpenModes.None);

				if (tSDoorOpenMode.HasFlag(TSDoorOpenModes.WithComeKey))
					zEBuchungValuesKommen.Add(zEBuchungValueRelais);

				if (tSDoorOpenMode.HasFlag(TSDoorOpenModes.WithGoKey))
					zEBuchungValuesGehen.Add(zEBuchungValueRelais);
			}

			// Gehe und Kommen Unterbuchung mit dem Lookup-Value
			var zEBuchungAktion = CreateZEBuchungaktionModel(
				name: $"FG_{selectListModel.Name}_Kommen",
				anzeigeName: $"{ResStrings.sZEBuchungAktionAnzeigeName_Kommen} {selectListAnzeigeName?.Trim()}", 
				buchungAktionType: BuchungsTypeEnum.Come,
				kategorien: kategorien,
				sortierung: startSortIndex++,
				iconId: "action_kommen",
				sortierungSpalte: sortierungSpalte++,
				sortierungZeile: startRowIndex,
				zEBuchungValues: zEBuchungValuesKommen);

			baktionModels.Add(zEBuchungAktion);

			zEBuchungAktion = CreateZEBuchungaktionModel(
				name: $"FG_{selectListModel.Name}_Gehen",
				anzeigeName: $"{ResStrings.sZEBuchungAktionAnzeigeName_Gehen} {selectListAnzeigeName?.Trim()}",
				buchungAktionType: BuchungsTypeEnum.Go,
				kategorien: kategorien,
				sortierung: startSortIndex++,
				iconId: "action_gehen",
				sortierungSpalte: sortierungSpalte,
				sortierungZeile: startRowIndex,
				zEBuchungValues: zEBuchungValuesGehen);

			baktionModels.Add(zEBuchungAktion);

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateBuchungaktionModelsForFehlgrundList SelectListId = '{selectListModel.SelectListId}' Name = '{selectListModel.Name}' Anzahl='{baktionModels.Count}'  Buchungaktionen erzeugt");

			return baktionModels;
		}

		/// <summary>
		/// Erstellt die PreventBookingSeconds für den Terminal zu dem ZEProfile
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <param name="automatikmodusModels">Die Automatikvorgänge des Profils als <see cref="ZEAutomatikmodusModel"/> Instanzen</param>
		/// <returns>Die Anzahl von Sekunden aus dem BookLockTimeout oder Null. Bei vorhandenen Automatikvorgängen ist der Fallback 5 Sekunden.</returns>
		private int? CreateBookingPreventRepeatedSeconds(TerminalModel terminalModel, List<ZEAutomatikmodusModel> automatikmodusModels)
		{
			if (terminalModel == null)
				return null;

			// Kein Profielautomatikvorgang vorhanden, dann übergebe BookLockTimeout aus Terminal-To-Profile-Mapping
			// Bei einem oder mehreren Profilautomatikvorgängen übergebe BookLockTimeout oder eine Fallback von 5 Sekunden
			var bookingRepeatedPreventSeconds = automatikmodusModels == null || automatikmodusModels.Count <= 0
				? terminalModel.BookLockTimeout ?? null
				: terminalModel.BookLockTimeout ?? 5;

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateBookingOkSeconds Set to '{bookingRepeatedPreventSeconds}' seconds");

			return bookingRepeatedPreventSeconds;
		}

		/// <summary>
		/// Holt gesuchte Selectglist für der Terminal der Anzeigename
		/// </summary>
		/// <param name="deviceId">Terminal-Id</param>
		/// <param name="selectListModel">Die gesuchte Select-List</param>
		/// <returns>Gefunden Anzeigename oder Null.</returns>
		private string GetSelectListAnzeigeName(int deviceId, SelectListModel selectListModel)
		{
			if (selectListModel == null)
				return null;

			var mappingSelectListsModels = _MappingSelectListsService.GetAllForDeviceId(deviceId);
			string selectListAnzeigename = mappingSelectListsModels.FirstOrDefault(s=>s.SelectListName.Equals(selectListModel.Name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(s.AnzeigeName))?.AnzeigeName;
			if(selectListAnzeigename == null)
				selectListAnzeigename = selectListModel.Description;

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"GetSelectListAnzeigeName SelectListId = '{selectListModel.SelectListId}' Name = '{selectListModel.Name}' AnzeigeName='{selectListAnzeigename}'");
			return selectListAnzeigename;
		}

		/// <summary>
		/// Ermittelt den nächsten Zeilenindex. Pro Zeile werden zwei Aktionen angezeigt.
		/// </summary>
		/// <param name="zEBuchungAktionModels">Die bisherigen Buchungsaktionen</param>
		/// <returns>Der nächste Zeilenindex</returns>
		private int NextRowIndex(List<ZEBuchungAktionModel> zEBuchungAktionModels)
		{
			if (zEBuchungAktionModels == null)
				return 1;

			int nextRowIndex = (int)Math.Ceiling(zEBuchungAktionModels.Count / 2.0) + 1;
			return nextRowIndex;
		}

		/// <summary>
		/// Ermittelt den nächsten Sortierungsindex
		/// </summary>
		/// <param name="zEBuchungAktionModels">Die bisherigen Buchungsaktionen</param>
		/// <returns>Der nächste Sortierungsindex</returns>
		private int NextSortIndex(List<ZEBuchungAktionModel> zEBuchungAktionModels)
		{
			if (zEBuchungAktionModels == null)
				return 1;

			int nextSortIndex = zEBuchungAktionModels.Count + 1;
			return nextSortIndex;
		}

		/// <summary>
		/// Holt also Mapping-Werte
		/// </summary>
		/// <param name="terminalModel">Das Terminal. Aus der <see cref="TerminalModel"/> Instanz wird DeviceId entnommen</param>
		/// <param name="selectListName">Der Name/Referenz der Select-List</param>
		/// <returns>Eine <see cref="MappingSelectListEntryBuchungaktionModel"/>Instanz für gesuchte andernfalls Null.</returns>
		private MappingSelectListEntryBuchungaktionModel[] GetAllMappingSelectListEntryBuchungaktion(TerminalModel terminalModel, string selectListName)
		{
			MappingSelectListEntryBuchungaktionModel[] allBuchungaktionModels = _MappingSelectListEntryBuchungaktionService.GetAll();
			if (allBuchungaktionModels == null)
				return null;

			// Belege haben Vorrang zu einen bestimmten Terminal die ohne Terminalzuweisung
			var mappingSelectListEntries = allBuchungaktionModels
								.Where(m => m.DeviceId == terminalModel.DeviceId)
								.Where(m => m.SelectListName.Equals(selectListName, StringComparison.OrdinalIgnoreCase)).ToList();

			// Belege ohne Terminalzuweisung
			var mappingSelectListEntriesGlobal = allBuchungaktionModels
								.Where(m => m.DeviceId == 0)
								.Where(m => m.SelectListName.Equals(selectListName, StringComparison.OrdinalIgnoreCase))
								.Where(m => !mappingSelectListEntries.Select(u => u.SelectListEntryText).Contains(m.SelectListEntryText));

			mappingSelectListEntries.AddRange(mappingSelectListEntriesGlobal);

			return mappingSelectListEntries.ToArray();
		}

		/// <summary>
		/// Liest die ZE-Profil-Xml-Datei
		/// </summary>
		/// <param name="terminalModel">Das Terminalmodel</param>
		/// <returns>Gelesene Xml-Inhalt als byte[] oder Null, wenn keine Datei vorhanden ist.</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private byte[] ReadZEProfilFile(TerminalModel terminalModel)
		{
			if (terminalModel == null)
				throw new ArgumentNullException(nameof(terminalModel));

			// Im STORAGE/PARA/<Protocol>/ derTService-Installation sollte eine .xml vorhanden sein
			// Datei-Inhalte müssen den Anforderungen an das ZEProfil-Xml entsprechen
			// ZEProfil_<TSerielllnummer>.xml z.B. ZEProfil_DX_RF_0001.xml
			// Bsp. '<SerialNumber> *' -> File='ZEProfil_ALL.xml'
			// Bsp. '<SerialNumer> DX/HDLM_0001 -> File='ZEProfil_DX_HDLM_0001.xml'

			string fileName = CreateZEProfilFilename(terminalModel.SerialNumber);
			if (string.IsNullOrWhiteSpace(fileName))
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "GetCustomZEBuchungAktionListFromFile ZEProfil-Filename null or empty", terminalModel.DeviceId, terminalModel.Protocol.ToString());
				return null;
			}

			string path = Path.Combine(TSEnvironment.BaseDatDirPath, "STORAGE", "PARA", terminalModel.Protocol.ToString(), fileName);
			
			if (!File.Exists(path))
			{
				// Fallback auf ZEProfil.xml (ohne Seriennummer)
				string fallbackFileName = CreateZEProfilFallbackFilename();
				path = Path.Combine(TSEnvironment.BaseDatDirPath, "STORAGE", "PARA", terminalModel.Protocol.ToString(), fallbackFileName);
				if (!File.Exists(path))
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), "GetCustomZEBuchungAktionListFromFile File not found '" + path + "'", terminalModel.DeviceId, terminalModel.Protocol.ToString());
					return null;
				}
			}

			return File.ReadAllBytes(path);
		}

		/// <summary>
		/// Liest aus dem Custom-ZEProfil die Buchungsaktionen.
		/// Lediglich die Buchungslisten werden eingelesen. Alle andere Einstellungen werden nicht verwendet.
		/// </summary>
		/// <param name="fileContent">File Inhalt</param>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <returns>Eine Liste von ZEBuchungAktionModel Instanzen erstellt aus den aktuell vorhandenen Zeiterfassungsprofile und ob nicht Null</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEBuchungAktionModel> GetCustomZEBuchungAktionListFromFile(byte[] fileContent, TerminalModel terminalModel)
		{
			if (fileContent == null)
				throw new ArgumentNullException("fileContent");

			if (terminalModel == null)
				throw new ArgumentNullException(nameof(terminalModel));

			ZELoadResultModel loadResultModel = ProfilService.Load(fileContent, true);

			if (loadResultModel.IsSuccess)
			{
				if (loadResultModel.ZEProfil?.ZEBuchungAktionList != null && loadResultModel.ZEProfil.ZEBuchungAktionList.Count > 0)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"Anzahl Buchungsaktionen aus Custom-ZEProfil: '{loadResultModel.ZEProfil.ZEBuchungAktionList.Count}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());
					return loadResultModel.ZEProfil.ZEBuchungAktionList;
				}
			}
			else
			{
				string error = "Fehler beim Laden.";
				if (loadResultModel?.Messages != null)
				{
					IEnumerable<string> msgErrors = loadResultModel.Messages.Where(m => m.Level == ZEValidationMessageLevelEnum.Error).Select(m => m.Message);
					error = string.Join(";", msgErrors);
				}

				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"Custom-ZEProfil-Xml: " + error, terminalModel.DeviceId, terminalModel.Protocol.ToString());
				throw new Exception("Ungültiges XML ZEProfil. " + error);
			}

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"Keine Buchungsaktionen in Custom-ZEProfil gefunden", terminalModel.DeviceId, terminalModel.Protocol.ToString());
			return null;
		}
		/// <summary>
		/// Erstellt für ein ZEProfile die Automatikvorgänge
		/// </summary>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <returns>Eine Liste von ZEAutomatikmodusModel Instanzen</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEAutomatikmodusModel> CreateZEAutomatikModusList(TerminalModel terminalModel)
		{
			List<ZEAutomatikmodusModel> zEAutomatikmodusList = new List<ZEAutomatikmodusModel>();
			if (terminalModel == null)
				return zEAutomatikmodusList;

			// Lese das Custom Zeiterfassungsprofil
			// Der Rest von Parameter interessiert uns nicht
			byte[] fileContent = ReadZEProfilFile(terminalModel);
			if (fileContent != null)
			{
				var zEAutomatikmodusListFromFile = GetCustomZEAutomatikModusListFromFile(fileContent, terminalModel);
				if (zEAutomatikmodusListFromFile != null)
					return zEAutomatikmodusListFromFile;
			}

			if (terminalModel.BookLogicalOrder.GetValueOrDefault(0) == 1)
			{
				var zEAutomatikmodus = CreateZEAutomatikmodusModel(ZEAutomatikmodusEnum.Gehen, null, null, null);
				zEAutomatikmodusList.Add(zEAutomatikmodus);
			}
			
			if (terminalModel.RefIdComeKeyDefaultTimeZone.HasValue)
			{
				// Hole die Zeitzone 
				var zEAutomatikmodusModels = CreateZEAutomatikmodusListForTimezoneId(terminalModel.RefIdComeKeyDefaultTimeZone.Value, ZEAutomatikmodusEnum.Kommen, BuchungModelMappingHelper.DefaultBuchungaktionNameKommen);
				if (zEAutomatikmodusModels != null)
					zEAutomatikmodusList.AddRange(zEAutomatikmodusModels);
			}

			if(terminalModel.RefIdGoKeyDefaultTimeZone.HasValue)
			{
				// Hole die Zeitzone 
				var zEAutomatikmodusModels = CreateZEAutomatikmodusListForTimezoneId(terminalModel.RefIdGoKeyDefaultTimeZone.Value, ZEAutomatikmodusEnum.Gehen, BuchungModelMappingHelper.DefaultBuchungaktionNameGehen);
				if(zEAutomatikmodusModels != null)
					zEAutomatikmodusList.AddRange(zEAutomatikmodusModels);
			}

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEAutomatikModusList Anzahl='{zEAutomatikmodusList.Count}'");
			return zEAutomatikmodusList;
		}

		/// <summary>
		/// Liest aus dem Custom-ZEProfil die Automatikvorgänge
		/// </summary>
		/// <param name="fileContent">File Inhalt</param>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <returns>Eine Liste von ZEAutomatikmodusModel Instanzen aus dem Custom-ZEProfil oder Null</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEAutomatikmodusModel> GetCustomZEAutomatikModusListFromFile(byte[] fileContent, TerminalModel terminalModel)
		{
			if (fileContent == null)
				throw new ArgumentNullException("fileContent");

			if (terminalModel == null)
				throw new ArgumentNullException(nameof(terminalModel));

			ZELoadResultModel loadResultModel = ProfilService.Load(fileContent, true);
			if (loadResultModel.IsSuccess)
			{
				if (loadResultModel.ZEProfil?.ZEAutomatikmodusList != null && loadResultModel.ZEProfil.ZEAutomatikmodusList.Count > 0)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"Anzahl Automatikmodi aus Custom-ZEProfil: '{loadResultModel.ZEProfil.ZEAutomatikmodusList.Count}'", terminalModel.DeviceId, terminalModel.Protocol.ToString());
					return loadResultModel.ZEProfil.ZEAutomatikmodusList;
				}
			}
			else
			{
				string error = "Fehler beim Laden.";
				if (loadResultModel?.Messages != null)
				{
					IEnumerable<string> msgErrors = loadResultModel.Messages.Where(m => m.Level == ZEValidationMessageLevelEnum.Error).Select(m => m.Message);
					error = string.Join(";", msgErrors);
				}

				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"Custom-ZEProfil-Xml: " + error, terminalModel.DeviceId, terminalModel.Protocol.ToString());
				throw new Exception("Ungültiges XML ZEProfil. " + error);
			}

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"Keine Automatikmodi in Custom-ZEProfil gefunden", terminalModel.DeviceId, terminalModel.Protocol.ToString());
			return null;
		}

		/// <summary>
		/// Erstellt für ein ZEProfile für der Automatikvorgang
		/// </summary>
		/// <param name="automatikmodus"> Automatikmodus als <see cref="ZEAutomatikmodusEnum"/> Aufzählungswert</param>
		/// <param name="timefrom">Start-Zeit</param>
		/// <param name="timeto">End-Zeit</param>
		/// <param name="voreinstellungAktion">Die Aktion welche ausgeführt wird. Wertemöglichkeiten sind ZEBuchungAktionModel.Name aus dem ZEProfil oder leer oder null für keyselect  </param>
		/// <returns>Eine ZEAutomatikmodusModel Profilmodell Instanz</returns>
		private ZEAutomatikmodusModel CreateZEAutomatikmodusModel(ZEAutomatikmodusEnum automatikmodus, string timefrom=null, string timeto=null, string voreinstellungAktion=null)
		{
			// Standardwerte für den ganzen Tag
			timefrom = string.IsNullOrWhiteSpace( timefrom ) ? "00:00:00" : timefrom;
			timeto = string.IsNullOrWhiteSpace( timeto ) ? "23:59:59" : timeto;

			// Format 23:59 wird hier auf 23:59:00 gewandelt 
			timefrom = timefrom.Length <= 5 ? $"{timefrom}:00" : timefrom;
			// Format 23:59 wird hier auf 23:59:59 gewandelt
			timeto = timeto.Length <= 5 ? $"{timeto}:59" : timeto;

			var zEAutomatikmodus = new ZEAutomatikmodusModel() { Automatikmodus = automatikmodus, ZeitVon = timefrom, ZeitBis = timeto, VoreinstellungAktion = voreinstellungAktion };

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"CreateZEAutomatikmodusModel Automatikmodus '{zEAutomatikmodus.Automatikmodus}' ZeitVon '{zEAutomatikmodus.ZeitVon}' " + $"ZeitBis '{zEAutomatikmodus.ZeitBis}' VoreinstellungAktion '{zEAutomatikmodus.VoreinstellungAktion}'");

			return zEAutomatikmodus;
		}

		/// <summary>
		/// Erstellt für ein ZEProfile, anhand eines TImezone, für der Automatikvorgang
		/// </summary>
		/// <param name="timezoneId">Eine Zeitzone-Id aus TService</param>
		/// <param name="automatikmodus"> Automatikmodus als <see cref="ZEAutomatikmodusEnum"/> Aufzählungswert</param>
		/// <param name="voreinstellungAktionName">Name der voreingestellten Buchungsaktion.</param>
		/// <returns>Eine Liste von ZEAutomatikmodusModel Instanzen.</returns>
		private List<ZEAutomatikmodusModel> CreateZEAutomatikmodusListForTimezoneId(int timezoneId, ZEAutomatikmodusEnum automatikmodus, string voreinstellungAktionName)
		{
			var automatikmodusModelList = new List<ZEAutomatikmodusModel>();

			var timeZoneIntervalModels = _TimeZoneService.GetAllIntervalsForTimeZone(timezoneId);
			if (timeZoneIntervalModels == null)
				return automatikmodusModelList;

			IEnumerable<TimeZoneIntervalModel> distinctList = timeZoneIntervalModels.
								DistinctBy(tz => new { From = tz.TimeFrom, To = tz.TimeTo });

			foreach (TimeZoneIntervalModel tz in distinctList)
			{
				ZEAutomatikmodusModel zeModel = CreateZEAutomatikmodusModel(automatikmodus, timefrom: tz.TimeFrom, timeto: tz.TimeTo, voreinstellungAktionName);
				automatikmodusModelList.Add(zeModel);
			}

			return automatikmodusModelList;
		}

		/// <summary>
		/// Holt den Dateinamen bezogen auf der Seriennummer des Terminals
		/// </summary>
		/// <param name="serialNumber">SerienNummer des Terminals</param>
		/// <returns>Der Dateiname, Null wenn Seriennummer fehlt</returns>
		private string CreateZEProfilFilename(string serialNumber)
		{
			if (string.IsNullOrWhiteSpace(serialNumber))
				return null;

			var sNAll = "ALL";

			// Wenn Seriennummer-Wert ein sternchen '*' dann is der filename ZEProfil_ALL.xml
			if (serialNumber.Equals("*"))
				return _ZEProfilFileNamePrefix + "_" + sNAll + ".xml";

			// Der * wird im Dateienamen mit ALL ersetzt
			serialNumber = serialNumber.Replace("*", sNAll);
			// Das Namenstrenner '/' gibt es nicht im Windows-Dateisystem, daher verwende Unterstrich
			serialNumber = serialNumber.Replace("/", "_");
			// Ersetzt alle ungültigen Zeichen von .net
			serialNumber = ReplaceInvalidFileNameChars(serialNumber, string.Empty);

			// Nominal: DX/DIRL_000001 -> ZEProfil_DX_DIRL_000001.xml  
			return _ZEProfilFileNamePrefix + "_" + serialNumber + ".xml";
		}

		/// <summary>
		/// Holt den Dateinamen ohne Bezogen auf der Seriennummer des Terminals
		/// </summary>
		/// <returns>Der Dateiname</returns>
		private string CreateZEProfilFallbackFilename()
		{
			// Beispiel: ZEProfil.xml
			return _ZEProfilFileNamePrefix + ".xml";
		}

		/// <summary>
		/// Entfernt alle ungültigen Zeichen für den Dateisystemname
		/// </summary>
		/// <param name="input">Der Datein-Titel/Namen</param>
		/// <param name="replacement">Der Ersatzwert (optional, sonst nur Striche)</param>
		/// <returns>Gekürzte-Dateiname sonst Originalname.</returns>
		private string ReplaceInvalidFileNameChars(string input, string replacement = "")
		{
			if (string.IsNullOrWhiteSpace(input))
				return input;
			
			string invalidChars = new string(Path.GetInvalidFileNameChars());
			var regex = new Regex(string.Format("[{0}]", Regex.Escape(invalidChars)));
			input = regex.Replace(input, replacement);

			return input;
		}

		/// <summary>
		/// Tauscht in den Buchungsbelags-Lookups alle Platzhalter aus
		/// </summary>
		/// <param name="customZEBuchungAktionModels">Liste von gesuchte und gefundene Profile vom Terminal, Mandant, Protokoll</param>
		/// <param name="terminalModel">Das Terminal als <see cref="TerminalModel"/> Instanz</param>
		/// <returns>Das unveränderte oder geänderte Profil</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private List<ZEBuchungAktionModel> ReplaceCustomZEBuchungValueLookups(List<ZEBuchungAktionModel> customZEBuchungAktionModels, TerminalModel terminalModel)
		{
			// Format
			//#Selectlist(<SelectlistName>;<KategorieId>,<KategorieId>,..)
			//#Selectlist(<SelectlistName>)

			if (customZEBuchungAktionModels == null)
				return null;

			if (terminalModel == null)
				throw new ArgumentNullException(nameof(terminalModel));

			ZEBuchungValueModel[] zEBuchungValueModels = customZEBuchungAktionModels
				.Where(a => a.ZEBuchungValueList.Any(v => v.InputControl.HasValue && v.InputControl.Value == ZEBuchungValueInputControlEnum.ComboBox))
				.SelectMany(a => a.ZEBuchungValueList)
				.ToArray();

			if (zEBuchungValueModels == null || zEBuchungValueModels.Length == 0)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"ReplaceCustomZEBuchungValueLookups no BuchungValues with Lookups", terminalModel.DeviceId);
				return customZEBuchungAktionModels;
			}

			string fgSelectListPlaceholder = "FGSelectlist";
			foreach (var zEBuchungValueModel in zEBuchungValueModels)
			{
				if (zEBuchungValueModel.ZEBuchungValueLookupList == null)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"ReplaceCustomZEBuchungValueLookups BuchungValue '{zEBuchungValueModel.Name}' ZEBuchungValueLookupList null", terminalModel.DeviceId);
					continue;
				}

				// Hier kommt am Ende eine Liste von neuen LoopUps
				var valueLookups = new List<ZEBuchungValueLookup>();

				// Hier stehen noch die Originale vorhanden sind
				foreach (var lookupModel in zEBuchungValueModel.ZEBuchungValueLookupList)
				{
					(string placeholderSelectList, string[] kategorien) = ParseLookupPlaceholder(lookupModel.Key);

					if (string.IsNullOrWhiteSpace(placeholderSelectList))
					{
						valueLookups.Add(lookupModel);
						TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"ReplaceCustomZEBuchungValueLookups BuchungValue '{zEBuchungValueModel.Name}' LookupKey '{lookupModel.Key}' Placeholder-Selectlist null or empty", terminalModel.DeviceId);
						continue;
					}

					// 1. Werte holen, Fallunterscheidung ob Fehlgrund-Platzhalter oder PL-Platzhalter
					BuchungAktionKategorieTSEnum buchungAktionKategorieTSEnum;
					SelectListEntriesModel[] selectListEntriesModels = null;

					if (placeholderSelectList.Equals(fgSelectListPlaceholder, StringComparison.OrdinalIgnoreCase))
					{
						// Fehlgrund
						buchungAktionKategorieTSEnum = BuchungAktionKategorieTSEnum.Zusatzeingabe;
						int refIdFGSelectList = terminalModel.RefIdFGSelectList ?? -100;
						var selectListModel = _SelectListService.Get(refIdFGSelectList);
						selectListEntriesModels = selectListModel?.Entries;
					}
					else
					{
						// Projekt
						buchungAktionKategorieTSEnum = BuchungAktionKategorieTSEnum.Projekt;
						var selectListModel = _SelectListService.GetByName(placeholderSelectList);
						selectListEntriesModels = selectListModel?.Entries;
					}

					if (selectListEntriesModels == null || selectListEntriesModels.Length == 0)
					{
						TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"ReplaceCustomZEBuchungValueLookups BuchungValue '{zEBuchungValueModel.Name}' SelectList '{placeholderSelectList}' selectListEntriesModels null or empty", terminalModel.DeviceId);
						continue;
					}

					// 2. Erstelle LookUps
					
					// 2.1. Filtere Kategorien von Placholder
					var kategorienInt = new List<BuchungAktionKategorieTSEnum>();
					if (kategorien == null || kategorien.Length == 0)
					{
						kategorienInt.Add(buchungAktionKategorieTSEnum);
					}
					else
					{
						var kategorienIntList = new List<BuchungAktionKategorieTSEnum>();
						foreach (var kategorie in kategorien)
						{
							if (int.TryParse(kategorie, out int gr))
								kategorienIntList.Add((BuchungAktionKategorieTSEnum)gr);
						}

						kategorienInt.AddRange(kategorienIntList);
					}

					// 2.2. Erstelle LookUps
					var zEBuchungValueLookupList = CreateZEBuchungValueLookupList(selectListEntriesModels, kategorienInt);
					
					// 2.3. Sammle der neue Lookups
					valueLookups.AddRange(zEBuchungValueLookupList);

					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sZeiterfassungsprofil"), $"ReplaceCustomZEBuchungValueLookups BuchungValue '{zEBuchungValueModel.Name}' SelectList '{placeholderSelectList}' {zEBuchungValueLookupList.Length} LookupValues added", terminalModel.DeviceId);
				}

				// Ersetze alle Aktion-BuchungValue-ZEBuchungValueLookupList Werte
				zEBuchungValueModel.ZEBuchungValueLookupList = valueLookups.ToArray();
			}

			return customZEBuchungAktionModels;
		}

		/// <summary>
		/// Zerlegt der Key der Lockup-Einträge bezogen auf FG oder Projekt
		/// </summary>
		/// <param name="value">Der Key als string</param>
		/// <returns>Bei der Platzhalter ist es die SelectListname, bei zusätzlichen () die Filter-Kategorien, oder nur den Namen, bei sonst nur Null-Tupel</returns>
		private (string placeholderSelectList, string[] kategorien) ParseLookupPlaceholder(string value)
		{
			// Format
			//#Selectlist(SelectlistName;KategorieId,KategorieId,..)
			//#Selectlist(SelectlistName)
			//#Selectlist(Projektlist;500,501,4,5)
			//#Selectlist(FGSelectlist;500,501,4,5)


			if (string.IsNullOrWhiteSpace(value))
				return (null, null);

			string lookupPlaceHolder = "#Selectlist";
			if (!value.StartsWith(lookupPlaceHolder))
				return (null, null);

			string selectlistName = null;
			string[] kategorie = null;
			char[] charSplitSelectList = new char[] { ';' };
			char[] charSplitKategorie = new char[] { ',' };
			char[] charTrimParenthesis = new char[] { '(', ')' };
			string valueWithoutPlaceHolderString = value.Replace(lookupPlaceHolder, string.Empty);
			// Trimme ggf. schließende und öffnende Klammern
			valueWithoutPlaceHolderString = valueWithoutPlaceHolderString.Trim(charTrimParenthesis);

			// Splitte nach Semikolon >SelectListName>;<filter>
			string[] placeholderStringSplitSelectList = valueWithoutPlaceHolderString.Split(charSplitSelectList, StringSplitOptions.RemoveEmptyEntries);
			if (placeholderStringSplitSelectList.Length >= 1)
				selectlistName = placeholderStringSplitSelectList[0];

			// Kategorien anhand von Komma <Kategorie1>,<Kategorie2>,...
			if (placeholderStringSplitSelectList.Length >= 2)
			{
				string textKategorien = placeholderStringSplitSelectList[1];
				if (!string.IsNullOrWhiteSpace(textKategorien))
					kategorie = textKategorien.Split(charSplitKategorie, StringSplitOptions.RemoveEmptyEntries);
			}

			return (selectlistName, kategorie);
		}
		#endregion
	}
}
