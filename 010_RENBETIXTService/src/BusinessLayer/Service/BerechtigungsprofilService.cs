#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using RENBETIX.Extensions.BerechtigungsProfil;
using RENBETIX.Extensions.BerechtigungsProfil.Abstracts.Profil;
using RENBETIX.Extensions.BerechtigungsProfil.Results;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Interface.Models;

using Microsoft.Extensions.Logging;

using TService;

using static TimeZoneConverter.TZConvert;

namespace RENBETIX.TService.BusinessLayer.Service
{
	/// <summary>
	/// Stellt Funktionen zur Erzeugung von Berechtigungsprofilen zur Verfügung
	/// </summary>
	public class BerechtigungsprofilService : IBerechtigungsprofilService
	{
		/// <summary>
		/// TerminalService
		/// </summary>
		readonly ITerminalService _TerminalService;
		/// <summary>
		/// CalendarService
		/// </summary>
		readonly ICalendarService _CalendarService;
		/// <summary>
		/// EntranceService
		/// </summary>
		readonly IEntranceService _EntranceService;
		/// <summary>
		/// IdCardService
		/// </summary>
		readonly IIdCardService _IdCardService;
		/// <summary>
		/// AreaZoneService
		/// </summary>
		readonly IAreaZoneService _AreaZoneService;
		/// <summary>
		/// BerechtigungsprofilService Konstruktor
		/// </summary>
		/// <param name="terminalService"></param>
		/// <param name="calendarService"></param>
		/// <param name="entranceService"></param>
		/// <param name="idCardService"></param>
		/// <param name="areaZoneService"></param>
		/// <exception cref="ArgumentException"></exception>
		public BerechtigungsprofilService(ITerminalService terminalService, ICalendarService calendarService, IEntranceService entranceService, IIdCardService idCardService, IAreaZoneService areaZoneService)
		{
			_TerminalService = terminalService ?? throw new ArgumentException(nameof(terminalService));
			_CalendarService = calendarService ?? throw new ArgumentException(nameof(calendarService));
			_EntranceService = entranceService ?? throw new ArgumentException(nameof(entranceService));
			_IdCardService = idCardService ?? throw new ArgumentException(nameof(idCardService));
			_AreaZoneService = areaZoneService ?? throw new ArgumentException(nameof(areaZoneService));
		}

		/// <summary>
		/// Erstellt ein Berechtigungsprofil für ein Terminal nach Schemaversion und RSA-Signiert oder als unsigniertes Buffer.
		/// </summary>
		/// <param name="deviceId"></param>
		/// <param name="schemaVersion"></param>
		/// <param name="publicRsaKey"></param>
		/// <returns>BerechtigungsprofilModel berechnet aus Terminal oder null wenn der Vorgang unerfolgreich war.</returns>
		/// <exception cref="ArgumentNullException"></exception>
		public BerechtigungsprofilModel? GetBerechtigungsprofil(int deviceId, string schemaVersion, string? publicRsaKey = null)
		{
			// Parameterprüfung
			if (string.IsNullOrWhiteSpace(schemaVersion))
				throw new ArgumentNullException(nameof(schemaVersion));

			// Terminal holen
			var terminalModel = _TerminalService.GetActual(deviceId);
			if (terminalModel == null)
			{
				return null;
			}
			// Berechtigungsprofil erzeugen
			var berechtigungsprofil = CreateBerechtigungsprofil(terminalModel, schemaVersion);
			// Angabe von publicRsaKey prüfen
			return GetBerechtigungsprofil(berechtigungsprofil, publicRsaKey);
		}

