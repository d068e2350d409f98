/*
 * Contract of the CIM board adapter. Callers drive the channels through the methods, most of which
 * return the SDK's result as an ErrorType. They learn of call, radio, speech, DTMF, registration
 * and log reports through the events, where the channel events carry the channel number first.
 * Initialize(InitInfo) configures and starts the SDK.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Infrastructure.Dtos;
using CimClient.Infrastructure.SpTable;
using Microsoft.Extensions.Logging;

namespace CimClient.Infrastructure;

/// <summary>The CIM board as the client drives it: its channels, through the Vocal SDK.</summary>
public interface ICimAdapter
{
    /// <summary>
    /// VocalAdapter raises this for SDK log text at Debug level, with the bool set to true.
    /// </summary>
    event Func<LogLevel, string, bool, Task> OnLogMessage;
    event Action<int, DisconnectCallState> OnDisconnectCallStateChanged;
    event Action<int, OutgoingCallState> OnOutgoingCallStateChanged;
    event Action<int, IncomingCallState> OnIncomingCallStateChanged;
    event Action<int, RadioStatus> OnRadioStateChanged;
    event Action<int, SpeechStatus> OnSpeechStateChanged;
    event Action<int, ChannelCallerId> OnCallerIdReceived;
    event Action<int, CallProgressToneDetectionStatus> OnCallProgressToneDetectionStatus;
    /// <summary>
    /// The raw ushort digit code; Extensions.DtmfToAscii turns it into a character.
    /// </summary>
    event Action<int, ushort> OnDtmfDetected;
    event Action<int> OnSipChannelRegistered;
    /// <summary>
    /// Carries the channel and the SIP response code of the failed registration.
    /// </summary>
    event Action<int, int> OnSipChannelErrorRegistering;

    /// <summary>
    /// In VocalAdapter this starts the SDK without writing any configuration, and it returns
    /// AlreadyInitialized if the SDK is already running.
    /// </summary>
    Task<ErrorType> Initialize(CimConfig cimConfig);
    /// <summary>
    /// In VocalAdapter this shuts down a running SDK first, so calling it again restarts the SDK
    /// with new settings.
    /// </summary>
    Task<ResultCode> Initialize(InitInfo initInfo);
    Task<ErrorType> UnInitialize();
    Task<string?> GetSdkVersion();
    Task WriteToLcd(LcdInfo lcdInfo);

    Task<ErrorType> AnswerIncomingCall(int channelId, string conference);
    Task<ErrorType> DialSipAddress(int channelId, string address);
    Task<ErrorType> FxoHangUp(int channelId);
    Task<ErrorType> TakeResourceOffHook(int channelId);
    /// <summary>
    /// When remote is set the digits go out over RTP; otherwise they are generated with playback
    /// but transmission is off. Cancelling the token source stops the dialling early.
    /// </summary>
    Task<ErrorType> FxoDial(int channelId, string digits, int durationMs, CancellationTokenSource? cancellationTokenSource, bool remote);
    Task<ErrorType> FxoGenerateTones(int channelId, string toneString);
    Task<ErrorType> FxoStopTones(int channelId);
    Task<ErrorType> FxoSetAdditiveTone(int channelId, bool set);
    Task<ErrorType> FxoSetPtt(int channelId, bool on);
    Task<ErrorType> FxoStartNotchFilter(int channelId, int stageCount, int frequency, int q, int direction);
    Task<ErrorType> FxoStopNotchFilter(int channelId, int direction);
    Task<ErrorType> FxoStartToneDetector(int channelId, int packetLength, ToneDetectSetting[] toneDetectSettings);
    Task<ErrorType> FxoStopToneDetector(int channelId);
    Task<HookFlashResult> FxoHookFlash(int channelId);
    Task<ErrorType> UpdateVoiceGainParameters(int channelId, int voiceTxGain, int voiceRxGain);
    Task<ErrorType> CallProgressTone(CallProgressTone callProgressTone);
    Task<ErrorType> StartRadioActivityDetection(int channelId, RadioControlMode mode, VoiceActivityDetectionInfo? voiceActivityDetectionInfo);
    Task<ErrorType> StopRadioActivityDetection(int channelId);
    /// <summary>
    /// Returns the SDK's raw integer result rather than an ErrorType.
    /// </summary>
    Task<int> SendDialToneLostEvent(int channelId);
    Task SetVoiceDelay(int channelId, int txDelay, int rxDelay = 0);
    Task MuteChannel(int channelId, ChannelMuteStatus channelMuteStatus);
    Task<bool> IsVadActive(int channelId);
    Task<ChannelStatus> ChannelStatus(int channelId);
    Task<List<ChannelStatus>> AllChannelStatus();
    Task<int[]> GetDebugChannels();
    Task SetLedColor(LedColor ledColor, int channelId, bool on);
    Task<bool> IsAtaRecording();
    Task<bool> SetAtaRecording(AtaRecordSample ataRecordSample);

    Task<ErrorType> VoipDialAllChannels();
    Task<ErrorType> OnAllRadioControls();
    Task<ErrorType> OffAllRadioControls();
    Task<ErrorType> HookAll(bool enable);
    Task<ErrorType> EchoAll(bool enable);
    Task<ErrorType> AgcAll(bool enable);
    Task<ErrorType> NotchFilterAll(bool enable);
    Task<ErrorType> CallProgressToneAll(bool enable);
}
