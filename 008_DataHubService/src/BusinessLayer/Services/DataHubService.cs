/*
 * Stores events and messages as rows of one table, told apart by Direction. It notifies SignalR
 * groups after each write, reads through a separate read-only context, deletes by mandant, type or
 * age, and runs configured cleanup rules. The send methods take their batch timestamp from
 * CalcSafeDateTime, whose static state is shared by every DataHubService object in the process.
 * Each send saves its rows before notifying, so a client that reacts to a notification can already
 * read them. The read methods filter on Sended and pass the rows through ToDataModels, which marks
 * Sended as UTC.
 */
using RENBETIX.Extensions.DataHub.Abstracts;
using DataHub.Database.DBContext;
using DataHub.Database.Entities;
using DataHub.Service.BusinessLayer.Interfaces;
using DataHub.Service.BusinessLayer.Models;
using DataHub.Service.Models;
using DataHub.Service.Settings;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DataHub.Service.BusinessLayer.Services;

public class DataHubService : IDataHubService
{
    /// <summary>
    /// Last timestamp handed out by CalcSafeDateTime. It starts at type initialization and is only
    /// read or advanced while _LockObject is held.
    /// </summary>
    private static DateTime _LastSafe = DateTime.UtcNow;
    /// <summary>
    /// Guards every read and write of _LastSafe, so concurrent callers in this process never
    /// receive the same timestamp.
    /// </summary>
    private static readonly object _LockObject = new();
    /// <summary>
    /// Writable context used for inserts and deletes. All queries that only read go through
    /// _readOnlyDbContext instead.
    /// </summary>
    private readonly DataHubDBContext _dbContext;
    /// <summary>
    /// Pushes notifications to SignalR groups whose names are built from event or message type,
    /// mandant token, tag or identity token.
    /// </summary>
    private readonly IHubContext<NotificationHub> _hubContext;

    private readonly ILogger<DataHubService> _logger;
    private readonly ReadOnlyDBContext _readOnlyDbContext;
    /// <summary>
    /// Cleanup rules from configuration. CleanUp applies them one after another, in list order.
    /// </summary>
    private readonly List<CleanUpSettings> _cleanUpSettings;

    public DataHubService(ILogger<DataHubService> logger, IHubContext<NotificationHub> hubContext,
        DataHubDBContext dbContext, ReadOnlyDBContext readOnlyDbContext, IOptions<List<CleanUpSettings>> cleanupSettings)
    {
        // Each dependency is checked at construction, so later methods can use the fields without
        // null checks.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _hubContext = hubContext ?? throw new ArgumentNullException(nameof(hubContext));
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        _readOnlyDbContext = readOnlyDbContext ?? throw new ArgumentNullException(nameof(readOnlyDbContext));
        // Only a null options Value is rejected here; an empty list is accepted and makes CleanUp
        // do nothing.
        _cleanUpSettings = cleanupSettings.Value ?? throw new ArgumentNullException(nameof(cleanupSettings));
    }

    /// <summary>
    ///     Safe Sortable Method for multiple service instances
    /// </summary>
    /// <returns></returns>
    public static DateTime CalcSafeDateTime()
    {
        DateTime result;
        // Spins until the clock reads strictly later than the last value handed out. Each call
        // therefore returns a unique, strictly increasing UTC value within the process, even when
        // two calls land in the same clock tick.
        while (true)
        {
            lock (_LockObject)
            {
                var utcNow = DateTime.UtcNow;
                // The strict comparison matters: if the previous call returned T and the clock
                // still reads T, the loop repeats. Two batches never share a Sended value, so a
                // reader that filters on Sended > T misses none of a later batch.
                if (utcNow > _LastSafe)
                {
                    _LastSafe = utcNow;
                    result = utcNow;
                    break;
                }
            }

            // Yields outside the lock, so the waiting thread does not block other callers while it
            // waits for the clock to advance.
            Thread.Sleep(0);
        }

        return result;
    }

