/*
 * Keeps one SignalR hub connection for a CIM client. It sends outbound status messages and routes
 * inbound JSON messages to callbacks supplied by the caller. Connect builds the connection on its
 * first call through Initialize, registers the "ReceiveMessage" handler and retries the start
 * until the hub is connected; it may then announce a restart. Each incoming message is parsed once
 * as MessageBase to read TypeId, then parsed again into its concrete type and passed to the
 * matching On... delegate, while restart, app update, OS update and log upload are handled here
 * with shell commands. Joined group names are kept so they can be rejoined after reconnects, and a
 * concurrent dictionary keyed by SIP address pairs a sent transfer request with its reply.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Api.UploadFiles;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.Messaging.Messages.FxoFlash;
using CimClient.Core.Messaging.Messages.RadioChannel;
using CimClient.Core.Shared;
using CimClient.Core.State;
using MediatR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CimClient.Core.Messaging;

/// <summary>
/// Holds a single hub connection. Callers should set the On... delegates before messages arrive,
/// because a message whose delegate is null is dropped without any log entry.
/// </summary>
public class MessagingService : IMessagingService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<MessagingService> _logger;
    private readonly IMediator _mediator;
    /// <summary>
    /// Stays null if the service URL setting is empty. HandleUpdateOsMessage sets it back to null
    /// after disposing it, and ConnectWithRetry then returns false.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// Group names joined through JoinGroups, with no duplicates added. The list is replayed after
    /// both the Reconnected event and ReconnectSignalrConnection.
    /// </summary>
    private List<string> JoinedGroups { get; } = [];
    /// <summary>
    /// Keyed by resource SIP address, where a null value means a transfer reply is still pending.
    /// SendTransferConferenceChannelMessage inserts the null entry, ReceiveMessageAsync fills in a
    /// reply only for keys already present, and the sender removes the entry after waiting.
    /// </summary>
    private ConcurrentDictionary<string, ConferenceChannelTransferred?> ConferenceChannelTransferred { get; set; } = new();

    public MessagingService(IConfiguration configuration, ILogger<MessagingService> logger, IMediator mediator)
    {
        _configuration = configuration;
        _logger = logger;
        _mediator = mediator;
    }

    /// <summary>
    /// Inbound callbacks run on a thread-pool task started from ReceiveMessage, so two callbacks
    /// can run at the same time.
    /// </summary>
    public Func<TriggerCimResource, Task>? OnTriggerCimResourceMessage { get; set; }
    public Func<PttStateChanged, Task>? OnPttStateChangedMessage { get; set; }
    public Func<Dial, Task>? OnDialMessage { get; set; }
    public Func<DtmfPressed, Task>? OnDtmfPressedMessage { get; set; }
    public Func<DtmfReleased, Task>? OnDtmfReleasedMessage { get; set; }
    /// <summary>
    /// The result says whether the config was applied, and true triggers a ConfigUpdated reply.
    /// This class also calls it with RestartApp or UpdatingOs set, and with an empty UpdateConfig
    /// after a reconnect.
    /// </summary>
    public Func<UpdateConfig, Task<bool>>? OnUpdateConfigMessage { get; set; }
    public Func<ChangeRadioChannel, Task>? OnChangeRadioChannelMessage { get; set; }
    public Func<FlashLine, Task>? OnFlashLineMessage { get; set; }
    /// <summary>
    /// Awaited before each manual reconnect attempt; its result is not used.
    /// </summary>
    public Func<Task<bool>>? OnSignalrDisconnected { get; set; }

    /// <summary>
    /// If Initialize leaves the connection null because no URL is configured, no handler is
    /// registered and ConnectWithRetry returns false at once.
    /// </summary>
    public async Task<bool> Connect(int? cimId)
    {
        if (_connection == null) Initialize(cimId);

        _connection?.On<string>("ReceiveMessage", ReceiveMessage);
        // ConnectWithRetry loops until the state is Connected, so this await does not return while
        // the hub stays unreachable.
        var success = await ConnectWithRetry();
        // Runs only after a successful start, and it sends nothing unless the restart flag is set
        // in configuration.
        if (success) await SendApplicationRestartedMessage(cimId);
        return success;
    }


    /// <summary>
    /// The hub is invoked first, and the local list changes only if that call does not throw.
    /// Failed joins are therefore neither remembered nor replayed.
    /// </summary>
    public async Task<bool> JoinGroups(List<string> groupNames)
    {
        try
        {
            await _connection.InvokeAsync("JoinGroups", new JoinGroupRequest { GroupNames = groupNames });
            // The copy matters because the reconnect handlers pass JoinedGroups itself. With
            // ["a","b"], RemoveAll empties JoinedGroups and AddRange restores ["a","b"] from the
            // copy. Without the copy, the source list would already be empty when AddRange reads
            // it.
            var groups = groupNames.ToList();
            JoinedGroups.RemoveAll(groups.Contains);
            JoinedGroups.AddRange(groups);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError("Error joining group: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Names are removed locally only after the hub call succeeds. Names that were never joined are
    /// simply not matched by RemoveAll.
    /// </summary>
    public async Task<bool> LeaveGroups(List<string> groupNames)
    {
        try
        {
            await _connection.InvokeAsync("LeaveGroups", new LeaveGroupRequest { GroupNames = groupNames });
            JoinedGroups.RemoveAll(groupNames.Contains);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError("Error leaving group: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false instead of throwing on any failure. The callers in this class do not check the
    /// result.
    /// </summary>
    public async Task<bool> SendMessage(string jsonMessage)
    {
        try
        {
            _logger.LogDebug("Sending SignalR Message: " + jsonMessage);
            await _connection.InvokeAsync("SendMessage", jsonMessage);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError("Error sending SignalR message: " + e.Message);
            _logger.LogDebug(e, "Error sending SignalR message: " + e.Message);

            // Only this close-handshake message text together with a Disconnected state leads to a
            // stop and a manual reconnect; any other failure just returns false. The reconnect
            // runs inline, so the caller's await also covers the 5-second delay and the retry
            // loop.
            if (e.Message.Contains("The remote party closed the WebSocket connection without completing the close handshake", StringComparison.OrdinalIgnoreCase) && _connection?.State == HubConnectionState.Disconnected)
            {
                if (_connection != null)
                {
                    _logger.LogError("Error sending SignalR message: stopping connection");
                    await _connection.StopAsync();
                }

                await ReconnectSignalrConnection();
            }

            return false;
        }
    }

    /// <summary>
    /// Wraps a single transition addressed from this client to the service type group. For example,
    /// cimId 7 gives From "client.id.7".
    /// </summary>
    public async Task SendCimResourcesTransitionedMessages(int cimId, Transition transition)
    {
        var transitionedMessage = new CimResourcesTransitioned
        {
            Guid = Guid.NewGuid().ToString(),
            CorrelationId = Guid.NewGuid().ToString(),
            From = $"client.id.{cimId}",
            To = ["client.type.artemis-service"],
            Version = 1,
            SendTime = DateTime.UtcNow,
            Transitions = [transition]
        };
        await SendMessage(Serialize(transitionedMessage));
    }

    /// <summary>
    /// The sender address comes from the resource's CimId rather than from a separate parameter.
    /// </summary>
    public async Task SendErrorTriggeringCimResource(CimResource resource, CimResourceState state, Trigger trigger)
    {
        var errorMessage = new ErrorTriggeringCimResource
        {
            CimResourceId = resource.Id,
            State = state,
            Trigger = trigger,
            Guid = Guid.NewGuid().ToString(),
            CorrelationId = Guid.NewGuid().ToString(),
            From = $"client.id.{resource.CimId}",
            To = ["client.type.artemis-service"],
            Version = 1,
            SendTime = DateTime.UtcNow
        };
        await SendMessage(Serialize(errorMessage));
    }

    /// <summary>
    /// Request and reply over the hub: the method marks the address as pending, sends the request,
    /// then polls every 10 ms. It returns true only if a ConferenceChannelTransferred reply for the
    /// same SIP address arrived within the wait.
    /// </summary>
    public async Task<bool> SendTransferConferenceChannelMessage(int cimId, TransferConferenceChannel transferConferenceChannel)
    {
        transferConferenceChannel.Guid = Guid.NewGuid().ToString();
        transferConferenceChannel.CorrelationId = Guid.NewGuid().ToString();
        transferConferenceChannel.From = $"client.id.{cimId}";
        transferConferenceChannel.To = ["client.type.sip-service"];
        transferConferenceChannel.Version = 1;
        transferConferenceChannel.SendTime = DateTime.UtcNow;
        // This entry must exist before sending. ReceiveMessageAsync drops replies whose address is
        // not already a key, so a fast reply would otherwise be lost.
        ConferenceChannelTransferred[transferConferenceChannel.ResourceSipAddress] = null;

        await SendMessage(Serialize(transferConferenceChannel));
        // The budget is in milliseconds. The loop runs for 2000, 1990, … 0, which is 201 passes,
        // or about two seconds plus timer granularity.
        var maxWaitTime = 2000;

        _logger.LogInformation($"Waiting for Conference transferred response for (cid: {transferConferenceChannel.CorrelationId}, addr:{transferConferenceChannel.ResourceSipAddress})");
        // Replies are matched by SIP address only. The CorrelationId is logged but never compared
        // with the reply, so two concurrent transfers to one address share a single entry.
        while (ConferenceChannelTransferred.GetValueOrDefault(transferConferenceChannel.ResourceSipAddress) == null && maxWaitTime >= 0)
        {
            await Task.Delay(10);
            maxWaitTime -= 10;
        }

        _logger.LogInformation($"Finish waiting for Conference transferred response for (cid:{transferConferenceChannel.CorrelationId}, addr:{transferConferenceChannel.ResourceSipAddress})");
        // The entry is removed even on timeout, so the dictionary does not grow. A reply that
        // arrives after this point finds no key and is discarded.
        ConferenceChannelTransferred.TryRemove(transferConferenceChannel.ResourceSipAddress, out var transferred);

        return transferred != null;
    }

    /// <summary>
    /// Overwrites any envelope values the caller set on this object, then sends it to the service
    /// type group.
    /// </summary>
    public async Task SendAlertDtmfSequenceDetectedMessage(int cimId, AlertDtmfSequenceDetected alertDtmfSequenceDetected)
    {
        alertDtmfSequenceDetected.Guid = Guid.NewGuid().ToString();
        alertDtmfSequenceDetected.CorrelationId = Guid.NewGuid().ToString();
        alertDtmfSequenceDetected.From = $"client.id.{cimId}";
        alertDtmfSequenceDetected.To = ["client.type.artemis-service"];
        alertDtmfSequenceDetected.Version = 1;
        alertDtmfSequenceDetected.SendTime = DateTime.UtcNow;
        await SendMessage(Serialize(alertDtmfSequenceDetected));
    }

    /// <summary>
    /// The sender address uses the CimId carried on the message itself.
    /// </summary>
    public async Task SendTransmitStoppedMessage(TransmitStopped transmitStopped)
    {
        transmitStopped.Guid = Guid.NewGuid().ToString();
        transmitStopped.CorrelationId = Guid.NewGuid().ToString();
        transmitStopped.From = $"client.id.{transmitStopped.CimId}";
        transmitStopped.To = ["client.type.artemis-service"];
        transmitStopped.Version = 1;
        transmitStopped.SendTime = DateTime.UtcNow;
        await SendMessage(Serialize(transmitStopped));
    }

    public async Task RadioChannelChanged(RadioChannelChanged radioChannelChanged)
    {
        radioChannelChanged.Guid = Guid.NewGuid().ToString();
        radioChannelChanged.CorrelationId = Guid.NewGuid().ToString();
        radioChannelChanged.From = $"client.id.{radioChannelChanged.CimId}";
        radioChannelChanged.To = ["client.type.artemis-service"];
        radioChannelChanged.Version = 1;
        radioChannelChanged.SendTime = DateTime.UtcNow;
        await SendMessage(Serialize(radioChannelChanged));
    }

    /// <summary>
    /// Addressed directly to the operator's client id rather than to a service group. For example,
    /// OpId 3 gives To "client.id.3".
    /// </summary>
    public async Task LineFlashed(LineFlashed lineFlashed)
    {
        lineFlashed.Guid = Guid.NewGuid().ToString();
        lineFlashed.CorrelationId = Guid.NewGuid().ToString();
        lineFlashed.From = $"client.id.{lineFlashed.CimId}";
        lineFlashed.To = [$"client.id.{lineFlashed.OpId}"];
        lineFlashed.Version = 1;
        lineFlashed.SendTime = DateTime.UtcNow;
        await SendMessage(Serialize(lineFlashed));
    }

    /// <summary>
    /// Uses the same addressing as LineFlashed: from the CIM id and to the operator id taken from
    /// the message.
    /// </summary>
    public async Task ErrorFlashingLine(ErrorFlashingLine errorFlashingLine)
    {
        errorFlashingLine.Guid = Guid.NewGuid().ToString();
        errorFlashingLine.CorrelationId = Guid.NewGuid().ToString();
        errorFlashingLine.From = $"client.id.{errorFlashingLine.CimId}";
        errorFlashingLine.To = [$"client.id.{errorFlashingLine.OpId}"];
        errorFlashingLine.Version = 1;
        errorFlashingLine.SendTime = DateTime.UtcNow;
        await SendMessage(Serialize(errorFlashingLine));
    }

    private async Task SendApplicationRestartedMessage(int? cimId)
    {
        // If the setting is missing or not a boolean, TryParse yields false and the method returns
        // before sending.
        bool.TryParse(_configuration["ApplicationRestarting"], out var applicationRestarting);
        // Without a cimId, the generic client type address is used as the sender.
        var from = !cimId.HasValue ? "client.type.cim" : $"client.id.{cimId}";
        var to = "client.type.artemis-config";
        if (!applicationRestarting) return;
        _logger.LogInformation($"SendApplicationRestartedMessage (from: {from}, to: {to})");
        await SendMessage(Serialize(new Restarted
        {
            Guid = Guid.NewGuid().ToString(),
            CorrelationId = Guid.NewGuid().ToString(),
            From = from,
            To = [to],
            Version = 1,
            SendTime = DateTime.UtcNow
        }));
        // The flag is cleared even if SendMessage returned false, so the notice is attempted only
        // once per restart.
        Shared.Utils.UpdateApplicationRestartingFlagToConfig(false);
    }

    /// <summary>
    /// Returns true as soon as the state is Connected. It returns false only when no connection
    /// object exists, and otherwise never gives up.
    /// </summary>
    private async Task<bool> ConnectWithRetry()
    {
        while (true)
        {
            if (_connection == null)
            {
                return false;
            }
            try
            {
                // StartAsync requires the Disconnected state, so any connecting or connected state
                // is stopped first.
                if (_connection.State != HubConnectionState.Disconnected)
                {
                    await _connection.StopAsync();
                }
                await _connection.StartAsync();
                if(_connection.State == HubConnectionState.Connected)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error connecting to SignalR hub: " + e.Message);
                _logger.LogDebug(e, "Error connecting to SignalR hub: " + e.Message);
            }

            // A failed attempt waits 5 seconds before retrying. If the state is not Disconnected,
            // the next attempt starts without a delay.
            if (_connection.State == HubConnectionState.Disconnected)
            {
                await Task.Delay(5000);
            }
        }
        
    }

    /// <summary>
    /// Hands the work to the thread pool so that long handlers, such as an update or a log upload,
    /// do not hold up later messages like a transfer reply. As a result, messages can be handled
    /// concurrently and out of order.
    /// </summary>
    private void ReceiveMessage(string jsonMessage)
    {
        Task.Run(async () => { await ReceiveMessageAsync(jsonMessage); });
    }

    /// <summary>
    /// Any exception from parsing or from a callback is logged here, because nothing awaits the
    /// Task.Run. A TypeId with no case is ignored by the switch.
    /// </summary>
    private async Task ReceiveMessageAsync(string jsonMessage)
    {
        try
        {
            _logger.LogDebug("Received SignalR Message: " + jsonMessage);
            var messageBase = JsonConvert.DeserializeObject<MessageBase>(jsonMessage);
            if (messageBase == null)
            {
                _logger.LogDebug("Received unknown message: " + jsonMessage);
                return;
            }

            switch (messageBase.TypeId)
            {
                case MessageType.TriggerCimResource:
                    await HandleTriggerCimResourceMessage(jsonMessage);
                    break;
                case MessageType.PttStateChanged:
                    await HandlePttStateChangedMessage(jsonMessage);
                    break;
                case MessageType.Dial:
                    await HandleDialMessage(jsonMessage);
                    break;
                case MessageType.DtmfPressed:
                    await HandleDtmfPressedMessage(jsonMessage);
                    break;
                case MessageType.DtmfReleased:
                    await HandleDtmfReleasedMessage(jsonMessage);
                    break;
                case MessageType.UpdateConfig:
                    await HandleUpdateConfigMessage(jsonMessage);
                    break;
                case MessageType.ChangeRadioChannel:
                    await HandleChangeRadioChannelMessage(jsonMessage);
                    break;
                case MessageType.FlashLine:
                    await HandleFlashLineMessage(jsonMessage);
                    break;
                case MessageType.Restart:
                    await HandleRestartMessage(jsonMessage);
                    break;
                case MessageType.UpdateApp:
                    await HandleUpdateAppMessage();
                    break;
                case MessageType.UpdateOs:
                    await HandleUpdateOsMessage();
                    break;
                case MessageType.UploadLogs:
                    await HandleUploadLogs();
                    break;
                // The reply is stored only when a sender is waiting on that address; replies
                // nobody is waiting for are dropped.
                case MessageType.ConferenceChannelTransferred:
                    var message = JsonConvert.DeserializeObject<ConferenceChannelTransferred>(jsonMessage);
                    if (message?.ResourceSipAddress != null && ConferenceChannelTransferred.ContainsKey(message.ResourceSipAddress))
                    {
                        ConferenceChannelTransferred[message.ResourceSipAddress] = message;
                    }

                    break;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error deserializing received message: " + e.Message);
        }
    }

    /// <summary>
    /// Each handler below follows the same pattern: deserialize the full text, log a debug line if
    /// the result is null, skip if no callback is set, otherwise await the callback.
    /// </summary>
    private async Task HandleTriggerCimResourceMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<TriggerCimResource>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize TriggerCimResource message: " + jsonMessage);
        }
        else
        {
            if (OnTriggerCimResourceMessage == null) return;
            await OnTriggerCimResourceMessage(message);
        }
    }

    private async Task HandlePttStateChangedMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<PttStateChanged>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize PttStateChanged message: " + jsonMessage);
        }
        else
        {
            if (OnPttStateChangedMessage == null) return;
            await OnPttStateChangedMessage(message);
        }
    }

    private async Task HandleDialMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<Dial>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize Dial message: " + jsonMessage);
        }
        else
        {
            if (OnDialMessage == null) return;
            await OnDialMessage(message);
        }
    }

    private async Task HandleDtmfPressedMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<DtmfPressed>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize DtmfPressed message: " + jsonMessage);
        }
        else
        {
            if (OnDtmfPressedMessage == null) return;
            await OnDtmfPressedMessage(message);
        }
    }

    private async Task HandleDtmfReleasedMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<DtmfReleased>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize DtmfReleased message: " + jsonMessage);
        }
        else
        {
            if (OnDtmfReleasedMessage == null) return;
            await OnDtmfReleasedMessage(message);
        }
    }

    /// <summary>
    /// After a successful update it replies with ConfigUpdated and swaps the addresses. For
    /// example, a request From "x" To ["client.id.7"] gets a reply from "client.id.7" to "x". An
    /// empty address on either side means no reply is sent.
    /// </summary>
    private async Task HandleUpdateConfigMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<UpdateConfig>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize UpdateConfig message: " + jsonMessage);
        }
        else
        {
            if (OnUpdateConfigMessage == null) return;
            var success = await OnUpdateConfigMessage(message);
            var from = message.To.FirstOrDefault();
            var to = message.From;
            if (!success || string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return;
            await SendMessage(Serialize(new ConfigUpdated
            {
                Guid = Guid.NewGuid().ToString(),
                CorrelationId = Guid.NewGuid().ToString(),
                From = from,
                To = [to],
                Version = 1,
                SendTime = DateTime.UtcNow
            }));
        }
    }

    private async Task HandleChangeRadioChannelMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<ChangeRadioChannel>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize ChangeRadioChannel message: " + jsonMessage);
        }
        else
        {
            if (OnChangeRadioChannelMessage == null) return;
            await OnChangeRadioChannelMessage(message);
        }
    }

    private async Task HandleFlashLineMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<FlashLine>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize FlashLine message: " + jsonMessage);
        }
        else
        {
            if (OnFlashLineMessage == null) return;
            await OnFlashLineMessage(message);
        }
    }

    /// <summary>
    /// Acknowledges with Restarting before acting and sets the restart flag so that the next
    /// Connect sends Restarted. It then reboots the device, asks the config callback to restart the
    /// app, or exits the process.
    /// </summary>
    private async Task HandleRestartMessage(string jsonMessage)
    {
        var message = JsonConvert.DeserializeObject<Restart>(jsonMessage);
        if (message == null)
        {
            _logger.LogDebug("Failed to deserialize UpdateConfig message: " + jsonMessage);
        }
        else
        {            
            var from = message.To.FirstOrDefault();
            var to = message.From;
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return;
            await SendMessage(Serialize(new Restarting
            {
                Guid = Guid.NewGuid().ToString(),
                CorrelationId = Guid.NewGuid().ToString(),
                From = from,
                To = [to],
                Version = 1,
                SendTime = DateTime.UtcNow
            }));
            Shared.Utils.UpdateApplicationRestartingFlagToConfig(true);
            _logger.LogInformation($"Received application restart message (RestartApp: {message.RestartApp}, RestartDevice: {message.RestartDevice})");
            // RestartDevice takes priority when both RestartApp and RestartDevice are set.
            if (message.RestartDevice)
            {
                Shared.Utils.RunLinuxCommand("reboot", null, false, false);
            }
            else
            {
                if (OnUpdateConfigMessage != null && message.RestartApp)
                {
                    await OnUpdateConfigMessage(new UpdateConfig{RestartApp = true});
                }
                else
                {
                    // Reached when RestartApp is false or there is no config callback; the process
                    // ends with exit code 1.
                    Environment.Exit(1);
                }   
            }
        }
    }
    /// <summary>
    /// Asks the mediator for an app package newer than the running assembly version. An empty
    /// FilePath means there is nothing to install, and the method does nothing further.
    /// </summary>
    private async Task HandleUpdateAppMessage()
    {
        _logger.LogInformation("Handling UpdateAppMessage");
        var updatePackage = await _mediator.Send(new Api.Updates.GetUpdatePackage()
        {
            ClientType = "CIM",
            FileName = "cim-client.zip",
            PackageDownloadDirectory = "/tmp",
            CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version
        });
        if (!string.IsNullOrEmpty(updatePackage.FilePath))
        {
            _logger.LogInformation("Updating the app to " + updatePackage.Version);
            // These steps run in order: clear any earlier extraction, unzip the package downloaded
            // to /tmp, make the update script executable, run it, and then request an app restart
            // through the config callback.
            Shared.Utils.RunLinuxCommand("rm", "-rf /tmp/cim-client", true, false);
            Shared.Utils.RunLinuxCommand("unzip", "-o /tmp/cim-client.zip -d /tmp", true, false);
            Shared.Utils.RunLinuxCommand("chmod", "777 /tmp/cim-client/Scripts/extract-and-update.sh", true, false);
            Shared.Utils.RunLinuxCommand("/tmp/cim-client/Scripts/extract-and-update.sh", null, true, false);
            if (OnUpdateConfigMessage != null)
            {
                await OnUpdateConfigMessage(new UpdateConfig { RestartApp = true });
            }
        }
    }

    /// <summary>
    /// Notifies the callback, waits 5 seconds, disposes the connection, mounts storage, fetches a
    /// newer OS image and runs the update script. It reboots only when the updater file exists;
    /// every other path, including errors or no package, ends in Environment.Exit(1).
    /// </summary>
    private async Task HandleUpdateOsMessage()
    {
        try
        {
            if (OnUpdateConfigMessage != null)
            {
                await OnUpdateConfigMessage(new UpdateConfig { UpdatingOs = true });
            }
            // Allow connection to close to avoid cert fail errors 
            if (_connection != null)
            {
                await Task.Delay(5000);
                await _connection.DisposeAsync();
                _connection = null;    
            }
            
            _logger.LogInformation("Handling UpdateOsMessage");
            var output = Shared.Utils.RunLinuxCommand("/etc/init.d/S94mount-sd-card", "start", true, false);
            _logger.LogInformation(output?.Trim('\n', '\r') ?? "");
            
            // Cleans the version string for System.Version, so "1.2.3-dirty" becomes "1.2.3". A
            // string that still does not parse makes new Version throw; the catch below logs it
            // and the process exits.
            var currentVersion = Shared.Utils.GetOsVersion(_logger)?.Replace("-", "").Replace("dirty", "");
            var updatePackage = await _mediator.Send(new Api.Updates.GetUpdatePackage()
            {
                ClientType = "EmbeddedOsImage",
                FileName = "cp3-embedded-os-image.zip",
                PackageDownloadDirectory = "/mnt/data",
                CurrentVersion = string.IsNullOrEmpty(currentVersion) ? null : new Version(currentVersion)
            });
            if (!string.IsNullOrEmpty(updatePackage.FilePath))
            {
                _logger.LogInformation("Updating OS to " + updatePackage.FilePath);
                Shared.Utils.RunLinuxCommand("chmod", "777 /opt/telranor/artemis/cim-client/Scripts/extract-and-update-os.sh", true, false);
                output = Shared.Utils.RunLinuxCommand("/opt/telranor/artemis/cim-client/Scripts/extract-and-update-os.sh", null, true, false);
                if (output != null)
                    _logger.LogInformation(output);
                // The reboot happens only when the script has left this updater file. Otherwise
                // control falls through to the exit below.
                if (File.Exists("/opt/update/run/emmc-updater.run"))
                {
                    _logger.LogInformation("Rebooting device to flash EMMC");
                    Shared.Utils.RunLinuxCommand("reboot", "&", false, false);
                    return;
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error updating OS: " + e.Message);
        }
        
        _logger.LogInformation("Failed updating OS restarting app");
        Environment.Exit(1);
    }

    /// <summary>
    /// Deletes any earlier archive, packs /var/log and /mnt/data/backups without recordings,
    /// uploads the archive as a log file through the mediator, then deletes it. If the upload
    /// throws, ReceiveMessageAsync logs the error and the final delete is skipped.
    /// </summary>
    private async Task HandleUploadLogs()
    {
        _logger.LogInformation("Handling UploadLogsMessage");
        File.Delete("/tmp/cim-logs.tar.gz");
        var result = Shared.Utils.RunLinuxCommand("tar", "--exclude=\"/mnt/data/backups/recordings\" -czvf /tmp/cim-logs.tar.gz /var/log /mnt/data/backups", true, false);
        _logger.LogInformation("Log Files compressed: " + result);
        
        await _mediator.Send(new UploadFileRequest("/tmp/cim-logs.tar.gz", FileType.LogFile));
        File.Delete("/tmp/cim-logs.tar.gz");
    }

    private void Initialize(int? cimId)
    {
        var assembly = Assembly.GetExecutingAssembly();
        _logger.LogDebug($"Running CIM Client {assembly.GetName().Version}...");
        var signalrConnection = _configuration["Artemis:ServiceUrl"];
        _logger.LogDebug("Artemis Service URL: " + signalrConnection);
        if (string.IsNullOrEmpty(signalrConnection)) return;

        if (!signalrConnection.EndsWith('/')) signalrConnection += "/";
        signalrConnection += "message-hub";

        _connection = new HubConnectionBuilder()
            .WithUrl(signalrConnection, options =>
            {
                // A null cimId gives an empty string, because ToString on an empty Nullable
                // returns "".
                options.Headers.Add("X-Client-Id", cimId.ToString() ?? "");
                options.Headers.Add("X-Client-Ip", Shared.Utils.GetIpAddress());
                options.Headers.Add("X-Client-Version", assembly.GetName().Version?.ToString() ?? "");
                options.Headers.Add("X-Os-Image-Version", Shared.Utils.GetOsVersion(_logger) ?? "");
            })
            .WithAutomaticReconnect()
            .Build();

        _connection.Reconnecting += async _ =>
        {
            _logger.LogInformation("SignalR Connection reconnecting..");
            await Task.CompletedTask;
        };

        // After an automatic reconnect, group membership and a config refresh are replayed,
        // because the hub assigns a new connection id.
        _connection.Reconnected += async _ =>
        {
            _logger.LogInformation("SignalR Connection reconnected");
            await JoinGroups(JoinedGroups);
            if (OnUpdateConfigMessage != null) await OnUpdateConfigMessage(new UpdateConfig());
            await Task.CompletedTask;
        };

        // We need to handle closed connections manually since we have enabled WithAutomaticReconnect.
        _connection.Closed += async _ =>
        {
            _logger.LogInformation("SignalR Connection closed");
            await ReconnectSignalrConnection();
        };
    }

    /// <summary>
    /// Called from the Closed event and from SendMessage. It notifies the callback, waits 5 seconds
    /// and retries until connected. Only then does it rejoin groups and request a config refresh
    /// with an empty UpdateConfig.
    /// </summary>
    private async Task ReconnectSignalrConnection()
    {
        _logger.LogInformation("SignalR Connection closed reconnecting...");
        if (OnSignalrDisconnected != null)
        {
            await OnSignalrDisconnected();
        }
        await Task.Delay(5000);
        await ConnectWithRetry();
        if (_connection == null) return;
        _logger.LogInformation($"SignalR Connection status: {_connection.State}");
        if (_connection.State == HubConnectionState.Connected)
        {
            await JoinGroups(JoinedGroups);
            if (OnUpdateConfigMessage != null) await OnUpdateConfigMessage(new UpdateConfig());
        }
    }

    /// <summary>
    /// Outbound messages use System.Text.Json with camelCase, so CorrelationId is written as
    /// "correlationId". Because the parameter is typed object, the runtime type's properties are
    /// serialized.
    /// </summary>
    private static string Serialize(object @object)
    {
        return System.Text.Json.JsonSerializer.Serialize(@object, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }
}
