/*
 * Holds the configuration and live call state of one CIM resource and drives it through a state
 * machine that is built in the constructor and fed by Fire, mirroring each completed non-reentrant
 * transition into Transition and CurrentCimResourceState. The dial-tone, busy, ring-ignore,
 * auto-hangup restart and alert DTMF reset timers follow one pattern: the Start method disposes
 * any earlier instance, then arms a fresh one-shot timer whose handler runs on a thread-pool
 * thread. The tone generators turn the guard, transmit and radio-channel tone settings into
 * space-separated sequence strings and delay totals on a ToneInfo. Hangup clears the per-call
 * state (PTT, DTMF digits, flashing line, detection status) and returns the radio channel
 * selection to the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.State;
using CimClient.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace CimClient.Core.Api.Configs.Cim
{
    public class CimResource
    {
        /// <summary>
        /// Last reported pressed state per PTT type; a key is overwritten on each report, and the
        /// whole map is emptied by a forced release or by Hangup.
        /// </summary>
        private readonly Dictionary<PttType, bool> _pttPressedStatus = new Dictionary<PttType, bool>();

        private readonly IStateMachine _stateMachine;

        /// <summary>
        /// Hang-up and ring-ignore timers owned by this instance; each is null when not armed and
        /// is replaced, never reused, by its Start method.
        /// </summary>
        private Timer _busyHangUpDelayTimer;
        private Timer _dialtoneHangUpDelayTimer;
        private Timer _hangUpRingIgnoreTimer;
        private Timer _autoHangupRestartTimer;

        /// <summary>
        /// Public locks with initial and maximum count 1, so each admits a single holder at a time;
        /// acquiring and releasing them is left to the callers.
        /// </summary>
        public readonly SemaphoreSlim DtmfPressedSemaphoreSlim = new SemaphoreSlim(1, 1);
        public readonly SemaphoreSlim DtmfReleasedSemaphoreSlim = new SemaphoreSlim(1, 1);
        public readonly SemaphoreSlim IncomingDtmfSemaphoreSlim = new SemaphoreSlim(1, 1);
        public readonly SemaphoreSlim PttSemaphoreSlim = new SemaphoreSlim(1, 1);
        public readonly SemaphoreSlim ResourceSemaphoreSlim = new SemaphoreSlim(1, 1);
        public readonly SemaphoreSlim SpeechStateChangedSemaphoreSlim = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Cleared to null by Hangup.
        /// </summary>
        public PttStateChanged PttStateDuringRingingInState;
        /// <summary>
        /// Starts as DetectionTimeout and is set back to it by Hangup.
        /// </summary>
        public CallProgressToneDetectionStatus LastCallProgressToneDetectionStatus = CallProgressToneDetectionStatus.DetectionTimeout;
        
        /// <summary>
        /// The state machine is created first, in the Undefined state, and then CreateStateMachine
        /// hooks its events, so transitions fired later are reflected in Transition and
        /// CurrentCimResourceState.
        /// </summary>
        public CimResource()
        {
            _stateMachine = new StateMachine(this, CimResourceState.Undefined);
            CreateStateMachine();

            SelectedRadioChannelId ??= DefaultRadioChannelId;
        }
        
        public int Id { get; set; }
        public int TypeId { get; set; }

        /// <summary>
        /// Parses the numeric TypeId text into ResourceType; Enum.TryParse accepts any integer
        /// string, so an id with no named member still yields that numeric enum value rather than
        /// the default.
        /// </summary>
        public ResourceType Type => Enum.TryParse(TypeId.ToString(), out ResourceType resourceType) ? resourceType : default;

        public string Name { get; set; }
        public int CimId { get; set; }
        public string CimName { get; set; }
        public string ConferenceChannel { get; set; }
        public string AutodialPrefix { get; set; }
        public int TxChannelId { get; set; }
        public int RxChannelId { get; set; }

        public TxChannel TxChannel { get; set; } = new TxChannel();
        public RxChannel RxChannel { get; set; } = new RxChannel();

        /// <summary>
        /// Timeouts and delays in milliseconds; IncomingCallDelayInMs also sets the auto-hangup
        /// restart timer interval and is part of GetRxChannelRxDelay.
        /// </summary>
        public long IncomingCallTimeoutInMs { get; set; } = 10000;
        public long IncomingCallDelayInMs { get; set; } = 300;
        public long AutoHangUpTimeoutInMs { get; set; } = 30000;

        /// <summary>
        /// Optional legacy overrides: any value that is set is copied onto the matching Transmit1
        /// or Transmit2 setting each time GenerateGuardToneSequence runs.
        /// </summary>
        public bool? IsFunction1ToneEnabled { get; set; }
        public int? Function1ToneLevel { get; set; }
        public int? Function1ToneFrequency { get; set; }
        public long? Function1ToneDurationInMs { get; set; }

        public bool? IsFunction2ToneEnabled { get; set; }
        public int? Function2ToneLevel { get; set; }
        public int? Function2ToneFrequency { get; set; }
        public long? Function2ToneDurationInMs { get; set; }

        /// <summary>
        /// Guard and transmit tone settings that GenerateGuardToneSequence writes out per tone as a
        /// frequency and level pair plus a duration in milliseconds.
        /// </summary>
        public bool IsHighLevelGuardToneEnabled { get; set; } = true;
        public int HighLevelGuardToneLevel { get; set; } = -13;
        public int HighLevelGuardToneFrequency { get; set; } = 2175;
        public long HighLevelGuardToneDurationInMs { get; set; } = 250;

        public bool IsTransmit1ToneEnabled { get; set; } = true;
        public int Transmit1ToneLevel { get; set; } = -20;
        public int Transmit1ToneFrequency { get; set; } = 1950;
        public long Transmit1ToneDurationInMs { get; set; } = 40;

        public bool IsTransmit2ToneEnabled { get; set; }
        public int Transmit2ToneLevel { get; set; } = -20;
        public int Transmit2ToneFrequency { get; set; } = 550;
        public long Transmit2ToneDurationInMs { get; set; } = 80;

        public bool IsLowLevelGuardToneEnabled { get; set; } = true;
        public int LowLevelGuardToneLevel { get; set; } = -30;
        public int LowLevelGuardToneFrequency { get; set; } = 2175;
        public long LowLevelGuardToneDurationInMs { get; set; } = 0;
        public long LowLevelGuardToneTrailerDurationInMs { get; set; } = 300;

        public long RadioTransmitTimeoutInMs { get; set; } = 180000;

        public int? OpIdToAnswerInParallel { get; set; } = 0;

        /// <summary>
        /// Invoked with the state and trigger whenever the state machine reports a transition
        /// error.
        /// </summary>
        public Action<CimResourceState, Trigger> TransitionError { get; set; }
        /// <summary>
        /// Snapshot of the last completed non-reentrant transition; reentries leave it untouched.
        /// </summary>
        public Transition Transition { get; set; }
        public CimResourceState CurrentCimResourceState { get; set; } = CimResourceState.Undefined;

        public CimClient.Core.State.Vocal.TriggerCommand VocalTriggerCommand { get; set; }

        public ILogger<CimResource> Logger { get; set; }

        public SpeechStatus SpeechStatus { get; set; } = SpeechStatus.Unknown;
        public int SpeechStateChangedAsAnInt { get; set; }

        public SipResourceInfo SipResourceInfo { get; set; }
        public bool SipRegistered { get; set; }

        public bool IsRelayClosureOnPttEnabled { get; set; } = false;

        public bool RadioIncomingDelayTimerStarted { get; set; }
        public Task StartRadioIncomingDelayTimerTask { get; set; }

        public string OutgoingDtmfDigits { get; set; } = string.Empty;

        public string DialingNumber { get; set; }

        public CancellationTokenSource DtmfCancellationTokenSource { get; set; }

        public IncomingCallTrigger IncomingCallTrigger { get; set; } = IncomingCallTrigger.Vad;

        public string CsvAlertDtmfSequences { get; set; }

        public int AlertDtmfSequenceResetTimeoutInMs { get; set; } = 10000;

        /// <summary>
        /// Digits received so far; cleared by the alert DTMF reset timer and by Hangup.
        /// </summary>
        public string IncomingDtmfDigits { get; set; } = string.Empty;

        public Timer AlertDtmfSequenceResetTimer { get; set; }

        public List<RadioChannel> RadioChannels { get; set; } = new List<RadioChannel>();

        public bool IsCallProgressToneDetectionEnabled { get; set; } = false;
        public bool IsCallProgressToneDialToneDetectionEnabled { get; set; } = false;
        public bool IsCallProgressToneBusyDetectionEnabled { get; set; } = false;
        public bool IsCallProgressToneRingDetectionEnabled { get; set; } = false;
        public int CurrentCallProgressDialToneHangUpDelayMs { get; set; } = 5000;
        public int PickUpDialToneHangUpDelayInMs { get; set; } = 5000;
        public int DisconnectDialToneHangUpDelayInMs { get; set; } = 5000;
        public int BusyHangUpDelayInMs { get; set; } = 5000;
        public int HangUpRingIgnoreDurationInMs { get; set; } = 2000;
        public bool IgnoreIncomingRing { get; set; } = false;
        public IncomingCallState? IncomingCallState = null;
        public bool AnswerInParallelOnIdle { get; set; } = false;
        public bool AnsweringInParallel { get; set; } = false;
        public int IdleHangUpDelayInMs { get; set; } = 0;
        public bool IsAtaRecordConfigured { get; set; } = false;

        public bool AreRadioChannelsEnabled { get; set; }

        /// <summary>
        /// Selection ids are resolved to channel objects from RadioChannels by
        /// PopulateRadioChannelFromList; an id that is null, zero or negative is never looked up.
        /// </summary>
        public int? SelectedRadioChannelId { get; set; }
        public RadioChannel SelectedRadioChannel { get; set; }
        public int? DefaultRadioChannelId { get; set; }
        public RadioChannel DefaultRadioChannel { get; set; }
        public int RadioChannelToneLevelInDb { get; set; }
        public long RadioChannelToneDurationInMs { get; set; }
        public long RadioChannelTransmit1ToneDurationInMs { get; set; }
        public long RadioChannelTransmit2ToneDurationInMs { get; set; }

        public bool FlashingLine { get; set; }

        /// <summary>
        /// Works when no timer is armed: the null-conditional calls are skipped, and the log line
        /// is written only if a timer existed.
        /// </summary>
        public void StopDialtoneHangUpDelayTimer()
        {
            if (_dialtoneHangUpDelayTimer != null)
                Logger?.LogInformation($"{GetChannelInfo()} StopDialtoneHangUpDelayTimer");
            _dialtoneHangUpDelayTimer?.Stop();
            _dialtoneHangUpDelayTimer?.Dispose();
            _dialtoneHangUpDelayTimer = null;
        }

        /// <summary>
        /// Arms a one-shot dial-tone hang-up timer using CurrentCallProgressDialToneHangUpDelayMs
        /// as read at this moment; with the default 5000 the handler runs once after 5 s. Any timer
        /// already armed is disposed first, so only one is pending. A zero or negative delay makes
        /// the Timer constructor throw ArgumentException, which is not caught here.
        /// </summary>
        public void StartDialtoneHangUpDelayTimer(
            System.Timers.ElapsedEventHandler elapsedEventHandler)
        {
            StopDialtoneHangUpDelayTimer();

            Logger?.LogInformation($"{GetChannelInfo()} StartDialtoneHangUpDelayTimer");

            _dialtoneHangUpDelayTimer = new Timer(CurrentCallProgressDialToneHangUpDelayMs);
            // AutoReset false makes the timer fire once; the handler is not repeated.
            _dialtoneHangUpDelayTimer.AutoReset = false;
            _dialtoneHangUpDelayTimer.Elapsed += elapsedEventHandler;
            // Start throws ObjectDisposedException if the timer was disposed between creation and
            // Start, for example by a concurrent Stop; that case is only logged and the timer
            // stays unarmed.
            try
            {
                _dialtoneHangUpDelayTimer.Start();
            }
            catch (ObjectDisposedException exception)
            {
                Logger?.LogInformation($"{GetChannelInfo()} dialtone hangup delay timer already disposed");
                Logger?.LogDebug(exception.StackTrace);
            }
        }

        /// <summary>
        /// Called only from StartBusyHangUpDelayTimer and Hangup.
        /// </summary>
        private void StopBusyHangUpDelayTimer()
        {
            if (_busyHangUpDelayTimer != null)
                Logger?.LogInformation($"{GetChannelInfo()} StopBusyHangUpDelayTimer");

            _busyHangUpDelayTimer?.Stop();
            _busyHangUpDelayTimer?.Dispose();
            _busyHangUpDelayTimer = null;
        }

        /// <summary>
        /// Same one-shot pattern as the dial-tone timer, with the interval taken from
        /// BusyHangUpDelayInMs (5000 by default).
        /// </summary>
        public void StartBusyHangUpDelayTimer(
            System.Timers.ElapsedEventHandler elapsedEventHandler)
        {
            StopBusyHangUpDelayTimer();

            Logger?.LogInformation($"{GetChannelInfo()} StartBusyHangUpDelayTimer");

            _busyHangUpDelayTimer = new Timer(BusyHangUpDelayInMs);
            _busyHangUpDelayTimer.AutoReset = false;
            _busyHangUpDelayTimer.Elapsed += elapsedEventHandler;
            try
            {
                _busyHangUpDelayTimer.Start();
            }
            catch (ObjectDisposedException exception)
            {
                Logger?.LogInformation($"{GetChannelInfo()} busy hangup delay timer already disposed");
                Logger?.LogDebug(exception.StackTrace);
            }
        }

        /// <summary>
        /// Used only by StartHangUpRingIgnoreTimer; it does not reset IgnoreIncomingRing.
        /// </summary>
        private void StopHangUpRingIgnoreTimer()
        {
            if (_hangUpRingIgnoreTimer != null)
                Logger?.LogInformation($"{GetChannelInfo()} StopHangUpRingIgnoreTimer");

            _hangUpRingIgnoreTimer?.Stop();
            _hangUpRingIgnoreTimer?.Dispose();
            _hangUpRingIgnoreTimer = null;
        }

        /// <summary>
        /// Suppresses incoming ring for HangUpRingIgnoreDurationInMs (2000 ms by default). The flag
        /// is raised before the old timer is torn down, so no gap opens in which ring is accepted,
        /// and it drops back to false when the timer elapses or fails to start. Calling again
        /// restarts the full window.
        /// </summary>
        public void StartHangUpRingIgnoreTimer()
        {
            IgnoreIncomingRing = true;

            StopHangUpRingIgnoreTimer();

            Logger?.LogInformation($"{GetChannelInfo()} hangup ring ignore timer started");

            _hangUpRingIgnoreTimer = new Timer(HangUpRingIgnoreDurationInMs);
            _hangUpRingIgnoreTimer.AutoReset = false;
            _hangUpRingIgnoreTimer.Elapsed += (_, _) =>
            {
                Logger?.LogInformation($"{GetChannelInfo()} hangup ring ignore timer elapsed");

                IgnoreIncomingRing = false;
            };
            try
            {
                _hangUpRingIgnoreTimer.Start();
            }
            catch (ObjectDisposedException exception)
            {
                Logger?.LogInformation($"{GetChannelInfo()} hangup ring ignore timer already disposed");
                Logger?.LogDebug(exception.StackTrace);

                // Without this reset the flag would stay true, because no Elapsed event will ever
                // clear it.
                IgnoreIncomingRing = false;
            }
        }

        public void StopAutoHangupRestartTimer()
        {
            if (_autoHangupRestartTimer != null)
                Logger?.LogInformation($"{GetChannelInfo()} StopAutoHangupRestartTimer");

            _autoHangupRestartTimer?.Stop();
            _autoHangupRestartTimer?.Dispose();
            _autoHangupRestartTimer = null;
        }

        /// <summary>
        /// One-shot timer whose interval is IncomingCallDelayInMs (300 ms by default), not
        /// AutoHangUpTimeoutInMs.
        /// </summary>
        public void StartAutoHangupRestartTimer(
            System.Timers.ElapsedEventHandler elapsedEventHandler)
        {
            StopAutoHangupRestartTimer();

            Logger?.LogInformation($"{GetChannelInfo()} StartAutoHangupRestartTimer");

            _autoHangupRestartTimer = new Timer(IncomingCallDelayInMs);
            _autoHangupRestartTimer.AutoReset = false;
            _autoHangupRestartTimer.Elapsed += elapsedEventHandler;
            try
            {
                _autoHangupRestartTimer.Start();
            }
            catch (ObjectDisposedException exception)
            {
                Logger?.LogInformation($"{GetChannelInfo()} auto hangup restart timer already disposed");
                Logger?.LogDebug(exception.StackTrace);
            }
        }

        /// <summary>
        /// Bridges state machine events to this object; it runs once, from the constructor, so the
        /// handlers are attached a single time.
        /// </summary>
        private void CreateStateMachine()
        {
            _stateMachine.TransitionError += (state, trigger) =>
            {
                TransitionError?.Invoke(state, trigger);
            };
            _stateMachine.TransitionCompleted += (transition) =>
            {
                // A reentry keeps the same state, so Transition and CurrentCimResourceState are
                // left as they were and nothing is logged.
                if (transition.IsReentry) return;

                // The snapshot copies the resource's identity at the time of the transition, along
                // with the source, destination and trigger.
                Transition = new Transition
                {
                    CimId = CimId,
                    CimName = CimName,
                    CimResourceId = Id,
                    CimResourceName = Name,
                    Trigger = transition.Trigger,
                    CurrentState = transition.Destination,
                    PreviousState = transition.Source
                };
                CurrentCimResourceState = Transition.CurrentState;
                Logger?.LogInformation($"{GetChannelInfo()} Transition completed [{Transition.PreviousState}] => ({Transition.Trigger}) => [{Transition.CurrentState}]");
            };
        }

        /// <summary>
        /// Passes the trigger to the state machine; completion and error events come back through
        /// the handlers set in CreateStateMachine.
        /// </summary>
        public void Fire(TriggerCommand triggerCommand)
        {
            _stateMachine.Fire(triggerCommand);
        }

        /// <summary>
        /// Only overrides whose value is set are copied, so unset legacy properties leave the
        /// Transmit defaults or earlier values intact. The copy repeats on every call, so a set
        /// legacy value wins over a later direct change to the Transmit property.
        /// </summary>
        private void PopulateFunctionToneParametersForBackwardCompatibility()
        {
            if (IsFunction1ToneEnabled.HasValue)
                IsTransmit1ToneEnabled = IsFunction1ToneEnabled.Value;
            if (Function1ToneLevel.HasValue)
                Transmit1ToneLevel = Function1ToneLevel.Value;
            if (Function1ToneFrequency.HasValue)
                Transmit1ToneFrequency = Function1ToneFrequency.Value;
            if (Function1ToneDurationInMs.HasValue)
                Transmit1ToneDurationInMs = Function1ToneDurationInMs.Value;
            if (IsFunction2ToneEnabled.HasValue)
                IsTransmit2ToneEnabled = IsFunction2ToneEnabled.Value;
            if (Function2ToneLevel.HasValue)
                Transmit2ToneLevel = Function2ToneLevel.Value;
            if (Function2ToneFrequency.HasValue)
                Transmit2ToneFrequency = Function2ToneFrequency.Value;
            if (Function2ToneDurationInMs.HasValue)
                Transmit2ToneDurationInMs = Function2ToneDurationInMs.Value;
        }

        /// <summary>
        /// Builds the guard tone sequence as '&lt;tone count&gt; &lt;negative duration token
        /// count&gt; 0 &lt;frequency level pairs&gt; &lt;duration entries&gt;'. Each duration entry
        /// is the tone's length followed by 1 when a later tone follows, or -1 when it is the last;
        /// a zero-length low-level guard tone writes a lone 0 instead. With defaults and no radio
        /// channels (high 2175/-13 for 250, transmit1 1950/-20 for 40, low 2175/-30 for 0) the
        /// result is '3 -5 0 2175 -13  1950 -20  2175 -30 250 1  40 1  0', and 290 is added to
        /// AdditiveGuardToneDelay.
        /// </summary>
        public ToneInfo GenerateGuardToneSequence()
        {
            PopulateFunctionToneParametersForBackwardCompatibility();

            var toneInfo = new ToneInfo();
            // The second counter drops by one for each token appended to toneDurations, so it
            // always equals minus that token count: 2 per tone with a flag, 1 for a lone 0.
            int numberOfToneTriggeringContacts = 0;
            int numberOfContactsToNotTriggerTonesFor = 0;
            var toneFrequencies = new StringBuilder();
            var toneDurations = new StringBuilder();

            // True when no usable radio channel is selected; then the configured Transmit1 and
            // Transmit2 tones are used, otherwise the selected channel's tones replace them.
            bool toneFavourAudio = !AreRadioChannelsEnabled || RadioChannels.Count == 0 || SelectedRadioChannel == null;

            #region High Level Guard Tone

            if (IsHighLevelGuardToneEnabled)
            {
                numberOfToneTriggeringContacts++;
                numberOfContactsToNotTriggerTonesFor -= 2;
                toneFrequencies.Append($" {HighLevelGuardToneFrequency} {HighLevelGuardToneLevel} ");
                // With the configured tones, the high-level tone is marked 1 only if another tone
                // is enabled; when a radio channel is used, a channel tone always follows, so the
                // mark is forced to 1.
                var doLogic = toneFavourAudio
                              && (IsTransmit1ToneEnabled
                                  || IsTransmit2ToneEnabled
                                  || IsLowLevelGuardToneEnabled)
                    ? "1"
                    : "-1";
                doLogic = toneFavourAudio
                    ? doLogic
                    : "1";
                toneDurations.Append($" {HighLevelGuardToneDurationInMs} {doLogic} ");
                toneInfo.AdditiveGuardToneDelay += (int)HighLevelGuardToneDurationInMs;
            }

            #endregion

            #region Transmit Tones

            if (toneFavourAudio || SelectedRadioChannel == null)
            {
                if (IsTransmit1ToneEnabled)
                {
                    numberOfToneTriggeringContacts++;
                    numberOfContactsToNotTriggerTonesFor -= 2;
                    toneFrequencies.Append($" {Transmit1ToneFrequency} {Transmit1ToneLevel} ");
                    var doLogic = IsTransmit2ToneEnabled || IsLowLevelGuardToneEnabled
                        ? "1"
                        : "-1";
                    toneDurations.Append($" {Transmit1ToneDurationInMs} {doLogic} ");
                    toneInfo.AdditiveGuardToneDelay += (int)Transmit1ToneDurationInMs;
                }

                if (IsTransmit2ToneEnabled)
                {
                    numberOfToneTriggeringContacts++;
                    numberOfContactsToNotTriggerTonesFor -= 2;
                    toneFrequencies.Append($" {Transmit2ToneFrequency} {Transmit2ToneLevel} ");
                    var doLogic = IsLowLevelGuardToneEnabled ? "1" : "-1";
                    toneDurations.Append($" {Transmit2ToneDurationInMs} {doLogic} ");
                    toneInfo.AdditiveGuardToneDelay += (int)Transmit2ToneDurationInMs;
                }
            }
            else
            {
                // The selected channel always contributes a first transmit tone, using
                // Transmit1ToneFrequencyInHz when set and ToneFrequencyInHz otherwise, at
                // RadioChannelToneLevelInDb; its delay goes to AdditiveRadioChannelToneDelay
                // instead of AdditiveGuardToneDelay.
                numberOfToneTriggeringContacts++;
                numberOfContactsToNotTriggerTonesFor -= 2;
                toneFrequencies.Append($" {SelectedRadioChannel.Transmit1ToneFrequencyInHz ?? SelectedRadioChannel.ToneFrequencyInHz} {RadioChannelToneLevelInDb} ");
                var doLogic = SelectedRadioChannel.Transmit2ToneFrequencyInHz != null || IsLowLevelGuardToneEnabled
                    ? "1"
                    : "-1";
                toneDurations.Append($" {RadioChannelTransmit1ToneDurationInMs} {doLogic} ");
                toneInfo.AdditiveRadioChannelToneDelay += (int)RadioChannelTransmit1ToneDurationInMs;

                // A second channel tone is added only when the channel defines
                // Transmit2ToneFrequencyInHz.
                if (SelectedRadioChannel.Transmit2ToneFrequencyInHz != null)
                {
                    numberOfToneTriggeringContacts++;
                    numberOfContactsToNotTriggerTonesFor -= 2;
                    toneFrequencies.Append($" {SelectedRadioChannel.Transmit2ToneFrequencyInHz} {RadioChannelToneLevelInDb} ");
                    var add = IsLowLevelGuardToneEnabled ? "1" : "-1";
                    toneDurations.Append($" {RadioChannelTransmit2ToneDurationInMs} {add} ");
                    toneInfo.AdditiveRadioChannelToneDelay += (int)RadioChannelTransmit2ToneDurationInMs;
                }
            }

            #endregion

            #region Low Level Guard Tone

            if (IsLowLevelGuardToneEnabled)
            {
                numberOfToneTriggeringContacts++;
                numberOfContactsToNotTriggerTonesFor--;
                toneFrequencies.Append($" {LowLevelGuardToneFrequency} {LowLevelGuardToneLevel} ");
                // A positive duration writes '<duration> -1' and costs two tokens; zero writes a
                // single '0', so the counter drops by only one.
                if (LowLevelGuardToneDurationInMs > 0)
                {
                    numberOfContactsToNotTriggerTonesFor--;
                    toneDurations.Append($" {LowLevelGuardToneDurationInMs} -1 ");
                }
                else
                {
                    toneDurations.Append(" 0 ");
                }
            }

            #endregion

            // With every tone disabled and no radio channel in use, GuardToneSequence is left
            // unset on the returned ToneInfo.
            if (numberOfToneTriggeringContacts == 0) return toneInfo;

            // Trim removes only the outer spaces; the doubled spaces between entries remain in the
            // result.
            toneInfo.GuardToneSequence = $"{numberOfToneTriggeringContacts} {numberOfContactsToNotTriggerTonesFor} 0 {toneFrequencies.ToString().Trim()} {toneDurations.ToString().Trim()}";
            return toneInfo;
        }
        
         /// <summary>
         /// Builds a two-tone sequence for a radio channel change: the high-level guard tone marked
         /// 1, then the channel's ToneFrequencyInHz at RadioChannelToneLevelInDb for
         /// RadioChannelToneDurationInMs marked -1. The given ToneInfo is extended in place, or a
         /// new one is made when it is null. For a channel tone of 1000 Hz, level -20 and 100 ms
         /// with the default guard settings, RadioChannelSequence becomes '2 -4 0 2175 -13  1000
         /// -20 250 1  100 -1', and 350 is added to AdditiveRadioChannelToneDelay.
         /// </summary>
         public ToneInfo GenerateChangeRadioChannelToneSequence(ToneInfo toneInfo = null)
        {
            if (toneInfo == null) toneInfo = new ToneInfo();

            var numberOfToneTriggeringContacts = 0;
            var numberOfContactsToNotTriggerTonesFor = 0;
            var toneFrequencies = new StringBuilder();
            var toneDurations = new StringBuilder();

            // Each early exit returns the ToneInfo unchanged, with RadioChannelSequence not set:
            // channels off or empty, no selected or default channel, or the high-level guard tone
            // disabled.
            if (AreRadioChannelsEnabled == false || RadioChannels.Count == 0) return toneInfo;
            
            // Falls back to the default channel when nothing is selected.
            var radioChannel = SelectedRadioChannel ?? DefaultRadioChannel;
            if (radioChannel == null) return toneInfo;

            if (IsHighLevelGuardToneEnabled == false) return toneInfo;
                
            #region High Level Guard Tone
            
            numberOfToneTriggeringContacts++;
            numberOfContactsToNotTriggerTonesFor -= 2;
            toneFrequencies.Append($" {HighLevelGuardToneFrequency} {HighLevelGuardToneLevel} ");
            toneDurations.Append($" {HighLevelGuardToneDurationInMs} 1 ");
            toneInfo.AdditiveRadioChannelToneDelay += (int)HighLevelGuardToneDurationInMs;
                
            #endregion
                    
            #region Transmit Tones
            
            numberOfToneTriggeringContacts++;
            numberOfContactsToNotTriggerTonesFor -= 2;
            toneFrequencies.Append($" {radioChannel.ToneFrequencyInHz} {RadioChannelToneLevelInDb} ");
            toneDurations.Append($" {RadioChannelToneDurationInMs} -1 ");
            toneInfo.AdditiveRadioChannelToneDelay += (int)RadioChannelToneDurationInMs;
            
            #endregion

            toneInfo.RadioChannelSequence = $"{numberOfToneTriggeringContacts} {numberOfContactsToNotTriggerTonesFor} 0 {toneFrequencies.ToString().Trim()} {toneDurations.ToString().Trim()}";
            return toneInfo;
        }

        /// <summary>
        /// A forced release empties the whole map, releasing every PTT type at once; any other
        /// report records the pressed state for its own type, replacing the earlier value for that
        /// type.
        /// </summary>
        public void PttStateChanged(PttStateChanged pttStateChanged)
        {
            if (pttStateChanged != null && !pttStateChanged.IsPressed && pttStateChanged.Force)
                _pttPressedStatus.Clear();
            else
                _pttPressedStatus[pttStateChanged.PttTypeId] = pttStateChanged.IsPressed;
        }

        /// <summary>
        /// True while at least one PTT type was last reported pressed; an empty map gives false.
        /// </summary>
        public bool IsPttPressed()
        {
            return _pttPressedStatus.Any(ptt => ptt.Value);
        }

        /// <summary>
        /// Resets per-call state so the next call starts fresh. Only the dial-tone and busy timers
        /// are stopped here; the ring-ignore and auto-hangup restart timers keep running.
        /// </summary>
        public void Hangup()
        {
            StopDialtoneHangUpDelayTimer();
            StopBusyHangUpDelayTimer();

            PttStateDuringRingingInState = null;
            _pttPressedStatus.Clear();
            OutgoingDtmfDigits = string.Empty;
            IncomingDtmfDigits = string.Empty;

            FlashingLine = false;

            // The next StartDialtoneHangUpDelayTimer uses the disconnect delay rather than the
            // delay set during the previous call.
            CurrentCallProgressDialToneHangUpDelayMs = DisconnectDialToneHangUpDelayInMs;
            
            LastCallProgressToneDetectionStatus = CallProgressToneDetectionStatus.DetectionTimeout;
            
            // The selection goes back to the default channel only when one has been resolved;
            // otherwise the current selection stays.
            if (DefaultRadioChannel?.Id != null)
            {
                SelectedRadioChannelId = DefaultRadioChannel.Id;
                SelectedRadioChannel = DefaultRadioChannel;
            }
        }

        /// <summary>
        /// Stops and disposes the timer but keeps the reference, so AlertDtmfSequenceResetTimer
        /// points at the disposed timer until the next Start replaces it.
        /// </summary>
        public void StopAlertDtmfSequenceResetTimer()
        {
            AlertDtmfSequenceResetTimer?.Stop();
            AlertDtmfSequenceResetTimer?.Dispose();
        }

        /// <summary>
        /// Restarts the window in which incoming DTMF digits accumulate: after
        /// AlertDtmfSequenceResetTimeoutInMs (10000 ms by default) with no restart,
        /// IncomingDtmfDigits is cleared. Unlike the hang-up timers, Start here is not guarded
        /// against ObjectDisposedException.
        /// </summary>
        public void StartAlertDtmfSequenceResetTimer()
        {
            StopAlertDtmfSequenceResetTimer();

            AlertDtmfSequenceResetTimer = new System.Timers.Timer(AlertDtmfSequenceResetTimeoutInMs);
            AlertDtmfSequenceResetTimer.AutoReset = false;
            AlertDtmfSequenceResetTimer.Elapsed += (_, _) =>
            {
                IncomingDtmfDigits = string.Empty;
            };
            AlertDtmfSequenceResetTimer.Start();
        }

        /// <summary>
        /// Resolves the selected and default ids to channel objects, and a missing selection id
        /// inherits the default id. A lifted comparison with null is false, so null ids are
        /// skipped, and an id that matches no channel sets the object to null through List.Find.
        /// </summary>
        private void PopulateRadioChannelFromList()
        {
            SelectedRadioChannelId ??= DefaultRadioChannelId;
            if (DefaultRadioChannelId > 0)
                DefaultRadioChannel = RadioChannels.Find(rc => rc.Id == DefaultRadioChannelId);
            if (SelectedRadioChannelId > 0)
                SelectedRadioChannel = RadioChannels.Find(rc => rc.Id == SelectedRadioChannelId);
        }

        /// <summary>
        /// Resynchronises from the list first, then switches to the requested channel only if its
        /// id is positive and present in RadioChannels; otherwise the resynchronised selection
        /// stays. For example, with channels 1 and 2, default 1 and no prior selection, asking for
        /// 5 leaves channel 1 selected.
        /// </summary>
        public void SetSelectedRadioChannel(int? radioChannelId)
        {
            PopulateRadioChannelFromList();

            if (radioChannelId == null || radioChannelId <= 0) return;
            var radioChannel = RadioChannels.Find(rc => rc.Id == radioChannelId);
            if (radioChannel?.Id == null) return;

            SelectedRadioChannelId = radioChannel.Id;
            SelectedRadioChannel = radioChannel;
        }

        /// <summary>
        /// Log prefix naming the resource. When Rx and Tx share a channel id it shows a single 'c-'
        /// id, otherwise separate 'rxc-' and 'txc-' ids, as in '[Name =&gt; (rxc-4, txc-5, rid-7,
        /// type-...)]'.
        /// </summary>
        public string GetChannelInfo()
        {
            return RxChannel.EamChannelId == TxChannel.EamChannelId
                ? $"[{Name} => (c-{RxChannel.EamChannelId}, rid-{Id}, type-{Type})]"
                : $"[{Name} => (rxc-{RxChannel.EamChannelId}, txc-{TxChannel.EamChannelId}, rid-{Id}, type-{Type})]";
        }

        /// <summary>
        /// Sums the Rx channel voice delay, IncomingCallDelayInMs and a fixed 10 ms; with a 200 ms
        /// voice delay and the 300 ms default this returns 510.
        /// </summary>
        public int GetRxChannelRxDelay()
        {
            return RxChannel.VoiceRxDelayInMs + (int)IncomingCallDelayInMs + 10;
        }

        /// <summary>
        /// An explicit enabled value overrides IsCallProgressToneDetectionEnabled for the master
        /// switch only; the dial-tone, busy and ring detection flags are always copied from this
        /// resource, and detection is bound to the Rx channel.
        /// </summary>
        public CallProgressTone GetCallProgressTone(bool? enabled = null)
        {
            return new CallProgressTone(enabled ?? IsCallProgressToneDetectionEnabled, RxChannel.EamChannelId)
            {
                IsCallProgressToneDialToneDetectionEnabled = IsCallProgressToneDialToneDetectionEnabled,
                IsCallProgressToneBusyDetectionEnabled = IsCallProgressToneBusyDetectionEnabled,
                IsCallProgressToneRingDetectionEnabled = IsCallProgressToneRingDetectionEnabled
            };
        }
    }
}
