/*
 * Contract for the layer that turns CIM client actions into operations on the board's channels.
 * Channel operations take a channel id and return an ErrorType, where Ok means success. The …All
 * methods act on every channel at once, and the status methods read hook state back.
 */
using CimClient.Core.Messaging.Messages;
using CimClient.Infrastructure.Dtos;
using CimClient.Infrastructure.SpTable;

namespace CimClient.Core.Vocal;

/// <summary>The board's channels as the CIM client drives them, and the client's start.</summary>
public interface IVocalManager
{
    Task<bool> Initialize();
    Task<bool> InitializeAsync();
    Task<bool> UnInitialize();
    Task<bool> OnUpdateConfig(UpdateConfig updateConfig, int retryCounter = 0);

    Task<ErrorType> OffHook(int channelId);
    Task<ErrorType> OnHook(int channelId);
    Task<ErrorType> OffPtt(int channelId);
    Task<ErrorType> OnPtt(int channelId);
    Task<ErrorType> ConferenceIncomingChannel(int channelId);
    Task<ErrorType> ConferenceOutgoingChannel(int channelId);
    Task<ErrorType> ChannelGenerateDtmf(int channelId, string digits);
    Task<ErrorType> GenerateTones(int channelId, string toneString);
    Task<ErrorType> StopTones(int channelId);
    /// <summary>
    /// rx and tx choose the sides to filter; stageCount, frequency and q shape the notch, and the
    /// adapter's FxoStartNotchFilter takes the same three values.
    /// </summary>
    Task<ErrorType> EnableNotchFilter(int channelId, bool rx, bool tx, int stageCount, int frequency, int q);
    Task<ErrorType> DisableNotchFilter(int channelId, bool rx, bool tx);
    Task<ErrorType> SetAdditiveTone(int channelId, bool set);
    Task<ErrorType> StartToneDetector(int channelId, ToneDetectSetting[] toneDetectArray);
    Task<ErrorType> StopToneDetector(int channelId);
    Task<ErrorType> UpdateGainParameters(int channelId, int voiceTxGain, int voiceRxGain);
    Task<ErrorType> SetRxDetectionMode(int channelId, RadioControlMode mode);
    Task<ErrorType> VoipDialAllChannels();
    Task<ErrorType> OnAllRadioControls();
    Task<ErrorType> OffAllRadioControls();
    Task<ErrorType> HookAll(bool enable);
    Task<ErrorType> EchoAll(bool enable);
    Task<ErrorType> AgcAll(bool enable);
    Task<ErrorType> NotchFilterAll(bool enable);
    Task<ErrorType> CallProgressToneAll(bool enable);
    Task<ErrorType> CallProgressTone(bool enable, int channelId);
    /// <summary>
    /// Returns a string, unlike the adapter's FxoHookFlash, which returns a HookFlashResult.
    /// </summary>
    Task<string> FxoHookFlash(int channelId);
    Task<int[]> GetDebugChannels();
    Task<ChannelStatus> GetChannelStatus(int channelId);
    Task<List<ChannelStatus>> GetAllChannelStatus();
}
