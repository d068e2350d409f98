/*
 * Logs each MediatR request at Debug level after its handler has produced a response, using the
 * request's ToString text. It returns a completed task and does not change the request or the
 * response.
 */
using MediatR;
using MediatR.Pipeline;
using Microsoft.Extensions.Logging;

namespace CimClient.Core.Shared;

public class GenericRequestPostProcessor<TRequest, TResponse> : IRequestPostProcessor<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    private readonly ILogger<GenericRequestPostProcessor<TRequest, TResponse>> _logger;

    public GenericRequestPostProcessor(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<GenericRequestPostProcessor<TRequest, TResponse>>();
    }

    public Task Process(TRequest request, TResponse response, CancellationToken cancellationToken)
    {
        _logger.LogDebug($"{request} - Processed");
        return Task.CompletedTask;
    }
}
