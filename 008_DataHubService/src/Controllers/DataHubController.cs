/*
 * Exposes a versioned HTTP API for publishing and reading events and messages, deleting them per
 * mandant, and querying statistics, by handing all storage work to the injected data hub service.
 * Each action first passes the caller's auth token and its JWT flag to the authentication client
 * service and returns 401 when that check fails, before the data hub service is called. Send
 * actions wrap the payload into a list of data models with a null timestamp and return 204. Read
 * actions optionally shift a UTC start time to server-local time and return the service's array.
 * Numbered variants differ in which request fields they forward and in HTTP verb.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataHub.Service.BusinessLayer.Exceptions;
using DataHub.Service.BusinessLayer.Interfaces;
using DataHub.Service.BusinessLayer.Models;
using DataHub.Service.BusinessLayer.Services;
using DataHub.Service.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace DataHub.Service.Controllers
{
    /// <summary>
    /// ApiController binds complex request types from the body and simple parameters such as
    /// authToken from the query string, and answers model-validation failures with 400 before the
    /// action runs. AllowAnonymous turns off framework authorization, so the token check inside
    /// each action is the gate. The route template yields paths such as api/DataHub/SendEventV2.
    /// </summary>
    [ApiController]
    [AllowAnonymous]
    [Route("api/[controller]/[action]")]
    public class DataHubController : ControllerBase
    {
        private readonly ILogger<DataHubController> _logger;
        private readonly IDataHubService _dataHubService;
        /// <summary>
        /// Checks the caller-supplied token in each action; an action added without this call would
        /// be reachable with no credential because the controller is anonymous.
        /// </summary>
        private readonly IAuthenticationClientService _authClientService;
        private readonly IIdentityManagementClientService _idmClientService;

        /// <summary>
        /// All four dependencies are required; a missing registration fails here with
        /// ArgumentNullException naming the parameter, rather than later inside an action.
        /// </summary>
        public DataHubController(IDataHubService dataHubService,
            IAuthenticationClientService authClientService,
            IIdentityManagementClientService idmClientService,
            ILogger<DataHubController> logger)
        {
            _authClientService = authClientService ?? throw new ArgumentNullException(nameof(authClientService));
            _dataHubService = dataHubService ?? throw new ArgumentNullException(nameof(dataHubService));
            _idmClientService = idmClientService ?? throw new ArgumentNullException(nameof(idmClientService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region Events

        /// <summary>
        /// Single event send with every input taken from the query string; exactly one event is
        /// built, and no tag or mandant is forwarded.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> SendEvent(string authToken, string fromIdentityToken, string eventType, string eventData, bool isAuthTokenJWT = false)
        {
            _logger.LogDebug("SendEvent IdentityToken '" + fromIdentityToken + "'");

            // When isAuthTokenJWT is omitted it defaults to false, so the token is checked as a
            // non-JWT token.
            if (!_authClientService.CheckAuthenticationTokenValid(authToken, isAuthTokenJWT))
            {
                return Unauthorized();
            }

            // The service takes a list even for one event; TimeStamp is left null here.
            var eventsDataModels = new List<DataHubSendEventsDataModel>()
            {
                new DataHubSendEventsDataModel()
                {
                    Data = eventData,
                    Tag = null,
                    TimeStamp = null
                }
            };

            // The two trailing nulls leave the mandant and the last option unset. NoContent is
            // returned only after the awaited send completes, so an exception from the service
            // propagates instead of yielding 204.
            await _dataHubService.SendEvents(fromIdentityToken, eventType, eventsDataModels, null, null);

            return NoContent();
        }

        /// <summary>
        /// Body-bound single send that, unlike SendEvent, forwards the request's Tag and
        /// MandantToken.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> SendEventV2(DataHubRequestSendEvent request)
        {
            _logger.LogDebug($"{nameof(SendEventV2)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.FromIdentityToken}'");

            // IsAuthTokenJWT is nullable in this request type; a missing value is treated as
            // false.
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            var eventsDataModels = new List<DataHubSendEventsDataModel>()
            {
                new DataHubSendEventsDataModel()
                {
                    Data = request.EventData,
                    Tag = request.Tag,
                    TimeStamp = null
                }
            };

            await _dataHubService.SendEvents(request.FromIdentityToken, request.EventType, eventsDataModels, request.MandantToken, null);

            return NoContent();
        }

        /// <summary>
        /// Batch send: one data model per string in EventData, all sharing the same event type and
        /// sender identity, delivered in one service call.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> SendEvents(DataHubRequestSendEvents request)
        {
            _logger.LogDebug($"{nameof(SendEvents)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.FromIdentityToken}'");

            // IsAuthTokenJWT is forwarded as received, without the null fallback the other request
            // types use.
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT))
            {
                return Unauthorized();
            }

            var eventDataModel = new List<DataHubSendEventsDataModel>();

            // The list keeps the order of EventData. An empty array leads to a service call with
            // an empty list and still returns 204; a null EventData throws NullReferenceException
            // when enumerated.
            foreach (var data in request.EventData)
            {
                eventDataModel.Add(new DataHubSendEventsDataModel()
                {
                    Data = data,
                    Tag = null,
                    TimeStamp = null
                });
            }

            await _dataHubService.SendEvents(request.FromIdentityToken, request.EventType, eventDataModel, request.MandantToken, null);

            return NoContent();
        }

        [HttpPut]
        public ActionResult<DataModel[]> GetAllEvents(string authToken, string eventType, DateTime? eventFrom = null, bool isAuthTokenJWT = false)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(authToken, isAuthTokenJWT))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            if (eventFrom != null)
            {
                // ToLocalTime treats Unspecified or Utc kinds as UTC and leaves Local values
                // unchanged; for example 12:00 UTC on a host running at UTC+2 becomes 14:00 before
                // it is used as the start bound.
                eventFrom = ((DateTime)eventFrom).ToLocalTime();
            }

            // Positional call: event type, count slot (filled from NumberOfEvents by the
            // GetEventsV2 action, null here), start time, mandant token, latest-only flag,
            // identity token, tags, then two further arguments left null.
            return _dataHubService.GetEventsV2(eventType, null, eventFrom, null, false, null, null, null, null);
        }

        /// <summary>
        /// Same query as GetAllEvents but read from a request body and with the mandant token
        /// forwarded.
        /// </summary>
        [HttpPut]
        public ActionResult<DataModel[]> GetAllEventsV2(DataHubRequestGetAllEvents request)
        {
            _logger.LogDebug($"{nameof(GetAllEventsV2)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.IdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? eventFrom = null;
            if (request.EventFrom != null)
            {
                eventFrom = ((DateTime)request.EventFrom).ToLocalTime();
            }

            return _dataHubService.GetEventsV2(request.EventType, null, eventFrom, request.MandantToken, false, null, null, null, null);
        }

        /// <summary>
        /// Same logic as GetAllEventsV2, bound to POST instead of PUT.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetAllEventsV3(DataHubRequestGetAllEvents request)
        {
            _logger.LogDebug($"{nameof(GetAllEventsV3)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.IdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? eventFrom = null;
            if (request.EventFrom != null)
            {
                eventFrom = ((DateTime)request.EventFrom).ToLocalTime();
            }

            return _dataHubService.GetEventsV2(request.EventType, null, eventFrom, request.MandantToken, false, null, null, null, null);
        }

        /// <summary>
        /// Adds LatestOnly on top of GetAllEventsV3, passed into the fifth argument.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetAllEventsV4(DataHubRequestGetAllEvents request)
        {
            _logger.LogDebug($"{nameof(GetAllEventsV4)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.IdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? eventFrom = null;
            if (request.EventFrom != null)
            {
                eventFrom = ((DateTime)request.EventFrom).ToLocalTime();
            }

            return _dataHubService.GetEventsV2(request.EventType, null, eventFrom, request.MandantToken, request.LatestOnly, null, null, null, null);
        }

        /// <summary>
        /// Widest GetAllEvents variant, also forwarding IdentityToken and Tags into the sixth and
        /// seventh arguments.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetAllEventsV5(DataHubRequestGetAllEvents request)
        {
            _logger.LogDebug($"{nameof(GetAllEventsV5)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.IdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? eventFrom = null;
            if (request.EventFrom != null)
            {
                eventFrom = ((DateTime)request.EventFrom).ToLocalTime();
            }

            return _dataHubService.GetEventsV2(request.EventType, null, eventFrom, request.MandantToken, request.LatestOnly, request.IdentityToken, request.Tags, null, null);
        }

        /// <summary>
        /// Calls the service's separate GetEvents with only a count and a start time; EventFrom is
        /// passed as received, without conversion to local time, and no event type filter is given.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetEvents(DataHubRequestGetEvents request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            return _dataHubService.GetEvents(request.NumberOfEvents, request.EventFrom);
        }

        /// <summary>
        /// Count-limited read by event type; unlike the GetAllEvents actions, EventFrom is not
        /// converted to local time and no mandant is passed.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetEventsV2(DataHubRequestGetEventsV2 request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            return _dataHubService.GetEventsV2(request.EventType, request.NumberOfEvents, request.EventFrom, null, false, null, null, null, null);
        }

        /// <summary>
        /// GetEventsV2 plus the LatestOnly flag.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetEventsV3(DataHubRequestGetEventsV2 request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            return _dataHubService.GetEventsV2(request.EventType, request.NumberOfEvents, request.EventFrom, null, request.LatestOnly, null, null, null, null);
        }

        /// <summary>
        /// GetEventsV3 plus the IdentityToken argument; mandant and tags stay null.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetEventsV4(DataHubRequestGetEventsV2 request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            return _dataHubService.GetEventsV2(request.EventType, request.NumberOfEvents, request.EventFrom, null, request.LatestOnly, request.IdentityToken, null, null, null);
        }

        /// <summary>
        /// Takes the start time as a fixed-format string instead of a DateTime; otherwise the same
        /// arguments as GetAllEventsV2.
        /// </summary>
        [HttpPut]
        public ActionResult<DataModel[]> GetAllEventsAsStringV2(DataHubRequestGetAllEventsAsString request)
        {
            _logger.LogDebug($"{nameof(GetAllEventsAsStringV2)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.IdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? eventFrom = null;
            // Null, empty or whitespace means no start bound. Otherwise the text must match the
            // format exactly: four-digit year, two-digit month and day, then hour followed by
            // colon-separated minutes and seconds and a dot with exactly seven fraction digits;
            // any other shape throws FormatException out of the action. The parsed value has
            // Unspecified kind, so ToLocalTime treats it as UTC.
            if (!String.IsNullOrWhiteSpace(request.EventFrom))
                eventFrom = DateTime.ParseExact(request.EventFrom, "yyyyMMddHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();

            return _dataHubService.GetEventsV2(request.EventType, null, eventFrom, request.MandantToken, false, null, null, null, null);
        }

        /// <summary>
        /// Same as GetAllEventsAsStringV2, bound to POST.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetAllEventsAsStringV3(DataHubRequestGetAllEventsAsString request)
        {
            _logger.LogDebug($"{nameof(GetAllEventsAsStringV3)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.IdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? eventFrom = null;
            if (!String.IsNullOrWhiteSpace(request.EventFrom))
                eventFrom = DateTime.ParseExact(request.EventFrom, "yyyyMMddHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();

            return _dataHubService.GetEventsV2(request.EventType, null, eventFrom, request.MandantToken, false, null, null, null, null);
        }

        /// <summary>
        /// GetAllEventsAsStringV3 plus the LatestOnly flag.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetAllEventsAsStringV4(DataHubRequestGetAllEventsAsString request)
        {
            _logger.LogDebug($"{nameof(GetAllEventsAsStringV4)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.IdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? eventFrom = null;
            if (!String.IsNullOrWhiteSpace(request.EventFrom))
                eventFrom = DateTime.ParseExact(request.EventFrom, "yyyyMMddHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();


            return _dataHubService.GetEventsV2(request.EventType, null, eventFrom, request.MandantToken, request.LatestOnly, null, null, null, null);
        }

        /// <summary>
        /// GetAllEventsAsStringV4 plus IdentityToken; unlike GetAllEventsV5, tags are not
        /// forwarded.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetAllEventsAsStringV5(DataHubRequestGetAllEventsAsString request)
        {
            _logger.LogDebug($"{nameof(GetAllEventsAsStringV5)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.IdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? eventFrom = null;
            if (!String.IsNullOrWhiteSpace(request.EventFrom))
                eventFrom = DateTime.ParseExact(request.EventFrom, "yyyyMMddHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();


            return _dataHubService.GetEventsV2(request.EventType, null, eventFrom, request.MandantToken, request.LatestOnly, request.IdentityToken, null, null, null);
        }

        #endregion Events

        #region Messages

        /// <summary>
        /// Query-string message send to a single recipient identity; no mandant is passed.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> SendMessage(string authToken, string toIdentityToken, string messageType, string messageData, bool isAuthTokenJWT = false)
        {
            _logger.LogDebug("SendMessage IdentityToken '" + toIdentityToken + "'");

            if (!_authClientService.CheckAuthenticationTokenValid(authToken, isAuthTokenJWT))
            {
                return Unauthorized();
            }

            // Single-element list with no tag and a null TimeStamp, matching the shape used for
            // events.
            var messageDataModels = new List<DataHubSendMessagesDataModel>()
            {
                new DataHubSendMessagesDataModel()
                {
                    Data = messageData,
                    Tag = null,
                    TimeStamp = null
                }
            };

            await _dataHubService.SendMessages(toIdentityToken, messageType, messageDataModels, null);

            return NoContent();
        }

        /// <summary>
        /// Body-bound message send that adds the mandant token; Tag still stays null here.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> SendMessageV2(DataHubRequestSendMessage request)
        {
            _logger.LogDebug($"{nameof(SendMessageV2)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.ToIdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            var messageDataModels = new List<DataHubSendMessagesDataModel>()
            {
                new DataHubSendMessagesDataModel()
                {
                    Data = request.MessageData,
                    Tag = null,
                    TimeStamp = null
                }
            };

            await _dataHubService.SendMessages(request.ToIdentityToken, request.MessageType, messageDataModels, request.MandantToken);

            return NoContent();
        }

        /// <summary>
        /// Reads messages for the given identity and type; the identity is written to the debug log
        /// before the token is checked.
        /// </summary>
        [HttpPut]
        public ActionResult<DataModel[]> GetAllMessages(string authToken, string fromIdentityToken, string messageType, DateTime? messageFrom = null, bool isAuthTokenJWT = false)
        {
            _logger.LogDebug("GetAllMessages IdentityToken '" + fromIdentityToken + "'");

            if (!_authClientService.CheckAuthenticationTokenValid(authToken, isAuthTokenJWT))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            if (messageFrom != null)
            {
                // Same conversion rule as the event reads: a Local-kind value passes through
                // unchanged, anything else is treated as UTC.
                messageFrom = ((DateTime)messageFrom).ToLocalTime();
            }

            // Arguments: identity, message type, start time, mandant (null), latest-only false,
            // and two further arguments left null.
            return _dataHubService.GetMessages(fromIdentityToken, messageType, messageFrom, null, false, null, null);
        }

        /// <summary>
        /// Body form of GetAllMessages that adds MandantToken, on PUT.
        /// </summary>
        [HttpPut]
        public ActionResult<DataModel[]> GetAllMessagesV2(DataHubRequestGetAllMessages request)
        {
            _logger.LogDebug($"{nameof(GetAllMessagesV2)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.FromIdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? messageFrom = null;
            if (request.MessageFrom != null)
            {
                messageFrom = ((DateTime)request.MessageFrom).ToLocalTime();
            }

            return _dataHubService.GetMessages(request.FromIdentityToken, request.MessageType, messageFrom, request.MandantToken, false, null, null);
        }

        /// <summary>
        /// POST variant of GetAllMessagesV2 that also forwards LatestOnly.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel[]> GetAllMessagesV3(DataHubRequestGetAllMessages request)
        {
            _logger.LogDebug($"{nameof(GetAllMessagesV3)} MandantToken '{request?.MandantToken}' IdentityToken '{request?.FromIdentityToken}'");

            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Convert desired Utc-Time to Local-Time
            DateTime? messageFrom = null;
            if (request.MessageFrom != null)
            {
                messageFrom = ((DateTime)request.MessageFrom).ToLocalTime();
            }

            return _dataHubService.GetMessages(request.FromIdentityToken, request.MessageType, messageFrom, request.MandantToken, request.LatestOnly, null, null);
        }

        #endregion Message

        /// <summary>
        /// Synchronous call; the action returns 204 after the service call without reporting how
        /// many events were removed.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public IActionResult DeleteEventsForMandant(DataHubRequestDeleteEventsForMandant request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Which events match a given mandant and event type, including a null or empty type,
            // is decided inside the service.
            _dataHubService.DeleteEventsForMandant(request.MandantToken, request.EventType);

            return NoContent();
        }

        [HttpPost]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public IActionResult DeleteMessagesForMandant(DataHubRequestDeleteMessagesForMandant request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Same pattern as DeleteEventsForMandant, applied to messages of the given type.
            _dataHubService.DeleteMessagesForMandant(request.MandantToken, request.MessageType);

            return NoContent();
        }

        /// <summary>
        /// Fetches one message by its token, passing the mandant token alongside.
        /// </summary>
        [HttpPost]
        public ActionResult<DataModel> GetMessage(DataHubRequestGetMessage request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // The token must be text Guid.TryParse accepts, such as the hyphenated or
            // brace-wrapped forms; otherwise a FormatException is thrown instead of a 400 result,
            // so it reaches whatever exception handling the pipeline has.
            if (!Guid.TryParse(request.MessageToken, out Guid guid))
                throw new FormatException($"Cant parse messageToken '{request.MessageToken }' to guid.");

            return _dataHubService.GetMessage(guid, request.MandantToken);
        }

        /// <summary>
        /// Returns statistics for a mandant between SendedEarliest and SendedLatest; both bounds
        /// are forwarded without time-zone conversion.
        /// </summary>
        [HttpPost]
        public ActionResult<List<DataHubStatistikModel>> GetStatistik(DataHubRequestGetStatistik request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            return _dataHubService.GetStatistik(request.MandantToken, request.SendedEarliest, request.SendedLatest);
        }

        /// <summary>
        /// Detail rows for a statistic, narrowed by type and identity token within the same time
        /// window.
        /// </summary>
        [HttpPost]
        public ActionResult<List<DataModel>> GetStatistikDetails(DataHubRequestGetStatistikDetails request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }
            
            return _dataHubService.GetStatistikDetails(request.MandantToken, request.Type, request.IdentityToken, request.SendedEarliest, request.SendedLatest);
        }

        [HttpPost]
        public ActionResult<DataModel> GetEventById(DataHubRequestGetEventById request)
        {
            if (!_authClientService.CheckAuthenticationTokenValid(request.AuthToken, request.IsAuthTokenJWT ?? false))
            {
                return Unauthorized();
            }

            // Id is forwarded untouched; no parsing or range check happens in this action.
            return _dataHubService.GetEventById(request.Id);
        }
    }
}