    /// <summary>
    ///     Sends events
    /// </summary>
    /// <param name="fromIdentityToken"></param>
    /// <param name="eventType"></param>
    /// <param name="eventData"></param>
    /// <param name="mandantToken"></param>
    /// <param name="notificationExcludeConnectionId"></param>
    /// <returns></returns>
    public async Task SendEvents(string fromIdentityToken, string eventType, List<DataHubSendEventsDataModel> eventData, string mandantToken = null, string notificationExcludeConnectionId = null)
    {
        if (string.IsNullOrEmpty(fromIdentityToken)) throw new ArgumentNullException(nameof(fromIdentityToken));
        if (string.IsNullOrEmpty(eventType)) throw new ArgumentNullException(nameof(eventType));
        // An empty mandant token becomes null. It is then stored as null and the mandant-scoped
        // notifications below are skipped.
        if (string.IsNullOrEmpty(mandantToken)) mandantToken = null;
        if (eventData == null) throw new ArgumentNullException(nameof(eventData));

        // One timestamp is taken for the whole batch, so every row of this call shares the same
        // Sended value.
        var sendedDateTime = CalcSafeDateTime();

        var eventEntities = new List<TabDataStore>();

        // One row per item. An empty list stores nothing, but the type group below is still
        // notified, with an empty tag list.
        foreach (var sendedEventData in eventData)
            eventEntities.Add(new TabDataStore
            {
                Id = Guid.NewGuid(),
                Sended = sendedDateTime,
                Identitytoken = fromIdentityToken,
                Mandanttoken = mandantToken,
                Direction = (int)DataDirectionEnum.Event,
                Type = eventType,
                Data = sendedEventData.Data,
                Tag = sendedEventData.Tag,
                DataTimeStamp = sendedEventData.TimeStamp
            });

        _dbContext.TabDataStores.AddRange(eventEntities);
        // Saved synchronously before any notification goes out, so the rows already exist when
        // clients query after being notified.
        _dbContext.SaveChanges();

        // Distinct non-blank tags. This is a deferred query, evaluated once for the notification
        // model and again for the per-tag loop.
        var tags = eventData
            .Where(t => !string.IsNullOrWhiteSpace(t.Tag))
            .Select(t => t.Tag)
            .Distinct();

        var eventModel = new DataHubEventNotificationModel
        {
            Tags = tags.ToList()
        };

        // Every subscriber to the event type is notified except the connection given to exclude,
        // typically the sender.
        await _hubContext.Clients.GroupExcept(eventType, notificationExcludeConnectionId).SendAsync(eventType, eventModel)
            .ConfigureAwait(false);

        if (mandantToken != null)
        {
            await _hubContext.Clients.GroupExcept($"{mandantToken}/{eventType}", notificationExcludeConnectionId)
                .SendAsync(eventType, eventModel).ConfigureAwait(false);

            // The shared model's Tags is replaced before each send. With tags a and b, the group
            // "m/t" gets [a, b], then "m/t/a" gets [a] and "m/t/b" gets [b].
            foreach (var tag in tags)
            {
                eventModel.Tags = new List<string> {tag};
                await _hubContext.Clients.GroupExcept($"{mandantToken}/{eventType}/{tag}", notificationExcludeConnectionId).SendAsync(eventType, eventModel)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    ///     Get Events
    /// </summary>
    /// <param name="eventType"></param>
    /// <param name="numberOfEvents"></param>
    /// <param name="eventFrom"></param>
    /// <param name="mandantToken"></param>
    /// <param name="latestOnly"></param>
    /// <param name="identityToken"></param>
    /// <param name="tags"></param>
    /// <param name="zeitspanneVon"></param>
    /// <param name="zeitspanneBis"></param>
    /// <returns></returns>
    public DataModel[] GetEventsV2(string eventType, int? numberOfEvents, DateTime? eventFrom, string mandantToken = null, bool? latestOnly = false, string identityToken = null, List<string> tags = null,
        DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null)
    {
        if (string.IsNullOrWhiteSpace(eventType)) throw new ArgumentNullException(nameof(eventType));

        // Base filter: only rows of the requested type whose Direction marks them as events.
        var query = _readOnlyDbContext.TabDataStores.Where(ds => ds.Type == eventType && ds.Direction == (int)DataDirectionEnum.Event);

        if (eventFrom.HasValue)
        {
            // DateTime.MinValue is left unconverted and acts as "from the beginning"; any other
            // value is turned into UTC to match the stored Sended.
            if (eventFrom.Value > DateTime.MinValue)
                eventFrom = eventFrom.Value.ToUniversalTime();
            // Strict greater-than, so a caller passing the Sended of the last event it received
            // gets only newer batches, without repeats.
            query = query.Where(ds => ds.Sended > eventFrom.Value);
        }

        if (!string.IsNullOrWhiteSpace(mandantToken)) query = query.Where(ds => ds.Mandanttoken == mandantToken);

        if (!string.IsNullOrWhiteSpace(identityToken))
        {
            query = query.Where(ds => ds.Identitytoken == identityToken);
        }


        if (tags is {Count: > 0})
        {
            // Keeps rows whose Tag is in the list. An empty or null list applies no tag filter at
            // all.
            query = query.Where(ds => tags.Contains(ds.Tag));
        }

        // These filters use the caller-supplied DataTimeStamp, not Sended, with exclusive bounds.
        // Rows without a DataTimeStamp are dropped whenever zeitspanneVon is given, and
        // zeitspanneBis alone is ignored.
        if (zeitspanneVon.HasValue && !zeitspanneBis.HasValue)
            query = query.Where(ds => ds.DataTimeStamp != null && ds.DataTimeStamp > zeitspanneVon);
        if (zeitspanneVon.HasValue && zeitspanneBis.HasValue)
            query = query.Where(ds => ds.DataTimeStamp != null && ds.DataTimeStamp > zeitspanneVon && ds.DataTimeStamp < zeitspanneBis);

        TabDataStore[] tabDataStores;

        // latestOnly takes precedence over numberOfEvents. It yields zero or one row, the newest
        // by Sended; rows of the same batch tie on Sended.
        if (latestOnly.GetValueOrDefault(false))
        {
            var tabDataStore = query.OrderByDescending(ds => ds.Sended).FirstOrDefault();
            tabDataStores = tabDataStore != null ? new[] {tabDataStore} : new TabDataStore[0];
        }
        else if (numberOfEvents == null)
        {
            // Without a count, every matching row is returned and no ordering is applied.
            tabDataStores = query.ToArray();
        }
        else
        {
            // Oldest first, then the first N. Passing the last Sended back as eventFrom pages
            // through events in send order.
            tabDataStores = query.OrderBy(r => r.Sended).Take(numberOfEvents.Value).ToArray();
        }

        return ToDataModels(tabDataStores);
    }

    /// <summary>
    ///     Get Events
    /// </summary>
    /// <param name="numberOfEvents"></param>
    /// <param name="eventFrom"></param>
    /// <returns></returns>
    public DataModel[] GetEvents(int numberOfEvents, DateTime eventFrom)
    {
        // Same conversion rule as GetEventsV2, but this query covers events of every type and
        // always limits the count.
        if (eventFrom > DateTime.MinValue)
            eventFrom = eventFrom.ToUniversalTime();

        var tabDataStores = _readOnlyDbContext.TabDataStores
            .Where(ds => ds.Sended > eventFrom && ds.Direction == (int)DataDirectionEnum.Event)
            .OrderBy(r => r.Sended)
            .Take(numberOfEvents)
            .ToArray();

        return ToDataModels(tabDataStores);
    }

    /// <summary>
    ///     Delete Events
    /// </summary>
    /// <param name="eventType"></param>
    /// <param name="eventsAelterAls"></param>
    /// <param name="mandantToken"></param>
    /// <param name="direction"></param>
    private void DeleteEventsV2(string eventType, DateTime eventsAelterAls, string mandantToken = null, DataDirectionEnum direction = DataDirectionEnum.Event)
    {
        if (string.IsNullOrWhiteSpace(eventType)) throw new ArgumentNullException(nameof(eventType));

        _logger.LogDebug($"Delete Events EventType '{eventType}' OlderThan '{eventsAelterAls}' ...");
        // Strict less-than on Sended. Despite the method name, the direction parameter lets
        // CleanUp delete messages too.
        var tabDataStores = _dbContext.TabDataStores
            .Where(ds => ds.Sended < eventsAelterAls && ds.Direction == (int)direction && ds.Type == eventType);
        // CleanUp passes no mandant token, so its deletions span all mandants.
        if (!string.IsNullOrWhiteSpace(mandantToken)) tabDataStores = tabDataStores.Where(ds => ds.Mandanttoken == mandantToken);

        // The matching rows are loaded and tracked, then removed from the database when
        // SaveChanges runs.
        _dbContext.TabDataStores.RemoveRange(tabDataStores);
        _dbContext.SaveChanges();
        _logger.LogInformation("Events deleted EventType '" + eventType + "'");
    }

    /// <summary>
    ///     Deletes Events for Mandant and EventType
    /// </summary>
    /// <param name="mandantToken"></param>
    /// <param name="eventType"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public void DeleteEventsForMandant(string mandantToken, string eventType = null)
    {
        if (string.IsNullOrWhiteSpace(mandantToken)) throw new ArgumentNullException(nameof(mandantToken));

        _logger.LogDebug($"Delete Events for MandantToken '{mandantToken}' EventType '{eventType}' ...");
        var tabDataStores = _dbContext.TabDataStores.Where(ds => ds.Mandanttoken == mandantToken && ds.Direction == (int)DataDirectionEnum.Event);
        // With no event type given, every event of the mandant is deleted. Message rows are never
        // touched here.
        if (!string.IsNullOrWhiteSpace(eventType)) tabDataStores = tabDataStores.Where(ds => ds.Type == eventType);

        _dbContext.TabDataStores.RemoveRange(tabDataStores);
        _dbContext.SaveChanges();
        _logger.LogInformation($"Events deleted for MandantToken '{mandantToken}' EventType '{eventType}'");
    }

    /// <summary>
    ///     Deletes Messages for Mandant and MessageType
    /// </summary>
    /// <param name="mandantToken"></param>
    /// <param name="messageType"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public void DeleteMessagesForMandant(string mandantToken, string messageType = null)
    {
        if (string.IsNullOrWhiteSpace(mandantToken)) throw new ArgumentNullException(nameof(mandantToken));

        _logger.LogInformation($"Delete Messages for MandantToken '{mandantToken}' MessageType '{messageType}' ...");
        var tabDataStores = _dbContext.TabDataStores.Where(ds => ds.Mandanttoken == mandantToken && ds.Direction == (int)DataDirectionEnum.Message);
        // Mirror of DeleteEventsForMandant that removes only message rows, optionally narrowed to
        // one type.
        if (!string.IsNullOrWhiteSpace(messageType)) tabDataStores = tabDataStores.Where(ds => ds.Type == messageType);

        _dbContext.TabDataStores.RemoveRange(tabDataStores);
        _dbContext.SaveChanges();
        _logger.LogInformation($"Messages deleted for MandantToken '{mandantToken}' MessageType '{messageType}'");
    }

    /// <summary>
    ///     Gets single Event
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public DataModel GetEventById(Guid id)
    {
        // Matches on Id alone, with no direction or mandant filter, so a message row is returned
        // as well.
        var ds = _readOnlyDbContext.TabDataStores
            .FirstOrDefault(ds => ds.Id == id);

        if (ds == null)
            return null;

        return new DataModel
        {
            Id = ds.Id,
            IdentityToken = ds.Identitytoken,
            Type = ds.Type,
            Sended = DateTime.SpecifyKind(ds.Sended, DateTimeKind.Utc),
            Data = ds.Data,
            MandantToken = ds.Mandanttoken,
            Tag = ds.Tag
        };
    }

    /// <summary>
    ///     Gets List of Statistik
    /// </summary>
    /// <param name="mandantToken"></param>
    /// <param name="earliestSended"></param>
    /// <param name="latestSended"></param>
    /// <returns></returns>
    public List<DataHubStatistikModel> GetStatistik(string mandantToken, DateTimeOffset earliestSended, DateTimeOffset latestSended)
    {
        if (string.IsNullOrWhiteSpace(mandantToken)) throw new ArgumentNullException(nameof(mandantToken));

        // The offsets are turned into UTC so they compare directly with the stored UTC Sended
        // values. Both bounds are inclusive.
        var earliestSendedDateTime = earliestSended.UtcDateTime;
        var latestSendedDateTime = latestSended.UtcDateTime;

        // One total per type, with IdentityToken null to mark it as a per-type total. Events and
        // messages are counted together.
        var results1 = _readOnlyDbContext.TabDataStores
            .Where(ds => ds.Mandanttoken == mandantToken && ds.Sended >= earliestSendedDateTime && ds.Sended <= latestSendedDateTime)
            .GroupBy(ds => ds.Type)
            .Select(de => new DataHubStatistikModel
            {
                Type = de.Key,
                IdentityToken = null,
                SendedEarliest = de.Min(ds => ds.Sended),
                SendedLatest = de.Max(ds => ds.Sended),
                SendedNumberinInterval = de.Count()
            }).ToList();

        // Same interval split further by identity token. The send methods reject empty identity
        // tokens, so rows written by them never produce a null key here.
        var results2 = _readOnlyDbContext.TabDataStores
            .Where(ds => ds.Mandanttoken == mandantToken && ds.Sended >= earliestSendedDateTime && ds.Sended <= latestSendedDateTime)
            .GroupBy(ds => new
                {ds.Type, ds.Identitytoken})
            .Select(de => new DataHubStatistikModel
            {
                Type = de.Key.Type,
                IdentityToken = de.Key.Identitytoken,
                SendedEarliest = de.Min(ds => ds.Sended),
                SendedLatest = de.Max(ds => ds.Sended),
                SendedNumberinInterval = de.Count()
            }).ToList();

        // Per-type totals come first, followed by the per-identity breakdowns.
        return results1.Concat(results2).ToList();
    }

    /// <summary>
    ///     Gets List of Statistik Details
    /// </summary>
    /// <param name="mandantToken"></param>
    /// <param name="type"></param>
    /// <param name="identityToken"></param>
    /// <param name="earliestSended"></param>
    /// <param name="latestSended"></param>
    /// <returns></returns>
    public List<DataModel> GetStatistikDetails(string mandantToken, string type, string identityToken, DateTimeOffset earliestSended, DateTimeOffset latestSended)
    {
        if (string.IsNullOrWhiteSpace(mandantToken)) throw new ArgumentNullException(nameof(mandantToken));

        if (string.IsNullOrWhiteSpace(type)) throw new ArgumentNullException(nameof(type));

        var earliestSendedDateTime = earliestSended.UtcDateTime;
        var latestSendedDateTime = latestSended.UtcDateTime;

        var results = new List<DataModel>();
        // Only a null identityToken widens the query to every identity; an empty string is matched
        // literally.
        if (identityToken == null)
            results = _readOnlyDbContext.TabDataStores
                .Where(ds => ds.Mandanttoken == mandantToken && ds.Sended >= earliestSendedDateTime && ds.Sended <= latestSendedDateTime && ds.Type == type)
                .OrderByDescending(ds => ds.Sended).Select(de => new DataModel
                {
                    Id = de.Id,
                    Type = de.Type,
                    IdentityToken = de.Identitytoken,
                    Sended = de.Sended,
                    Data = de.Data
                }).ToList();
        else
            results = _readOnlyDbContext.TabDataStores
                .Where(ds => ds.Mandanttoken == mandantToken && ds.Sended >= earliestSendedDateTime && ds.Sended <= latestSendedDateTime &&
                             ds.Type == type && ds.Identitytoken == identityToken)
                .OrderByDescending(ds => ds.Sended).Select(de => new DataModel
                {
                    Id = de.Id,
                    Type = de.Type,
                    IdentityToken = de.Identitytoken,
                    Sended = de.Sended,
                    Data = de.Data
                }).ToList();

        return results;
    }

    /// <summary>
    ///     Sends Messages
    /// </summary>
    /// <param name="toIdentityToken"></param>
    /// <param name="messageType"></param>
    /// <param name="messageData"></param>
    /// <param name="mandantToken"></param>
    /// <returns></returns>
    public async Task SendMessages(string toIdentityToken, string messageType, List<DataHubSendMessagesDataModel> messageData, string mandantToken = null)
    {
        if (string.IsNullOrWhiteSpace(toIdentityToken)) throw new ArgumentNullException(nameof(toIdentityToken));
        if (string.IsNullOrWhiteSpace(messageType)) throw new ArgumentNullException(nameof(messageType));

        if (messageData == null) throw new ArgumentNullException(nameof(messageData));

        // One timestamp for the whole batch, as in SendEvents.
        var sendedDateTime = CalcSafeDateTime();

        var messageEntities = new List<TabDataStore>();

        foreach (var sendedMessageData in messageData)
            messageEntities.Add(new TabDataStore
            {
                Id = Guid.NewGuid(),
                Sended = sendedDateTime,
                Identitytoken = toIdentityToken,
                Mandanttoken = mandantToken,
                Direction = (int)DataDirectionEnum.Message,
                Type = messageType,
                Data = sendedMessageData.Data,
                Tag = sendedMessageData.Tag,
                DataTimeStamp = sendedMessageData.TimeStamp
            });

        _dbContext.TabDataStores.AddRange(messageEntities);
        // Saved before notifying, so recipients can fetch the messages as soon as they are told
        // about them.
        _dbContext.SaveChanges();

        // The notification carries no payload, only the message type as the method name, and no
        // connection is excluded.
        await _hubContext.Clients.Group(messageType).SendAsync(messageType).ConfigureAwait(false);

        if (mandantToken != null)
        {
            await _hubContext.Clients.Group(mandantToken + "/" + messageType).SendAsync(messageType).ConfigureAwait(false);
            // With mandant "m", type "t", recipient "r" and tag "x", the groups notified are "t",
            // "m/t", "m/t/r" and "m/t/x".
            await _hubContext.Clients.Group(mandantToken + "/" + messageType + "/" + toIdentityToken).SendAsync(messageType).ConfigureAwait(false);

            // Tags are only collected when a mandant token is present, because tag groups are
            // always scoped by mandant.
            var tags = messageData
                .Where(t => !string.IsNullOrWhiteSpace(t.Tag))
                .Select(t => t.Tag)
                .Distinct();

            foreach (var tag in tags) await _hubContext.Clients.Group($"{mandantToken}/{messageType}/{tag}").SendAsync(messageType).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Gets Messages
    /// </summary>
    /// <param name="fromIdentityToken"></param>
    /// <param name="messageType"></param>
    /// <param name="messageFrom"></param>
    /// <param name="mandantToken"></param>
    /// <param name="latestOnly"></param>
    /// <param name="zeitspanneVon"></param>
    /// <param name="zeitspanneBis"></param>
    /// <returns></returns>
    public DataModel[] GetMessages(string fromIdentityToken, string messageType, DateTime? messageFrom, string mandantToken = null, bool? latestOnly = false, DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null)
    {
        if (string.IsNullOrWhiteSpace(fromIdentityToken)) throw new ArgumentNullException(nameof(fromIdentityToken));
        if (string.IsNullOrWhiteSpace(messageType)) throw new ArgumentNullException(nameof(messageType));

        var query = _readOnlyDbContext.TabDataStores.Where(ds => ds.Direction == (int)DataDirectionEnum.Message);
        if (!string.IsNullOrWhiteSpace(mandantToken)) query = query.Where(ds => ds.Mandanttoken == mandantToken);
        // fromIdentityToken is matched against the stored identity, which SendMessages sets to the
        // recipient, so callers pass their own token.
        query = query.Where(ds => ds.Type == messageType && ds.Identitytoken == fromIdentityToken);

        if (messageFrom != null)
        {
            var messageFromValue = messageFrom.GetValueOrDefault();
            // MinValue stays unconverted and means "from the beginning"; any other value is made
            // UTC before the strict comparison.
            if (messageFromValue > DateTime.MinValue)
                messageFromValue = messageFromValue.ToUniversalTime();
            query = query.Where(ds => ds.Sended > messageFromValue);
        }

        if (zeitspanneVon.HasValue && !zeitspanneBis.HasValue)
            query = query.Where(ds => ds.DataTimeStamp != null && ds.DataTimeStamp > zeitspanneVon && ds.DataTimeStamp < DateTime.UtcNow);
        if (zeitspanneVon.HasValue && zeitspanneBis.HasValue)
            query = query.Where(ds => ds.DataTimeStamp != null && ds.DataTimeStamp > zeitspanneVon && ds.DataTimeStamp < zeitspanneBis);

        TabDataStore[] tabDataStores;
        // latestOnly returns at most the single newest message. Otherwise every match is returned,
        // unordered and uncounted.
        if (latestOnly.GetValueOrDefault(false))
        {
            var tabDataStore = query.OrderByDescending(ds => ds.Sended).FirstOrDefault();
            tabDataStores = tabDataStore != null ? new[] {tabDataStore} : new TabDataStore[0];
        }
        else
        {
            tabDataStores = query.ToArray();
        }

        return ToDataModels(tabDataStores);
    }

    /// <summary>
    ///     Gets single Message for Mandanttoken
    /// </summary>
    /// <param name="refIdDataStore"></param>
    /// <param name="mandantToken"></param>
    /// <returns></returns>
    public DataModel GetMessage(Guid refIdDataStore, string mandantToken)
    {
        if (string.IsNullOrWhiteSpace(mandantToken)) throw new ArgumentNullException(nameof(mandantToken));

        // All three conditions must hold, so an event row, or a message of another mandant, yields
        // null.
        var tabDataStore = _readOnlyDbContext.TabDataStores.FirstOrDefault(ds => ds.Mandanttoken == mandantToken && ds.Direction == (int)DataDirectionEnum.Message && ds.Id == refIdDataStore);

        if (tabDataStore == null)
            return null;

        var dataModel = new DataModel
        {
            Id = tabDataStore.Id,
            IdentityToken = tabDataStore.Identitytoken,
            Type = tabDataStore.Type,
            Sended = DateTime.SpecifyKind(tabDataStore.Sended, DateTimeKind.Utc),
            Data = tabDataStore.Data,
            MandantToken = tabDataStore.Mandanttoken,
            Tag = tabDataStore.Tag
        };

        return dataModel;
    }

    /// <summary>
    /// Applies each cleanup rule: it deletes rows of the rule's type older than KeepDays days,
    /// optionally sparing each group's newest row.
    /// </summary>
    public void CleanUp()
    {
        foreach (var cleanupSettings in _cleanUpSettings)
        {
            // Only a KeepDays of zero is skipped, with a warning; every other value goes on to
            // compute a cutoff.
            if (cleanupSettings.KeepDays == 0)
            {
                _logger.LogWarning("CleanUp: Type " + cleanupSettings.Type + " mit KeepDays 0 konfiguriert");
                continue;
            }

            // DateTime.Today is local midnight. With KeepDays 7 on the 10th, the cutoff is
            // midnight on the 3rd, compared against Sended.
            var olderThan = DateTime.Today.AddDays(-cleanupSettings.KeepDays);
            if (cleanupSettings.KeepLatest)
            {
                // For each distinct (mandant, identity) pair of this type, this selects the Id of
                // its newest row by Sended. That row survives even when it is older than the
                // cutoff.
                var latestByGroup = _dbContext.TabDataStores.Where(d => d.Type == cleanupSettings.Type).Select(d => new
                {
                    d.Mandanttoken,
                    d.Identitytoken
                }).Distinct().Select(d => _dbContext.TabDataStores.Where(d2 => d2.Mandanttoken == d.Mandanttoken && d2.Identitytoken == d.Identitytoken && d2.Type == cleanupSettings.Type)
                    .OrderByDescending(d2 => d2.Sended)
                    .First().Id);

                // Direction is not filtered on this path, so events and messages of the type are
                // pruned alike. A pair with rows on days 1 and 2 and a cutoff of day 5 loses only
                // its day-1 row.
                var toDeleteItems = _dbContext.TabDataStores.Where(d => d.Type == cleanupSettings.Type && d.Sended < olderThan && !latestByGroup.Contains(d.Id)).ToList();
                _dbContext.TabDataStores.RemoveRange(toDeleteItems);
                _dbContext.SaveChanges();
                continue;
            }

            // Without KeepLatest, deletion goes through DeleteEventsV2 using the rule's direction,
            // across all mandants.
            DeleteEventsV2(cleanupSettings.Type, olderThan, direction: cleanupSettings.Direction);
        }
    }

    /// <summary>
    ///     Converts TabDataStore Entities to DataModels
    /// </summary>
    /// <param name="dataStoreEntities"></param>
    /// <returns></returns>
    private DataModel[] ToDataModels(IEnumerable<TabDataStore> dataStoreEntities)
    {
        // Materializes the entities into an array. This is the only mapper that also copies
        // DataTimeStamp, and it marks Sended as UTC.
        var dataModels = dataStoreEntities.Select(de => new DataModel
        {
            Id = de.Id,
            IdentityToken = de.Identitytoken,
            Type = de.Type,
            Sended = DateTime.SpecifyKind(de.Sended, DateTimeKind.Utc),
            Data = de.Data,
            MandantToken = de.Mandanttoken,
            Tag = de.Tag,
            DataTimeStamp = de.DataTimeStamp
        }).ToArray();

        return dataModels;
    }
}
