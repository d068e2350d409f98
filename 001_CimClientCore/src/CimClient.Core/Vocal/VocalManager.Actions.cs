/*
 * Connects this manager to two event sources: the vocal service's call, radio, speech, SIP
 * registration, caller ID, tone and DTMF events, and the state service's trigger, PTT, dial, DTMF,
 * radio channel and flash events. The remaining members forward audio and line settings to the
 * vocal service and hand back its result.
 */
using System.Collections.Concurrent;
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.Messaging.Messages.FxoFlash;
using CimClient.Core.Messaging.Messages.RadioChannel;
using CimClient.Core.State;
using CimClient.Core.State.Vocal;
using CimClient.Infrastructure;
using CimClient.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using Exception = System.Exception;

namespace CimClient.Core.Vocal;

public partial class VocalManager : IVocalManager
{
    /// <summary>
    /// Handlers receive events only after this runs, and each call adds one more subscription per
    /// event.
    /// </summary>
    private void RegisterActions()
    {
        //Vocal service actions
        _vocal.OnDisconnectCallStateChanged += OnDisconnectCallStateChanged;
        _vocal.OnOutgoingCallStateChanged += OnOutgoingCallStateChanged;
        _vocal.OnIncomingCallStateChanged += OnIncomingCallStateChanged;
        _vocal.OnRadioStateChanged += OnRadioStateChanged;
        _vocal.OnSpeechStateChanged += OnSpeechStateChanged;
        _vocal.OnSipChannelRegistered += OnRegistered;
        _vocal.OnSipChannelErrorRegistering += OnErrorRegistering;
        _vocal.OnCallerIdReceived += OnCallerIdReceived;
        _vocal.OnCallProgressToneDetectionStatus += OnCallProgressToneDetectionStatus;
        _vocal.OnDtmfDetected += OnDtmfDetected;

        //Resource state machine triggers events
        _stateService.OnVocalTriggerCommand += OnVocalTriggerCommand;
        _stateService.OnPttStateChanged += OnPttStateChanged;
        _stateService.OnDial += OnDial;
        _stateService.OnDtmfPressed += OnDtmfPressed;
        _stateService.OnDtmfReleased += OnDtmfReleased;
        _stateService.OnChangeRadioChannel += OnChangeRadioChannel;
        _stateService.OnFlashLine += OnFlashLine;
    }
    public Task<ErrorType> EchoAll(bool enable) => _vocal.EchoAll(enable);

    public Task<ErrorType> AgcAll(bool enable) => _vocal.AgcAll(enable);

    public Task<ErrorType> NotchFilterAll(bool enable) => _vocal.NotchFilterAll(enable);

    public Task<ErrorType> CallProgressToneAll(bool enable) => _vocal.CallProgressToneAll(enable);

    /// <summary>
    /// The enable flag and channel id go to the CallProgressTone constructor, and dial tone, ring
    /// and busy detection are always requested together.
    /// </summary>
    public Task<ErrorType> CallProgressTone(bool enable, int channelId)
        => _vocal.CallProgressTone(new CallProgressTone(enable, channelId)
        {
            IsCallProgressToneDialToneDetectionEnabled = true,
            IsCallProgressToneRingDetectionEnabled = true,
            IsCallProgressToneBusyDetectionEnabled = true
        });

    /// <summary>
    /// Of the vocal service's response, only the ResultMessage text is returned.
    /// </summary>
    public async Task<string> FxoHookFlash(int channelId)
    {
        var response = await _vocal.FxoHookFlash(channelId);
        return response.ResultMessage;
    }

    /// <summary>
    /// Because this is static, its single permit (initial and maximum count 1) is shared by every
    /// VocalManager instance.
    /// </summary>
    private static readonly SemaphoreSlim RecordingSemaphore = new(1, 1);

    /// <summary>
    /// The LCD write is awaited first, so row 4 reads "Disconnected" before UnInitialize runs, and
    /// UnInitialize's result is returned.
    /// </summary>
    private async Task<bool> OnDisconnected()
    {
        await _vocal.WriteToLcd(new LcdInfo { Row4 = "Disconnected" });

        return await UnInitialize();
    }
}
