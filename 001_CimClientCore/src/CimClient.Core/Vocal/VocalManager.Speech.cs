/*
 * This part of VocalManager covers initialization, voice-activity handling for radio channels, the
 * auto-hangup timer callback and DTMF release. Initialization brings up the state service,
 * attaches its events, configures the Vocal SDK and reports status. Speech On starts a delay
 * timer, and radio timers stop only if speech lasts until that timer completes. Speech Off cancels
 * a pending delay. If the resource is not Idle and speech was On, it restarts the hangup and
 * incoming-call timers. Per-resource semaphores make events for one resource wait for each other.
 */
using System.Collections.Concurrent;
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.Shared;
using CimClient.Core.State;
using CimClient.Core.State.Vocal;
using CimClient.Infrastructure;
using CimClient.Infrastructure.Dtos;
using MediatR;
using Microsoft.Extensions.Logging;
using static CimClient.Core.Shared.Utils;
using static CimClient.Core.State.CimResourceState;
using static CimClient.Core.State.Trigger;
using static CimClient.Core.State.Vocal.Trigger;
using static CimClient.Core.Api.Configs.Cim.ResourceType;

namespace CimClient.Core.Vocal;

public partial class VocalManager : IVocalManager
{
    /// <summary>
    /// Returns early if Vocal is already initialized, so the listeners are not attached twice. If
    /// the state service fails to initialize, RestartApplication is called. Status is sent only
    /// when ConfigureVocalSdk leaves VocalInitialized true.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        _logger.LogInformation("Initializing VocalManager");

        if (VocalInitialized)
        {
            return VocalInitialized;
        }

        var initialized = await _stateService.Initialize();
        if (!initialized)
        {
            RestartApplication();
        }

        _stateService.OnUpdateConfig += OnUpdateConfig;
        _stateService.OnDisconnected += OnDisconnected;
        AddStateServiceListeners();
        await ConfigureVocalSdk();
        if (VocalInitialized)
        {
            await _stateService.SendStatusToArtemis(_vocal);
        }

