/*
 * Exposes the data hub's message, event and statistics operations as POST actions, each reached at
 * api/DataHubV2/ followed by the method name. Every action takes one request object, throws
 * ArgumentNullException when it is null, and passes its fields straight to the injected
 * IDataHubService, returning that service's result unchanged. The two send actions await the
 * service and reply 200 with no body. Only GetMessages transforms an input before forwarding it,
 * and only CleanUp carries an authorization policy.
 */
using DataHub.Service.BusinessLayer.Interfaces;
using DataHub.Service.BusinessLayer.Models;
using DataHub.Service.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataHub.Service.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class DataHubV2Controller : ControllerBase
    {
        private readonly IDataHubService _dataHubService;

        public DataHubV2Controller(IDataHubService dataHubService)
        {
            _dataHubService = dataHubService ?? throw new ArgumentNullException(nameof(dataHubService));
        }

        [HttpPost]
        public ActionResult<DataModel[]> GetMessages(DataHubV2RequestGetMessages request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // Stays null when no start time was given, so the service receives null for this
            // argument.
            DateTime? _messageFrom = null;
            if (request.MessageFrom.HasValue)
            {
                // Converts the requested start time to the server's local time before querying. A
                // UTC value of 10:00 on a server at UTC+1 becomes 11:00, a value already marked
                // Local is unchanged, and one of Unspecified kind is treated as UTC. ZeitspanneVon
                // and ZeitspanneBis are forwarded without this conversion.
                _messageFrom = request.MessageFrom.Value.ToLocalTime();
            }

            return _dataHubService.GetMessages(
                request.FromIdentityToken,
                request.MessageType,
                _messageFrom,
                request.MandantToken,
                request.LatestOnly,
                request.ZeitspanneVon,
                request.ZeitspanneBis);
        }

        [HttpPost]
        public async Task<IActionResult> SendMessages(DataHubV2RequestSendMessages request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // The call is awaited before Ok, so an exception from the service surfaces instead of
            // a 200 response.
            await _dataHubService.SendMessages(
                request.ToIdentityToken,
                request.MessageType,
                request.MessageData,
                request.MandantToken);

            return Ok();
        }


        [HttpPost]
        public ActionResult<DataModel[]> GetEvents(DataHubV2RequestGetEvents request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // Events go through the service's V2 method, and unlike in GetMessages, EventFrom is
            // passed as received without local-time conversion.
            return _dataHubService.GetEventsV2(
                    request.EventType,
                    request.NumberOfEvents,
                    request.EventFrom,
                    request.MandantToken,
                    request.LatestOnly,
                    request.IdentityToken,
                    request.Tags,
                    request.ZeitspanneVon,
                    request.ZeitspanneBis);
        }

        [HttpPost]
        public async Task<IActionResult> SendEvents(DataHubV2RequestSendEvents request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            await _dataHubService.SendEvents(
                request.FromIdentityToken,
                request.EventType,
                request.EventData,
                request.MandantToken,
                request.NotificationHubConnectionId);

            return Ok();
        }

        [HttpPost]
        public ActionResult<List<DataHubStatistikModel>> GetStatistik(DataHubV2RequestGetStatistik request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            return _dataHubService.GetStatistik(request.MandantToken, request.SendedEarliest, request.SendedLatest);
        }

        [HttpPost]
        public ActionResult<List<DataModel>> GetStatistikDetails(DataHubV2RequestGetStatistikDetails request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            return _dataHubService.GetStatistikDetails(
                request.MandantToken,
                request.Type,
                request.IdentityToken,
                request.SendedEarliest,
                request.SendedLatest);
        }

        [HttpPost]
        public ActionResult<DataModel> GetEventById(DataHubV2RequestGetEventById request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // Looks an event up by Id alone; unlike GetMessage below, no MandantToken is passed.
            return _dataHubService.GetEventById(request.Id);
        }

        [HttpPost]
        public ActionResult<DataModel> GetMessage(DataHubV2RequestGetMessage request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            return _dataHubService.GetMessage(request.Id, request.MandantToken);
        }

        [HttpPost]
        [Authorize(Policy = "IsScriptMATSystem")]
        public IActionResult CleanUp()
        {
            _dataHubService.CleanUp();
            return Ok();
        }
    }
}
