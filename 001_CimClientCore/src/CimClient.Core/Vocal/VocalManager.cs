/*
 * Connects the board adapter (ICimAdapter) to the state service for the CIM resources. Initialize
 * brings up the adapter once per configured resource and then configures the SDK; in simulation
 * mode it only moves each resource to a registered state. OnUpdateConfig tears everything down,
 * unregisters the old resources, reinitializes the state service, re-attaches listeners, stops the
 * per-channel timers and configures the SDK again. Vocal trigger commands from the state service
 * are dispatched to handlers that call the adapter and fire Answered or AnsweringFailed back into
 * the state service. The handlers share the per-channel timer dictionaries and the
 * VocalInitialized flag.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.State;
using CimClient.Infrastructure;
using CimClient.Infrastructure.Dtos;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RestSharp;
using VocalTrigger = CimClient.Core.State.Vocal.Trigger;
using VocalTriggerCommand = CimClient.Core.State.Vocal.TriggerCommand;

namespace CimClient.Core.Vocal;

public partial class VocalManager : IVocalManager
{
    private readonly Client _client;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Stays false unless "System:IsRadioSipConferencingForever" parses as a boolean; the parse
    /// ignores case, so both "True" and "true" set it.
    /// </summary>
    private readonly bool _isRadioSipConferencingForever;
    private readonly ILogger<VocalManager> _logger;
    private readonly IMediator _mediator;
    /// <summary>
    /// Per-channel timers keyed by channel id, with null allowed as a value; StopAllTimers reads
    /// keys 0 to 15 from each of these four dictionaries.
    /// </summary>
    private readonly Dictionary<int, System.Timers.Timer?> _guardToneTimers = new();
    private readonly Dictionary<int, System.Timers.Timer?> _radioAutoHangupTimers = new();
    private readonly Dictionary<int, System.Timers.Timer?> _radioIncomingCallTimers = new();
    private readonly Dictionary<int, System.Timers.Timer?> _radioIncomingDelayTimers = new();
    /// <summary>
    /// Adapter log messages flagged as vocal go to this NLog logger instead of the injected
    /// ILogger.
    /// </summary>
    private readonly NLog.Logger _vocalLogger = NLog.LogManager.GetLogger("VocalLogging");
    private readonly IStateService _stateService;
    private readonly ICimAdapter _vocal;

    public VocalManager(ICimAdapter vocal, ILogger<VocalManager> logger
        , IStateService stateService, IConfiguration configuration, IMediator mediator, Client client)
    {
        _vocal = vocal;
        _logger = logger;
        _stateService = stateService;
        _configuration = configuration;
        _mediator = mediator;
        _client = client;

        if (bool.TryParse(_configuration["System:IsRadioSipConferencingForever"], out var isConferencingForever))
            _isRadioSipConferencingForever = isConferencingForever;

        // Subscribed only here and never removed in UnInitialize, so adapter log messages keep
        // arriving across every teardown and reinitialization.
        _vocal.OnLogMessage += AddToLogAsync;
    }

    /// <summary>
    /// Cleared at the start of Initialize, UnInitialize success and OnUpdateConfig; set true only
    /// after ConfigureVocalSdk runs. The simulation branch returns true without setting it.
    /// </summary>
    private bool VocalInitialized { get; set; }

    public async Task<bool> Initialize()
    {
        // Both conditions must hold: the setting must parse and be true. A missing or unparsable
        // value falls through to the hardware path.
        if (bool.TryParse(_configuration["System:IsSimulationMode"], out var isSimulationMode) && isSimulationMode)
        {
            InitSimulationConfigValues();
            return true;
        }

        VocalInitialized = false;

        var success = false;
        // Runs once per configured resource, and each pass sends the whole config to the adapter.
        // With zero resources the loop never runs, success stays false, and ConfigureVocalSdk is
        // skipped.
        for (var i = 0; i < _stateService.CimConfig!.Resources.Count; i++)
        {
            _logger.LogWarning($"Initializing system board {i + 1} of {_stateService.CimConfig.Resources.Count}");

            var status = await _vocal.Initialize(_stateService.CimConfig);
            // Any status other than Ok or AlreadyInitialized ends the loop with false, and the
            // remaining resources are not attempted.
            if (status != ErrorType.Ok && status != ErrorType.AlreadyInitialized)
            {
                success = false;
                break;
            }

            if (status == ErrorType.AlreadyInitialized)
                _logger.LogWarning("Vocal SDK is already initialized");
            else
                _logger.LogWarning($"Initialized vocal SDK : board {i + 1} of {_stateService.CimConfig.Resources.Count}");

            // Overwritten on every pass, so after the loop it reflects the last board's status.
            success = status == ErrorType.Ok || status == ErrorType.AlreadyInitialized;
        }

        if (!success) return success;

        await ConfigureVocalSdk();
        VocalInitialized = success;
        return success;
    }

    /// <summary>Simulation mode has no board: every configured resource goes where a registered board leaves it.</summary>
    private void InitSimulationConfigValues()
    {
        // Does nothing when CimConfig is null. Each resource is fired Unregistered and then
        // Registered, blocking on each, which leaves it where a real registration would.
        _stateService.CimConfig?.Resources.ForEach(resource =>
        {
            _stateService.Fire(new TriggerCommand(Trigger.Unregistered), resource).GetAwaiter().GetResult();
            _stateService.Fire(new TriggerCommand(Trigger.Registered), resource).GetAwaiter().GetResult();
            resource.SipRegistered = true;
        });
    }

    public async Task<bool> UnInitialize()
    {
        // Every adapter and state-service handler is detached before the adapter is torn down, so
        // events raised during or after teardown no longer reach this manager.
        _vocal.OnDisconnectCallStateChanged -= OnDisconnectCallStateChanged;
        _vocal.OnOutgoingCallStateChanged -= OnOutgoingCallStateChanged;
        _vocal.OnIncomingCallStateChanged -= OnIncomingCallStateChanged;
        _vocal.OnRadioStateChanged -= OnRadioStateChanged;
        _vocal.OnSpeechStateChanged -= OnSpeechStateChanged;
        _vocal.OnSipChannelRegistered -= OnRegistered;
        _vocal.OnSipChannelErrorRegistering -= OnErrorRegistering;
        _vocal.OnCallerIdReceived -= OnCallerIdReceived;
        _vocal.OnCallProgressToneDetectionStatus -= OnCallProgressToneDetectionStatus;
        _vocal.OnDtmfDetected -= OnDtmfDetected;

        _stateService.OnVocalTriggerCommand -= OnVocalTriggerCommand;
        _stateService.OnPttStateChanged -= OnPttStateChanged;
        _stateService.OnDial -= OnDial;
        _stateService.OnDtmfPressed -= OnDtmfPressed;
        _stateService.OnDtmfReleased -= OnDtmfReleased;
        _stateService.OnChangeRadioChannel -= OnChangeRadioChannel;
        _stateService.OnFlashLine -= OnFlashLine;

        var status = await _vocal.UnInitialize();
        // AlreadyUninitialized counts as success, so a repeated teardown still returns true.
        var success = status == ErrorType.Ok || status == ErrorType.AlreadyUninitialized;

        if (!success) return false;

        VocalInitialized = false;
        return success;
    }

    public async Task<bool> OnUpdateConfig(UpdateConfig updateConfig, int retryCounter = 0)
    {
        // The LCD row shows RestartApp first, then UpdatingOs, otherwise the config message.
        var vocalLcdMessage = new LcdInfo
        {
            Row4 = updateConfig.RestartApp
                ? "Restarting App..."
                : updateConfig.UpdatingOs
                    ? "Updating System OS.."
                    : "Updating Config..."
        };
        await _vocal.WriteToLcd(vocalLcdMessage);

        VocalInitialized = false;

        // On failure the method waits 5 seconds and calls itself again with the counter raised,
        // rewriting the LCD each time. Counters 0, 1, 2 and 3 give four attempts, and a failure at
        // counter 3 exits the process.
        var success = await UnInitialize();
        if (!success)
        {
            if (retryCounter == 3) RestartApplication();

            _logger.LogWarning("Failed to UnInitialize vocal SDK retrying in 5 seconds");

            await Task.Delay(millisecondsDelay: 5000);

            return await OnUpdateConfig(updateConfig, ++retryCounter);
        }

        // Every resource of the current config is fired Unregistered, blocking until each
        // finishes, before any reinitialization.
        var oldConfig = _stateService.CimConfig;
        oldConfig?.Resources.ForEach(resource =>
        {
            _stateService.Fire(new TriggerCommand(Trigger.Unregistered), resource).Wait();
        });

        // An OS update stops here and leaves the SDK uninitialized with its resources
        // unregistered.
        if (updateConfig.UpdatingOs) return true;

        // A restart request ends the process with exit code 1 after the resources are
        // unregistered.
        if (updateConfig.RestartApp) Environment.Exit(exitCode: 1);

        _logger.LogWarning("Vocal SDK UnInitialized waiting 5 seconds before ReInitialing");
        await Task.Delay(5000);

        // A failed state-service reinit goes through the whole method again, including the LCD
        // write and the adapter teardown. It shares the same counter as the teardown retries.
        success = await _stateService.ReInitialize();
        if (!success)
        {
            if (retryCounter == 3) RestartApplication();

            _logger.LogWarning("Failed to ReInitialize StateService retrying in 5 seconds");

            await Task.Delay(millisecondsDelay: 5000);

            return await OnUpdateConfig(updateConfig, ++retryCounter);
        }

        // Listeners are re-attached, then timers stopped, and the result comes from
        // ConfigureVocalSdk.
        AddStateServiceListeners();
        StopAllTimers();
        return await ConfigureVocalSdk();
    }

    private void RestartApplication()
    {
        _logger.LogError("Failed to initialize CIM client shutting down application");
        Environment.Exit(1);
    }

    private void AddStateServiceListeners()
    {
        // Removing each handler before adding it keeps repeated calls from subscribing twice;
        // removing a handler that is not attached does nothing.
        _stateService.OnVocalTriggerCommand -= OnVocalTriggerCommand;
        _stateService.OnPttStateChanged -= OnPttStateChanged;
        _stateService.OnDial -= OnDial;
        _stateService.OnDtmfPressed -= OnDtmfPressed;
        _stateService.OnDtmfReleased -= OnDtmfReleased;
        _stateService.OnChangeRadioChannel -= OnChangeRadioChannel;
        _stateService.OnFlashLine -= OnFlashLine;

        _stateService.OnVocalTriggerCommand += OnVocalTriggerCommand;
        _stateService.OnPttStateChanged += OnPttStateChanged;
        _stateService.OnDial += OnDial;
        _stateService.OnDtmfPressed += OnDtmfPressed;
        _stateService.OnDtmfReleased += OnDtmfReleased;
        _stateService.OnChangeRadioChannel += OnChangeRadioChannel;
        _stateService.OnFlashLine += OnFlashLine;
    }

    /// <summary>
    /// Vocal messages are always logged at Debug whatever level they carry; others keep their
    /// level.
    /// </summary>
    private Task AddToLogAsync(LogLevel level, string message, bool isVocal)
    {
        if (isVocal)
            _vocalLogger.Log(NLog.LogLevel.Debug, message);
        else
            _logger.Log(level, message);

        return Task.CompletedTask;
    }

    private void StopAllTimers()
    {
        // Each timer at keys 0 to 15 is stopped and then disposed, and the disposed instances stay
        // in the dictionaries.
        for (var i = 0; i < 16; i++)
        {
            var timer = _guardToneTimers[i];
            timer?.Stop();
            timer?.Dispose();

            timer = _radioIncomingCallTimers[i];
            timer?.Stop();
            timer?.Dispose();

            timer = _radioIncomingDelayTimers[i];
            timer?.Stop();
            timer?.Dispose();

            timer = _radioAutoHangupTimers[i];
            timer?.Stop();
            timer?.Dispose();
        }
    }

    private async Task OnVocalTriggerCommand(VocalTriggerCommand triggerCommand)
    {
        var cimResource = triggerCommand.CimResource;
        _logger.LogInformation($"{cimResource.GetChannelInfo()} vocal trigger {triggerCommand.Trigger}");
        // Only four triggers have handlers; the rest are logged and ignored.
        switch (triggerCommand.Trigger)
        {
            case VocalTrigger.AnswerIncomingCall:
                {
                    await HandleAnswerIncomingCall(cimResource);
                    break;
                }
            case VocalTrigger.ConnectToSip:
                {
                    await HandleConnectToSip(cimResource);
                    break;
                }
            case VocalTrigger.HangUp:
                {
                    await HandleHangUp(cimResource);
                    break;
                }
            case VocalTrigger.StopTransmitting:
                {
                    // StopTransmitting is handled as a forced PTT release on the same resource.
                    var pttStateChanged = new PttStateChanged { IsPressed = false, Force = true };
                    await OnPttStateChanged(pttStateChanged, cimResource);
                    break;
                }
            default:
                _logger.LogInformation($"{cimResource.GetChannelInfo()} unhandled vocal trigger {triggerCommand.Trigger}");
                break;
        }
    }

    private async Task HandleAnswerIncomingCall(CimResource cimResource)
    {
        var status = ErrorType.Ok;

        // Only Phone and Radio resources are handled; any other type does nothing.
        switch (cimResource.Type)
        {
            case ResourceType.Phone:
                {
                    _logger.LogInformation(cimResource.GetChannelInfo() + " answer incoming TX (conference#:(" + cimResource.ConferenceChannel + ")");
                    // A phone call is answered on the TX channel and joined to the resource's
                    // conference channel. The result decides whether Answered or AnsweringFailed
                    // is fired.
                    status = await _vocal.AnswerIncomingCall(cimResource.TxChannel.EamChannelId, cimResource.ConferenceChannel);
                    if (status == ErrorType.Ok)
                        await _stateService.Fire(new TriggerCommand(Trigger.Answered), cimResource);
                    else
                        await _stateService.Fire(new TriggerCommand(Trigger.AnsweringFailed), cimResource);

                    // Gains are pushed whether or not the answer succeeded.
                    await UpdateVoiceGainParameters(cimResource.TxChannel);
                    break;
                }
            case ResourceType.Radio:
                {
                    // The pending incoming-call timer is stopped, keyed by the RX channel id.
                    StopRadioIncomingCallTimer(cimResource.RxChannel.EamChannelId);

                    // When TX and RX are the same channel and the TX channel is shared, the TX
                    // side is marked on call again.
                    if (cimResource.TxChannel.EamChannelId == cimResource.RxChannel.EamChannelId && IsSharedTxChannel(cimResource))
                    {
                        //restore conference
                        cimResource.TxChannel.OnCall = true;
                    }

                    // A separate TX channel is dialed into the conference unless the shared TX is
                    // already used by RX. When the dial is skipped, status stays Ok and the answer
                    // counts as successful.
                    if (cimResource.TxChannel.EamChannelId != cimResource.RxChannel.EamChannelId)
                    {
                        if (!IsSharedTxUsedByRx(cimResource))
                        {
                            _logger.LogInformation(cimResource.GetChannelInfo() + " incoming answer TX (conference#:(" + cimResource.ConferenceChannel + ")");
                            status = await _vocal.DialSipAddress(cimResource.TxChannel.EamChannelId, cimResource.ConferenceChannel);
                            _logger.LogInformation($"{cimResource.GetChannelInfo()} incoming answered TX (conference#:({cimResource.ConferenceChannel}, status:{status})");
                            await UpdateVoiceGainParameters(cimResource.TxChannel);
                        }
                    }

                    if (status == ErrorType.Ok)
                        await _stateService.Fire(new TriggerCommand(Trigger.Answered), cimResource);
                    else
                    {
                        // On failure the method returns before the RX gains, the auto-hangup timer
                        // and the PTT replay.
                        await _stateService.Fire(new TriggerCommand(Trigger.AnsweringFailed), cimResource);
                        return;
                    }

                    await UpdateVoiceGainParameters(cimResource.RxChannel);
                    _logger.LogInformation(cimResource.GetChannelInfo() + " incoming answered TX");

                    // Every successful radio answer starts the auto-hangup countdown anew.
                    RestartRadioAutoHangupTimer(cimResource);

                    // A PTT change made while ringing is stored on the resource and replayed here.
                    // It is cleared before the replay so it cannot be replayed twice.
                    var pttStateChanged = cimResource.PttStateDuringRingingInState;
                    if (pttStateChanged != null)
                    {
                        _logger.LogInformation($"{cimResource.GetChannelInfo()} PTT was pressed while RingingIn (state: {cimResource.CurrentCimResourceState})");
                        cimResource.PttStateDuringRingingInState = null;

                        await OnPttStateChanged(pttStateChanged, cimResource);
                    }

                    break;
                }
        }
    }

    private async Task UpdateVoiceGainParameters(Channel channel) =>
        await _vocal.UpdateVoiceGainParameters(channel.EamChannelId, channel.IpbxVoiceTxGain, channel.IpbxVoiceRxGain);

    private async Task RestartRadioControl(CimResource cimResource, RadioControlMode radioControlMode, bool isIdle = false)
    {
        // Without voice activity detection on RX, nothing happens here, not even the stop.
        if (!cimResource.RxChannel.IsVoiceActivityDetectionEnabled) return;

        // Detection is always stopped before it is started again. Undefined mode means stop only.
        var radioControlStatus = await _vocal.StopRadioActivityDetection(cimResource.RxChannel.EamChannelId);
        _logger.LogInformation($"{cimResource.GetChannelInfo()} stop radio control (channelId:{cimResource.RxChannel.EamChannelId}, status:{radioControlStatus})");

        if (radioControlMode == RadioControlMode.Undefined) return;

        // isIdle selects the incoming hangover duration; otherwise the regular one is used.
        var hangoverDuration = isIdle
            ? cimResource.RxChannel.IncomingVoiceActivityDetectionHangoverDurationInMs
            : cimResource.RxChannel.VoiceActivityDetectionHangoverDurationInMs;

        radioControlStatus = await _vocal.StartRadioActivityDetection(cimResource.RxChannel.EamChannelId
            , radioControlMode, new VoiceActivityDetectionInfo
            {
                Threshold = cimResource.RxChannel.VoiceActivityDetectionThreshold,
                HangoverDuration = hangoverDuration,
                BpfCenter = cimResource.RxChannel.VoiceActivityDetectionBpfCenter,
                BpfQValue = cimResource.RxChannel.VoiceActivityDetectionBpfQValue
            });

        _logger.LogInformation($"{cimResource.GetChannelInfo()} start radio control (channelId:{cimResource.RxChannel.EamChannelId}, mode:{radioControlMode}, status:{radioControlStatus}, hangover:{hangoverDuration}, resourceState:{cimResource.CurrentCimResourceState})");
    }

    private void RestartRadioAutoHangupTimer(CimResource cimResource)
    {
        // Stopping first makes the auto-hangup timer start from zero.
        RadioStopAutoHangupTimer(cimResource);
        _logger.LogInformation(cimResource.GetChannelInfo() + " restart AutoHangUpTimeoutTimer");

        StartRadioAutoHangupTimer(cimResource);
    }

    private void RestartRadioIncomingCallTimer(CimResource cimResource, int channelId)
    {
        // Same stop-then-start pattern, keyed by the given channel id rather than by the resource.
        StopRadioIncomingCallTimer(channelId);
        _logger.LogInformation(cimResource.GetChannelInfo() + " restart IncomingCallTimeoutTimer");

        StartRadioIncomingCallTimer(cimResource, channelId);
    }
}