        return VocalInitialized;
    }

    private async void OnSpeechStateChanged(int channelId, SpeechStatus status)
    {
        var cimResource = GetCimResource(channelId);
        _logger.LogInformation($"{cimResource?.GetChannelInfo() ?? $"[c-{channelId}]"} speech status changed (status:{status})");
        // Only SIP-registered radio resources are handled. Other channels just log the event.
        if (cimResource != null && cimResource.Type is Radio && cimResource.SipRegistered)
        {
            // If another resource's call is using this radio's shared TX channel, the voice
            // activity is ignored.
            var cimResourceOnAnotherCall = RadioCimResourceOfSharedTxChannelOnAnotherCall(cimResource);
            if (cimResourceOnAnotherCall != null)
            {
                _logger.LogDebug(
                    $"{cimResource.GetChannelInfo()} resource is on another call being used as TX ignore VAD {cimResourceOnAnotherCall.GetChannelInfo()}");
                return;
            }

            var semaphoreLocked = false;
            try
            {
                // Waits up to one second for the per-resource lock. If the wait times out, the
                // handler still runs, and the finally block releases only a lock that was actually
                // taken.
                semaphoreLocked = await cimResource.SpeechStateChangedSemaphoreSlim.WaitAsync(TimeSpan.FromMilliseconds(1000));
                if(!semaphoreLocked)
                    _logger.LogError($"{cimResource.GetChannelInfo()} failed to get SpeechStateChangedSemaphoreSlim lock");
                
                _logger.LogInformation($"{cimResource.GetChannelInfo()} handling speech state changed");

                switch (status)
                {
                    case SpeechStatus.On:
                        cimResource.SpeechStatus = SpeechStatus.On;

                        try
                        {
                            // The task is stored on the resource before it is awaited, so the Off
                            // branch can find it while it is unfinished. Any exception from the
                            // await is swallowed, and the check below then separates a completed
                            // delay from one that ended any other way.
                            cimResource.StartRadioIncomingDelayTimerTask = StartRadioIncomingDelayTimer(cimResource, channelId);
                            await cimResource.StartRadioIncomingDelayTimerTask;
                        }
                        catch (Exception)
                        {
                        }

                        // The auto-hangup-restart, auto-hangup and incoming-call timers are
                        // stopped only when speech lasted through the whole delay. A short burst
                        // leaves them running.
                        if (cimResource.StartRadioIncomingDelayTimerTask != null &&
                            cimResource.StartRadioIncomingDelayTimerTask.IsCompletedSuccessfully)
                        {
                            cimResource.StopAutoHangupRestartTimer();
                            RadioStopAutoHangupTimer(cimResource);
                            StopRadioIncomingCallTimer(channelId);
                        }

                        // Clearing the task means a later Off event does not see a stale task.
                        cimResource.StartRadioIncomingDelayTimerTask = null;
                        break;

                    case SpeechStatus.Off:
                        // The previous status is kept because the timer restart below applies only
                        // to a change from On to Off. A repeated Off does nothing more.
                        var originalSpeechStatus = cimResource.SpeechStatus;

                        cimResource.SpeechStatus = SpeechStatus.Off;


                        // Speech ended before the delay finished, so recording is turned off and
                        // the delay timer is stopped.
                        if (cimResource.StartRadioIncomingDelayTimerTask != null &&
                            !cimResource.StartRadioIncomingDelayTimerTask.IsCompleted)
                        {
                            _logger.LogInformation($"{cimResource.GetChannelInfo()} disposing StartRadioIncomingDelayTimerTask");
                            SetAtaRecording(cimResource, false, false);
                            StopRadioIncomingDelayTimer(channelId, cimResource);
                        }
                        
                        _logger.LogInformation($"{cimResource.GetChannelInfo()} current state is {cimResource.CurrentCimResourceState}, speech:{cimResource.SpeechStatus}");

                        // In Idle, the radio timers are stopped. In any other state, an On-to-Off
                        // change restarts the hangup-restart timer and the incoming-call timer.
                        if (cimResource.CurrentCimResourceState == CimResourceState.Idle)
                        {
                            RadioStopAutoHangupTimer(cimResource);
                            StopRadioIncomingCallTimer(channelId);
                        }
                        else if (originalSpeechStatus == SpeechStatus.On)
                        {
                            cimResource.StartAutoHangupRestartTimer(OnChannelHangupTimerElapsed);
                            RestartRadioIncomingCallTimer(cimResource, channelId);
                        }

                        break;
                }
            }
            finally
            {
                if (semaphoreLocked)
                {
                    cimResource.SpeechStateChangedSemaphoreSlim.Release();
                    _logger.LogError($"{cimResource.GetChannelInfo()} released SpeechStateChangedSemaphoreSlim lock");
                }
            }
        }
    }

    /// <summary>
    /// Restarts the auto-hangup timer for each radio resource that is OnCall and whose timer entry,
    /// keyed by RX channel id, is null.
    /// </summary>
    private void OnChannelHangupTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        foreach (var cimResource in _stateService.CimResources.Where(cr =>
                     cr.Type is Radio && cr.CurrentCimResourceState == OnCall && _radioAutoHangupTimers[cr.RxChannel.EamChannelId] == null))
        {
            RestartRadioAutoHangupTimer(cimResource);
        }
    }

    /// <summary>
    /// Waits until a DTMF cancellation source exists, cancels it, and then polls every 10 ms until
    /// the source becomes null again. Only after that does it stop the FXO tones. The semaphore
    /// handles release events for one resource one at a time.
    /// </summary>
    private async Task OnDtmfReleased(DtmfReleased dtmfReleased, CimResource cimResource)
    {
        try
        {
            await cimResource.DtmfReleasedSemaphoreSlim.WaitAsync();
            while (cimResource.DtmfCancellationTokenSource == null)
            {
                await Task.Delay(10);
            }

            try
            {
                cimResource.DtmfCancellationTokenSource?.Cancel();
                while (cimResource.DtmfCancellationTokenSource != null)
                {
                    await Task.Delay(10);
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"{cimResource.GetChannelInfo()} unable to cancel dtmf cancellation token: " + e.Message);
            }


            _logger.LogInformation($"{cimResource.GetChannelInfo()} dtmf released (digits:{dtmfReleased.Dtmf})");
            await _vocal.FxoStopTones(cimResource.TxChannel.EamChannelId);
        }
        finally
        {
            cimResource.DtmfReleasedSemaphoreSlim.Release();
        }
    }
}
