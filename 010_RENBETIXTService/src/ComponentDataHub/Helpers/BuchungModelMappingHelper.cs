/*
 * Turns presence entries and terminal events into BuchungModel bookings. Both public entry points
 * pass the card code, timestamp, person token and event type to the shared CreateBuchungModel,
 * which picks the booking type and action name from the event flags. Each entry point then adds
 * its own extras, which are the presence source for presence entries and coordinates, photo and an
 * optional source for terminal events. A presence entry without a state or change time, or with no
 * matching flag, yields null instead of a booking.
 */
using System;
using RENBETIX.Extensions.ZW.Abstracts.Enums;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;

namespace RENBETIX.TService.ComponentDataHub.Helpers
{
    public static class BuchungModelMappingHelper
    {
        /// <summary>
        /// idmCardModel may be null, and the card code then serves as the person token. The method
        /// returns null when state or time is missing or when no booking type matches.
        /// </summary>
        public static BuchungModel MapPresenceToBuchungModel(PresenceEntry presenceEntry, IdCardModel idCardModel)
        {
            if (presenceEntry == null)
            {
                throw new ArgumentNullException(nameof(presenceEntry));
            }

            if (!presenceEntry.PresenceState.HasValue)
            {
                return null;
            }

            if (!presenceEntry.LastPresenceChange.HasValue)
            {
                return null;
            }

            // The stored presence state is cast straight to the TEventTypes flags. No teParFG is
            // passed, so the "99" rule in CreateBuchungModel never applies to presence entries.
            BuchungModel buchungModel = CreateBuchungModel(presenceEntry.CardCode, presenceEntry.LastPresenceChange.Value, idCardModel?.PersonToken, (TEventTypes)presenceEntry.PresenceState.Value);

            // Typ stays None when none of the six flags is set, and such an entry is not a
            // booking.
            if (buchungModel.Typ == BuchungsTypeEnum.None)
            {
                return null;
            }

            // The numeric source type is cast to the PresenceSourceType enum and stored by its
            // name.
            buchungModel.ZEStandort = ((PresenceSourceType)presenceEntry.PresenceSourceType).ToString();

            return buchungModel;
        }

        /// <summary>
        /// Unlike the presence path, this never returns null. A terminal event without any matching
        /// flag gives a model with Typ None, which the caller has to handle.
        /// </summary>
        public static BuchungModel MapTerminalEventModelToBuchungModel(TerminalEventModel terminalEventModel, IdCardModel idCardModel, PresenceSourceType? presenceSourceType = null)
        {
            if (terminalEventModel == null)
            {
                throw new ArgumentNullException(nameof(terminalEventModel));
            }

            BuchungModel buchungModel = CreateBuchungModel(terminalEventModel.CardCode, terminalEventModel.TEventTime, idCardModel?.PersonToken, terminalEventModel.TEventType, terminalEventModel.TEParFG);

            // Coordinates and the photo are copied only when present, so the model keeps its
            // defaults otherwise.
            if (terminalEventModel.Latitude.HasValue)
            {
                buchungModel.Latitude = terminalEventModel.Latitude.Value;
            }

            if (terminalEventModel.Longitude.HasValue)
            {
                buchungModel.Longitude = terminalEventModel.Longitude.Value;
            }

            if (!string.IsNullOrWhiteSpace(terminalEventModel.PhotoVerificationBase64))
            {
                buchungModel.PhotoVerificationBase64 = terminalEventModel.PhotoVerificationBase64;
            }

            // ZEStandort is set only when the caller passes a source type; otherwise it stays
            // unset.
            if (presenceSourceType.HasValue)
            {
                buchungModel.ZEStandort = presenceSourceType.Value.ToString();
            }

            return buchungModel;
        }

        /// <summary>
        /// Builds the common booking with a UTC DateTime and the original offset value. The type is
        /// chosen by checking the flags in a fixed order, and each later match overwrites an
        /// earlier one. For example, Come|BreakEnd ends as PauseEnde and Come|Go ends as Gehen. If
        /// no flag matches, Typ is None.
        /// </summary>
        private static BuchungModel CreateBuchungModel(string identmediumToken, DateTimeOffset zeitstempel, string personToken, TEventTypes teventType, string teParFG = null)
        {
            // A blank person token is replaced by the card token, so PersonToken is never blank
            // when the card token is set.
            if (string.IsNullOrWhiteSpace(personToken))
            {
                personToken = identmediumToken;
            }

            BuchungModel buchungModel = new BuchungModel()
            {
                Zeitstempel = zeitstempel.UtcDateTime,
                ZeitstempelDTO = zeitstempel,
                IdentmediumToken = identmediumToken,
                Version = 2,
                Typ = BuchungsTypeEnum.None,
                PersonToken = personToken,
            };

            if (teventType.HasFlag(TEventTypes.Come))
            {
                // With teParFG "99", a come event becomes a pause end, while the action name stays
                // the come name.
                if (!string.IsNullOrWhiteSpace(teParFG) && teParFG.Equals("99"))
                {
                    buchungModel.Typ = BuchungsTypeEnum.PauseEnde;
                    buchungModel.ZEBuchungAktionName = DefaultBuchungaktionNameKommen;
                }
                else
                {
                    buchungModel.Typ = BuchungsTypeEnum.Kommen;
                    buchungModel.ZEBuchungAktionName = DefaultBuchungaktionNameKommen;
                }
            }

            if (teventType.HasFlag(TEventTypes.Go))
            {
                // With teParFG "99", a go event becomes a pause begin and keeps the go action
                // name.
                if (!string.IsNullOrWhiteSpace(teParFG) && teParFG.Equals("99"))
                {
                    buchungModel.Typ = BuchungsTypeEnum.PauseBeginn;
                    buchungModel.ZEBuchungAktionName = DefaultBuchungaktionNameGehen;
                }
                else
                {
                    buchungModel.Typ = BuchungsTypeEnum.Gehen;
                    buchungModel.ZEBuchungAktionName = DefaultBuchungaktionNameGehen;

                }
            }

            if (teventType.HasFlag(TEventTypes.ComeOfficially))
            {
                buchungModel.Typ = BuchungsTypeEnum.KommenDienst;
                buchungModel.ZEBuchungAktionName = DefaultBuchungaktionNameKommenDienst;
            }

            if (teventType.HasFlag(TEventTypes.GoOfficially))
            {
                buchungModel.Typ = BuchungsTypeEnum.GehenDienst;
                buchungModel.ZEBuchungAktionName = DefaultBuchungaktionNameGehenDienst;
            }

            // Break flags are checked last, so they override any come, go or official flag set on
            // the same event.
            if (teventType.HasFlag(TEventTypes.BreakBegin))
            {
                buchungModel.Typ = BuchungsTypeEnum.PauseBeginn;
                buchungModel.ZEBuchungAktionName = DefaultBuchungaktionNameGehen;
            }

            if (teventType.HasFlag(TEventTypes.BreakEnd))
            {
                buchungModel.Typ = BuchungsTypeEnum.PauseEnde;
                buchungModel.ZEBuchungAktionName = DefaultBuchungaktionNameKommen;
            }

            return buchungModel;
        }

        /// <summary>
        /// These action names are fixed strings shared by all bookings this helper builds.
        /// </summary>
        public static string DefaultBuchungaktionNameKommen { get; } = "Kommen";

        public static string DefaultBuchungaktionNameGehen { get; } = "Gehen";

        public static string DefaultBuchungaktionNameKommenDienst { get; } = "Dienstende";

        public static string DefaultBuchungaktionNameGehenDienst { get; } = "Dienstbeginn";
    }
}