		/// <summary>
		/// Kodierung eines Berechtigungsprofil in die Buffer-Version sowie Signierung und Rückgabe des Profildocuments 
		/// als BerechtigungsprofilModel.
		/// </summary>
		/// <param name="berechtigungsprofil"></param>
		/// <param name="publicRsaKey"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		public BerechtigungsprofilModel? GetBerechtigungsprofil(Berechtigungsprofil berechtigungsprofil, string? publicRsaKey = null)
		{
			if (berechtigungsprofil == null)
				throw new ArgumentNullException(nameof(berechtigungsprofil));
			var saveResult = BerechtigungsprofilDokument.Save(berechtigungsprofil);
			if (saveResult.IsSuccess)
			{
				return new BerechtigungsprofilModel()
				{
					Berechtigungsprofile = new List<Berechtigungsprofil>() { berechtigungsprofil },
					DokumentBuffer = Sign(saveResult.Dokument!, publicRsaKey),
					IsBufferSigned = true
				};
			}
			foreach (var validationMessage in saveResult.Messages)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"),
					$"FehlerCode = '{validationMessage.Code}' FehlerLevel = '{validationMessage.Level}' {validationMessage.Message}");
			}
			return null;
		}

		/// <summary>
		/// Merge von zwei Berechtigungsprofile nach KeyValue anhand der Terminal-Ids
		/// </summary>
		/// <param name="srcDeviceId"></param>
		/// <param name="addDeviceId"></param>
		/// <param name="addRegionName"></param>
		/// <param name="schemaVersion"></param>
		/// <returns>BerechtigungsprofilModel berechnet aus Merge der beiden Terminals der übergebenen Ids oder null wenn der Vorgang unerfolgreich war.</returns>
		public BerechtigungsprofilModel? MergeBerechtigungsprofile(int srcDeviceId, int addDeviceId, string addRegionName, string schemaVersion)
		{
			// Parameterprüfung
			if (string.IsNullOrWhiteSpace(addRegionName))
				throw new ArgumentNullException(nameof(addRegionName));
			if (string.IsNullOrWhiteSpace(schemaVersion))
				throw new ArgumentNullException(nameof(schemaVersion));
			var srcBerechtigungsprofil = CreateBerechtigungsprofil(srcDeviceId, schemaVersion);
			if (srcBerechtigungsprofil == null)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"), "Berechtigungsprofil für Merge konnte nicht erzeugt werden", srcDeviceId);
				return null;
			}
			var addBerechtigungsprofil = CreateBerechtigungsprofil(addDeviceId, schemaVersion);
			if (addBerechtigungsprofil == null)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"), "Berechtigungsprofil für Merge konnte nicht erzeugt werden", addDeviceId);
				return null;
			}
			return MergeBerechtigungsprofile(srcBerechtigungsprofil, addBerechtigungsprofil, addRegionName);
		}

		/// <summary>
		/// Prüft ob 2 Berechtigungsprofil Buffers mit dem öffentlichen Key prüfen und deren Bufferbytes vergleichen
		/// </summary>
		/// <param name="newBerechtigungsprofilBuffer"></param>
		/// <param name="lastlastBerechtigungsprofilBuffer"></param>
		/// <returns>True wenn die Buffer vorhanden und signiert sind und die Buffer gleich sind</returns>
		public bool EqualsBerechtigungsprofile(byte[]? newBerechtigungsprofilBuffer, byte[]? lastlastBerechtigungsprofilBuffer)
		{
			if (newBerechtigungsprofilBuffer == null && lastlastBerechtigungsprofilBuffer == null)
			{
				return true;
			}

			if (lastlastBerechtigungsprofilBuffer == null)
			{
				return false;
			}

			if (newBerechtigungsprofilBuffer == null)
			{
				return false;
			}

			var publicRsaKey = TS.SecurityHelperLib.SecurityHelper.GetPublicTServiceRSAKey();
			var lastlastVerifyModel = RENBETIX.Extensions.Signing.RSA.Services.RSASigningService.VerifyBuffer(publicRsaKey, lastlastBerechtigungsprofilBuffer);
			var newVerifyModel = RENBETIX.Extensions.Signing.RSA.Services.RSASigningService.VerifyBuffer(publicRsaKey, newBerechtigungsprofilBuffer);

			if (!lastlastVerifyModel.Status || !newVerifyModel.Status)
			{
				return false;
			}

			var isBufferEqual = lastlastVerifyModel.BufferSign.SequenceEqual(newVerifyModel.BufferSign);
			return isBufferEqual;
		}

		/// <summary>
		/// Merge von zwei Berechtigungsprofile nach KeyValue anhand der übergebenen Objete.
		/// </summary>
		/// <param name="srcBerechtigungsprofil"></param>
		/// <param name="addBerechtigungsprofil"></param>
		/// <param name="addRegionName"></param>
		/// <returns>BerechtigungsprofilModel berechnet aus den übergebenen Profilen oder null wenn der Vorgang unerfolgreich war.</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private BerechtigungsprofilModel? MergeBerechtigungsprofile(Berechtigungsprofil srcBerechtigungsprofil, Berechtigungsprofil addBerechtigungsprofil, string addRegionName)
		{
			if (srcBerechtigungsprofil == null)
				throw new ArgumentNullException(nameof(srcBerechtigungsprofil));
			if (addBerechtigungsprofil == null)
				throw new ArgumentNullException(nameof(addBerechtigungsprofil));
			if (string.IsNullOrWhiteSpace(addRegionName))
				throw new ArgumentNullException(nameof(addRegionName));

			var saveResult = BerechtigungsprofilDokument.AddUpBerechtigungsprofile(srcBerechtigungsprofil, addBerechtigungsprofil, addRegionName);
			if (saveResult.IsSuccess)
			{
				return new BerechtigungsprofilModel()
				{
					Berechtigungsprofile = new List<Berechtigungsprofil>() { srcBerechtigungsprofil, addBerechtigungsprofil },
					DokumentBuffer = Sign(saveResult.Dokument!),
					IsBufferSigned = true
				};
			}
			foreach (var validationMessage in saveResult.Messages)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"),
					$"FehlerCode = '{validationMessage.Code}' FehlerLevel = '{validationMessage.Level}' {validationMessage.Message}");
			}
			return null;
		}

		/// <summary>
		/// Erstellung eines TGroup-Berechtigungsprofile für ein Reader
		/// </summary>
		/// <param name="deviceId"></param>
		/// <param name="schemaVersion"></param>
		/// <returns>Das erstellte Berechtigungsprofil oder null, wenn kein Terminal gefunden wurde</returns>
		/// <exception cref="ArgumentNullException"></exception>
		public Berechtigungsprofil? CreateBerechtigungsprofil(int deviceId, string schemaVersion)
		{
			// Parameterprüfung
			if (string.IsNullOrWhiteSpace(schemaVersion))
			{
				throw new ArgumentNullException(nameof(schemaVersion));
			}

			// Terminal holen
			var terminalModel = _TerminalService.GetActual(deviceId);
			if (terminalModel == null)
			{
				return null;
			}
			var berechtigungsprofil = CreateBerechtigungsprofil(terminalModel, schemaVersion);
			return berechtigungsprofil;
		}

		/// <summary>
		/// Erstellung eines TGroup-Berechtigungsprofils für ein Reader
		/// </summary>
		/// <param name="terminalModel"></param>
		/// <param name="schemaVersion"></param>
		/// <returns>Das erstellte Berechtigungsprofil</returns>
		private Berechtigungsprofil? CreateBerechtigungsprofil(TerminalModel terminalModel, string schemaVersion)
		{
			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"),
				"CreateBerechtigungsprofil SchemaVersion='" + schemaVersion + "' ...", terminalModel.DeviceId, terminalModel.Protocol.ToString());

			// Berechtigungsprofil erzeugen
			Berechtigungsprofil berechtigungsprofil =
				new()
				{
					Version = schemaVersion,
					Name = string.IsNullOrWhiteSpace(terminalModel.Description) ? null : terminalModel.Description,
					ServerZeitzone = CreateServerZeitzone(terminalModel)
				};
			// Perioden-/Sondertage materialisieren
			var calendarModel = _CalendarService.Get(terminalModel.RefIdCalendar);
			if (calendarModel != null)
			{
				berechtigungsprofil.Kalender.AddRange(CreateSondertageFromCalendarModel(calendarModel));
			}
			// Eingänge materialiseren
			var groupedAreaZoneEntrances = new Dictionary<int, KeyValuePair<AreaZoneModel, List<EntranceModel>>>(); // key=AreaZoneId; value=AreaZoneModel, EntranceModels-List
			var terminalEntranceModels = _EntranceService.GetAllByTerminalId(terminalModel.DeviceId);
			foreach (var terminalEntranceModel in terminalEntranceModels)
			{
				berechtigungsprofil.Eingaenge.Add(CreateEingangFromEntranceModel(terminalEntranceModel));
				GroupAreaZoneEntrances(terminalEntranceModel, groupedAreaZoneEntrances);
			}
			// Eingangsgruppen materialiseren
			foreach (var areaZoneEntranceModels in groupedAreaZoneEntrances.Values)
			{
				berechtigungsprofil.EingangGruppen.Add(CreateEingangGruppeFromAreaZones(areaZoneEntranceModels.Key, areaZoneEntranceModels.Value));
			}
			// Ausweiscodes materialiseren
			var idCardModels = _IdCardService.GetAllValidForTerminalGroup(terminalModel.TGroup);
			foreach (var idCardModel in idCardModels)
			{
				var person = CreatePersonFromIdCardModel(idCardModel, terminalEntranceModels, schemaVersion, terminalModel.DeviceType);
				if (person != null)
				{
					berechtigungsprofil.Personen.Add(person);
				}
			}

			TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"),
				$"Eingänge={berechtigungsprofil.Eingaenge.Count} Personen={berechtigungsprofil.Personen.Count} Kalendertage={berechtigungsprofil.Kalender.Count} AreaZones={berechtigungsprofil.EingangGruppen.Count} SchemaVersion={schemaVersion}",
				terminalModel.DeviceId, terminalModel.Protocol.ToString());
			return berechtigungsprofil;
		}

		/// <summary>
		/// <c>CreatePersonFromIdCardModel</c> erzeugt eine <c>Person</c> für alle gültigen <c>EntranceModel</c> mit dem <c>IdCardModel</c>.<br />
		/// Der <c>IdCardModel.ValidFromDate</c> und <c>IdCardModel.ValidToDate</c> Zeitraum wird auf die Person übertragen.<br />
		/// Der <c>IdCardModel.Pin</c> wird immer auf den Wert vom <c>IdentMedium</c> mit dem Typ <c>EnumIdentMediumTyp.Pincode</c> übertragen.<br />
		/// <c>IdCardModel.CardCode</c> muss für die Typen <c>EnumIdentMediumTyp.DesFireCsn</c> und <c>EnumIdentMediumTyp.SreMemCode</c> gesetzt sein.<br />
		/// </summary>
		/// <param name="idCardModel"></param>
		/// <param name="entranceModels"></param>
		/// <param name="deviceType"></param>
		/// <param name="schemaVersion"></param>
		/// <returns></returns>
		private Person? CreatePersonFromIdCardModel(IdCardModel idCardModel, EntranceModel[] entranceModels, string schemaVersion, TSDeviceTypes deviceType)
		{
			// Parameterprüfung
			if (idCardModel == null)
			{
				throw new ArgumentNullException("idCardModel null");
			}
			if (entranceModels == null)
			{
				throw new ArgumentNullException("entranceModels null");
			}
			// Entrances filtern nach vergebenen AreaTime
			var validEntrances = entranceModels
				.Where(e => e.AreaTimes.Any(at => at.RefAccessProfileId == idCardModel.RefIdAccessProfile || at.RefAccessProfileId == idCardModel.RefIdLockProfile))
				.ToArray();
			if (!validEntrances.Any())
			{
				return null;
			}

			// Aus dem Description-Feld des Ausweises können, durch Semikolon getrennt, die Person-Felder gelesen werden
			// Person-Felder: Nachname;Vorname;Firma;Abteilung
			// Der Wert @S0@ im Description-Feld bewirkt, dass die Zutrittswiederholung ignoriert wird.
			var pinCode = idCardModel.Pin;
			var isIgnoreZutrittWiederholung = idCardModel.PermAccessRepeat;
			const string ignoreZutrittWiederholungToken = "@S0@";
			var description = idCardModel.Description;
			if (!string.IsNullOrWhiteSpace(description))
			{
				if (!isIgnoreZutrittWiederholung)
				{
					isIgnoreZutrittWiederholung = description.Contains(ignoreZutrittWiederholungToken);
				}
				description = description.Replace(ignoreZutrittWiederholungToken, "");
			}
			// Konvertieren
			var idCardPersonModel = IdCardPersonModel.CreateFromSemicolonSeparatedString(description);
			var person = new Person()
			{
				Token = idCardModel.CardCode,
				GueltigVon = idCardModel.ValidFromDate.ToString("yyyy-MM-ddTHH:mm:ss"),
				GueltigBis = idCardModel.ValidToDate.ToString("yyyy-MM-ddTHH:mm:ss"),
				Name = idCardPersonModel != null ? idCardPersonModel.GetPersonInfo() : description // Nachname;Vorname;Firma;Abteilung
			};
			var personIdCardInfo = idCardPersonModel != null ? idCardPersonModel.GetIdCardInfo() : description;
			if (idCardModel.Type.HasValue)
			{
				var idCardType = (TSCardTypes)(byte)idCardModel.Type.Value;
				if ((idCardType & TSCardTypes.PinAndCard) > 0)
				{
					if (!string.IsNullOrWhiteSpace(idCardModel.CardCode))
					{
						person.IdentMedien.Add(CreateZKIdentmediumModel(EnumIdentMediumTyp.DesFireCsn, idCardModel.CardCode, personIdCardInfo, isIgnoreZutrittWiederholung));
					}
					if ((idCardType & TSCardTypes.Pin) > 0)
					{
						if (!string.IsNullOrWhiteSpace(pinCode))
						{
							person.IdentMedien.Add(CreateZKIdentmediumModel(EnumIdentMediumTyp.Pincode, pinCode, personIdCardInfo, isIgnoreZutrittWiederholung));
						}
					}
				}
				else if ((idCardType & TSCardTypes.Pin) > 0)
				{
					if (!string.IsNullOrWhiteSpace(pinCode))
					{
						person.IdentMedien.Add(CreateZKIdentmediumModel(EnumIdentMediumTyp.IntOemKey, pinCode, personIdCardInfo, isIgnoreZutrittWiederholung));
					}
				}
			}
			else // Type nicht gesetzt, dann werden alle vorhandenen Medien übernommen
			{
				if (!string.IsNullOrWhiteSpace(idCardModel.CardCode))
				{
					person.IdentMedien.Add(CreateZKIdentmediumModel(EnumIdentMediumTyp.DesFireCsn, idCardModel.CardCode, personIdCardInfo, isIgnoreZutrittWiederholung));
				}
				if (!string.IsNullOrWhiteSpace(pinCode))
				{
					person.IdentMedien.Add(CreateZKIdentmediumModel(EnumIdentMediumTyp.Pincode, pinCode, personIdCardInfo, isIgnoreZutrittWiederholung));
				}
			}

			// Materialisierung der Zeitregeln
			person.PersonenZeitRegeln.AddRange(CreatePersonZeitRegeln(idCardModel, validEntrances, schemaVersion, deviceType));
			return person;
		}

		/// <summary>
		/// <c>CreateSondertageFromCalendarModel</c> erzeugt eine <c>Sondertag</c>-List aus den <c>HolidayModel</c> des <c>CalendarModel</c>.<br />
		/// </summary>
		/// <param name="calendarModel"></param>
		/// <returns>Sondertag materialisiert aus HolidayModel</returns>
		private List<Sondertag> CreateSondertageFromCalendarModel(CalendarModel calendarModel)
		{
			// Parameterprüfung
			if (calendarModel == null)
			{
				throw new ArgumentNullException("calendarModel null");
			}
			var materializedSondertage = new List<Sondertag>();
			foreach (var holidayModel in calendarModel.Holidays)
			{
				var materializedSondertagesTyp = MapTSDayTypeToEnumSondertage(holidayModel.DayType);
				var materializedSondertag = new Sondertag()
				{
					Datum = holidayModel.HolidayDate.ToString("yyyy-MM-dd"),
					SondertagesTyp = materializedSondertagesTyp
				};
				materializedSondertage.Add(materializedSondertag);
			}
			return materializedSondertage;
		}

		/// <summary>
		/// <c>CreateEingangFromEntranceModel</c> erzeugt einen <c>Eingang</c> als Materialisierung aus dem <c>EntranceModel</c>.
		/// </summary>
		/// <param name="entranceModel"></param>
		/// <returns>Eingang materialisert aus dem entranceModel</returns>
		private Eingang CreateEingangFromEntranceModel(EntranceModel entranceModel)
		{
			// Parameterprüfung
			if (entranceModel == null)
			{
				throw new ArgumentNullException("entranceModels null");
			}
			var eingangKfsId = GetKfsId(entranceModel);
			var eingang =
				new Eingang()
				{
					Token = entranceModel.EntranceId.ToString(),
					GlobalName = string.IsNullOrWhiteSpace(entranceModel.Description) ? $"E {entranceModel.EntranceId}" : entranceModel.Description.Trim(),
					KfsId = eingangKfsId
				};
			// ZeitRegeln
			foreach (var lockTimeZoneIntervalModel in entranceModel.LockTimeZones)
			{
				eingang.EingangZeitRegeln.Add(CreateEingangZeitRegelFromTimeZoneIntervalModel(lockTimeZoneIntervalModel, EnumBetriebsmodus.Verschlossen));
			}
			foreach (var unlockTimeZoneIntervalModel in entranceModel.UnLockTimeZones)
			{
				eingang.EingangZeitRegeln.Add(CreateEingangZeitRegelFromTimeZoneIntervalModel(unlockTimeZoneIntervalModel, EnumBetriebsmodus.Freigeschlossen));
			}
			return eingang;
		}

		/// <summary>
		/// GetKfsId liefert den in EntranceModel.LockCode bzw. in EntranceModel.Description (@LockCode[n]@) festgelegten LockCode.
		/// </summary>
		/// <param name="entranceModel"></param>
		/// <returns></returns>
		private int? GetKfsId(EntranceModel entranceModel)
		{
			var lockCode = entranceModel.LockCode;
			if (lockCode != null)
				return entranceModel.LockCode;

			if (!string.IsNullOrWhiteSpace(entranceModel.Description))
			{
				const string lockCodePattern = "@LockCode[0-9]*@";
				var match = Regex.Match(entranceModel.Description, lockCodePattern, RegexOptions.IgnoreCase);
				if (match.Success)
				{
					string val = Regex.Replace(match.Value, "@", string.Empty, RegexOptions.IgnoreCase);
					val = Regex.Replace(val, "LockCode", string.Empty, RegexOptions.IgnoreCase);
					if (int.TryParse(val, out int id))
					{
						entranceModel.Description = Regex.Replace(entranceModel.Description, match.Value, string.Empty, RegexOptions.IgnoreCase);
						return id;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// <c>CreateEingangZeitRegelFromTimeZoneIntervalModel</c> erzeugt die Materialisierung der Entrance-Tore-Zeitregel aus dem <c>TimeZoneIntervalModel</c>.
		/// Es wird bei Unlock die <c>EnumBetriebsmodus.Freigeschlossen</c> für <c>Eingang</c> gesetzt.
		/// Bei Lock wird <c>EnumBetriebsmodus.Verschlossen</c> im <c>Eingang</c> gesetzt.
		/// </summary>
		/// <param name="timeZoneIntervalModel"></param>
		/// <param name="tcBetriebsModus">EnumBetriebsmodus Verschlossen oder Freigeschlossen</param>
		/// <returns>EingangZeitRegel materialisiert aus timeZoneIntervalModel</returns>
		private EingangZeitRegel CreateEingangZeitRegelFromTimeZoneIntervalModel(TimeZoneIntervalModel timeZoneIntervalModel, EnumBetriebsmodus tcBetriebsModus)
		{
			// Parameterprüfung
			if (timeZoneIntervalModel == null)
			{
				throw new ArgumentNullException("timeZoneIntervalModel null");
			}
			var eingangZeitRegel = new EingangZeitRegel()
			{
				Betriebsmodus = tcBetriebsModus,
				ZeitVon = FormatTimeString(timeZoneIntervalModel.TimeFrom),
				ZeitBis = FormatTimeString(timeZoneIntervalModel.TimeTo),
				Wochentage = MapTSDayTypeToEnumWochentage(timeZoneIntervalModel.DayList),
				Sondertage = MapTSDayTypeToEnumSondertage(timeZoneIntervalModel.DayList),
				Quelle = timeZoneIntervalModel.RefNameZeitzone
			};
			return eingangZeitRegel;
		}

		/// <summary>
		/// <c>CreatePersonZeitRegeln</c> erzeugt alle materialisierten Zeitregeln als Kombination
		/// über alle AreaTimes eines IdCardModel bezüglich ihrer KeyValue zu allen übergebenen Entrances.
		/// </summary>
		/// <param name="idCardModel"></param>
		/// <param name="entranceModels"></param>
		/// <param name="deviceType"></param>
		/// <param name="schemaVersion"></param>
		/// <returns>Enumerable von materialisierten Zeitregeln.</returns>
		private IEnumerable<PersonZeitRegel> CreatePersonZeitRegeln(IdCardModel idCardModel, EntranceModel[] entranceModels, string schemaVersion, TSDeviceTypes deviceType)
		{
			// Parameterprüfung
			if (idCardModel == null)
			{
				throw new ArgumentNullException("idCardModel null");
			}
			if (entranceModels == null)
			{
				throw new ArgumentNullException("entranceModels null");
			}

			// Materialisierung der Zeitregeln
			var materializedPersonZeitRegeln = new List<PersonZeitRegel>();
			foreach (var entranceModel in entranceModels)
			{
				var validAreaTimes = entranceModel.AreaTimes.Where(at => at.RefAccessProfileId == idCardModel.RefIdAccessProfile || at.RefAccessProfileId == idCardModel.RefIdLockProfile);
				if (deviceType == TSDeviceTypes.CTIKFS || deviceType == TSDeviceTypes.CTIKFS2)
				{
					var kfsPersonenZeitRegeln = new List<PersonZeitRegel>();
					foreach (var areaTimeModel in validAreaTimes)
					{
						materializedPersonZeitRegeln.Add(CreateKfsPersonZeitRegelnForEntranceModel(areaTimeModel, entranceModel, schemaVersion));
						kfsPersonenZeitRegeln.AddRange(CreateKfsPersonZeitRegelnFromAreaTimeModel(areaTimeModel));
					}

					var kfsLinien = kfsPersonenZeitRegeln.GroupBy(o => new { o.ZeitVon, o.ZeitBis, o.Wochentage, o.TypToken, o.Sondertage, o.RegelPrio, o.RefToken, o.Quelle, o.IstVerbot, o.GueltigVon, o.GueltigBis }).Select(o => o.FirstOrDefault()).ToArray();
					materializedPersonZeitRegeln.AddRange(kfsLinien);

					if (kfsLinien.Length > 2)
					{
						TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
							$"Maximal 2 Zeitlinien für {deviceType} erlaubt.");
					}
				}
				else
				{
					foreach (var areaTimeModel in validAreaTimes)
					{
						materializedPersonZeitRegeln.AddRange(CreatePersonZeitRegelnFromAreaTimeModel(areaTimeModel, entranceModel, schemaVersion));
					}
				}
			}
			return materializedPersonZeitRegeln;
		}

		/// <summary>
		/// <c>CreatePersonZeitRegelnFromAreaTimeModel</c> erstellt die materialisierten Zeitregeln eines <c>AccessProfilModel.AreaTimeModels</c>
		/// bezüglich ihrer KeyValue zu Entrance/AreaZone-Gruppen.
		/// </summary>
		/// <param name="areaTimeModel"></param>
		/// <param name="entranceModel"></param>
		/// <param name="schemaVersion"></param>
		/// <returns>materialisierte IEnumerable&lt;PersonZeitRegel&gt;</returns>
		private IEnumerable<PersonZeitRegel> CreatePersonZeitRegelnFromAreaTimeModel(AreaTimeModel areaTimeModel, EntranceModel entranceModel, string schemaVersion)
		{
			// Parameterprüfung
			if (areaTimeModel == null)
			{
				throw new ArgumentNullException("areaTimeModel null");
			}
			if (entranceModel == null)
			{
				throw new ArgumentNullException("entranceModels null");
			}

			// Materialisierung
			var materializedPersonZeitRegeln = new List<PersonZeitRegel>();
			var token = entranceModel.EntranceId.ToString();
			var typToken = (EnumTypToken)0x00;
			var areaZoneEntranceCount = _AreaZoneService.CountEntrance(areaTimeModel.RefAreaZoneId);
			if (schemaVersion.CompareTo("3.0") >= 0 && areaZoneEntranceCount > 1)
			{
				token = areaTimeModel.RefAreaZoneId.ToString();
				typToken = EnumTypToken.BerechtigungsgruppenId;
			}
			// TimeIntervals
			foreach (var timeZoneIntervalModel in areaTimeModel.TimeIntervals)
			{
				var materializedPersonZeitRegel = new PersonZeitRegel()
				{
					RefToken = token,
					TypToken = typToken,
					ZeitVon = FormatTimeString(timeZoneIntervalModel.TimeFrom),
					ZeitBis = FormatTimeString(timeZoneIntervalModel.TimeTo),
					IstVerbot = false,
					Wochentage = MapTSDayTypeToEnumWochentage(timeZoneIntervalModel.DayList),
					Sondertage = MapTSDayTypeToEnumSondertage(timeZoneIntervalModel.DayList),
					Quelle = areaTimeModel.RefDescriptionAccessProfile
				};
				materializedPersonZeitRegeln.Add(materializedPersonZeitRegel);
			}
			return materializedPersonZeitRegeln;
		}

		/// <summary>
		/// <c>CreateKfsPersonZeitRegelnForEntranceModel</c> erzeugt für ein <c>AreaTimeModel</c> die KFS-Zeitregel auf Basis des Eingangs ohne Zeitangaben.
		/// </summary>
		/// <param name="areaTimeModel"></param>
		/// <param name="entranceModel"></param>
		/// <param name="schemaVersion"></param>
		/// <returns>PersonZeitRegel mit Referenz auf den Eingang bzw. die Berechtigungsgruppe.</returns>
		private PersonZeitRegel CreateKfsPersonZeitRegelnForEntranceModel(AreaTimeModel areaTimeModel, EntranceModel entranceModel, string schemaVersion)
		{
			// Materialisierung
			var token = entranceModel.EntranceId.ToString();
			var typToken = (EnumTypToken)0x00;
			var areaZoneEntranceCount = _AreaZoneService.CountEntrance(areaTimeModel.RefAreaZoneId);
			if (schemaVersion.CompareTo("3.0") >= 0 && areaZoneEntranceCount > 1)
			{
				token = areaTimeModel.RefAreaZoneId.ToString();
				typToken = EnumTypToken.BerechtigungsgruppenId;
			}
			var personZeitRegel = new PersonZeitRegel()
			{
				RefToken = token,
				TypToken = typToken,
				Quelle = areaTimeModel.RefDescriptionAccessProfile
			};
			return personZeitRegel;
		}

		/// <summary>
		/// <c>CreateKfsPersonZeitRegelnFromAreaTimeModel</c> erzeugt aus den <c>AreaTimeModel.TimeIntervals</c> die anonymisierten Zeitlinien für KFS-Geräte.
		/// </summary>
		/// <param name="areaTimeModel"></param>
		/// <returns>Anonymisierte Liste von <see cref="PersonZeitRegel"/> ohne TypToken/RefToken-Informationen</returns>
		private IEnumerable<PersonZeitRegel> CreateKfsPersonZeitRegelnFromAreaTimeModel(AreaTimeModel areaTimeModel)
		{
			var materializedPersonZeitRegeln = new List<PersonZeitRegel>();
			// TimeIntervals
			foreach (var timeZoneIntervalModel in areaTimeModel.TimeIntervals)
			{
				var materializedPersonZeitRegel = new PersonZeitRegel()
				{
					RefToken = string.Empty, // anonymisiert
					ZeitVon = FormatTimeString(timeZoneIntervalModel.TimeFrom),
					ZeitBis = FormatTimeString(timeZoneIntervalModel.TimeTo),
					IstVerbot = false,
					Wochentage = MapTSDayTypeToEnumWochentage(timeZoneIntervalModel.DayList),
					Sondertage = MapTSDayTypeToEnumSondertage(timeZoneIntervalModel.DayList),
					Quelle = areaTimeModel.RefDescriptionAccessProfile
				};
				materializedPersonZeitRegeln.Add(materializedPersonZeitRegel);
			}
			return materializedPersonZeitRegeln;
		}

		/// <summary>
		/// <c>CreateEingangGruppeFromAreaZones</c> erzeugt eine <c>EingangGruppe</c> als Materialisierung aus der Menge der <c>EntranceModel</c> einer <c>AreaZone</c>.
		/// </summary>
		/// <param name="areaZoneModel"></param>
		/// <param name="entranceModels"></param>
		/// <returns>Eingangsgruppe materialisert aus den EntranceModels der AreaZone</returns>
		private EingangGruppe CreateEingangGruppeFromAreaZones(AreaZoneModel areaZoneModel, List<EntranceModel> entranceModels)
		{
			// Parameterprüfung
			if (areaZoneModel == null)
			{
				throw new ArgumentNullException(nameof(areaZoneModel));
			}
			if (entranceModels == null)
			{
				throw new ArgumentNullException(nameof(entranceModels));
			}
			var materializedEingangGruppe =
				new EingangGruppe()
				{
					Token = areaZoneModel.AreaZoneId.ToString(),
					GlobalName = string.IsNullOrWhiteSpace(areaZoneModel.Description) ? $"EG {areaZoneModel.AreaZoneId}" : areaZoneModel.Description,
					KfsId = areaZoneModel.LockCode
				};
			// Eingänge
			foreach (var entranceModel in entranceModels)
			{
				materializedEingangGruppe.RefEingangTokens.Add(entranceModel.EntranceId.ToString());
			}
			return materializedEingangGruppe;
		}

		/// <summary>
		/// <c>GroupAreaZoneEntrances</c> gruppiert die <c>EntranceModels</c> nach ihren <c>AreaZoneModels</c>. 
		/// </summary>
		/// <param name="entranceModel"></param>
		/// <param name="groupedAreaZoneEntrances"></param>
		private void GroupAreaZoneEntrances(EntranceModel entranceModel, Dictionary<int, KeyValuePair<AreaZoneModel, List<EntranceModel>>> groupedAreaZoneEntrances)
		{
			foreach (var areaZoneModel in entranceModel.AreaZones)
			{
				if (!groupedAreaZoneEntrances.ContainsKey(areaZoneModel.AreaZoneId))
				{
					var groupedAreaZoneEntranceModels = new KeyValuePair<AreaZoneModel, List<EntranceModel>>(areaZoneModel, new List<EntranceModel>());
					groupedAreaZoneEntrances.Add(areaZoneModel.AreaZoneId, groupedAreaZoneEntranceModels);
				}
				groupedAreaZoneEntrances[areaZoneModel.AreaZoneId].Value.Add(entranceModel);
			}
		}

		/// <summary>
		/// Liefert Zeit als Normalisation. Ggf. Prüfung auf Validitätsforamt. 
		/// </summary>
		/// <param name="time"></param>
		/// <returns>Eigenschaft <c>ZeitVon</c> oder <c>ZeitBis</c> des Zeitbausteins (PersonZeitRegel, EingangZeitRegel, TimeZone usw)</returns>
		/// <exception cref="FormatException"></exception>
		public static string FormatTimeString(string time)
		{
			var format = time;
			if (!string.IsNullOrWhiteSpace(time))
			{
				var timeSplit = time.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
				if (timeSplit.Length == 1)
				{
					if (timeSplit[0].Length >= 4)
					{
						format = timeSplit[0].Substring(0, 2) + ":" + timeSplit[0].Substring(2, 2);
					}
					else
					{
						throw new FormatException($"Ungültige Zeitangabe '{format}'");
					}
				}
				else if (timeSplit.Length > 1)
				{
					format = timeSplit[0].Trim().PadLeft(2, '0') + ":" + timeSplit[1].Trim();
				}
				var regex = new Regex("^((0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]|24:00)$");
				if (!regex.IsMatch(format))
				{
					throw new FormatException($"Ungültiges Zeit-Format '{format}'");
				}
			}
			return format;
		}

		/// <summary>
		/// Mapping des Systems interner <c>TSDayTypes</c> zu den <c>EnumWocheTage</c>.
		/// </summary>
		/// <param name="tsDayTypeList"></param>
		/// <returns>Wochentag Enumeration aus den System-Semantikenteil TSDayTypes.</returns>
		public static EnumWochentage MapTSDayTypeToEnumWochentage(TSDayTypes tsDayTypeList)
		{
			var enumWochentage = (EnumWochentage)0x00;
			if ((tsDayTypeList & TSDayTypes.Sunday) == TSDayTypes.Sunday)
			{
				enumWochentage |= EnumWochentage.Sonntag;
			}
			if ((tsDayTypeList & TSDayTypes.Monday) == TSDayTypes.Monday)
			{
				enumWochentage |= EnumWochentage.Montag;
			}
			if ((tsDayTypeList & TSDayTypes.Tuesday) == TSDayTypes.Tuesday)
			{
				enumWochentage |= EnumWochentage.Dienstag;
			}
			if ((tsDayTypeList & TSDayTypes.Wednesday) == TSDayTypes.Wednesday)
			{
				enumWochentage |= EnumWochentage.Mittwoch;
			}
			if ((tsDayTypeList & TSDayTypes.Thursday) == TSDayTypes.Thursday)
			{
				enumWochentage |= EnumWochentage.Donnerstag;
			}
			if ((tsDayTypeList & TSDayTypes.Friday) == TSDayTypes.Friday)
			{
				enumWochentage |= EnumWochentage.Freitag;
			}
			if ((tsDayTypeList & TSDayTypes.Saturday) == TSDayTypes.Saturday)
			{
				enumWochentage |= EnumWochentage.Samstag;
			}
			return enumWochentage;
		}

		/// <summary>
		/// Mapping des Systems interner <c>TSDayTypes</c> zu den <c>EnumSondertage</c>.
		/// </summary>
		/// <param name="tsDayTypeList"></param>
		/// <returns>Kalendertag Enumeration aus den System-Semantikenteil TSDayTypes.</returns>
		public static EnumSondertage MapTSDayTypeToEnumSondertage(TSDayTypes tsDayTypeList)
		{
			var enumSondertaege = (EnumSondertage)0x00;
			if ((tsDayTypeList & TSDayTypes.Holiday1) == TSDayTypes.Holiday1)
			{
				enumSondertaege |= EnumSondertage.Feiertag1;
			}
			if ((tsDayTypeList & TSDayTypes.Holiday2) == TSDayTypes.Holiday2)
			{
				enumSondertaege |= EnumSondertage.Feiertag2;
			}
			if ((tsDayTypeList & TSDayTypes.SpecialDay1) == TSDayTypes.SpecialDay1)
			{
				enumSondertaege |= EnumSondertage.Sondertag1;
			}
			if ((tsDayTypeList & TSDayTypes.SpecialDay2) == TSDayTypes.SpecialDay2)
			{
				enumSondertaege |= EnumSondertage.Sondertag2;
			}
			if ((tsDayTypeList & TSDayTypes.SpecialDay3) == TSDayTypes.SpecialDay3)
			{
				enumSondertaege |= EnumSondertage.Sondertag3;
			}
			if ((tsDayTypeList & TSDayTypes.SpecialDay4) == TSDayTypes.SpecialDay4)
			{
				enumSondertaege |= EnumSondertage.Sondertag4;
			}
			if ((tsDayTypeList & TSDayTypes.SpecialDay5) == TSDayTypes.SpecialDay5)
			{
				enumSondertaege |= EnumSondertage.Sondertag5;
			}
			if ((tsDayTypeList & TSDayTypes.SpecialDay6) == TSDayTypes.SpecialDay6)
			{
				enumSondertaege |= EnumSondertage.Sondertag6;
			}
			return enumSondertaege;
		}

		/// <summary>
		/// <c>CreateZKIdentmediumModel</c> erstellt ein internes IdentMedienmodell zum Datenaustausch zwischen den Ebenen (Zugrifskontrollsystme).
		/// </summary>
		/// <param name="identmediumType">Medientyp, den die PersonIdentmedienmodell liefert.</param>
		/// <param name="data">Key, den die PersonIdentmedienmodell liefert.</param>
		/// <param name="beschreibung">Weiterführende Informationen wie Kartennummer und Kartenprozessor zu dem Schlüssel.</param>
		/// <param name="isIgnoreZutrittWiederholung">Wahrheitswert ob die Zutrittswiederholung ignoriert wird.</param>
		/// <returns>IdentMedien</returns>
		/// <exception cref="ArgumentNullException"></exception>
		private IdentMedium CreateZKIdentmediumModel(EnumIdentMediumTyp identmediumType, string data, string beschreibung, bool isIgnoreZutrittWiederholung)
		{
			if (string.IsNullOrWhiteSpace(data))
			{
				throw new ArgumentNullException(nameof(data));
			}
			return new IdentMedium()
			{
				Key = data,
				Typ = identmediumType,
				Label = beschreibung,
				IgnoreZutrittsWiederholverzoegerung = isIgnoreZutrittWiederholung
			};
		}

		/// <summary>
		/// Ermittelt die Serverzeitzone als IANA-Zeitzone.
		/// </summary>
		/// <param name="terminalModel"></param>
		/// <returns>Lokale Windows-Zeitzone des Servers, gemappt auf die IANA-Zeitzone, oder null im Fehlerfall</returns>
		private string? CreateServerZeitzone(TerminalModel terminalModel)
		{
			try
			{
				var srvTimezone = TimeZoneInfo.Local;
				var timezoneIana = TryIanaToWindows(srvTimezone.Id, out _) ? srvTimezone.Id : WindowsToIana(srvTimezone.Id); // Mono: Local.Id ist bereits IANA
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"CreateServerZeitzone: Windows-TZ: '" + srvTimezone.Id + "' to IANA-TZ: '" + timezoneIana + "'");
				return timezoneIana;
			}
			catch (Exception ex)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), $"CreateServerZeitzone: '{ex}'");
			}
			return null;
		}

		private byte[] Sign(byte[] bufferToSign, string? publicRsaKey = null)
		{
			// Parameterprüfung
			if (bufferToSign == null)
				throw new ArgumentNullException(nameof(bufferToSign));

			string privateKey;
			if (!string.IsNullOrWhiteSpace(publicRsaKey))
			{
				// Falls öffentlicher Key per Parameter eingetragen ebenfalls auf Private mappen
				privateKey = TS.SecurityHelperLib.SecurityHelper.ExtractPrivateRsaKey(publicRsaKey);
			}
			else
			{
				privateKey = TS.SecurityHelperLib.SecurityHelper.GetPrivateTServiceRSAKey();
			}
			return RENBETIX.Extensions.Signing.RSA.Services.RSASigningService.SignBuffer(
				privateKey, bufferToSign);
		}
	}
}
