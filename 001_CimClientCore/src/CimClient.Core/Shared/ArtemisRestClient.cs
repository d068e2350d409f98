using CimClient.Core.Settings.Notification;
using MediatR;
using Microsoft.Extensions.Configuration;
using RestSharp;

namespace CimClient.Core.Shared;

public class ArtemisRestClient : RestClient, INotificationHandler<SettingsUpdated>
{
    private readonly IConfiguration _configuration;

    public ArtemisRestClient(IConfiguration configuration)
    {
        _configuration = configuration;
        UpdateSettings();

        // The request id is generated once per client instance, so every request sent through this
        // instance carries the same value.
        AddDefaultParameter(new HeaderParameter("X-Request-ID", Guid.NewGuid().ToString()));
        AddDefaultParameter(new HeaderParameter("X-Api-Key", ApiKey));
    }

    private string ApiKey { get; set; }

    public Task Handle(SettingsUpdated notification, CancellationToken cancellationToken)
    {
        UpdateSettings();
        DefaultParameters.RemoveParameter("X-Api-Key");
        AddDefaultParameter(new HeaderParameter("X-Api-Key", ApiKey));
        return Task.CompletedTask;
    }

    private void UpdateSettings()
    {
        ApiKey = _configuration["Artemis:ApiKey"];
        Options.BaseUrl = new Uri(_configuration["Artemis:ServiceUrl"] + "/api/");
    }
}
