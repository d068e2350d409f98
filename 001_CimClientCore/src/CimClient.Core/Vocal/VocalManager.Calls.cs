/*
 * Connects and hangs up phone and radio resources on SIP conference channels, and handles radio
 * push-to-talk, guard tones and the per-channel timers. Each operation issues commands to the
 * voice layer through _vocal, and phone connect and every hangup report the outcome to the state
 * service with a trigger such as PickedUp, PickingUpFailed, HungUp or HangingUpFailed. Radio
 * resources can share a tx channel with other resources or use one channel for both tx and rx, so
 * several helpers scan _stateService.CimResources for those overlaps. The TxChannel.OnCall flag
 * records which resource currently holds a shared tx channel, and the connect, hangup and PTT
 * paths set, clear and test it. Timers are kept in arrays indexed by channel id, and a null slot
 * means no timer is active.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.State;
using CimClient.Infrastructure;
using CimClient.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadioChannel = CimClient.Core.Messaging.Messages.RadioChannel;
using Timer = System.Timers.Timer;

namespace CimClient.Core.Vocal
{
    public partial class VocalManager : IVocalManager
    {
        /// <summary>
        /// Starts a one-shot timer for a ringing radio that is already in speech. It does nothing
        /// if the resource is not both SPEECH and RingingIn, if a timer already sits in this
        /// channel's slot, or if the configured timeout is zero.
        /// </summary>
        private void StartRadioIncomingCallTimer(CimResource cimResource, int channelId)
        {
            if (cimResource.SpeechStatus != SpeechStatus.SPEECH ||
                cimResource.CurrentCimResourceState != CimResourceState.RingingIn)
            {
                _logger.LogInformation(
                    $"{cimResource.GetChannelInfo()} not starting IncomingCallTimeoutTimer (SpeechState:{cimResource.SpeechStatus}, ResourceState:{cimResource.CurrentCimResourceState})");
                return;
            }

            // A non-null slot means a timer was already created for this channel and not yet
            // cleared, so a second timer is never started for the same ring.
            Timer timer = _radioIncomingCallTimers[channelId];
            if (timer != null)
                return;

            // A timeout of zero disables the timer.
            if (cimResource.IncomingCallTimeoutInMs == 0)
                return;

            var channel = GetChannel(cimResource,
                channelId);
            // Takes the larger of the two durations, so the timer never fires before voice
            // activity detection has finished its hangover. Example: a timeout of 500 ms with a
            // hangover of 800 ms gives 800 ms, and 1200 ms with 800 ms gives 1200 ms.
            long callTimeoutInMs = cimResource.IncomingCallTimeoutInMs < channel.VoiceActivityDetectionHangoverDurationInMs
                ? channel.VoiceActivityDetectionHangoverDurationInMs
                : cimResource.IncomingCallTimeoutInMs;
            timer = new Timer(callTimeoutInMs);

            // The timer goes into the slot before it is started, so any lookup of the slot already
            // finds it.
            _radioIncomingCallTimers[channelId] = timer;

            // With AutoReset false, Elapsed fires only once.
            timer.AutoReset = false;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so this handler runs
            // apart from the caller. It sets elapsed to 1 when SpeechStateChangedAsAnInt is
            // non-zero and to 0 otherwise, and it logs both values.
            timer.Elapsed += delegate
            {
                int elapsed =
                    cimResource.SpeechStateChangedAsAnInt != 0
                        ? 1
                        : 0;
                _logger.LogInformation(
                    $"{cimResource.GetChannelInfo()} Elapsed:{elapsed} IncomingCallTimeout,speechStateAsAnInt:{cimResource.SpeechStateChangedAsAnInt}, speechStatus:{cimResource.SpeechStatus}");
                if (elapsed == 0)
                    cimResource.SpeechStateChangedAsAnInt = 0;
            };

            _logger.LogInformation(cimResource.GetChannelInfo() + " start IncomingCallTimeout");
            // Start throws ObjectDisposedException if the timer was disposed before this point.
            // That case is only logged, and the method returns normally.
            try
            {
                timer.Start();
            }
            catch (ObjectDisposedException e)
            {
                _logger.LogInformation(cimResource.GetChannelInfo() + " IncomingCallTimeout already disposed");
                _logger.LogDebug(e.StackTrace);
            }
        }


        /// <summary>
        /// Connects a resource to its conference according to its type. For radios,
        /// ChangeRadioChannel runs with a null channel and the Patch reason after the connect
        /// attempt, even when that attempt fired PickingUpFailed. Other resource types are left
        /// untouched.
        /// </summary>
        private async Task HandleConnectToSip(CimResource cimResource)
        {
            switch (cimResource.Type)
            {
                case ResourceType.Phone:
                    await HandlePhoneConnectToSip(cimResource);
                    break;
                case ResourceType.Radio:
                    await HandleRadioConnectToSip(cimResource);
                    await ChangeRadioChannel(cimResource, null, RadioChannel.Reason.Patch);
                    break;
            }
        }

        /// <summary>
        /// Dials the conference from the phone's tx channel. On success it fires PickedUp, copies
        /// the pick-up dial-tone hang-up delay into the current delay, plays a call-progress tone
        /// and refreshes the gains. On failure it fires PickingUpFailed.
        /// </summary>
        private async Task HandlePhoneConnectToSip(CimResource cimResource)
        {
            _logger.LogInformation(
                cimResource.GetChannelInfo() + " activating for outgoing call (conference#:" + cimResource.ConferenceChannel);
            var status =
                await _vocal.DialSipAddress(cimResource.TxChannel.EamChannelId,
                    cimResource.ConferenceChannel);
            if (status == ErrorType.OK)
            {
                await _stateService.Fire(new TriggerCommand(Trigger.PickedUp), cimResource);
                cimResource.CurrentCallProgressDialToneHangUpDelayMs = cimResource.PickUpDialToneHangUpDelayInMs;
                // The tone is chosen from the inverse of AnsweringInParallel, so this must run
                // before that flag is cleared further down.
                await _vocal.CallProgressTone(cimResource.GetCallProgressTone(!cimResource.AnsweringInParallel));
                await UpdateVoiceGainParameters(cimResource.TxChannel);
            }
            else
                await _stateService.Fire(new TriggerCommand(Trigger.PickingUpFailed), cimResource);

            // Runs whether or not the dial succeeded. It clears the flag and sends a
            // dial-tone-lost event on the rx channel.
            if (cimResource.AnsweringInParallel)
            {
                cimResource.AnsweringInParallel = false;
                _logger.LogInformation(cimResource.GetChannelInfo() + " answering in parallel sending dial tone lost event");
                int responseCode = await _vocal.SendDialToneLostEvent(cimResource.RxChannel.EamChannelId);
                _logger.LogInformation(
                    $"{cimResource.GetChannelInfo()} answering in parallel dial tone lost event responseCode:{responseCode}");
            }
        }

        /// <summary>
        /// Connects a radio in two stages: first the tx leg, then the rx leg when it is a separate
        /// channel. Either stage failing fires PickingUpFailed and ends the method. Once both
        /// succeed it fires PickedUp, refreshes gains, restarts VOX radio control and restarts the
        /// auto-hangup timer.
        /// </summary>
        private async Task HandleRadioConnectToSip(CimResource cimResource)
        {
            // Recording is switched on and the pending incoming-call timer on rx is stopped before
            // any dialing starts.
            SetAtaRecording(cimResource, true, true);
            StopRadioIncomingCallTimer(cimResource.RxChannel.EamChannelId);
            ErrorType status;
            // In the combined case one channel carries both directions, so a single call answer
            // covers the whole connection.
            if (cimResource.TxChannel.EamChannelId == cimResource.RxChannel.EamChannelId)
            {
                if (!_isRadioSipConferencingForever)
                {
                    _logger.LogInformation(
                        cimResource.GetChannelInfo() + " activating for outgoing call (conference#:" + cimResource.ConferenceChannel + ")");

                    status =
                        await _vocal.AnswerIncomingCall(cimResource.TxChannel.EamChannelId,
                            cimResource.ConferenceChannel);
                    _logger.LogInformation(
                        $"{cimResource.GetChannelInfo()} activating for outgoing call (conference#:{cimResource.ConferenceChannel}, status:{status})");

                    // OnCall is set only when another resource shares this tx channel, because
                    // only shared channels need to track who holds them.
                    if (IsSharedTxChannel(cimResource) && status == ErrorType.OK)
                        cimResource.TxChannel.OnCall = true;
                }
                else
                {
                    // In permanent conferencing mode the channel is already in the conference, so
                    // nothing is dialed and the stage counts as successful.
                    status = ErrorType.OK;
                    if (IsSharedTxChannel(cimResource))
                        cimResource.TxChannel.OnCall = true;
                }
            }
            else
            {
                bool isSharedTx = IsSharedTxChannel(cimResource);
                // When another resource listens on this tx channel as its rx, that channel is
                // already connected. Dialing is skipped and the stage counts as successful.
                if (!IsSharedTxUsedByRx(cimResource))
                {
                    _logger.LogInformation(
                        cimResource.GetChannelInfo() + " activating tx for outgoing call (conference#:" + cimResource.ConferenceChannel + ")");

                    status =
                        await _vocal.DialSipAddress(cimResource.TxChannel.EamChannelId,
                            cimResource.ConferenceChannel);
                    // The voice delay and the notch filter are applied whatever the dial status
                    // is.
                    await _vocal.SetVoiceDelay(cimResource.TxChannel.EamChannelId,
                        cimResource.TxChannel.VoiceTxDelayInMs);
                    
                    await StartNotchFilter(cimResource);

                    if (status == ErrorType.OK)
                    {
                        // Flags held by other separate-tx/rx resources on this tx channel are
                        // cleared first, so that this resource ends up as the only such holder.
                        ClearSharedTxChannelOnCallFlag(cimResource);
                        _logger.LogInformation(
                            cimResource.GetChannelInfo() + " setting OnCall flag to true for tx");

                        cimResource.TxChannel.OnCall = true;
                    }

                    _logger.LogInformation(
                        $"{cimResource.GetChannelInfo()} activating tx for outgoing call (conference:{cimResource.ConferenceChannel}, status:{status})");

                    // when only tx channel is on call by another cimresource
                    if (isSharedTx && status == ErrorType.InvalidOperation)
                        status = ErrorType.OK;
                }
                else
                {
                    status = ErrorType.OK;
                }
            }

            // This check covers only the tx stage. A failure here stops before any rx call is
            // answered.
            if (status != ErrorType.OK)
            {
                await _stateService.Fire(new TriggerCommand(Trigger.PickingUpFailed), cimResource);
                return;
            }

            // In permanent conferencing mode the rx channel is already joined, so no answer is
            // sent and the status from the tx stage stands.
            if (cimResource.TxChannel.EamChannelId != cimResource.RxChannel.EamChannelId && !_isRadioSipConferencingForever)
            {
                _logger.LogInformation(
                    cimResource.GetChannelInfo() + " activating rx for outgoing call (conference#:" + cimResource.ConferenceChannel + ")");
                status =
                    await _vocal.AnswerIncomingCall(cimResource.RxChannel.EamChannelId,
                        cimResource.ConferenceChannel);
                _logger.LogInformation(
                    $"{cimResource.GetChannelInfo()} activating rx for outgoing call (conference#:{cimResource.ConferenceChannel}, status:{status})");
            }

            if (status == ErrorType.OK)
            {
                await _stateService.Fire(new TriggerCommand(Trigger.PickedUp), cimResource);
            }
            else
            {
                await _stateService.Fire(new TriggerCommand(Trigger.PickingUpFailed), cimResource);
                return;
            }

            // When tx and rx are the same channel, its gains are updated only once.
            if (cimResource.TxChannel.EamChannelId != cimResource.RxChannel.EamChannelId)
            {
                await UpdateVoiceGainParameters(cimResource.TxChannel);
            }
            await UpdateVoiceGainParameters(cimResource.RxChannel);
            await RestartRadioControl(cimResource, RadioControlMode.VOX, false);
            RestartRadioAutoHangupTimer(cimResource);
        }

        /// <summary>
        /// Clears OnCall for every on-call resource whose tx channel matches the given one,
        /// including the given resource itself. Resources whose tx and rx are the same channel keep
        /// their flag. The log line always names the caller's channel, not the resource being
        /// cleared.
        /// </summary>
        private void ClearSharedTxChannelOnCallFlag(CimResource cimResource)
        {
            foreach (CimResource cr in _stateService.CimResources.Where(cr =>
                cr.TxChannel.EamChannelId == cimResource.TxChannel.EamChannelId && cr.TxChannel.OnCall))
            {
                _logger.LogInformation(
                    cimResource.GetChannelInfo() + " clearing OnCall flag for tx");
                if (cr.TxChannel.EamChannelId != cr.RxChannel.EamChannelId)
                    cr.TxChannel.OnCall = false;
            }
        }

        /// <summary>
        /// True when at least one resource with a different Id uses the same tx channel id.
        /// </summary>
        private bool IsSharedTxChannel(CimResource cimResource)
        {
            return _stateService.CimResources.Any(cr =>
                cr.Id != cimResource.Id && cr.TxChannel.EamChannelId == cimResource.TxChannel.EamChannelId);
        }

        /// <summary>
        /// True when the tx channel is shared and some resource, this one included, uses that
        /// channel id as its rx. Example: with A at tx 5, rx 6 and B at tx 5, rx 5, A's tx is
        /// shared with B and B listens on 5, so the result is true.
        /// </summary>
        private bool IsSharedTxUsedByRx(CimResource cimResource)
        {
            bool res = IsSharedTxChannel(cimResource) &&
                   _stateService.CimResources.Any(cr => cr.RxChannel.EamChannelId == cimResource.TxChannel.EamChannelId);
            _logger.LogInformation($"{cimResource.GetChannelInfo()} IsSharedTxUsedByRx - {res}");
            return res;
        }

        /// <summary>
        /// Returns the first resource that uses this resource's tx channel as a combined tx/rx
        /// channel, or null. It can be null even when IsSharedTxUsedByRx is true, if the resource
        /// listening on that channel transmits on a different one. In the example above it returns
        /// B.
        /// </summary>
        private CimResource GetCimResourceForSharedTxUsedByRx(CimResource cimResource)
        {
            if (!IsSharedTxUsedByRx(cimResource))
                return null;
            var cimRes = _stateService.CimResources.Find(c =>
                c.RxChannel.EamChannelId == cimResource.TxChannel.EamChannelId &&
                c.RxChannel.EamChannelId == c.TxChannel.EamChannelId);
            _logger.LogInformation(
                $"{cimResource.GetChannelInfo()} found SharedTxUsedAsRx - {cimRes?.GetChannelInfo()}");
            return cimRes;
        }

        /// <summary>
        /// Hangs up according to resource type. Types other than phone and radio are ignored.
        /// </summary>
        private async Task HandleHangUp(CimResource cimResource)
        {
            switch (cimResource.Type)
            {
                case ResourceType.Phone:
                    await HandlePhoneHangUp(cimResource);
                    break;
                case ResourceType.Radio:
                    await HandleRadioHangUp(cimResource);
                    break;
            }
        }

        /// <summary>
        /// Hangs up the phone's tx channel and fires HungUp or HangingUpFailed based on the result.
        /// The resource is then reset and the ring-ignore timer started in every case, so the local
        /// state is cleared even if the device hang-up failed.
        /// </summary>
        private async Task HandlePhoneHangUp(CimResource cimResource)
        {
            _logger.LogInformation($"{cimResource.GetChannelInfo()} HangingUp");
            ErrorType status = await _vocal.FxoHangUp(cimResource.TxChannel.EamChannelId);
            _logger.LogInformation($"{cimResource.GetChannelInfo()} HungUp (status:{status})");
            if (status == ErrorType.OK)
                await _stateService.Fire(new TriggerCommand(Trigger.HungUp), cimResource);
            else
                await _stateService.Fire(new TriggerCommand(Trigger.HangingUpFailed), cimResource);
            cimResource.Hangup();
            cimResource.StartHangUpRingIgnoreTimer();
        }

        /// <summary>
        /// Hangs up a radio in up to two stages. It first decides whether to release the tx
        /// channel, then either finishes the combined-channel case or hangs up the separate rx
        /// channel. In both paths it reinitialises the radio, fires the result trigger and
        /// re-checks the speech state.
        /// </summary>
        private async Task HandleRadioHangUp(CimResource cimResource)
        {
            // Only a resource already in HangingUp has its radio channel returned to its default.
            if (cimResource.CurrentCimResourceState == CimResourceState.HangingUp)
                await ChangeRadioChannel(cimResource, cimResource.DefaultRadioChannelId, RadioChannel.Reason.HangUp);
            CimResource sharedTxUsedByRx = GetCimResourceForSharedTxUsedByRx(cimResource);
            ErrorType status = ErrorType.OK;
            bool sharedTxUsedByRxOnCall = false;
            // Tx is released unless another combined-channel resource uses it and this resource
            // does not currently hold it. Otherwise it stays untouched, so the other resource
            // keeps listening.
            if (sharedTxUsedByRx == null || cimResource.TxChannel.OnCall)
            {
                _logger.LogInformation($"{cimResource.GetChannelInfo()} HangingUp tx");
                status = await _vocal.FxoHangUp(cimResource.TxChannel.EamChannelId);
                _logger.LogInformation($"{cimResource.GetChannelInfo()} HungUp tx (status: ({status})");
                // Remembers that this resource held a tx channel that another resource listens on,
                // so that HangupAndSwitchSharedTxUsedByRx runs later in the separate-channel path.
                if (sharedTxUsedByRx != null && cimResource.TxChannel.OnCall)
                    sharedTxUsedByRxOnCall = true;
            }
            else if (!cimResource.TxChannel.OnCall)
            {
                _logger.LogInformation(
                    $"{cimResource.GetChannelInfo()} shared tx used by rx not on call not hanging up");
            }

            RadioStopAutoHangupTimer(cimResource);
            if (cimResource.TxChannel.EamChannelId == cimResource.RxChannel.EamChannelId)
            {
                // The radio is reinitialised only when
                // RadioCimResourceOfSharedTxChannelOnAnotherCall returns null. The trigger, the
                // clearing of OnCall and the speech check run either way.
                if (RadioCimResourceOfSharedTxChannelOnAnotherCall(cimResource) == null)
                    await HangupRadio(cimResource);
                if (status == ErrorType.OK)
                    await _stateService.Fire(new TriggerCommand(Trigger.HungUp), cimResource);
                else
                    await _stateService.Fire(new TriggerCommand(Trigger.HangingUpFailed), cimResource);
                cimResource.TxChannel.OnCall = false;
                await CheckAndTriggerRadioSpeechStateChange(cimResource);
                return;
            }

            if (sharedTxUsedByRxOnCall)
                await HangupAndSwitchSharedTxUsedByRx(cimResource, true);
            _logger.LogInformation($"{cimResource.GetChannelInfo()} hanging up rx");
            // This overwrites the tx status, so the trigger below reflects only the rx hang-up.
            status = await _vocal.FxoHangUp(cimResource.RxChannel.EamChannelId);
            ClearSharedTxChannelOnCallFlag(cimResource);
            _logger.LogInformation($"{cimResource.GetChannelInfo()} hung up rx (status:{status})");
            RadioStopAutoHangupTimer(cimResource);
            await HangupRadio(cimResource);
            if (status == ErrorType.OK)
                await _stateService.Fire(new TriggerCommand(Trigger.HungUp), cimResource);
            else
                await _stateService.Fire(new TriggerCommand(Trigger.HangingUpFailed), cimResource);
            await CheckAndTriggerRadioSpeechStateChange(cimResource);
        }

        /// <summary>
        /// Applies to radios only. If the resource is in SPEECH when the call ends, it reports the
        /// current VAD reading through OnSpeechStateChanged as SPEECH or SILENCE. Any other state
        /// returns after logging.
        /// </summary>
        private async Task CheckAndTriggerRadioSpeechStateChange(CimResource cimResource)
        {
            if (cimResource.Type != ResourceType.Radio)
                return;

            bool isVadActive = await _vocal.IsVadActive(cimResource.RxChannel.EamChannelId);
            _logger.LogInformation(
                $"{cimResource.GetChannelInfo()} current SpeechStatus: {cimResource.SpeechStatus}, isVadActive:{isVadActive}");
            if (cimResource.SpeechStatus != SpeechStatus.SPEECH)
                return;
            cimResource.SpeechStatus = SpeechStatus.SPEECH;
            _logger.LogInformation(
                cimResource.GetChannelInfo() + " Radio was in speech state when hanging up the call");
            OnSpeechStateChanged(cimResource.RxChannel.EamChannelId,
                isVadActive ? SpeechStatus.SPEECH : SpeechStatus.SILENCE);
        }

        /// <summary>
        /// The auto-hangup timer is keyed by the rx channel id. It is stopped, disposed and its
        /// slot set to null. With no timer in the slot, only the slot is reset.
        /// </summary>
        private void RadioStopAutoHangupTimer(CimResource cimResource)
        {
            Timer timer = _radioAutoHangupTimers[cimResource.RxChannel.EamChannelId];
            if (timer != null)
                _logger.LogInformation(cimResource.GetChannelInfo() + " stopping AutoHangUpTimeout");
            timer?.Stop();
            timer?.Dispose();
            _radioAutoHangupTimers[cimResource.RxChannel.EamChannelId] = null;
        }

        /// <summary>
        /// Returns a radio to its idle listening setup. When reInit is true it also turns recording
        /// off and resets the resource after waiting IncomingCallDelayInMs. Tones, the guard-tone
        /// timer and PTT are stopped and the four-wire stream is muted before the rx side is set up
        /// again.
        /// </summary>
        private async Task HangupRadio(CimResource cimResource, bool reInit = true)
        {
            if(reInit)
                SetAtaRecording(cimResource, false, true);
            await Task.Delay((int)cimResource.IncomingCallDelayInMs);
            if(reInit)
                cimResource.Hangup();
            await _vocal.FxoStopTones(cimResource.RxChannel.EamChannelId);
            StopGuardToneTimer(cimResource);
            await _vocal.FxoSetPtt(cimResource.TxChannel.EamChannelId, false);
            await MuteStreamForFourWireRadio(cimResource, true, false);
            _logger.LogInformation(cimResource.GetChannelInfo() + " TakingOffHook");
            // In permanent conferencing mode the radio rejoins its conference. Otherwise the rx
            // channel goes off hook with its own voice delays and the notch filter.
            if (_isRadioSipConferencingForever)
            {
                await JoinRadioConference(cimResource);
            }
            else
            {
                await _vocal.TakeResourceOffHook(cimResource.RxChannel.EamChannelId);
                await _vocal.SetVoiceDelay(cimResource.RxChannel.EamChannelId, cimResource.RxChannel.VoiceTxDelayInMs,
                cimResource.GetRxChannelRxDelay());

                await StartNotchFilter(cimResource);
            }
        }

        /// <summary>
        /// The guard-tone timer is keyed by the tx channel id, unlike the auto-hangup timer. It is
        /// stopped, disposed and its slot cleared.
        /// </summary>
        private void StopGuardToneTimer(CimResource cimResource)
        {
            _logger.LogInformation(cimResource.GetChannelInfo() + " stopping guard tone timer");
            Timer timer = _guardToneTimers[cimResource.TxChannel.EamChannelId];
            timer?.Stop();
            timer?.Dispose();
            _guardToneTimers[cimResource.TxChannel.EamChannelId] = null;
        }

        /// <summary>
        /// Ends a transmission: it stops the guard-tone timer, releases PTT, stops the tones on tx
        /// and sends a TransmitStopped message carrying the CIM and resource ids. The log text ties
        /// this to a transmit timeout.
        /// </summary>
        private async Task StopRadioGuardTone(CimResource cimResource)
        {
            _logger.LogInformation(cimResource.GetChannelInfo() + " radio transmit timeout, stopping PTT and guard tones");
            StopGuardToneTimer(cimResource);
            await _vocal.FxoSetPtt(cimResource.TxChannel.EamChannelId, false);
            await _vocal.FxoStopTones(cimResource.TxChannel.EamChannelId);
            await _client.Messaging.SendTransmitStoppedMessage(new TransmitStopped
            {
                CimId = cimResource.CimId,
                CimResourceId = cimResource.Id
            });
        }

        /// <summary>
        /// Handles a PTT press or release for a radio. While the radio is ringing in, the event is
        /// only cached. On release it stops transmitting and restarts the auto-hangup timer. On
        /// press it routes tx, keys the radio, plays guard tones on the first press and stops the
        /// auto-hangup timer.
        /// </summary>
        private async Task OnPttStateChanged(PttStateChanged pttStateChanged, CimResource cimResource)
        {
            if (cimResource.Type != ResourceType.Radio)
                return;
            if (cimResource.CurrentCimResourceState == CimResourceState.RingingIn)
            {
                _logger.LogInformation(cimResource.GetChannelInfo() + " RingingIn caching PTT state");
                cimResource.PttStateDuringRingingInState = pttStateChanged;
                return;
            }

            // If a cached event exists for the same PTT type with the opposite pressed state, the
            // cache is cleared. When nothing is cached, the ?. makes the comparison false.
            if (cimResource.PttStateDuringRingingInState?.PttTypeId == pttStateChanged.PttTypeId &&
                cimResource.PttStateDuringRingingInState.IsPressed != pttStateChanged.IsPressed)
            {
                cimResource.PttStateDuringRingingInState = null;
                _logger.LogInformation(cimResource.GetChannelInfo() + " Clearing cached PTT");
            }

            // The pressed state is read before and after applying the event, so guard tones play
            // only when the radio moves from not pressed to pressed.
            bool pttWasPressed = cimResource.IsPttPressed();
            cimResource.PttStateChanged(pttStateChanged);
            _logger.LogInformation(
                $"{cimResource.GetChannelInfo()} PTT (wasPressed:{pttWasPressed}, pressed:{cimResource.IsPttPressed()})");

            if (!cimResource.IsPttPressed())
            {
                await HangupAndSwitchSharedTxUsedByRx(cimResource, false);

                _logger.LogInformation(cimResource.GetChannelInfo() + " stopping guard tones");
                // Waits for the guard-tone trailer before releasing PTT and stopping the tones.
                await Task.Delay((int)cimResource.LowLevelGuardToneTrailerDurationInMs);
                await _vocal.FxoSetPtt(cimResource.TxChannel.EamChannelId, false);
                await _vocal.FxoStopTones(cimResource.TxChannel.EamChannelId);
                if (cimResource.TxChannel.EamChannelId == cimResource.RxChannel.EamChannelId)
                {
                    await _vocal.MuteChannel(cimResource.TxChannel.EamChannelId, ChannelMuteStatus.UNMUTE);
                }

                StopGuardToneTimer(cimResource);
                RestartRadioAutoHangupTimer(cimResource);
                return;
            }

            // While transmitting, the rx channel's rx delay is set to 0.
            await _vocal.SetVoiceDelay(cimResource.RxChannel.EamChannelId, cimResource.RxChannel.VoiceTxDelayInMs, 0);
            // A combined channel is muted for the duration of the transmission and unmuted again
            // on release. Separate channels instead move tx into the right conference and get
            // their tx voice delay.
            if (cimResource.TxChannel.EamChannelId == cimResource.RxChannel.EamChannelId)
            {
                await _vocal.MuteChannel(cimResource.TxChannel.EamChannelId, ChannelMuteStatus.MUTE);
            }
            else
            {
                await RadioTransferTxChannelToAnotherConference(cimResource);
                await _vocal.SetVoiceDelay(cimResource.TxChannel.EamChannelId,
                    cimResource.TxChannel.VoiceTxDelayInMs);
            }
            
            await StartNotchFilter(cimResource);
            // PTT is driven with IsRelayClosureOnPttEnabled, so the relay closes only when that
            // setting is on.
            await _vocal.FxoSetPtt(cimResource.TxChannel.EamChannelId, cimResource.IsRelayClosureOnPttEnabled);
            await MuteStreamForFourWireRadio(cimResource, false, true);
            if (!pttWasPressed)
            {
                await GenerateRadioGuardTones(cimResource);
            }

            RadioStopAutoHangupTimer(cimResource);
        }

        /// <summary>
        /// Plays the guard-tone sequence on tx, then turns additive tone on and starts the
        /// guard-tone timer. An empty or null sequence returns before anything is sent.
        /// </summary>
        private async Task GenerateRadioGuardTones(CimResource cimResource)
        {
            ToneInfo guardToneInfo = cimResource.GenerateGuardToneSequence();
            if (string.IsNullOrEmpty(guardToneInfo.GuardToneSequence))
                return;

            _logger.LogInformation(
                cimResource.GetChannelInfo() + " playing guard tones (" + guardToneInfo.GuardToneSequence + ")");
            await _vocal.FxoSetAdditiveTone(cimResource.TxChannel.EamChannelId, false);
            await _vocal.FxoGenerateTones(cimResource.TxChannel.EamChannelId, guardToneInfo.GuardToneSequence);
            // Example: an AdditiveGuardToneDelay of 150 ms waits 170 ms. With a delay of zero or
            // less, additive tone is switched on at once.
            if (guardToneInfo.AdditiveGuardToneDelay > 0)
                await Task.Delay(guardToneInfo.AdditiveGuardToneDelay + 20);
            await _vocal.FxoSetAdditiveTone(cimResource.TxChannel.EamChannelId, true);
            RadioStartGuardToneTimer(cimResource);
        }

        /// <summary>
        /// Moves this resource's tx channel into its own conference when the channel is shared. Tx
        /// is redirected if another resource holds it on a call or another resource listens on it.
        /// Tx is also redirected if the channel is shared and nobody holds it. An unshared tx
        /// channel is left alone.
        /// </summary>
        private async Task RadioTransferTxChannelToAnotherConference(CimResource cimResource)
        {
            CimResource onCallCimResource = RadioCimResourceOfSharedTxChannelOnAnotherCall(cimResource);
            bool isSharedResource = IsSharedTxChannel(cimResource);
            if ((isSharedResource && onCallCimResource != null) || IsSharedTxUsedByRx(cimResource))
            {
                // In permanent conferencing mode the tx channel is taken from the resource holding
                // it through the two-argument overload, or simply joined when no resource holds
                // it. Otherwise the existing call on tx is hung up before joining.
                if (_isRadioSipConferencingForever)
                {
                    if (onCallCimResource == null)
                    {
                        _logger.LogInformation(
                            cimResource.GetChannelInfo() + " SharedTxUsedByRx detected and resource is not on call joining sip conference");
                        await RadioJoinTxChannelToSipConference(cimResource);
                    }
                    else
                    {
                        await RadioTransferTxChannelToAnotherConference(cimResource, onCallCimResource);
                    }
                }
                else
                {
                    await RadioJoinTxChannelToSipConference(cimResource, true);
                }
            }
            else if (isSharedResource && onCallCimResource == null)
            {
                _logger.LogInformation(
                    cimResource.GetChannelInfo() + " shared tx detected and resource is not on call joining sip conference");
                await RadioJoinTxChannelToSipConference(cimResource);
            }
        }

        /// <summary>
        /// Dials this resource's conference from its tx channel, after an optional hang-up of
        /// whatever call is on it, and clears the OnCall flags of other resources on that channel.
        /// OnCall is set only if the dial succeeds. The voice delay and notch filter are applied
        /// regardless.
        /// </summary>
        private async Task RadioJoinTxChannelToSipConference(CimResource cimResource, bool hangup = false)
        {
            if (hangup)
            {
                _logger.LogInformation(
                    cimResource.GetChannelInfo() + " shared tx channel detected hanging up existing call if any");
                await _vocal.FxoHangUp(cimResource.TxChannel.EamChannelId);
            }

            ClearSharedTxChannelOnCallFlag(cimResource);
            _logger.LogInformation(
                cimResource.GetChannelInfo() + " joining tx to (conference#:" + cimResource.ConferenceChannel + ")");
            ErrorType status = await _vocal.DialSipAddress(cimResource.TxChannel.EamChannelId,
                cimResource.ConferenceChannel);
            if (status == ErrorType.OK)
            {
                cimResource.TxChannel.OnCall = true;
            }
        
            await _vocal.SetVoiceDelay(cimResource.TxChannel.EamChannelId, cimResource.TxChannel.VoiceTxDelayInMs);
            await StartNotchFilter(cimResource);
            _logger.LogInformation(
                $"{cimResource.GetChannelInfo()} joining tx to (conference:{cimResource.ConferenceChannel}, status:{status})");
        }
    }
}
