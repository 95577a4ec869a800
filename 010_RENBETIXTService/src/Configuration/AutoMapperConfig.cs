/*
 * Builds a single AutoMapper configuration that converts persistence entry types to business model
 * types and back, and hands out mappers created from it. The configuration is built once, on first
 * use, through a lazy static field, and then shared by every mapper that GetMapper returns. Most
 * pairs rely on AutoMapper's default name-based member matching. The explicit member rules convert
 * nullable integer flags to booleans and back as 1 or 0, replace missing timestamps with fixed
 * fallback dates, and turn stored integers or strings into enum values with fallbacks.
 */
using AutoMapper;
using System;
using TService;

namespace RENBETIX.TService.Configuration
{
    /// <summary>
    /// Holds only static members, so callers use it without creating an instance.
    /// </summary>
    public class AutoMapperConfig
    {
        /// <summary>
        /// Lazy&lt;T&gt; built from a factory uses ExecutionAndPublication mode, so Register runs
        /// at most once even under concurrent first access. If Register throws, the exception is
        /// cached and rethrown on every later access to Value.
        /// </summary>
        private static Lazy<MapperConfiguration> container = new Lazy<MapperConfiguration>(() =>
        {
            return Register();
        });

        /// <summary>
        /// The first call triggers Register through the lazy field. Later calls reuse the same
        /// configuration and only create a new IMapper from it.
        /// </summary>
        public static IMapper GetMapper()
        {
            return container.Value.CreateMapper();
        }

