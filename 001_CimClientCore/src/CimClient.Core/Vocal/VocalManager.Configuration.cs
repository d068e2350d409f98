/*
 * Builds the voice SDK's start-up settings from the current CIM configuration and turns the SDK's
 * per-channel events into state-machine triggers on the matching CIM resource. ConfigureVocalSdk
 * fills one SIP entry per used channel through AddResourceChannel, attaches the event handlers,
 * initializes the SDK and reports readiness on the LCD. The handlers find the resource by channel
 * id through GetCimResource and drive it through _stateService, which holds the shared
 * configuration and resource list. Incoming-call handling also switches ATA sample recording and
 * refreshes the call progress tone.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.State;
using CimClient.Infrastructure;
using CimClient.Infrastructure.Dtos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using Channel = CimClient.Core.Api.Configs.Cim.Channel;

namespace CimClient.Core.Vocal
{
    public partial class VocalManager : IVocalManager
    {
        /// <summary>
        /// Returns false when there is no configuration or when SDK initialization fails, and true
        /// once the SDK is up and the notch filter has been started. Event handlers are attached
        /// before Initialize is awaited, so they are in place by the time the SDK starts.
        /// </summary>
        private async Task<bool> ConfigureVocalSdk()
        {
            var cimConfig = _stateService.CimConfig;
            // Without a configuration nothing is reset: the timers, the handlers and
            // VocalInitialized keep their previous values.
            if (cimConfig == null) return false;

            // unregister from the gateway if we were previously running
            _stateService.CimConfig?.Resources.ForEach(resource => _stateService.Fire(new TriggerCommand(Trigger.Unregistered), resource).Wait());

            // initialize timer dictionaries
            _guardToneTimers.Clear();
            // Dictionary.Add throws on a duplicate key, so each dictionary must be emptied before
            // the keys are added again.
            _radioIncomingCallTimers.Clear();
            _radioIncomingDelayTimers.Clear();
            _radioAutoHangupTimers.Clear();
            // Creates the keys 0 to 15 with null values in each of the four timer dictionaries, so
            // later lookups by these keys find an entry.
            for (var counter = 0; counter < 16; counter++)
            {
                _guardToneTimers.Add(counter, null);
                _radioIncomingCallTimers.Add(counter, null);
                _radioIncomingDelayTimers.Add(counter, null);
                _radioAutoHangupTimers.Add(counter, null);
            }

            // A missing or unparsable setting falls back to false; for example "True" gives true,
            // while "yes" or null gives false.
            if (!bool.TryParse(_configuration["Vocal:CodecLineInUseInhibit"], out var codecLineInUseInhibit))
                codecLineInUseInhibit = false;

            // ATA sample recording always starts disabled here; the incoming-call handler below
            // switches it per resource through SetAtaRecording.
            var initInfo = new InitInfo
            {
                LocalSipPort = cimConfig.LocalSipPort,
                RemoteSipPort = cimConfig.RemoteSipPort,
                SystemThreadPriorityLow = cimConfig.SystemThreadPriorityLow,
                SystemThreadPriorityHigh = cimConfig.SystemThreadPriorityHigh,
                IpbxToneGain = cimConfig.IpbxToneGain,
                IpbxToneMax = cimConfig.IpbxToneMax,
                DtmfRxGain = cimConfig.DtmfRxGain,
                RtpEncodeGain = cimConfig.RtpEncodeGain,
                RtpDecodeGain = cimConfig.RtpDecodeGain,
                DtmfSpaceDuration = cimConfig.DtmfSpaceDurationInMs,
                DtmfPauseDurationInMs = cimConfig.DtmfPauseDurationInMs,
                CodecRingSilencePeriod = cimConfig.CodecRingSilencePeriodInMs,
                CodecLineInUseInhibit = codecLineInUseInhibit,
                IsVocalLogEnabled = cimConfig.IsVocalLogEnabled,
                VocalLogAtaLevel = cimConfig.VocalLogAtaLevel,
                VocalLogSipLevel = cimConfig.VocalLogSipLevel,
                VocalLogRtpLevel = cimConfig.VocalLogRtpLevel,
                VocalLogMgcLevel = cimConfig.VocalLogMgcLevel,
                VocalLogNetLevel = cimConfig.VocalLogNetLevel,
                VocalLogOmcLevel = cimConfig.VocalLogOmcLevel,
                VocalLogPmpLevel = cimConfig.VocalLogPmpLevel,
                IsCodecDisconnectSilenceEnabled = cimConfig.IsCodecDisconnectSilenceEnabled,
                CodecDisconnectSilenceDurationInMs = cimConfig.CodecDisconnectSilenceDurationInMs,
                CodecDisconnectSilenceThresholdInDb = cimConfig.CodecDisconnectSilenceThresholdInDb,
                IsCodecDisconnectTone1Enabled = cimConfig.IsCodecDisconnectTone1Enabled,
                CodecDisconnectTone1 = cimConfig.GetCodecDisconnectTone1(),
                CodecDisconnectTone1DurationInMs = cimConfig.CodecDisconnectTone1DurationInMs,
                CodecDisconnectTone1BandwidthInHz = cimConfig.CodecDisconnectTone1BandwidthInHz,
                IsCodecDisconnectTone2Enabled = cimConfig.IsCodecDisconnectTone2Enabled,
                CodecDisconnectTone2 = cimConfig.GetCodecDisconnectTone2(),
                CodecDisconnectTone2DurationInMs = cimConfig.CodecDisconnectTone2DurationInMs,
                CodecDisconnectTone2BandwidthInHz = cimConfig.CodecDisconnectTone2BandwidthInHz,
                IsCodecDisconnectTone3Enabled = cimConfig.IsCodecDisconnectTone3Enabled,
                CodecDisconnectTone3 = cimConfig.GetCodecDisconnectTone3(),
                CodecDisconnectTone3DurationInMs = cimConfig.CodecDisconnectTone3DurationInMs,
                CodecDisconnectTone3BandwidthInHz = cimConfig.CodecDisconnectTone3BandwidthInHz,
                LineFlashDurationInMs = cimConfig.LineFlashDurationInMs,
                AlsaInfo = new AlsaInfo
                {
                    BufferDepthInMilliseconds = cimConfig.AlsaBufferDepthInMs,
                    BufferCushionInMilliseconds = cimConfig.AlsaBufferCushionInMs
                },
                AtaRecordSample = new AtaRecordSample
                {
                    Enable = false,
                    ChannelList = cimConfig.AtaSampleRecordingChannelList,
                    Mode = cimConfig.AtaSampleRecordingMode,
                    Limit = cimConfig.AtaSampleRecordingMaxSampleCount
                },
                VoipAgcSampleRecording = new AudioRecording
                {
                    Channel = cimConfig.VoipAgcSampleRecordingChannel,
                    Enable = cimConfig.IsVoipAgcSampleRecordingEnabled
                },
                VoipLecSampleRecording = new AudioRecording
                {
                    Channel = cimConfig.VoipLecSampleRecordingChannel,
                    Enable = cimConfig.IsVoipLecSampleRecordingEnabled
                }
            };

            // The channel list is logged so the recording channels in effect can be checked at
            // start-up.
            var ataSampleRecordingChannels = cimConfig.GetAtaSampleRecordingChannels();
            _logger.LogInformation($"Ata sample recording channels: {string.Join(",", ataSampleRecordingChannels)}");

            // A resource is marked for ATA recording when either of its EAM channel ids is in the
            // list; for example, with list {3}, tx 3 and rx 4 gives true.
            cimConfig.Resources.ForEach(resource =>
            {
                // ChannelIds
                resource.IsAtaRecordConfigured = ataSampleRecordingChannels.Any(asrc => asrc == resource.TxChannel.EamChannelId || asrc == resource.RxChannel.EamChannelId);
                // When tx and rx use the same EAM channel id, only the rx call below registers it,
                // so one SIP entry serves both directions.
                if (resource.TxChannel.EamChannelId != resource.RxChannel.EamChannelId)
                {
                    // A tx channel that is not shared is registered for this resource alone.
                    if (!IsSharedTxChannel(resource))
                    {
                        AddResourceChannel(resource, resource.TxChannel, cimConfig, initInfo);
                    }
                    else
                    {
                        // find the shared tx channel and see if it is already configured as the tx channel of another resource
                        if (initInfo.SipServerInfos.All(ssi => ssi.ChannelId != resource.TxChannel.EamChannelId))
                        {
                            // Only the first resource in list order that uses a shared tx channel
                            // registers it; for example, if A and B both transmit on channel 5, A
                            // adds channel 5 and B finds it among the entries already added and
                            // skips it.
                            AddResourceChannel(resource, resource.TxChannel, cimConfig, initInfo);
                        }
                    }
                }

                // The rx channel is always passed on; AddResourceChannel itself drops channels
                // with EAM id -1.
                AddResourceChannel(resource, resource.RxChannel, cimConfig, initInfo);
            });

            // Removing a handler that is not attached does nothing in C#, so detaching first
            // leaves each handler attached exactly once however often configuration runs.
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

            _vocal.OnDisconnectCallStateChanged += OnDisconnectCallStateChanged;
            _vocal.OnOutgoingCallStateChanged += OnOutgoingCallStateChanged;
            _vocal.OnIncomingCallStateChanged += OnIncomingCallStateChanged;
            _vocal.OnRadioStateChanged += OnRadioStateChanged;
            _vocal.OnSpeechStateChanged += OnSpeechStateChanged;
            _vocal.OnSipChannelRegistered += OnRegistered;
            _vocal.OnSipChannelErrorRegistering += OnErrorRegistering;
            _vocal.OnCallProgressToneDetectionStatus += OnCallProgressToneDetectionStatus;
            _vocal.OnCallerIdReceived += OnCallerIdReceived;
            _vocal.OnDtmfDetected += OnDtmfDetected;

            // On failure VocalInitialized is cleared and the LCD update and the notch filter are
            // skipped.
            var initResult = await _vocal.Initialize(initInfo);
            if (initResult != ResultCode.SUCCESS)
            {
                VocalInitialized = false;
                _logger.LogError("Failed to initialize Vocal SDK");
                return false;
            }

            // Row 3 is left unset; rows 1 and 2 show the host name and IP address.
            await _vocal.WriteToLcd(new LcdInfo
            {
                Row1 = Dns.GetHostName(),
                Row2 = Shared.Utils.GetIpAddress(),
                Row4 = "Ready"
            });
            VocalInitialized = true;
            _logger.LogInformation("Vocal SDK initialized successfully");

            // start the notch filter on all resources if configured
            await StartNotchFilter(cimConfig.Resources);
            return true;
        }

        /// <summary>
        /// Builds the SIP registration entry for one channel of a resource, stores it on the
        /// resource and appends it to the list sent to the SDK. The log line comes before the -1
        /// check, so channels with EAM id -1 are still logged but are not registered.
        /// </summary>
        private void AddResourceChannel(CimResource resource, Channel channel, CimConfig cimConfig, InitInfo initInfo)
        {
            _logger.LogInformation(resource.GetChannelInfo() + $" configuring (user:{channel.SipAddress})");
            if (channel.EamChannelId == -1) return;
            // Radio resources register as intercom devices; every other resource type registers as
            // a digital phone.
            var deviceType = resource.Type == ResourceType.Radio ? DeviceType.SIP_INTERCOM : DeviceType.SIP_DIGITAL_PHONE;

            var channelMuteStatus = ChannelMuteStatus.UNMUTED;
            // Compares the resource's tx and rx Ids with this channel's Id. Equal Ids give
            // UNMUTED; otherwise the tx channel gets RX_MUTED and the rx channel gets TX_MUTED, so
            // each leg carries one direction. A channel that matches neither stays UNMUTED.
            if (resource.TxChannelId == resource.RxChannelId)
                channelMuteStatus = ChannelMuteStatus.UNMUTED;
            else if (resource.TxChannelId == channel.Id)
                channelMuteStatus = ChannelMuteStatus.RX_MUTED;
            else if (resource.RxChannelId == channel.Id)
                channelMuteStatus = ChannelMuteStatus.TX_MUTED;

            // Called before any of the channel's gain properties are copied into the SIP entry
            // below.
            channel.CalculateGains(resource.Type, cimConfig.IpbxToneGain);
            // Every channel uses the shared SIP password and server URL. The display name reads as
            // CimName (Name) channel name; for example "Cim1 (Radio2) Rx".
            var sipResourceInfo = new SipResourceInfo
            {
                ChannelId = channel.EamChannelId,
                ResourceName = resource.Name,
                ResourceId = resource.Id,
                DisplayName = $"{resource.CimName} ({resource.Name}) {channel.Name}",
                Username = channel.SipAddress,
                Password = cimConfig.SipPassword,
                AuthenticationName = channel.SipAddress,
                SipServer = cimConfig.SipServerUrl,
                Domain = cimConfig.SipServerUrl,
                ProxyDomain = cimConfig.SipServerUrl,
                RegisterDomain = cimConfig.SipServerUrl,
                ChannelMuteStatus = channelMuteStatus,
                DeviceType = deviceType,
                SipServerReRegistrationIntervalInSeconds = channel.SipServerReRegistrationIntervalInSeconds,
                UseServerIpbxGains = channel.UseServerIpbxGains,
                IpbxVoiceTxGain = channel.IpbxVoiceTxGain,
                IpbxVoiceRxGain = channel.IpbxVoiceRxGain,
                RxLevel = channel.RxLevel,
                RxLevelDbOffset = channel.RxLevelDbOffset,
                TxLevel = channel.TxLevel,
                TxLevelDbOffset = channel.TxLevelDbOffset,
                IsVoipEchoCancellerEnabled = channel.IsVoipEchoCancellerEnabled,
                VoipEchoCancellerMode = channel.VoipEchoCancellerMode,
                VoipEchoCancellerTailLength = channel.VoipEchoCancellerTailLengthInMs,
                VoipEchoCancellerDelay = channel.VoipEchoCancellerDelayInMs,
                VoipEchoCancellerLevelAdjust = channel.VoipEchoCancellerLevelAdjust,
                IsVoipAgcEnabled = channel.IsVoipAgcEnabled,
                VoipAgcCenterShiftLevel = channel.VoipAgcCenterShiftLevel,
                VoipAgcExponentMaxValue = channel.VoipAgcExponentMaxValue,
                VoipAgcSilenceThresholdValue = channel.VoipAgcSilenceThresholdValue,
                VoipAgcSilenceHangoverValue = channel.VoipAgcSilenceHangoverValue,
                UseServerHardwareCodecAndAnalogGains = channel.UseServerHardwareCodecAndAnalogGains,
                CodecPortRxMode = channel.GetVocalPortMode(channel.CodecPortRxMode),
                CodecPortRxGain = channel.CodecPortRxGain,
                CodecPortRxGainSig = channel.CodecPortRxGainSig,
                CodecPortRxGainMon = channel.CodecPortRxGainMonitor,
                CodecPortTxGain = channel.CodecPortTxGain,
                AnalogPortRxMode = channel.GetVocalPortMode(channel.AnalogPortRxMode),
                AnalogPortRxGain = channel.AnalogPortRxGain,
                AnalogPortRxGainSig = channel.AnalogPortRxGainSig,
                AnalogPortRxGainMon = channel.AnalogPortRxGainMonitor,
                AnalogPortTxMode = channel.GetVocalPortMode(channel.AnalogPortTxMode),
                AnalogPortTxGain = channel.AnalogPortTxGain,
                AnalogPortTxGainCid = channel.AnalogPortTxGainCid,
                ConferenceAddress = resource.ConferenceChannel
            };

            // Only the rx channel of a radio is marked always off hook; the radio's tx channel
            // keeps the default.
            if (resource.Type == ResourceType.Radio)
            {
                if (resource.RxChannel.Id == channel.Id)
                {
                    sipResourceInfo.RadioAlwaysOffHook = true;
                }
            }

            // This field is overwritten on each call. A resource with separate tx and rx channels
            // keeps the rx entry, because the rx channel is added last.
            resource.SipResourceInfo = sipResourceInfo;
            initInfo.SipServerInfos.Add(sipResourceInfo);
        }

        /// <summary>
        /// Turns an SDK disconnect into HangUp and then HungUp for a resource that is on a call.
        /// Disconnects on a channel that another radio still needs are ignored.
        /// </summary>
        private async void OnDisconnectCallStateChanged(int channelId, DisconnectCallState state)
        {
           _logger.LogInformation($"[c-{channelId}] call disconnected (state:{state})");

            var cimResource = GetCimResource(channelId);
            if (cimResource == null) return;

            // shared tx channels -- the call is disconnected from the ipbx unit MS, but not CIM
            if (cimResource.Type == ResourceType.Radio)
            {
                // A radio's own shared tx channel dropping does not end the CIM call, because
                // other resources still transmit on that channel.
                if (cimResource.TxChannel.EamChannelId != cimResource.RxChannel.EamChannelId &&
                    cimResource.TxChannel.EamChannelId == channelId && IsSharedTxChannel(cimResource))
                {
                    _logger.LogInformation(cimResource.GetChannelInfo() + " is shared tx not hanging up");
                    return;
                }

                // The resource also stays up when it uses a shared tx channel as its rx side and
                // its tx channel is still on a call.
                if (IsSharedTxUsedByRx(cimResource) && cimResource.TxChannel.OnCall)
                {
                    _logger.LogInformation(cimResource.GetChannelInfo() + " IsSharedTxUsedAsRx OnCall not hanging up");
                    return;
                }
            }

            // Only a resource in OnCall is hung up; disconnects in any other state are logged
            // only.
            if (cimResource.CurrentCimResourceState != CimResourceState.OnCall) return;
            await _stateService.Fire(new TriggerCommand(Trigger.HangUp), cimResource);
            // HungUp follows only when HangUp actually moved the resource into HangingUp.
            if (cimResource.CurrentCimResourceState == CimResourceState.HangingUp)
                await _stateService.Fire(new TriggerCommand(Trigger.HungUp), cimResource);
        }

        /// <summary>
        /// Matches the channel against each resource's tx or rx EAM id and returns the first match
        /// in list order. With a shared tx channel, several resources can match, and the earliest
        /// one wins. Returns null, logged at debug level, when none match.
        /// </summary>
        private CimResource GetCimResource(int channelId)
        {
            var cimResource = _stateService.CimResources.Find(crs => crs.TxChannel.EamChannelId == channelId || crs.RxChannel.EamChannelId == channelId);
            if (cimResource != null) return cimResource;

            _logger.LogDebug($"[c-{channelId}] cim channel not configured");
            return cimResource;
        }

        /// <summary>
        /// Outgoing call states are only logged; they trigger no state change.
        /// </summary>
        private void OnOutgoingCallStateChanged(int channelId, OutgoingCallState state)
        {
            _logger.LogInformation($"[c-{channelId}] outgoing sip state changed (state:{state})");
        }

        /// <summary>
        /// Maps incoming SIP call states onto ringing, answering in parallel, cancelling and timing
        /// out for phones, and onto radio standby for radios. ATA recording is turned on when a
        /// call arrives or early media starts, and turned off on cancel or timeout.
        /// </summary>
        private async void OnIncomingCallStateChanged(int channelId, IncomingCallState state)
        {
            var cimResource = GetCimResource(channelId);
            if (cimResource == null) return;
            _logger.LogInformation($"{cimResource.GetChannelInfo()} vocal channel state changed (state:{state})");

            // Phones record each state except ALERTING. The value is checked again after the wait
            // below, so a state that arrives during the wait cancels the ring.
            if (cimResource.Type == ResourceType.Phone && state != IncomingCallState.ALERTING)
                cimResource.IncomingCallState = state;

            switch (state)
            {
                case IncomingCallState.INCOMING_CALL:
                    SetAtaRecording(cimResource, true);
                    if (cimResource.Type == ResourceType.Phone)
                    {
                        if (cimResource.IgnoreIncomingRing)
                            _logger.LogInformation($"{cimResource.GetChannelInfo()} waiting for HangUpRingIgnoreTimer to elapse");
                        // Polls every 5 ms until IgnoreIncomingRing is cleared. The loop ends only
                        // when the flag is cleared elsewhere, and other events for this channel
                        // can run while it waits.
                        while (cimResource.IgnoreIncomingRing)
                        {
                            await Task.Delay(5); // 5ms
                        }

                        // For example, a CANCEL_RECEIVED handled during the wait leaves the stored
                        // state at CANCEL_RECEIVED, so this ring is dropped.
                        if (cimResource.IncomingCallState != IncomingCallState.INCOMING_CALL)
                        {
                            _logger.LogInformation($"{cimResource.GetChannelInfo()} ignoring incoming ring current incoming call state: {cimResource.IncomingCallState}");
                        }
                        else
                        {
                            // The tone is refreshed after the trigger so that it reflects the
                            // resource's new state.
                            await _stateService.Fire(new TriggerCommand(Trigger.RingInStarted), cimResource);
                            await _vocal.CallProgressTone(cimResource.GetCallProgressTone());
                        }
                    }

                    break;
                case IncomingCallState.CANCEL_RECEIVED:
                    SetAtaRecording(cimResource, false);
                    switch (cimResource.Type)
                    {
                        // radio cancel only occurs when disconnecting -- but it doesn't mean tx channel and rx channel is disconnected
                        case ResourceType.Radio:
                            // A cancel on the radio's tx channel is ignored; only a cancel on the
                            // rx channel puts the radio back into standby.
                            if (cimResource.RxChannel.EamChannelId != channelId)
                            {
                                return;
                            }
                            await RestartRadioControl(cimResource, RadioControlMode.RADIO_STANDBY);

                            break;
                        case ResourceType.Phone:
                            // We have received a CANCEL request. Before it reaches us, VPX has to make sure that
                            // inbound processing is done. 
                            // First, it stopped the cadence, because the cadence has another parent object for outbound.
                            // Then it send the CANCEL, so we will disable our ringing...
                            // CANCEL cannot be sent before our RINGING_IN timeout, but can come just before.

                            if ((cimResource?.CurrentCimResourceState == CimResourceState.RingingIn))
                            {
                                // The property pattern is false when the operator id is null, so
                                // parallel answering needs an id above 0 and the idle-answer flag.
                                if (cimResource?.OpIdToAnswerInParallel is > 0 && cimResource.AnswerInParallelOnIdle)
                                {
                                    cimResource.AnsweringInParallel = true;
                                    await _stateService.Fire(new TriggerCommand(Trigger.AnsweredInParallel),
                                        cimResource);
                                }

                                // An optional pause before stopping the ring; for example, 500
                                // makes StopRingIn fire half a second after the cancel.
                                if (cimResource.IdleHangUpDelayInMs > 0)
                                    await Task.Delay(cimResource.IdleHangUpDelayInMs);
                                // A null result from Fire means StopRingIn was not accepted in the
                                // current state, so RingInStopped is not fired.
                                if (await _stateService.Fire(new TriggerCommand(Trigger.StopRingIn), cimResource) ==
                                    null)
                                {
                                    _logger.LogInformation($"{cimResource.GetChannelInfo()} StopRingIn trigger failed (state:{cimResource.CurrentCimResourceState})");
                                }
                                else
                                {
                                    await _stateService.Fire(new TriggerCommand(Trigger.RingInStopped), cimResource);
                                }
                            }

                            // The tone is refreshed on every phone cancel, even when the resource
                            // was not ringing.
                            await _vocal.CallProgressTone(cimResource.GetCallProgressTone());

                            break;
                    }

                    break;
                case IncomingCallState.EARLY_MEDIA:
                    SetAtaRecording(cimResource, true);
                    // Unlike the cancel path, early media starts a parallel answer without
                    // checking AnswerInParallelOnIdle.
                    if (cimResource.Type == ResourceType.Phone)
                    {
                        // We may need to do an Answer in parallel, if enabled, so make sure to coordinate those actions.
                        if ((cimResource?.CurrentCimResourceState == CimResourceState.RingingIn) &&
                            cimResource.OpIdToAnswerInParallel is > 0)
                        {
                            cimResource.AnsweringInParallel = true;
                            await _stateService.Fire(new TriggerCommand(Trigger.AnsweredInParallel), cimResource);
                        }
                    }

                    break;
                case IncomingCallState.CALL_TIMEOUT:
                    // While the line is being flashed, the timeout is part of the flash, so
                    // recording stays on.
                    if (!cimResource.FlashingLine)
                        SetAtaRecording(cimResource, false);
                    if (cimResource.Type == ResourceType.Phone)
                    {
                        // A timeout hangs up an active phone call unless it comes from a line
                        // flash.
                        if (cimResource?.CurrentCimResourceState == CimResourceState.OnCall &&
                            cimResource.FlashingLine == false)
                            await _stateService.Fire(new TriggerCommand(Trigger.HangUp), cimResource);

                        if (cimResource?.CurrentCimResourceState == CimResourceState.Idle)
                            await _vocal.CallProgressTone(cimResource.GetCallProgressTone());
                        // The flag is cleared after one timeout, so the next timeout is handled as
                        // a normal end of call.
                        if (cimResource.FlashingLine) cimResource.FlashingLine = false;
                    }

                    break;
            }
        }
    }
}
