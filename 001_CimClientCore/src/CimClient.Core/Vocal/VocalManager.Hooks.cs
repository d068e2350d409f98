/*
 * Reacts to channel events for radio and phone resources: SIP registration success and failure,
 * caller ID, radio status, and the voice-activity path that turns radio audio into an incoming
 * call. A VAD event enters StartRadioIncomingDelayTimer, which starts a shared ATA sample
 * recording and then, after a delay timer or at once, runs RadioIncomingDelayTimerElapsed. That
 * step either joins the Rx channel to the SIP conference and fires RingInStarted, or stops the
 * recording and the timer. Per-channel timers are kept in maps keyed by EAM channel id, and the
 * active recording is stored on the CIM config under RecordingSemaphore.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Api.UploadFiles;
using CimClient.Core.State;
using CimClient.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using RadioChannel = CimClient.Core.Messaging.Messages.RadioChannel;
using Timer = System.Timers.Timer;

namespace CimClient.Core.Vocal;

public partial class VocalManager
{
    /// <summary>
    /// Starts or stops the one ATA sample recording shared by all resources. Because the method is
    /// async void, callers go on without waiting for it, and RecordingSemaphore keeps a start and a
    /// stop from overlapping. When upload is false, the stopped recording file is deleted rather
    /// than sent and backed up.
    /// </summary>
    private async void SetAtaRecording(CimResource cimResource, bool start, bool upload = true)
    {
        var cimConfig = _stateService.CimConfig;
        // Nothing is recorded unless the global config enables sampling and this resource is also
        // configured for it.
        if (cimConfig == null || cimConfig.IsAtaSampleRecordingEnabled == false) return;
        if (cimResource.IsAtaRecordConfigured == false) return;

        await RecordingSemaphore.WaitAsync();
        try
        {
            // The current recording comes from the config, so a stop can act on a recording that a
            // different resource started.
            var sampleAudioRecording = cimConfig.SampleAudioRecording;

            // Only one recording can run at a time, so a second start request is logged and
            // dropped.
            if (start && await _vocal.IsAtaRecording())
            {
                _logger.LogInformation($"{cimResource.GetChannelInfo()} ata is already recording (startedChannelNumber:{sampleAudioRecording?.RecordStartChannelNumber})");
                return;
            }

            // The recording stays running while any other recording-configured resource is still
            // OnCall, so it ends only when the last such call stops.
            if (!start && IsAnotherCimResourceOnCallWithAtaRecordConfigured(cimResource)) return;

            if (start)
            {
                try
                {
                    var ataSampleRecordingChannels = cimConfig.GetAtaSampleRecordingChannels();
                    // Picks the first configured recording channel that matches this resource's Tx
                    // or Rx EAM id, or -1 if none match. For example, with channels [3, 5], Tx 5
                    // and Rx 6, the result is 5.
                    var recordStartChannelNumber = ataSampleRecordingChannels.FirstOrDefault(asrc => asrc == cimResource.TxChannel.EamChannelId || asrc == cimResource.RxChannel.EamChannelId, -1);

                    sampleAudioRecording = new AtaRecordSample
                    {
                        Enable = cimConfig.IsAtaSampleRecordingEnabled,
                        RecordStartChannelNumber = recordStartChannelNumber,
                        ChannelList = cimConfig.AtaSampleRecordingChannelList,
                        Mode = cimConfig.AtaSampleRecordingMode,
                        Limit = cimConfig.AtaSampleRecordingMaxSampleCount,
                    };

                    var dateTime = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");
                    // The file name records the start channel, the channel count, the mode and a
                    // UTC timestamp with milliseconds, which keeps names from repeating between
                    // runs.
                    sampleAudioRecording.Filename = $"/root/{Environment.MachineName}_ata_recordStartChannel-{recordStartChannelNumber}_totalChannels-{ataSampleRecordingChannels.Count}_mode-{cimConfig.AtaSampleRecordingMode}_startTime-{dateTime}";

                    // Stale .pcm files are removed before recording. If the removal throws, the
                    // catch below logs it and no recording is started.
                    DeleteOldAtaRecordings();

                    // The sample is stored on the config only if the vocal layer accepts it.
                    // Otherwise the config keeps its previous value and a later stop finds nothing
                    // to stop.
                    if (await _vocal.SetAtaRecording(sampleAudioRecording))
                        cimConfig.SampleAudioRecording = sampleAudioRecording;
                }
                catch (Exception e)
                {
                    _logger.LogDebug($"{cimResource.GetChannelInfo()} failed to start recording: " + e.StackTrace);
                }

                return;
            }

            // A stop with no stored recording has nothing to do.
            if (sampleAudioRecording is null) return;

            try
            {
                // The recorder is stopped by sending the same sample back with Enable cleared. The
                // 250 ms pause comes before the file is uploaded or moved.
                sampleAudioRecording.Enable = false;
                await _vocal.SetAtaRecording(sampleAudioRecording);
                await Task.Delay(250);
                if (upload)
                {
                    await _mediator.Send(new UploadFileRequest(sampleAudioRecording.Filename, FileType.CimRecording));

                    Directory.CreateDirectory("/mnt/data/backups/recordings");
                    if (File.Exists(sampleAudioRecording.Filename))
                    {
                        var dateTime = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff");
                        var filename = Path.GetFileName(sampleAudioRecording.Filename);
                        // The backup name adds an end timestamp and a .pcm extension. After the
                        // move, the original path no longer exists, so the delete below is
                        // skipped.
                        File.Move(sampleAudioRecording.Filename, $"/mnt/data/backups/recordings/{filename}_endTime-{dateTime}.pcm");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogDebug($"{cimResource.GetChannelInfo()} failed to stop recording: " + e.StackTrace);
            }

            // Reached after a failed stop, or when upload is false. Any file still at the
            // recording path is removed, and the config is cleared so the next start can proceed.
            if (File.Exists(sampleAudioRecording.Filename))
                File.Delete(sampleAudioRecording.Filename);

            cimConfig.SampleAudioRecording = null;
        }
        finally
        {
            RecordingSemaphore.Release();
        }
    }

    /// <summary>
    /// Scans every resource except the one being stopped. It returns true at the first resource
    /// that is both recording-configured and OnCall, and logs which one it was.
    /// </summary>
    private bool IsAnotherCimResourceOnCallWithAtaRecordConfigured(CimResource stopAtaRecordCimResource)
    {
        foreach (var cimResource in _stateService.CimResources)
        {
            if (cimResource.Id != stopAtaRecordCimResource.Id
                && cimResource is { IsAtaRecordConfigured: true, CurrentCimResourceState: CimResourceState.OnCall })
            {
                _logger.LogInformation(stopAtaRecordCimResource.GetChannelInfo() + " another cim resource with ata record configured is OnCall:" + cimResource.GetChannelInfo());
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Deletes every .pcm file directly inside /root and /tmp. Subdirectories are not searched,
    /// because GetFiles with a pattern checks only the top directory.
    /// </summary>
    private void DeleteOldAtaRecordings()
    {
        var ataFiles = Directory.GetFiles("/root", "*.pcm");
        foreach (var file in ataFiles)
        {
            File.Delete(file);
        }

        var sipFiles = Directory.GetFiles("/tmp", "*.pcm");
        foreach (var file in sipFiles)
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Only logs the new radio status. No state is changed.
    /// </summary>
    private void OnRadioStateChanged(int channelId, RadioStatus status)
    {
        _logger.LogInformation($"[c-{channelId}] radio status changed (status:{status})");
    }

    /// <summary>
    /// Entry point for voice activity on a radio channel. The guards below let it act only once per
    /// idle period, and only for resources triggered by VAD.
    /// </summary>
    private async Task StartRadioIncomingDelayTimer(CimResource cimResource, int channelId)
    {
        // DTMF-only or other triggers do not react to voice activity.
        switch (cimResource.IncomingCallTrigger)
        {
            case IncomingCallTrigger.Vad:
            case IncomingCallTrigger.VadOrDtmf:
                break;

            default:
                _logger.LogDebug($"{cimResource.GetChannelInfo()} configured for (incomingCallTrigger:{cimResource.IncomingCallTrigger}) ignoring VAD");
                return;
        }

        // A resource that is already ringing or on a call must not start another incoming
        // sequence.
        if (cimResource.CurrentCimResourceState != CimResourceState.Idle)
        {
            _logger.LogDebug($"{cimResource.GetChannelInfo()} IncomingCallDelayTimeout needs to be `Idle` current state `{cimResource.CurrentCimResourceState}`");
            return;
        }

        // The flag is set below and reset by StopRadioIncomingDelayTimer and
        // SendRadioRingInStarted, so repeated VAD events during the delay are ignored.
        if (cimResource.RadioIncomingDelayTimerStarted)
        {
            _logger.LogDebug($"{cimResource.GetChannelInfo()} IncomingCallDelayTimer is already started");
            return;
        }

        // Recording starts at the first sign of activity, before the delay decides whether a call
        // follows. It runs without being awaited.
        SetAtaRecording(cimResource, true);

        if (cimResource.IncomingCallDelayInMs != 0) // start delay timer only if the incoming timeout is configured
        {
            cimResource.RadioIncomingDelayTimerStarted = true;

            var channel = GetChannel(cimResource, channelId);
            // The delay is never shorter than the channel's VAD hangover. For example, a 300 ms
            // delay with a 500 ms hangover waits 500 ms, while an 800 ms delay waits 800 ms.
            var delayInMs = cimResource.IncomingCallDelayInMs < channel.VoiceActivityDetectionHangoverDurationInMs
                ? channel.VoiceActivityDetectionHangoverDurationInMs
                : cimResource.IncomingCallDelayInMs;

            var radioIncomingDelayTimer = new Timer(delayInMs);
            // The timer is stored by the channel id that raised the event. Any earlier entry for
            // that id is replaced.
            _radioIncomingDelayTimers[channelId] = radioIncomingDelayTimer;

            // The timer fires once. A new timer is created for each idle-to-activity transition.
            radioIncomingDelayTimer.AutoReset = false;
            radioIncomingDelayTimer.Elapsed += async (_, _) =>
            {
                _logger.LogDebug($"{cimResource.GetChannelInfo()} IncomingCallDelayTimerElapsed() called (speechStatus:{cimResource.SpeechStatus})");
                await RadioIncomingDelayTimerElapsed(cimResource, channelId);
            };

            _logger.LogInformation($"{cimResource.GetChannelInfo()} IncomingCallDelayTimer started (channelId:{channelId})");
            try
            {
                radioIncomingDelayTimer.Start();
            }
            catch (ObjectDisposedException e)
            {
                _logger.LogInformation($"{cimResource.GetChannelInfo()} IncomingCallDelayTimer already disposed (channelId:{channelId})");
                _logger.LogDebug(e.StackTrace);
            }
        }

        _logger.LogInformation($"{cimResource.GetChannelInfo()} answer incoming");

        // With no delay configured, no timer or started flag is used, and the elapsed logic runs
        // at once on the caller's path.
        if (cimResource.IncomingCallDelayInMs == 0)
            await RadioIncomingDelayTimerElapsed(cimResource, channelId);
    }

    /// <summary>
    /// When conferencing forever is on, the Rx channel already joined the conference at
    /// registration, so nothing is answered here.
    /// </summary>
    private async Task JoinRadioRxToSipConference(CimResource cimResource)
    {
        if (_isRadioSipConferencingForever == false)
        {
            // Answers into the resource's conference channel. The Rx channel's voice delays and
            // the notch filter are then applied to the new call.
            var status = await _vocal.AnswerIncomingCall(cimResource.RxChannel.EamChannelId, cimResource.ConferenceChannel);
            await _vocal.SetVoiceDelay(cimResource.RxChannel.EamChannelId, cimResource.RxChannel.VoiceTxDelayInMs, cimResource.GetRxChannelRxDelay());

            await StartNotchFilter(cimResource);

            _logger.LogInformation($"{cimResource.GetChannelInfo()} incoming answered (status:{status})");
        }
    }

    private Channel GetChannel(CimResource cimResource, int channelId)
    {
        // Any id that does not match the Tx channel gets the Rx channel, including ids that belong
        // to neither. For a 2-wire radio both are the same channel.
        return cimResource.TxChannel.EamChannelId == channelId ? cimResource.TxChannel : cimResource.RxChannel;
    }

    private async Task RadioIncomingDelayTimerElapsed(CimResource cimResource, int channelId)
    {
        // The VAD reading is only logged. The decision uses the resource's SpeechStatus.
        var isVadActive = await _vocal.IsVadActive(cimResource.RxChannel.EamChannelId);
        _logger.LogInformation($"{cimResource.GetChannelInfo()} IncomingCallDelayTimer elapsed (SpeechStatus:{cimResource.SpeechStatus}, IsVadActive:{isVadActive})");

        switch (cimResource.SpeechStatus)
        {
            // When speech status is Off at expiry, the call proceeds: the Rx channel joins the
            // conference, RingInStarted is fired, and radio control restarts in VAD mode.
            case SpeechStatus.Off:
                await JoinRadioRxToSipConference(cimResource);
                await SendRadioRingInStarted(cimResource);
                await RestartRadioControl(cimResource, RadioControlMode.Vad, false);
                break;

            default:
                // Any other speech status cancels the incoming sequence. The recording is stopped
                // without upload and the delay timer is disposed.
                SetAtaRecording(cimResource, false, false);
                StopRadioIncomingDelayTimer(channelId, cimResource);
                break;
        }
    }

    private async Task SendRadioRingInStarted(CimResource cimResource)
    {
        // Clears the delay-timer slot for the Rx channel and resets the started flag, so a later
        // VAD event can start a new sequence.
        _radioIncomingDelayTimers[cimResource.RxChannel.EamChannelId] = null;
        cimResource.RadioIncomingDelayTimerStarted = false;

        await _stateService.Fire(new TriggerCommand(Trigger.RingInStarted), cimResource);
    }

    private void StartRadioAutoHangupTimer(CimResource cimResource)
    {
        // The timer starts only when PTT is released, speech status is not Off, and the resource
        // is OnCall. Any other combination is logged and skipped.
        if (!(cimResource.IsPttPressed() == false && cimResource.SpeechStatus != SpeechStatus.Off) || cimResource.CurrentCimResourceState != CimResourceState.OnCall)
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} not starting AutoHangUpTimeoutTimer (SpeechState:{cimResource.SpeechStatus}, PttPressed:{cimResource.IsPttPressed()}, CallState:{cimResource.CurrentCimResourceState})");
            return;
        }

        var timer = _radioAutoHangupTimers[cimResource.RxChannel.EamChannelId];
        // An existing timer for the Rx channel is kept as is. A zero timeout means no auto hang-up
        // timer is used.
        if (timer != null) return;

        if (cimResource.AutoHangUpTimeoutInMs == 0) return;

        var channel = GetChannel(cimResource, cimResource.RxChannel.EamChannelId);
        // As with the incoming delay, the timeout is raised to at least the VAD hangover of the
        // channel found for the Rx id.
        var milliseconds = cimResource.AutoHangUpTimeoutInMs < channel.VoiceActivityDetectionHangoverDurationInMs
            ? channel.VoiceActivityDetectionHangoverDurationInMs
            : cimResource.AutoHangUpTimeoutInMs;

        timer = new Timer(milliseconds);
        _radioAutoHangupTimers[cimResource.RxChannel.EamChannelId] = timer;
        timer.AutoReset = false;
        timer.Elapsed += (_, _) =>
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} AutoHangUpTimer elapsed (SpeechState:{cimResource.SpeechStatus}, PttPressed:{cimResource.IsPttPressed()}, CallState:{cimResource.CurrentCimResourceState})");
        };

        _logger.LogInformation($"{cimResource.GetChannelInfo()} AutoHangUpTimer started");

        try
        {
            timer.Start();
        }
        catch (ObjectDisposedException e)
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} AutoHangUpTimer already disposed");
            _logger.LogDebug(e.StackTrace);
        }

    }

    /// <summary>
    /// Safe to call when no timer exists. The slot is set to null either way, and the log line
    /// appears only when there was a timer.
    /// </summary>
    private void StopRadioIncomingCallTimer(int channelId)
    {
        var timer = _radioIncomingCallTimers[channelId];
        if (timer != null) _logger.LogInformation($"[c-{channelId}] stopping IncomingCallTimer");
        timer?.Stop();
        timer?.Dispose();
        _radioIncomingCallTimers[channelId] = null;
    }

    private void StopRadioIncomingDelayTimer(int channelId, CimResource cimResource)
    {
        var timer = _radioIncomingDelayTimers[channelId];
        // Returns without touching the started flag when no timer is stored for this channel.
        if (timer == null) return;

        _logger.LogInformation($"{cimResource.GetChannelInfo()} stopping IncomingCallDelayTimer");
        timer.Stop();
        timer.Dispose();
        _radioIncomingDelayTimers[channelId] = null;
        // Resetting the flag lets StartRadioIncomingDelayTimer begin a new sequence.
        cimResource.RadioIncomingDelayTimerStarted = false;
    }

    /// <summary>
    /// Runs on each successful SIP registration of a channel. The LED is set before any resource
    /// lookup, so unknown channels still show success.
    /// </summary>
    private async void OnRegistered(int channelId)
    {
        await _vocal.SetLedColor((LedColor)SipRegistrationStatus.Success, channelId, true);

        var cimResource = GetCimResource(channelId);
        _logger.LogInformation($"{cimResource?.GetChannelInfo() ?? $"[c-{channelId}]"} sip registered");

        // A phone fires Registered only on its first success. Later registrations just refresh the
        // LED.
        if (cimResource is { Type: ResourceType.Phone } && cimResource.SipRegistered == false)
        {
            await _stateService.Fire(new TriggerCommand(Trigger.Registered), cimResource);
            cimResource.SipRegistered = true;

        }

        // Only radios that are not yet registered go on to the off-hook setup below.
        if (cimResource is not { Type: ResourceType.Radio } || cimResource.SipRegistered) return;

        // A 4-wire radio has separate Tx and Rx channels. Only the Rx channel's registration
        // drives setup, so the Tx channel's event returns here.
        if (cimResource.TxChannel.EamChannelId != cimResource.RxChannel.EamChannelId // 4-wire radio
            && cimResource.TxChannel.EamChannelId == channelId
            )
        {
            return;
        }

        // The radio is tuned to its channel with reason CimStartup. The flag is then set before
        // the later awaits, so a second registration event during setup returns at the check
        // above.
        await ChangeRadioChannel(cimResource, null, RadioChannel.Reason.CimStartup);
        cimResource.SipRegistered = true;
        _logger.LogInformation($"{cimResource.GetChannelInfo()} registered successfully taking resource OffHook");
        // In a 4-wire radio the Tx and Rx streams are muted without forcing Tx mute.
        await MuteStreamForFourWireRadio(cimResource, true, false);

        var status = ErrorType.NoError;
        // Forever mode dials the conference now. Otherwise the channel only goes off hook with
        // delays and the notch filter, and waits to answer incoming calls later.
        if (_isRadioSipConferencingForever)
        {
            status = await JoinRadioConference(cimResource);
        }
        else
        {
            status = await _vocal.TakeResourceOffHook(channelId);
            await _vocal.SetVoiceDelay(channelId, cimResource.RxChannel.VoiceTxDelayInMs, cimResource.GetRxChannelRxDelay());
            await StartNotchFilter(cimResource);
        }

        // A failed setup clears the flag, so the next registration event retries the whole
        // sequence. Registered is fired only on success.
        if (status != ErrorType.NoError) cimResource.SipRegistered = false;
        if (cimResource.SipRegistered) await _stateService.Fire(new TriggerCommand(Trigger.Registered), cimResource);
        _logger.LogInformation($"{cimResource.GetChannelInfo()} OffHook (status:{status})");
    }

    /// <summary>
    /// Tunes a radio by playing a tone sequence on its transmit line. Non-radio resources and empty
    /// sequences return without touching the channel or sending a message.
    /// </summary>
    private async Task ChangeRadioChannel(CimResource cimResource, int? radioChannelId = null, RadioChannel.Reason channelChangeReason = RadioChannel.Reason.Undefined)
    {
        if (cimResource.Type != ResourceType.Radio) return;

        _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel setting selected channel (eamId: {cimResource.TxChannel.EamChannelId})");
        cimResource.SetSelectedRadioChannel(radioChannelId);
        _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel (defaultRCId:{cimResource.DefaultRadioChannel?.Id},selectedRCId: {cimResource.SelectedRadioChannel?.Id})");
        _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel getting tone sequence");

        var radioChannelInfo = cimResource.GenerateChangeRadioChannelToneSequence();
        if (string.IsNullOrEmpty(radioChannelInfo.RadioChannelSequence)) return;

        var eamChannelId = cimResource.RxChannel.EamChannelId;
        // Tones go to the Tx channel of a 4-wire radio, or to the single shared channel of a
        // 2-wire radio.
        if (cimResource.TxChannel.EamChannelId != cimResource.RxChannel.EamChannelId)
        {
            eamChannelId = cimResource.TxChannel.EamChannelId;
        }

        _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel changing");
        var eamChannelStatus = await _vocal.ChannelStatus(eamChannelId);
        // A line that is on hook (GpioHc false) is briefly taken off hook to play tones, and hung
        // up again at the end.
        var isEamChannelOnHook = eamChannelStatus.GpioHc == false;
        if (eamChannelStatus.GpioHc == false)
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel tx is OnHook taking it OffHook");
            await _vocal.TakeResourceOffHook(eamChannelId);
            await Task.Delay(50);
            _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel tx OffHooked");
        }

        // Activity detection and existing tones are stopped first, so the tuning tones are not
        // heard as radio activity or mixed with other tones.
        await _vocal.StopRadioActivityDetection(cimResource.RxChannel.EamChannelId);
        await _vocal.FxoStopTones(eamChannelId);
        await Task.Delay(50);
        _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel playing tone ({radioChannelInfo.RadioChannelSequence})");
        // Additive tone is turned off while the sequence plays and back on afterwards. A positive
        // AdditiveRadioChannelToneDelay, for example 300, holds that state for 320 ms.
        await _vocal.FxoSetAdditiveTone(eamChannelId, false);
        await _vocal.FxoGenerateTones(eamChannelId, radioChannelInfo.RadioChannelSequence);

        if (radioChannelInfo.AdditiveRadioChannelToneDelay > 0)
            await Task.Delay(radioChannelInfo.AdditiveRadioChannelToneDelay + 20);

        await _vocal.FxoSetAdditiveTone(eamChannelId, true);

        // Reports the change with id 0 when no radio channel is selected.
        await _client.Messaging.RadioChannelChanged(new RadioChannel.RadioChannelChanged
        {
            CimId = cimResource.CimId,
            CimResourceId = cimResource.Id,
            RadioChannelId = cimResource.SelectedRadioChannelId ?? 0,
            RadioChannelName = cimResource.SelectedRadioChannel?.Name,
            Reason = channelChangeReason
        });

        // If PTT is held, the guard tones stopped above are generated again.
        if (cimResource.IsPttPressed())
        {
            await GenerateRadioGuardTones(cimResource);
        }

        if (isEamChannelOnHook)
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel tx was OnHook hanging up");
            await _vocal.FxoHangUp(eamChannelId);
            _logger.LogInformation($"{cimResource.GetChannelInfo()} RadioChannel tx OnHooked");
        }

        await RestartRadioControl(cimResource, RadioControlMode.Vad, false);
    }

    /// <summary>
    /// In forever mode, dials the conference from the Rx channel and applies delays and the notch
    /// filter. It returns the dial status, and returns NoError without doing anything when the mode
    /// is off.
    /// </summary>
    private async Task<ErrorType> JoinRadioConference(CimResource cimResource)
    {
        if (_isRadioSipConferencingForever == false) return ErrorType.NoError;

        _logger.LogInformation($"{cimResource.GetChannelInfo()} configured to connect to sip conference forever");
        var status = await _vocal.DialSipAddress(cimResource.RxChannel.EamChannelId, cimResource.ConferenceChannel);
        _logger.LogInformation($"{cimResource.GetChannelInfo()} join conference status (conference#:{cimResource.ConferenceChannel}, status:{status})");
        await _vocal.SetVoiceDelay(cimResource.RxChannel.EamChannelId, cimResource.RxChannel.VoiceTxDelayInMs, cimResource.GetRxChannelRxDelay());
        await StartNotchFilter(cimResource);

        // On a 2-wire radio the shared channel is both Rx and Tx, so the Tx side is marked OnCall
        // too.
        if (cimResource.RxChannel.EamChannelId == cimResource.TxChannel.EamChannelId) cimResource.TxChannel.OnCall = true;
        return status;
    }

    /// <summary>
    /// Affects only radio resources. A null or non-radio resource is ignored.
    /// </summary>
    private async Task MuteStreamForFourWireRadio(CimResource? cimResource, bool unmute2WResource = true, bool forceMuteTx = false)
    {
        if (cimResource != null && cimResource.Type == ResourceType.Radio && cimResource.TxChannel.EamChannelId != cimResource.RxChannel.EamChannelId)
        {
            // The Tx channel is muted unless IsSharedTxUsedByRx reports that it is shared with a
            // receiving channel; forceMuteTx mutes it in either case. The Rx channel is always
            // muted.
            if (forceMuteTx || IsSharedTxUsedByRx(cimResource) == false)
            {
                await _vocal.MuteChannel(
                    cimResource.TxChannel.EamChannelId,
                    ChannelMuteStatus.Tx); // mute receive - mute ear side
                _logger.LogInformation($"{cimResource.GetChannelInfo()} MuteReceive");
            }

            await _vocal.MuteChannel(
                cimResource.RxChannel.EamChannelId,
                ChannelMuteStatus.Rx); // mute transmit - mute mouth side
            _logger.LogInformation($"{cimResource.GetChannelInfo()} MuteTransmit");
        }

        // A 2-wire radio is fully unmuted only when the caller asks for it.
        if (unmute2WResource && cimResource != null && cimResource.Type == ResourceType.Radio && cimResource.TxChannel.EamChannelId == cimResource.RxChannel.EamChannelId)
        {
            await _vocal.MuteChannel(
                cimResource.TxChannel.EamChannelId,
                ChannelMuteStatus.Disabled);
            _logger.LogInformation($"{cimResource.GetChannelInfo()} Unmute");
        }
    }

    /// <summary>
    /// Runs on each failed SIP registration. The LED shows failure every time, but Unregistered is
    /// fired only when the resource was registered, so repeated errors fire it once and the next
    /// success runs full setup again.
    /// </summary>
    private async void OnErrorRegistering(int channelId, int errorCode)
    {
        await _vocal.SetLedColor((LedColor)SipRegistrationStatus.Failure, channelId, true);

        var cimResource = GetCimResource(channelId);
        _logger.LogError($"{cimResource?.GetChannelInfo() ?? $"[c-{channelId}]"} error registering errorCode:{errorCode})");

        if (cimResource is not { SipRegistered: true }) return;

        await _stateService.Fire(new TriggerCommand(Trigger.Unregistered), cimResource);
        cimResource.SipRegistered = false;
    }

    /// <summary>
    /// Only logs the caller ID fields. No call state is changed.
    /// </summary>
    private void OnCallerIdReceived(int channelId, ChannelCallerId channelCallerId)
    {
        _logger.LogInformation($"[c-{channelId}] received callerId (Time:{channelCallerId.Time}, Username:{channelCallerId.Username}, DisplayName:{channelCallerId.DisplayName})");
    }
}
