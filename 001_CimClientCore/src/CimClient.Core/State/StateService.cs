/*
 * Loads the CIM configuration from the Artemis server through MediatR, keeps its resources,
 * connects the SignalR messaging client and routes incoming messages to resources by id. Trigger
 * messages go through Fire, which runs the resource state machine under that resource's semaphore,
 * reports the transition to the server, then passes any resulting vocal command on. Other messages
 * are handed to callback properties that the host sets. Initialize must run first because it waits
 * for the settings, loads the resources and attaches the message handlers. ReInitialize leaves the
 * groups, reloads the resources and rejoins, reusing the handlers already attached.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.Messaging.Messages.FxoFlash;
using CimClient.Core.Messaging.Messages.RadioChannel;
using CimClient.Core.State.Vocal;
using CimClient.Core.Api.Service.Status.Set;
using CimClient.Core.Shared;
using CimClient.Infrastructure;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;

namespace CimClient.Core.State;

public class StateService : IStateService
{
    /// <summary>
    /// Called when an update config message is received.
    /// </summary>
    public Func<Messaging.Messages.UpdateConfig, int, Task<bool>>? OnUpdateConfig { get; set; }

    /// <summary>
    /// Called by the state machine when a resource state changes.
    /// </summary>
    public Func<Vocal.TriggerCommand, Task>? OnVocalTriggerCommand { get; set; }

    /// <summary>
    /// Called by the state whenever the PTT state changes.
    /// </summary>
    public Func<PttStateChanged, CimResource, Task>? OnPttStateChanged { get; set; }

    /// <summary>
    /// Called by the state whenever a dial message is received. This is sent via the HTTP API.
    /// </summary>
    public Func<Dial, CimResource, Task>? OnDial { get; set; }

    /// <summary>
    /// Called by the state whenever a DTMF is pressed message is received. This is sent via the HTTP API.
    /// </summary>
    public Func<DtmfPressed, CimResource, Task>? OnDtmfPressed { get; set; }

    /// <summary>
    /// Called by the state whenever a DTMF is released message is received. This is sent via the HTTP API.
    /// </summary>
    public Func<DtmfReleased, CimResource, Task>? OnDtmfReleased { get; set; }
        
    /// <summary>
    /// Called by a CimAdapter when the channel id of a CimResource changes. This is sent via the HTTP API.
    /// </summary>
    public Func<ChangeRadioChannel, CimResource, Task>? OnChangeRadioChannel { get; set; }
    /// <summary>
    /// Called by a CimAdapter when a command is recieved to Flash FXO Line
    /// </summary>
    public Func<FlashLine, CimResource, Task>? OnFlashLine { get; set; }

    /// <summary>
    /// Called the signalr connection is disconnected
    /// </summary>
    public Func<Task<bool>>? OnDisconnected { get; set; }

    /// <summary>
    /// Replaced on each successful config load. Handlers look resources up with Find, so when two
    /// resources share an id, the first one wins.
    /// </summary>
    public List<CimResource> CimResources { get; } = new();
    /// <summary>
    /// Null until the first successful load. Its Id is used for the SignalR connection, the group
    /// name and status reports.
    /// </summary>
    public CimConfig? CimConfig { get; private set; }

    private readonly ILogger<CimResource> _cimResourceLogger;

    private readonly Client _client;

    private readonly IConfiguration _configuration;

    private readonly ILogger<StateService> _logger;

    private readonly IMediator _mediator;

    public StateService(
        Client client,
        ILogger<StateService> logger,
        ILoggerFactory loggerFactory,
        IMediator mediator,
        IConfiguration configuration)
    {
        _client = client;
        _logger = logger;

        // Need to create specific loggers for the CimResource as
        // constructor injection to the CimResource will cause the logger to be recreated each type the state is created
        _cimResourceLogger = new Logger<CimResource>(loggerFactory);
        _mediator = mediator;
        _configuration = configuration;
    }

    #region State API (Public)

    /// <summary>
    /// Call the artemis server, get the list of resources to be controlled by this client, and load the state machine
    /// with them.
    /// </summary>
    /// <returns>True, if the call is successful.</returns>
    public async Task<bool> GetCimConfigFromArtemisServer()
    {
        // A null result means failure. Exceptions are not caught here: Initialize catches them and
        // retries, but ReInitialize lets them reach its caller.
        var cimConfig = await _mediator.Send(new GetCimConfig());
        if (cimConfig == null)
        {
            _logger.LogError("Failed to get config from artemis server");
            return false;
        }
        CimConfig = cimConfig;

        // Clearing first makes a reload replace the list instead of appending to it.
        CimResources.Clear();
        cimConfig.Resources.ForEach(resource =>
        {
            resource.TransitionError += (state, trigger) =>
            {
                _logger.LogInformation($"{resource.GetChannelInfo()} transition Error ({trigger}) => ({state})");
            };
            // Every resource shares the one logger built in the constructor.
            resource.Logger = _cimResourceLogger;
            CimResources.Add(resource);
        });
        return true;
    }

    public async Task<bool> Initialize()
    {
        Shared.Utils.UpdateDateTime(_logger, 0);
        // Blocks the calling thread, checking every 5 seconds, until both settings are present.
        // The API key is checked first, so when both are missing only the key message is logged.
        while (true)
        {
            var apiKey = _configuration["Artemis:ApiKey"];
            var url = _configuration["Artemis:ServiceUrl"];
            if (!string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(url)) break;
            if (string.IsNullOrEmpty(apiKey))
            {
                _logger.LogError("No Artemis:ApiKey in config waiting...");
            }
            else if (string.IsNullOrEmpty(url))
            {
                _logger.LogError("No Artemis:ServiceUrl in config waiting...");
            }
            Thread.Sleep(5000);
        }

        Shared.Utils.UpdateSntpUrl(_logger, _configuration["Artemis:ServiceUrl"]);
        Shared.Utils.CheckTimeWithArtemisServer(_logger, _configuration["Artemis:ServiceUrl"]);

        // Load the state configuration from the Artemis server.
        var success = false;
        // A time budget in milliseconds, reduced by 5000 after each failed try. Because the loop
        // runs while the counter is zero or more, the tries happen at 300000, 295000, …, 0, which
        // makes 61 attempts and about five minutes of waiting.
        var counter = 300000;
        while (counter >= 0)
        {
            try
            {
                success = await GetCimConfigFromArtemisServer();

                if (success)
                {
                    break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the loop then sleeps and tries again.
                _logger.LogError(ex.Message);
            }

            Thread.Sleep(5000);
            counter = counter - 5000;
        }

        // When the config could not be loaded, messaging is never set up, so no handlers are
        // attached.
        if (!success) return false;

        // Handlers are attached only here, after the resources exist, so incoming messages can
        // find their targets.
        return await ConfigureMessagingService();
    }

    public async Task<bool> ReInitialize()
    {
        // The groups are left while the old CimConfig Id is still set, because the reload may
        // bring a different Id and the rejoin uses the new one.
        var success = await _client.Messaging.LeaveGroups(GetSignalRGroups());

        if (!success) return false;

        success = await GetCimConfigFromArtemisServer();

        // If the reload fails after leaving the groups, the client stays out of all groups until
        // another successful call.
        if (!success) return false;

        return await _client.Messaging.JoinGroups(GetSignalRGroups());
    }

    public async Task SendStatusToArtemis(ICimAdapter cimAdapter)
    {
        var clientId = CimConfig?.Id;
        // Nothing is reported before a config has been loaded.
        if (clientId is null) return;

        var setStatus = new SetStatus()
        {
            ClientId = clientId,
            ClientIp = Shared.Utils.GetIpAddress(),
            ClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
            OsImageVersion = Shared.Utils.GetOsVersion(_logger),
            VocalSdkVersion = await cimAdapter.GetSdkVersion(),
            ClientOs = RuntimeInformation.OSDescription,
        };
        await _mediator.Send(setStatus);
    }

    #endregion

    #region Event Handlers

    public async Task<Transition?> Fire(TriggerCommand triggerCommand, CimResource cimResource)
    {
        // PlaceOnHold skips the state machine completely. It sends a StopTransmitting vocal
        // command and returns null, and the message handler knows not to report that null as an
        // error.
        if (triggerCommand.Trigger == Trigger.PlaceOnHold)
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} received PlaceOnHold message stopping transmitting");
            var vocalTrigger = new Vocal.TriggerCommand(Vocal.Trigger.StopTransmitting, cimResource);

            if (OnVocalTriggerCommand != null) await OnVocalTriggerCommand(vocalTrigger);
            return null;
        }

        Transition? transition;
        Vocal.TriggerCommand? vocalTriggerCommand;
        try
        {
            _logger.LogDebug($"{cimResource.GetChannelInfo()} Entering Resource lock");
            // The resource's Fire writes its outcome into the Transition and VocalTriggerCommand
            // properties. Those are cleared and read back while the semaphore is held, so another
            // Fire on the same resource cannot mix up the results.
            await cimResource.ResourceSemaphoreSlim.WaitAsync();
            _logger.LogDebug($"{cimResource.GetChannelInfo()} Entered Resource lock");
            cimResource.VocalTriggerCommand = null;
            cimResource.Transition = null;
            cimResource.Fire(triggerCommand);
            transition = cimResource.Transition;
            vocalTriggerCommand = cimResource.VocalTriggerCommand;
        }
        finally
        {
            cimResource.ResourceSemaphoreSlim.Release();
            _logger.LogDebug($"{cimResource.GetChannelInfo()} Release Resource lock");
        }
        // A null transition means the resource recorded no state change. Nothing is sent, and the
        // message handler then reports an error.
        if (transition == null) return transition;

        // Send state changes to the server
        await _client.Messaging.SendCimResourcesTransitionedMessages(cimResource.CimId, transition);

        if (OnVocalTriggerCommand != null && vocalTriggerCommand != null)
            await OnVocalTriggerCommand(vocalTriggerCommand);

        return transition;
    }

    private async Task<bool> ConfigureMessagingService()
    {
        // Handlers are attached before Connect, so they are already in place when the connection
        // starts delivering messages.
        _client.Messaging.OnTriggerCimResourceMessage += OnMessagingTriggerCimResourceMessage;
        _client.Messaging.OnPttStateChangedMessage += OnPttStateChangedMessage;
        _client.Messaging.OnDialMessage += OnDialMessage;
        _client.Messaging.OnDtmfPressedMessage += OnDtmfPressedMessage;
        _client.Messaging.OnDtmfReleasedMessage += OnDtmfReleasedMessage;
        _client.Messaging.OnUpdateConfigMessage += OnUpdateConfigMessage;
        _client.Messaging.OnChangeRadioChannelMessage += OnChangeRadioChannelMessage;
        _client.Messaging.OnFlashLineMessage += OnFlashLineMessage;
        // OnDisconnected is read when the disconnect happens, so the host may set it later. If it
        // is unset, the handler returns false.
        _client.Messaging.OnSignalrDisconnected += () => OnDisconnected?.Invoke() ?? Task.FromResult(false);

        var cimId = CimConfig?.Id;

        if (!await _client.Messaging.Connect(cimId))
        {
            _logger.LogError("Error connecting to SignalR server");
            return false;
        }

        _logger.LogInformation("Connected to SignalR");
        // The JoinGroups result is ignored, so this returns true once the connection succeeds.
        await _client.Messaging.JoinGroups(GetSignalRGroups());
        return true;
    }

    private List<string> GetSignalRGroups()
    {
        // With CimConfig Id 42 the groups are "client.type.cim", "client.id.42" and "broadcast".
        // With no config loaded, the second group is "client.id.".
        return new List<string>
        {
            "client.type.cim",
            $"client.id.{CimConfig?.Id}",
            "broadcast"
        };
    }

    private async Task OnMessagingTriggerCimResourceMessage(TriggerCimResource message)
    {
        _logger.LogInformation(
            $"OnMessagingTriggerCimResource (resourceId:{message.CimResourceId}, trigger:{message.Trigger})");
        var cimResource = CimResources.Find(crs => crs.Id == message.CimResourceId);
        if (cimResource == null)
        {
            _logger.LogError($"CIM resource not found (resourceId:{message.CimResourceId})");
            return;
        }

        // The dial string travels with the trigger into the resource state machine.
        var triggerCommand = new TriggerCommand(message.Trigger)
        {
            DialString = message.DialString
        };

        // Example: a Dial trigger the resource does not act on makes Fire return null, so an error
        // carrying the current state goes back. PlaceOnHold also returns null but is excluded.
        if (await Fire(triggerCommand, cimResource) == null && message.Trigger != Trigger.PlaceOnHold)
            await _client.Messaging.SendErrorTriggeringCimResource(cimResource, cimResource.CurrentCimResourceState, message.Trigger);
    }

    private async Task OnPttStateChangedMessage(PttStateChanged message)
    {
        _logger.LogInformation(
            $"OnPttStateChanged (resourceId:{message.CimResourceId}, state:{message.PttTypeId})");
        // The resource is looked up before the callback is checked, so an unknown id is logged
        // even when no callback is set.
        var cimResource = CimResources.Find(crs => crs.Id == message.CimResourceId);

        if (cimResource == null)
        {
            _logger.LogError($"CIM resource not found (resourceId:{message.CimResourceId})");
            return;
        }

        if (OnPttStateChanged == null) return;
        try
        {
            _logger.LogDebug($"Resource {cimResource.Id}: Entering PTT lock");
            // PTT changes use their own semaphore, separate from the one Fire uses. This runs one
            // PTT callback at a time per resource without waiting for state-machine triggers.
            await cimResource.PttSemaphoreSlim.WaitAsync();
            _logger.LogDebug($"Resource {cimResource.Id}: Entered PTT lock");
            await OnPttStateChanged(message, cimResource);
        }
        finally
        {
            cimResource.PttSemaphoreSlim.Release();
            _logger.LogDebug($"Resource {cimResource.Id}: Released PTT lock");
        }
    }

    /// <summary>
    /// The Dial, DTMF, radio channel and flash line handlers all work the same way: look up the
    /// resource, log and stop if it is missing, do nothing if the callback is unset, otherwise
    /// await the callback without any lock.
    /// </summary>
    private async Task OnDialMessage(Dial message)
    {
        _logger.LogInformation(
            $"OnDialMessage (resourceId:{message.CimResourceId}, number:{message.DialString})");
        var cimResource = CimResources.Find(crs => crs.Id == message.CimResourceId);
        if (cimResource == null)
        {
            _logger.LogError($"CIM resource not found (resourceId:{message.CimResourceId})");
            return;
        }

        if (OnDial == null) return;
        await OnDial(message, cimResource);
    }

    private async Task OnDtmfPressedMessage(DtmfPressed message)
    {
        _logger.LogInformation(
            $"OnDtmfPressedMessage (resourceId:{message.CimResourceId}, dtmf:{message.Dtmf})");
        var cimResource = CimResources.Find(crs => crs.Id == message.CimResourceId);
        if (cimResource == null)
        {
            _logger.LogError($"CIM resource not found (resourceId:{message.CimResourceId})");
            return;
        }

        if (OnDtmfPressed == null) return;
        await OnDtmfPressed(message, cimResource);
    }

    private async Task OnDtmfReleasedMessage(DtmfReleased message)
    {
        _logger.LogInformation(
            $"OnDtmfReleasedMessage (resourceId:{message.CimResourceId}, dtmf:{message.Dtmf})");
        var cimResource = CimResources.Find(crs => crs.Id == message.CimResourceId);
        if (cimResource == null)
        {
            _logger.LogError($"CIM resource not found (resourceId:{message.CimResourceId})");
            return;
        }

        if (OnDtmfReleased == null) return;
        await OnDtmfReleased(message, cimResource);
    }

    /// <summary>
    /// The messaging client gets back the callback's result, or false when no callback is set.
    /// </summary>
    private async Task<bool> OnUpdateConfigMessage(UpdateConfig updateConfig)
    {
        _logger.LogInformation(updateConfig.RestartApp ? "Restarting Application" : "Updating config");
        if (OnUpdateConfig == null)
        {
            _logger.LogInformation("Failed to update config OnUpdateConfig not set");
            return false;
        }

        var success = await OnUpdateConfig(updateConfig, 0);
        _logger.LogInformation(success ? "Config update successfully" : "Failed to update config");
        return success;
    }

    private async Task OnChangeRadioChannelMessage(ChangeRadioChannel message)
    {
        _logger.LogInformation(
            $"OnChangeRadioChannelMessage (resourceId:{message.CimResourceId}, radioChannelId:{message.RadioChannelId})");
        var cimResource = CimResources.Find(crs => crs.Id == message.CimResourceId);
        if (cimResource == null)
        {
            _logger.LogError($"CIM resource not found (resourceId:{message.CimResourceId})");
            return;
        }

        if (OnChangeRadioChannel == null) return;
        await OnChangeRadioChannel(message, cimResource);
    }
        
    private async Task OnFlashLineMessage(FlashLine message)
    {
        _logger.LogInformation(
            $"OnFlashLineMessage (resourceId:{message.CimResourceId})");
        var cimResource = CimResources.Find(crs => crs.Id == message.CimResourceId);
        if (cimResource == null)
        {
            _logger.LogError($"CIM resource not found (resourceId:{message.CimResourceId})");
            return;
        }

        if (OnFlashLine == null) return;
        await OnFlashLine(message, cimResource);
    }
    #endregion
}

/// <summary>
/// One state change of a resource, recorded by the resource during Fire and sent to the server as a
/// transition message.
/// </summary>
public class Transition
{
    public int CimId { get; set; }
    public string CimName { get; set; }
    public int CimResourceId { get; set; }
    public string CimResourceName { get; set; }
    public Trigger Trigger { get; set; }
    public CimResourceState PreviousState { get; set; }
    public CimResourceState CurrentState { get; set; }
}

/// <summary>
/// A state-machine trigger built from a server message, carrying an optional dial string. It is a
/// separate type from the vocal TriggerCommand that Fire produces.
/// </summary>
public class TriggerCommand
{
    public Trigger Trigger { get; set; }
    public string? DialString { get; set; }

    public TriggerCommand(Trigger trigger)
    {
        this.Trigger = trigger;
    }
}
