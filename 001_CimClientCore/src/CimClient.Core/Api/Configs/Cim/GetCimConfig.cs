/*
 * Fetches the CIM's configuration from the Artemis REST API as a MediatR request. Sending a
 * GetCimConfig reaches GetCimConfigHandler, which issues a GET on configs/cim through the client
 * held by HandlerBase. It yields the deserialized CimConfig, or null when the call fails.
 */
using CimClient.Core.Shared;
using MediatR;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace CimClient.Core.Api.Configs.Cim;

public class GetCimConfig : IRequest<CimConfig?>
{
}

public class GetCimConfigHandler : HandlerBase, IRequestHandler<GetCimConfig, CimConfig?>
{
    private readonly ILogger<GetCimConfigHandler> _logger;

    public GetCimConfigHandler(ArtemisRestClient client, ILoggerFactory loggerFactory) : base(client)
    {
        _logger = new Logger<GetCimConfigHandler>(loggerFactory);
    }

    public async Task<CimConfig?> Handle(GetCimConfig request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Handling GetCimConfig");
        var response = await _client.ExecuteAsync<CimConfig>(new RestRequest("configs/cim"), cancellationToken);
        // A failed call is logged with its status code and error message and yields null, so
        // callers must handle a missing config rather than an exception.
        if (response.IsSuccessful) return response.Data;

        _logger.LogInformation($"Failed to get the CIM config: ({response.StatusCode} {response.ErrorMessage})");
        return null;
    }
}
