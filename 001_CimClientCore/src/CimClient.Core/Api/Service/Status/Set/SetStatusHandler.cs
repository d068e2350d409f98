/*
 * Posts a SetStatus request as a JSON body to the server's service/status endpoint and turns the
 * reply into a boolean. A failed update is logged.
 */
using System.Net;
using CimClient.Core.Shared;
using MediatR;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace CimClient.Core.Api.Service.Status.Set;

public class SetStatusHandler : HandlerBase, IRequestHandler<SetStatus, bool>
{
    private readonly ILogger<SetStatusHandler> _logger;

    public SetStatusHandler(ArtemisRestClient client, ILoggerFactory loggerFactory) : base(client)
    {
        _logger = new Logger<SetStatusHandler>(loggerFactory);
    }

    public async Task<bool> Handle(SetStatus request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Handling SetStatus");
        var restRequest = new RestRequest("service/status", Method.Post)
            .AddJsonBody(request);
        
        var response = await _client.ExecuteAsync<bool>(restRequest, cancellationToken);

        // A true result needs both HTTP 200 and a body that deserializes to true, so a 200 with
        // false or an empty body counts as failure.
        if (response is { StatusCode: HttpStatusCode.OK } && response.Data) return true;
        
        _logger.LogInformation("Failed to update status to Artemis server");
        _logger.LogDebug(response.ErrorException?.StackTrace);
        return false;
    }
}