        /// <summary>
        /// Each direct call builds a new, separate configuration that is not the one cached by the
        /// lazy field. Only the first build through the lazy field is reused by GetMapper.
        /// </summary>
        public static MapperConfiguration Register()
        {
            return new MapperConfiguration(cfg =>
            {
                #region Mapping

                #region "IdCard"

                // Reading a card from storage: a missing ValidFromDate becomes 2000-01-01 00:00:00
                // and a missing ValidToDate becomes 2099-12-31 23:59:59, so an unset range covers
                // that whole span. Each permission flag is true only when its stored value is
                // exactly 1. A stored 2 or 0, or a null, gives false, so any value other than 1 is
                // lost on a round trip.
                cfg.CreateMap<PersistenceLayer.Interface.IdCardEntry, BusinessLayer.Interface.IdCardModel>()
                    .ForMember(dest => dest.ValidFromDate, opts => opts.MapFrom(src =>
                        (src.ValidFromDate != null) && src.ValidFromDate.HasValue ? src.ValidFromDate.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.ValidToDate, opts => opts.MapFrom(src =>
                        (src.ValidToDate != null) && src.ValidToDate.HasValue ? src.ValidToDate.Value : new DateTime(2099, 12, 31, 23, 59, 59)))
                    .ForMember(dest => dest.Disabled, opts => opts.MapFrom(src => src.Disabled.HasValue ? src.Disabled.Value == 1 : false))
                    .ForMember(dest => dest.PermExtended, opts => opts.MapFrom(src => src.PermExtended.HasValue ? src.PermExtended.Value == 1 : false))
                    .ForMember(dest => dest.PermKeyInfo, opts => opts.MapFrom(src => src.PermKeyInfo.HasValue ? src.PermKeyInfo.Value == 1 : false))
                    .ForMember(dest => dest.PermKeyOfficial, opts => opts.MapFrom(src => src.PermKeyOfficial.HasValue ? src.PermKeyOfficial.Value == 1 : false))
                    .ForMember(dest => dest.PermKeySel, opts => opts.MapFrom(src => src.PermKeySel.HasValue ? src.PermKeySel.Value == 1 : false))
                    .ForMember(dest => dest.PermProject, opts => opts.MapFrom(src => src.PermProject.HasValue ? src.PermProject.Value == 1 : false))
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.PermAccessRepeat, opts => opts.MapFrom(src => src.PermAccessRepeat.HasValue ? src.PermAccessRepeat.Value == 1 : false));
                // Writing a card back stores each listed boolean as 1 or 0, where anything but
                // true gives 0. Members not listed here, including the dates, LastTSUpdate and
                // PermAccessRepeat, follow AutoMapper's name matching. The substituted fallback
                // dates are therefore written as real values.
                cfg.CreateMap<BusinessLayer.Interface.IdCardModel, PersistenceLayer.Interface.IdCardEntry>()
                    .ForMember(dest => dest.Disabled, opts => opts.MapFrom(src => src.Disabled == true ? 1 : 0))
                    .ForMember(dest => dest.PermExtended, opts => opts.MapFrom(src => src.PermExtended == true ? 1 : 0))
                    .ForMember(dest => dest.PermKeyInfo, opts => opts.MapFrom(src => src.PermKeyInfo == true ? 1 : 0))
                    .ForMember(dest => dest.PermKeyOfficial, opts => opts.MapFrom(src => src.PermKeyOfficial == true ? 1 : 0))
                    .ForMember(dest => dest.PermKeySel, opts => opts.MapFrom(src => src.PermKeySel == true ? 1 : 0))
                    .ForMember(dest => dest.PermProject, opts => opts.MapFrom(src => src.PermProject == true ? 1 : 0));

                #endregion
                #region "IdCardState"

                // Card state flags go to storage as 1 for true and 0 otherwise.
                cfg.CreateMap<BusinessLayer.Interface.IdCardStateModel, PersistenceLayer.Interface.IdCardStateEntry>()
                    .ForMember(dest => dest.ValidityNow, opts => opts.MapFrom(src => src.ValidityNow == true ? 1 : 0))
                    .ForMember(dest => dest.ToSendNow, opts => opts.MapFrom(src => src.ToSendNow == true ? 1 : 0))
                    .ForMember(dest => dest.ValidityInLastSetting, opts => opts.MapFrom(src => src.ValidityInLastSetting == true ? 1 : 0));
                // Flags read back as true only for a stored 1, and a null is read as false.
                // UpdateEffectMode is cast without a range check, so an undefined number passes
                // through as an unnamed enum value. Only a null becomes None.
                cfg.CreateMap<PersistenceLayer.Interface.IdCardStateEntry, BusinessLayer.Interface.IdCardStateModel>()
                    .ForMember(dest => dest.ValidityNow, opts => opts.MapFrom(src => src.ValidityNow.HasValue ? src.ValidityNow.Value == 1 : false))
                    .ForMember(dest => dest.ToSendNow, opts => opts.MapFrom(src => src.ToSendNow.HasValue ? src.ToSendNow.Value == 1 : false))
                    .ForMember(dest => dest.ValidityInLastSetting, opts => opts.MapFrom(src => src.ValidityInLastSetting.HasValue ? src.ValidityInLastSetting.Value == 1 : false))
                    .ForMember(dest => dest.LastSendTime, opts => opts.MapFrom(src =>
                        (src.LastSendTime != null) && src.LastSendTime.HasValue ? src.LastSendTime.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.UpdateEffectMode, opts => opts.MapFrom(src => src.UpdateEffectMode.HasValue ? (TSUpdateEffectModes)src.UpdateEffectMode.Value : TSUpdateEffectModes.None));

                #endregion
                #region "Presence"

                // Storing presence needs no overrides; every member is matched by name.
                cfg.CreateMap<BusinessLayer.Interface.PresenceModel, PersistenceLayer.Interface.PresenceEntry>();
                // The fallback DateTimeOffset is built from a DateTime of unspecified kind, which
                // the constructor treats as local time. Its offset therefore depends on the
                // machine's time zone. PresenceSourceType is checked with Enum.IsDefined first: a
                // stored number that is not a defined member, such as 99, falls back to
                // TSTerminalDataHub instead of passing through.
                cfg.CreateMap<PersistenceLayer.Interface.PresenceEntry, BusinessLayer.Interface.PresenceModel>()
                    .ForMember(dest => dest.LastPresenceChange, opts => opts.MapFrom(src =>
                        src.LastPresenceChange.HasValue ? src.LastPresenceChange.Value : new DateTimeOffset(new DateTime(2000, 1, 1, 0, 0, 0))))
                    .ForMember(dest => dest.LastAreaZoneChange, opts => opts.MapFrom(src =>
                        src.LastAreaZoneChange.HasValue ? src.LastAreaZoneChange.Value : new DateTimeOffset(new DateTime(2000, 1, 1, 0, 0, 0))))
                    .ForMember(dest => dest.PresenceSourceType, opts => opts.MapFrom(src =>
                        Enum.IsDefined(typeof(PresenceSourceType), src.PresenceSourceType) ? (PresenceSourceType)src.PresenceSourceType : PresenceSourceType.TSTerminalDataHub));

                #endregion
                #region "AreaTime"

                // Area times and, below, area zones map in both directions purely by member names.
                cfg.CreateMap<PersistenceLayer.Interface.AreaTimeEntry, BusinessLayer.Interface.AreaTimeModel>();
                cfg.CreateMap<BusinessLayer.Interface.AreaTimeModel, PersistenceLayer.Interface.AreaTimeEntry>();

                #endregion
                #region "AreaZone"

                cfg.CreateMap<PersistenceLayer.Interface.AreaZoneEntry, BusinessLayer.Interface.AreaZoneModel>();
                cfg.CreateMap<BusinessLayer.Interface.AreaZoneModel, PersistenceLayer.Interface.AreaZoneEntry>();

                #endregion
                #region "Entrance"

                // A missing LastTSUpdate becomes 2000-01-01 00:00:00. The same fallback is
                // repeated for calendars, holidays, select lists, time zone intervals, terminal
                // authentication, terminals, doors and card readers.
                cfg.CreateMap<PersistenceLayer.Interface.EntranceEntry, BusinessLayer.Interface.EntranceModel>()
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));
                // The reverse map has no overrides, so LastTSUpdate, including a substituted
                // fallback, is copied back by name.
                cfg.CreateMap<BusinessLayer.Interface.EntranceModel, PersistenceLayer.Interface.EntranceEntry>();

                #endregion
                #region "Calendar"

                cfg.CreateMap<PersistenceLayer.Interface.CalendarEntry, BusinessLayer.Interface.CalendarModel>()
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));
                cfg.CreateMap<BusinessLayer.Interface.CalendarModel, PersistenceLayer.Interface.CalendarEntry>();

