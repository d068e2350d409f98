/*
 * Reacts to per-channel events from the vocal layer and wraps that layer's channel commands. The
 * events are call progress tone status and detected DTMF digits. The commands cover hook, PTT,
 * conferencing, DTMF dialing, tones, notch filters, tone detection, gain and radio activity
 * detection. Each event handler looks up the CimResource for the channel id and returns early when
 * there is none. Per-resource state is kept on that CimResource: hang-up delay timers, the last
 * detected tone status, and an incoming DTMF buffer guarded by a semaphore. HookAll decides
 * whether these handlers stay subscribed: enabling it detaches them, and disabling it detaches
 * them and then calls RegisterActions.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.Messaging.Messages.RadioChannel;
using CimClient.Core.State;
using CimClient.Core.State.Vocal;
using CimClient.Infrastructure;
using CimClient.Infrastructure.Dtos;
using CimClient.Infrastructure.SpTable;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Timers;

namespace CimClient.Core.Vocal;

public partial class VocalManager : IVocalManager
{
    /// <summary>
    /// Handles a tone detection report for one channel. Unknown channels are ignored, and when
    /// detection is disabled on the resource the report is only logged. Otherwise each case records
    /// the status as LastCallProgressToneDetectionStatus, and some cases also start or stop a
    /// hang-up delay timer or resend the call progress tone setting to the vocal layer.
    /// </summary>
    private void OnCallProgressToneDetectionStatus(int channelId, CallProgressToneDetectionStatus callProgressToneDetectionStatus)
    {
        var cimResource = GetCimResource(channelId);
        if (cimResource == null)
            return;

        _logger.LogInformation($"{cimResource.GetChannelInfo()} call progress tone detection status: {callProgressToneDetectionStatus}");

        if (!cimResource.IsCallProgressToneDetectionEnabled)
        {
            _logger.LogInformation(cimResource.GetChannelInfo() + " call progress tone detection is disabled");
        }
        else
        {
            switch (callProgressToneDetectionStatus)
            {
                // A busy tone arms the timer started through StartDialtoneHangUpDelayTimer; when
                // it elapses, the handler built below fires HangUp.
                case CallProgressToneDetectionStatus.BusyTone:
                    cimResource.StartDialtoneHangUpDelayTimer(HangUpCallProgressToneDelayTimer(cimResource, CallProgressToneDetectionStatus.BusyTone));
                    cimResource.LastCallProgressToneDetectionStatus = CallProgressToneDetectionStatus.BusyTone;
                    break;
                // A continuous tone cancels that timer and resets the current dial tone hang-up
                // delay to the resource's disconnect delay.
                case CallProgressToneDetectionStatus.ContinuousTone:
                    cimResource.StopDialtoneHangUpDelayTimer();
                    cimResource.LastCallProgressToneDetectionStatus = CallProgressToneDetectionStatus.ContinuousTone;
                    cimResource.CurrentCallProgressDialToneHangUpDelayMs = cimResource.DisconnectDialToneHangUpDelayInMs;

                    // The tone setting is resent only while outgoing DTMF digits are pending or
                    // the resource is answering in parallel.
                    if (!string.IsNullOrEmpty(cimResource.OutgoingDtmfDigits) || cimResource.AnsweringInParallel)
                    {
                        _vocal.CallProgressTone(cimResource.GetCallProgressTone(false));
                    }

                    break;
                // Silence arms the timer started through StartBusyHangUpDelayTimer, with the same
                // HangUp handler.
                case CallProgressToneDetectionStatus.SilenceTone:
                    cimResource.StartBusyHangUpDelayTimer(HangUpCallProgressToneDelayTimer(cimResource, CallProgressToneDetectionStatus.SilenceTone));
                    cimResource.LastCallProgressToneDetectionStatus = CallProgressToneDetectionStatus.SilenceTone;
                    break;
                // An unknown status always resends the call progress tone setting, with no
                // condition.
                case CallProgressToneDetectionStatus.UnknownStatus:
                    cimResource.LastCallProgressToneDetectionStatus = CallProgressToneDetectionStatus.UnknownStatus;
                    _vocal.CallProgressTone(cimResource.GetCallProgressTone(false));
                    break;
                case CallProgressToneDetectionStatus.NoneDetected:
                    cimResource.LastCallProgressToneDetectionStatus = CallProgressToneDetectionStatus.NoneDetected;
                    break;
                case CallProgressToneDetectionStatus.OutOfRangeFrequencyDetected:
                    cimResource.LastCallProgressToneDetectionStatus = CallProgressToneDetectionStatus.OutOfRangeFrequencyDetected;
                    break;
            }
        }
    }

    /// <summary>
    /// Builds the timer callback, capturing the resource and the status; the status is used only in
    /// the log line. On elapse it fires the HangUp trigger for the resource and blocks the timer
    /// thread with Wait() until the state service finishes.
    /// </summary>
    private ElapsedEventHandler HangUpCallProgressToneDelayTimer(CimResource cimResource,
    CallProgressToneDetectionStatus callProgressToneDetectionStatus)
        => new((_, _) =>
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} call progress tone delay timer elapsed for {callProgressToneDetectionStatus}");
            _stateService.Fire(new State.TriggerCommand(State.Trigger.HangUp), cimResource).Wait();
        });

    /// <summary>
    /// Collects detected digits per resource and raises an alert when the buffer contains one of
    /// the configured sequences. Being async void, any error must be caught here, and the catch
    /// below only logs it. The early return sits outside the try, so the finally that releases the
    /// semaphore is never reached for an unknown channel or a resource with no sequences.
    /// </summary>
    private async void OnDtmfDetected(int channelId, ushort dtmfDigit)
    {
        var cimResource = GetCimResource(channelId);
        if (cimResource == null || string.IsNullOrEmpty(cimResource.CsvAlertDtmfSequences))
            return;

        try
        {
            var csvAlertDtmfSequences = cimResource.CsvAlertDtmfSequences.Split(",");

            // Digit handling is serialized per resource, so appending to the buffer and matching
            // against it never interleave between two digits.
            await cimResource.IncomingDtmfSemaphoreSlim.WaitAsync();

            // The reset timer is stopped while the buffer changes; it is started again only when
            // no sequence matched.
            cimResource.StopAlertDtmfSequenceResetTimer();
            cimResource.IncomingDtmfDigits +=
            Extensions.DtmfToAscii(dtmfDigit).ToString();
            // Blank entries are dropped, and each entry is trimmed, escaped and wrapped in a
            // group. For example, "12*, #9" becomes "(12\*)|(\#9)", and a buffer of "3412*" then
            // matches "12*" anywhere inside it. If every entry is blank, the pattern is empty: it
            // matches an empty string, and that is treated as no match below.
            var regex = string.Join("|",
            csvAlertDtmfSequences
            .Where(ads => !string.IsNullOrEmpty(ads.Trim()))
            .Select(ads => $"({Regex.Escape(ads.Trim())})"));
            var matchedAlertDtmfSequence =
            Regex.Match(cimResource.IncomingDtmfDigits, regex).Value;
            _logger.LogDebug($"{cimResource.GetChannelInfo()} dtmf detected currentDtmfDigits:{cimResource.IncomingDtmfDigits}, matchedSequence:{matchedAlertDtmfSequence}, regex:{regex}");

            if (!string.IsNullOrEmpty(matchedAlertDtmfSequence))
            {
                _logger.LogInformation(cimResource.GetChannelInfo() + " dtmf sequence detected " +
                matchedAlertDtmfSequence);

                // When incoming calls are triggered by DTMF, ring-in is reported and the radio
                // receive audio is joined to the SIP conference before the alert message goes out.
                if (cimResource.IncomingCallTrigger == IncomingCallTrigger.Dtmf)
                {
                    _logger.LogInformation(cimResource.GetChannelInfo() + " incoming call trigger set to dtmf");
                    await SendRadioRingInStarted(cimResource);
                    await JoinRadioRxToSipConference(cimResource);
                }

                _logger.LogInformation(cimResource.GetChannelInfo() +
                " sending DTMF sequence detected message");
                await _client.Messaging.SendAlertDtmfSequenceDetectedMessage(
                cimResource.CimId, new AlertDtmfSequenceDetected()
                {
                    CimId = cimResource.CimId,
                    CimName = cimResource.CimName,
                    CimResourceId = cimResource.Id,
                    CimResourceName = cimResource.Name,
                    DtmfSequence = matchedAlertDtmfSequence
                });

                // Clearing the buffer after a match keeps the same sequence from matching again
                // when the next digit arrives.
                cimResource.StopAlertDtmfSequenceResetTimer();
                cimResource.IncomingDtmfDigits = string.Empty;
            }
            else
            {
                // Without a match, the partial buffer is kept and the reset timer is restarted.
                cimResource.StartAlertDtmfSequenceResetTimer();
            }
        }
        catch (Exception e)
        {
            _logger.LogError($"{cimResource.GetChannelInfo()} error handling dtmf detected: " + e.Message);
        }
        finally
        {
            cimResource.IncomingDtmfSemaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Applies the notch filter to radio resources only, one resource at a time in sequence.
    /// </summary>
    private async Task StartNotchFilter(IEnumerable<CimResource> cimResources)
    {
        foreach (var cimResource in cimResources.Where(cimResource => cimResource.Type == ResourceType.Radio))
        {
            await StartNotchFilter(cimResource);
        }
    }

    /// <summary>
    /// Re-applies the configured notch filter on the receive channel, then on the transmit channel.
    /// Each enabled channel is stopped before it is started, so a filter that is already running
    /// gets the current settings. The start result is only logged.
    /// </summary>
    private async Task StartNotchFilter(CimResource cimResource)
    {
        if (cimResource.Type != ResourceType.Radio)
            return;

        Channel channel = cimResource.RxChannel;
        if (channel.IsNotchFilterEnabled)
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} starting notch filter (channel:{channel.EamChannelId})");
            await _vocal.FxoStopNotchFilter(channel.EamChannelId, channel.GetVocalNotchFilterDirection(channel.NotchFilterDirection));
            var success = await _vocal.FxoStartNotchFilter(channel.EamChannelId, channel.NotchFilterStageCount, channel.NotchFilterFrequency, channel.NotchFilterQValue, channel.GetVocalNotchFilterDirection(channel.NotchFilterDirection));
            _logger.LogInformation($"{cimResource.GetChannelInfo()} started notch filter (channel:{channel.EamChannelId}, status:{success})");
        }

        // When receive and transmit share one device channel, the filter has already been applied,
        // so the second pass is skipped.
        if (cimResource.RxChannel.EamChannelId == cimResource.TxChannel.EamChannelId)
            return;

        channel = cimResource.TxChannel;
        if (channel.IsNotchFilterEnabled)
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} starting notch filter (channel:{channel.EamChannelId})");
            await _vocal.FxoStopNotchFilter(channel.EamChannelId, channel.GetVocalNotchFilterDirection(channel.NotchFilterDirection));
            var success = await _vocal.FxoStartNotchFilter(channel.EamChannelId, channel.NotchFilterStageCount, channel.NotchFilterFrequency, channel.NotchFilterQValue, channel.GetVocalNotchFilterDirection(channel.NotchFilterDirection));
            _logger.LogInformation($"{cimResource.GetChannelInfo()} started notch filter (channel:{channel.EamChannelId}, status:{success})");
        }
    }

    public async Task<int[]> GetDebugChannels()
    {
        return await _vocal.GetDebugChannels();
    }

    public async Task<ChannelStatus> GetChannelStatus(int channelId)
    {
        return await _vocal.ChannelStatus(channelId);
    }

    public async Task<List<ChannelStatus>> GetAllChannelStatus()
    {
        return await _vocal.AllChannelStatus();
    }

    public async Task<ErrorType> OffHook(int channelId)
    {
        _logger.LogInformation($"Taking resource with channelId:{channelId} off hook");
        return await _vocal.TakeResourceOffHook(channelId);
    }

    public async Task<ErrorType> OnHook(int channelId)
    {
        _logger.LogInformation($"FxoHangUp call on channelId:{channelId}");
        return await _vocal.FxoHangUp(channelId);
    }

    public async Task<ErrorType> OffPtt(int channelId)
    {
        _logger.LogInformation($"Taking resource with channelId:{channelId} off ptt");
        return await _vocal.FxoSetPtt(channelId, false);
    }

    public async Task<ErrorType> OnPtt(int channelId)
    {
        _logger.LogInformation($"Taking resource with channelId:{channelId} on ptt");
        return await _vocal.FxoSetPtt(channelId, true);
    }

    /// <summary>
    /// The conference comes from the resource's ConferenceChannel. If the channel has no resource
    /// or no value, it falls back to the Debug:IncomingCallConference setting and then to "1002".
    /// </summary>
    public async Task<ErrorType> ConferenceIncomingChannel(int channelId)
    {
        var cimResource = GetCimResource(channelId);
        var incomingCallConference = cimResource?.ConferenceChannel ?? _configuration["Debug:IncomingCallConference"] ?? "1002";
        _logger.LogInformation($"Putting channelId:{channelId} off hook and connecting to conference #{incomingCallConference} [incoming]");
        return await _vocal.AnswerIncomingCall(channelId, incomingCallConference);
    }

    public async Task<ErrorType> ConferenceOutgoingChannel(int channelId)
    {
        var cimResource = GetCimResource(channelId);
        // Uses the same fallback order as the incoming case, with the Debug:OutgoingCallConference
        // setting.
        var outgoingCallConference = cimResource?.ConferenceChannel ?? _configuration["Debug:OutgoingCallConference"] ?? "1002";

        _logger.LogInformation($"Putting channelId:{channelId} off hook and connecting to conference #{outgoingCallConference} [outgoing]");

        return await _vocal.DialSipAddress(channelId, outgoingCallConference);
    }

    public async Task<ErrorType> ChannelGenerateDtmf(int channelId, string digits)
    {
        _logger.LogInformation($"Dialing DTMF {digits} on channelId:{channelId}");

        return await _vocal.FxoDial(channelId, digits, 150, null, false);
    }

    public async Task<ErrorType> GenerateTones(int channelId, string toneString)
    {
        _logger.LogInformation($"Starting to play FXO tones on channelId:{channelId}, parameters:<{toneString}>");
        return await _vocal.FxoGenerateTones(channelId, toneString);
    }

    public async Task<ErrorType> StopTones(int channelId)
    {
        _logger.LogInformation($"Stopping to play FXO tones on channelId:{channelId}");
        return await _vocal.FxoStopTones(channelId);
    }

    /// <summary>
    /// Maps the flags to a direction code: rx only gives 2, tx only gives 1, and both give 3. With
    /// neither flag set, the direction stays 0, and the filter is stopped in both directions
    /// instead of started.
    /// </summary>
    public async Task<ErrorType> EnableNotchFilter(int channelId, bool rx, bool tx, int stageCount, int frequency, int q)
    {
        _logger.LogInformation($"Enabling Notch filters on channelId:{channelId}, rx:{rx}, tx:{tx}");

        var direction = 0; // 1(Transmit), 2(Receive), 3(Both)
        if (rx && tx)
            direction = 3;
        else if (rx)
            direction = 2;
        else if (tx)
            direction = 1;

        if (direction != 0)
            return await _vocal.FxoStartNotchFilter(channelId, stageCount, frequency, q, direction);

        return await _vocal.FxoStopNotchFilter(channelId, 3);
    }

    public async Task<ErrorType> DisableNotchFilter(int channelId, bool rx, bool tx)
    {
        _logger.LogInformation($"Disabling Notch filters on channelId:{channelId}, rx:{rx}, tx:{tx}");

        // Starting at 3 means that a call with neither flag set stops the filter in both
        // directions.
        var direction = 3; // 1(Transmit), 2(Receive), 3(Both)
        if (rx && tx)
            direction = 3;
        else if (rx)
            direction = 2;
        else if (tx)
            direction = 1;

        return await _vocal.FxoStopNotchFilter(channelId, direction);
    }

    public async Task<ErrorType> SetAdditiveTone(int channelId, bool set)
    {
        _logger.LogInformation($"Setting additive tones on channelId:{channelId} set:{set}");

        return await _vocal.FxoSetAdditiveTone(channelId, set);
    }

    public async Task<ErrorType> StartToneDetector(int channelId, ToneDetectSetting[] toneDetectArray)
    {
        // The settings are serialized only for the log line; the array itself is passed to the
        // vocal layer unchanged.
        var toneDetectorSettings = JsonConvert.SerializeObject(toneDetectArray);
        _logger.LogInformation(
        $"Starting tone detector on channelId:{channelId} Tone detector settings:{toneDetectorSettings}");

        var packetLength = 853;
        return await _vocal.FxoStartToneDetector(channelId, packetLength, toneDetectArray);
    }

    public async Task<ErrorType> StopToneDetector(int channelId)
    {
        return await _vocal.FxoStopToneDetector(channelId);
    }

    public async Task<ErrorType> UpdateGainParameters(int channelId, int voiceTxGain, int voiceRxGain)
    {
        return await _vocal.UpdateVoiceGainParameters(channelId, voiceTxGain, voiceRxGain);
    }

    public async Task<ErrorType> SetRxDetectionMode(int channelId, RadioControlMode mode)
    {
        _logger.LogInformation(
        $"Set Rx Detection mode channelId:{channelId} radio mode:{mode}");

        // The disabled mode stops activity detection. Any other mode starts detection with that
        // mode and a null third argument.
        if (mode == RadioControlMode.RxDetectionDisabled)
            return await _vocal.StopRadioActivityDetection(channelId);

        return await _vocal.StartRadioActivityDetection(channelId, mode, null);
    }

    public Task<ErrorType> VoipDialAllChannels() => _vocal.VoipDialAllChannels();

    public Task<ErrorType> OnAllRadioControls() => _vocal.OnAllRadioControls();

    public Task<ErrorType> OffAllRadioControls() => _vocal.OffAllRadioControls();

    /// <summary>
    /// Enabling detaches every event handler, so events raised while all channels are hooked are
    /// not handled here. Disabling detaches and then re-registers them. Detaching first means a
    /// repeated call does not leave handlers attached twice, since each += adds another
    /// subscription.
    /// </summary>
    public Task<ErrorType> HookAll(bool enable)
    {
        if (enable)
        {
            UnregisterActions();
        }
        else
        {
            UnregisterActions();
            RegisterActions();
        }

        return _vocal.HookAll(enable);
    }

    /// <summary>
    /// Detaches every handler from both the vocal layer and the state service. RegisterActions is
    /// expected to attach them again when handling should resume.
    /// </summary>
    private void UnregisterActions()
    {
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
    }
}
