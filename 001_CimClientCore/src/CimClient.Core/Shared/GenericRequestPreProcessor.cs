/*
 * Logs each MediatR request at Information level before its handler runs. Together with the
 * post-processor, this brackets every request with "Processing" and "Processed" lines.
 */
using MediatR.Pipeline;
using Microsoft.Extensions.Logging;

namespace CimClient.Core.Shared;

public class GenericRequestPreProcessor<TRequest> : IRequestPreProcessor<TRequest>
{
    private readonly ILogger<GenericRequestPreProcessor<TRequest>> _logger;

    public GenericRequestPreProcessor(ILoggerFactory loggerFactory)
    {
    _logger = loggerFactory.CreateLogger<GenericRequestPreProcessor<TRequest>>();
    }

    public Task Process(TRequest request, CancellationToken cancellationToken)
    {
        _logger.LogInformation($"{request} - Processing");
        return Task.CompletedTask;
    }
}