                #endregion
                #region "Holidays"

                cfg.CreateMap<PersistenceLayer.Interface.HolidayEntry, BusinessLayer.Interface.HolidayModel>()
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));
                cfg.CreateMap<BusinessLayer.Interface.HolidayModel, PersistenceLayer.Interface.HolidayEntry>();

                #endregion
                #region "SelectListEntry"

                cfg.CreateMap<BusinessLayer.Interface.SelectListModel, PersistenceLayer.Interface.SelectListEntry>();
                // ListType is cast without checking it against the defined members. Only a null
                // becomes TSListTypes.Unknown.
                cfg.CreateMap<PersistenceLayer.Interface.SelectListEntry, BusinessLayer.Interface.SelectListModel>()
                    .ForMember(dest => dest.ListType, opts => opts.MapFrom(src => src.ListType.HasValue ? (TSListTypes)src.ListType.Value : TSListTypes.Unknown))
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));

                #endregion
                #region "SelectListEntries"

                cfg.CreateMap<BusinessLayer.Interface.SelectListEntriesModel, PersistenceLayer.Interface.SelectListEntriesEntry>();
                // EntryType is cast to TSTimeUnit only when it has a value, and a null becomes
                // Unknown. A missing ValidToDate uses the same 2099-12-31 23:59:59 end date as id
                // cards.
                cfg.CreateMap<PersistenceLayer.Interface.SelectListEntriesEntry, BusinessLayer.Interface.SelectListEntriesModel>()
                    .ForMember(dest => dest.EntryType, opts => opts.MapFrom(src =>
                        src.EntryType.HasValue ? (TSTimeUnit)src.EntryType : TSTimeUnit.Unknown))
                    .ForMember(dest => dest.ValidToDate, opts => opts.MapFrom(src =>
                        (src.ValidToDate != null) && src.ValidToDate.HasValue ? src.ValidToDate.Value : new DateTime(2099, 12, 31, 23, 59, 59)))
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));

                #endregion
                #region "TimeZoneInterval"

                cfg.CreateMap<BusinessLayer.Interface.TimeZoneIntervalModel, PersistenceLayer.Interface.TimeZoneIntervalEntry>();
                cfg.CreateMap<PersistenceLayer.Interface.TimeZoneIntervalEntry, BusinessLayer.Interface.TimeZoneIntervalModel>()
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));

                #endregion
                #region "TerminalEvent"

                // Taking .DateTime drops the offset and keeps the clock time. For example, 10:00
                // at +02:00 is stored as 10:00 with no zone information, so readers cannot recover
                // the original instant from the stored value.
                cfg.CreateMap<BusinessLayer.Interface.TerminalEventModel, PersistenceLayer.Interface.TerminalEventEntry>()
                    .ForMember(dest => dest.TEventTime, opts => opts.MapFrom(src => src.TEventTime.DateTime));
                // Reading events back maps TEventTime by name, with no override.
                cfg.CreateMap<PersistenceLayer.Interface.TerminalEventEntry, BusinessLayer.Interface.TerminalEventModel>();

                #endregion
                #region "TerminalEventExtended"

                // Extended terminal events map both ways by name only.
                cfg.CreateMap<BusinessLayer.Interface.TerminalEventExtendedModel, PersistenceLayer.Interface.TerminalEventExtendedEntry>();
                cfg.CreateMap<PersistenceLayer.Interface.TerminalEventExtendedEntry, BusinessLayer.Interface.TerminalEventExtendedModel>();

                #endregion
                #region "TerminalStates"

                // IsLicensed is stored as 1 when true and 0 when false.
                cfg.CreateMap<BusinessLayer.Interface.TerminalStateModel, PersistenceLayer.Interface.TerminalStatesEntry>()
                    .ForMember(dest => dest.IsLicensed, opts => opts.MapFrom(src => src.IsLicensed ? 1 : 0));
                // Every missing connection, sync, boot and completion timestamp becomes 2000-01-01
                // 00:00:00, so consumers see an old date rather than a null. IsLicensed is true
                // only for a stored 1. A missing ConnQoSPercent is read as 100.
                cfg.CreateMap<PersistenceLayer.Interface.TerminalStatesEntry, BusinessLayer.Interface.TerminalStateModel>()
                    .ForMember(dest => dest.ConnLastOk, opts => opts.MapFrom(src =>
                        (src.ConnLastOk != null) && src.ConnLastOk.HasValue ? src.ConnLastOk.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.ConnLastErr, opts => opts.MapFrom(src =>
                        (src.ConnLastErr != null) && src.ConnLastErr.HasValue ? src.ConnLastErr.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.TEGetLastCompleteOk, opts => opts.MapFrom(src =>
                        (src.TEGetLastCompleteOk != null) && src.TEGetLastCompleteOk.HasValue ? src.TEGetLastCompleteOk.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.LastGetOpModeOk, opts => opts.MapFrom(src =>
                        (src.LastGetOpModeOk != null) && src.LastGetOpModeOk.HasValue ? src.LastGetOpModeOk.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.HWDefLastCompleteOk, opts => opts.MapFrom(src =>
                        (src.HWDefLastCompleteOk != null) && src.HWDefLastCompleteOk.HasValue ? src.HWDefLastCompleteOk.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.SetTimeLastCompleteOk, opts => opts.MapFrom(src =>
                        (src.SetTimeLastCompleteOk != null) && src.SetTimeLastCompleteOk.HasValue ? src.SetTimeLastCompleteOk.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.ResetLastCompleteOk, opts => opts.MapFrom(src =>
                        (src.ResetLastCompleteOk != null) && src.ResetLastCompleteOk.HasValue ? src.ResetLastCompleteOk.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.SyncLastOk, opts => opts.MapFrom(src =>
                        (src.SyncLastOk != null) && src.SyncLastOk.HasValue ? src.SyncLastOk.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.LastTermBoot, opts => opts.MapFrom(src =>
                        (src.LastTermBoot != null) && src.LastTermBoot.HasValue ? src.LastTermBoot.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.LastRamInit, opts => opts.MapFrom(src =>
                        (src.LastRamInit != null) && src.LastRamInit.HasValue ? src.LastRamInit.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.IsLicensed, opts => opts.MapFrom(src => (src.IsLicensed != null) && src.IsLicensed.HasValue ? src.IsLicensed.Value == 1 : false))
                    .ForMember(dest => dest.ConnQoSPercent, opts => opts.MapFrom(src => src.ConnQoSPercent.HasValue ? src.ConnQoSPercent.Value : 100));

                #endregion
                #region "TerminalAuthentication"

                // Writing authentication data back relies on name matching only.
                cfg.CreateMap<BusinessLayer.Interface.TerminalAuthenticationModel, PersistenceLayer.Interface.TerminalAuthenticationEntry>();
                // The stored device type string goes through ParseDeviceType, so unknown text
                // becomes None. The connection type number is cast directly, with no check against
                // the defined members.
                cfg.CreateMap<PersistenceLayer.Interface.TerminalAuthenticationEntry, BusinessLayer.Interface.TerminalAuthenticationModel>()
                    .ForMember(dest => dest.RefDeviceType, opts => opts.MapFrom(src => ParseDeviceType(src.RefDeviceType)))
                    .ForMember(dest => dest.RefConnectionType, opts => opts.MapFrom(src => (TSTerminalConnectionTypes)src.RefConnectionType))
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));

                #endregion
                #region "Hardware"

                // Disabled is true only for a stored 1. TerminalEventSecondsEnabled comes from
                // BookSecondsEnabled and treats any nonzero value as true, so 2 gives true here,
                // unlike the flags elsewhere. A null stays null instead of becoming false.
                // LockWriteMode also keeps null, but an undefined number is replaced by
                // WriteNoLockCodes. DoorOpenMode is cast without a check, and only a null becomes
                // None.
                cfg.CreateMap<PersistenceLayer.Interface.TerminalEntry, BusinessLayer.Interface.TerminalModel>()
                    .ForMember(dest => dest.Disabled, opt => opt.MapFrom(src => (src.Disabled != null) && src.Disabled.HasValue ? src.Disabled == 1 : false))
                    .ForMember(dest => dest.TerminalEventSecondsEnabled, opt => opt.MapFrom(src =>
                        (src.BookSecondsEnabled != null) && src.BookSecondsEnabled.HasValue ? src.BookSecondsEnabled != 0 : new bool?()))
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)))
                    .ForMember(dest => dest.LockWriteMode, opts => opts.MapFrom(src =>
                        src.LockWriteMode.HasValue ? 
                        (Enum.IsDefined(typeof(TSLockWriteModes), src.LockWriteMode.Value) ? (TSLockWriteModes)src.LockWriteMode.Value : TSLockWriteModes.WriteNoLockCodes) : new TSLockWriteModes?()))
                    .ForMember(dest => dest.DoorOpenMode, opts => opts.MapFrom(src =>
                        src.DoorOpenMode.HasValue ? (TSDoorOpenModes)src.DoorOpenMode.Value : TSDoorOpenModes.None));

                // Doors and card readers are only mapped from storage to models; no reverse map is
                // configured for them.
                cfg.CreateMap<PersistenceLayer.Interface.DoorEntry, BusinessLayer.Interface.HardwareDoorModel>()
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));
                cfg.CreateMap<PersistenceLayer.Interface.CardReaderEntry, BusinessLayer.Interface.HardwareCardReaderModel>()
                    .ForMember(dest => dest.LastTSUpdate, opts => opts.MapFrom(src =>
                        (src.LastTSUpdate != null) && src.LastTSUpdate.HasValue ? src.LastTSUpdate.Value : new DateTime(2000, 1, 1, 0, 0, 0)));

                // Registers a type-wide converter, so any string member mapped onto a
                // TSDeviceTypes member in any pair goes through ParseDeviceType.
                cfg.CreateMap<string, TSDeviceTypes>().ConvertUsing(s => ParseDeviceType(s));

                #endregion
                #region "Extended"
                #region "TSValue"

                // The extended mapping pairs below all map in both directions by name only.
                cfg.CreateMap<PersistenceLayer.Interface.MappingTEExtendedEntry, BusinessLayer.Interface.MappingTEExtendedModel>();
                cfg.CreateMap<BusinessLayer.Interface.MappingTEExtendedModel, PersistenceLayer.Interface.MappingTEExtendedEntry>();

                #endregion
                #region "SelectListEntryBuchungaktion"

                cfg.CreateMap<PersistenceLayer.Interface.MappingSelectListEntryBuchungaktionEntry, BusinessLayer.Interface.MappingSelectListEntryBuchungaktionModel>();
                cfg.CreateMap<BusinessLayer.Interface.MappingSelectListEntryBuchungaktionModel, PersistenceLayer.Interface.MappingSelectListEntryBuchungaktionEntry>();

                #endregion
                #region "SelectListEntryzusatzDaten"

                cfg.CreateMap<PersistenceLayer.Interface.MappingSelectListsEntry, BusinessLayer.Interface.MappingSelectListsModel>();
                cfg.CreateMap<BusinessLayer.Interface.MappingSelectListsModel, PersistenceLayer.Interface.MappingSelectListsEntry>();

                #endregion
                #endregion

                #endregion
            });
        }

        /// <summary>
        /// Parses case-insensitively, so a member name written with different casing still matches.
        /// Enum.TryParse also accepts numeric strings, so a string like "7" yields value 7 even
        /// when no member has it. Null, empty or unrecognized text makes TryParse fail and returns
        /// TSDeviceTypes.None.
        /// </summary>
        private static TSDeviceTypes ParseDeviceType(string value)
        {
            if (!Enum.TryParse(value, true, out TSDeviceTypes dt))
            {
                return TSDeviceTypes.None;
            }
            return dt;
        }
    }
}
