/*
 * Start-up settings for the board SDK. VocalAdapter.Initialize(InitInfo) writes the system fields
 * and one SIP provider block per channel into the SDK's configuration, saves the file and starts
 * the SDK. It then applies each channel's device type, mute and gains from SipServerInfos.
 */
namespace CimClient.Infrastructure.Dtos;

/// <summary>What the SDK is configured with when it starts: the system settings and a SIP provider per channel.</summary>
public class InitInfo
{
    /// <summary>
    /// VocalAdapter writes this to sip_local_port. Most system fields below go to a key with a
    /// similar name, and bools are written as 1 or 0.
    /// </summary>
    public int LocalSipPort { get; set; }
    public int RemoteSipPort { get; set; }
    public int SystemThreadPriorityLow { get; set; }
    public int SystemThreadPriorityHigh { get; set; }
    public int IpbxToneGain { get; set; }
    public int IpbxToneMax { get; set; }
    public int DtmfRxGain { get; set; }
    public int RtpEncodeGain { get; set; }
    public int RtpDecodeGain { get; set; }
    public int DtmfSpaceDuration { get; set; }
    public int DtmfPauseDurationInMs { get; set; }
    public int CodecRingSilencePeriod { get; set; }
    public bool CodecLineInUseInhibit { get; set; }
    public bool IsVocalLogEnabled { get; set; }
    public string VocalLogAtaLevel { get; set; }
    public string VocalLogSipLevel { get; set; }
    public string VocalLogRtpLevel { get; set; }
    public string VocalLogMgcLevel { get; set; }
    public string VocalLogNetLevel { get; set; }
    public string VocalLogOmcLevel { get; set; }
    public string VocalLogPmpLevel { get; set; }
    public bool IsCodecDisconnectSilenceEnabled { get; set; }
    public int CodecDisconnectSilenceDurationInMs { get; set; }
    public int CodecDisconnectSilenceThresholdInDb { get; set; }
    public bool IsCodecDisconnectTone1Enabled { get; set; }
    /// <summary>
    /// A null tone string is written as an empty string.
    /// </summary>
    public string CodecDisconnectTone1 { get; set; }
    public int CodecDisconnectTone1DurationInMs { get; set; }
    public int CodecDisconnectTone1BandwidthInHz { get; set; }
    public bool IsCodecDisconnectTone2Enabled { get; set; }
    public string CodecDisconnectTone2 { get; set; }
    public int CodecDisconnectTone2DurationInMs { get; set; }
    public int CodecDisconnectTone2BandwidthInHz { get; set; }
    public bool IsCodecDisconnectTone3Enabled { get; set; }
    public string CodecDisconnectTone3 { get; set; }
    public int CodecDisconnectTone3DurationInMs { get; set; }
    public int CodecDisconnectTone3BandwidthInHz { get; set; }
    /// <summary>
    /// Written to the SDK's hook_flash_duration key.
    /// </summary>
    public int LineFlashDurationInMs { get; set; }
    /// <summary>
    /// Optional: when null, the two ALSA buffer keys are not set at start-up.
    /// </summary>
    public AlsaInfo AlsaInfo { get; set; }
    /// <summary>
    /// Applied separately by VocalAdapter.SetAtaRecording, which writes each field as an
    /// ata_sample_record key and writes enable last.
    /// </summary>
    public AtaRecordSample AtaRecordSample { get; set; }
    public AudioRecording VoipAgcSampleRecording { get; set; }
    public AudioRecording VoipLecSampleRecording { get; set; }
    /// <summary>
    /// Starts as an empty list. A board channel from 0 to 15 with no entry here gets empty user,
    /// password and domain values in its provider block.
    /// </summary>
    public List<SipResourceInfo> SipServerInfos { get; set; } = new List<SipResourceInfo>();
}

public class AlsaInfo
{
    public int BufferDepthInMilliseconds { get; set; }
    public int BufferCushionInMilliseconds { get; set; }
}

public class AtaRecordSample
{
    public bool Enable { get; set; }
    /// <summary>
    /// Written as is to ata_sample_record.channel_list; null becomes an empty string.
    /// </summary>
    public string ChannelList { get; set; }
    public int Mode { get; set; }
    public int Limit { get; set; }
    public int RecordStartChannelNumber { get; set; }
    public string Filename { get; set; }
}

public class AudioRecording
{
    public int Channel { get; set; }
    public bool Enable { get; set; }
}

/// <summary>A channel's SIP provider and audio settings.</summary>
public class SipResourceInfo
{
    /// <summary>
    /// Matched against channels 0 to 15 when provider settings are written. After start-up the
    /// entries are walked again to set device type, mute and gains.
    /// </summary>
    public int ChannelId { get; set; }
    public string ResourceName { get; set; }
    public int ResourceId { get; set; }
    public string DisplayName { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string AuthenticationName { get; set; }
    public string SipServer { get; set; }
    public string Domain { get; set; }
    public string ProxyDomain { get; set; }
    public string RegisterDomain { get; set; }
    public ChannelMuteStatus ChannelMuteStatus { get; set; }
    /// <summary>
    /// SIP_INTERCOM makes the channel an application extension using the analog port rx and tx
    /// modes. Any other value makes it FXO using CodecPortRxMode.
    /// </summary>
    public DeviceType DeviceType { get; set; }
    public int SipServerReRegistrationIntervalInSeconds { get; set; }
    public bool UseServerIpbxGains { get; set; }
    /// <summary>
    /// Applied together with IpbxVoiceRxGain after start-up and sent to the SDK through its
    /// set-gain event.
    /// </summary>
    public int IpbxVoiceTxGain { get; set; }
    public int IpbxVoiceRxGain { get; set; }
    public int RxLevel { get; set; }
    public int RxLevelDbOffset { get; set; }
    public int TxLevel { get; set; }
    public int TxLevelDbOffset { get; set; }
    /// <summary>
    /// The echo canceller and AGC fields are written as per-channel keys, for example
    /// 3_voip_agc_enable for channel 3.
    /// </summary>
    public bool IsVoipEchoCancellerEnabled { get; set; }
    public int VoipEchoCancellerMode { get; set; }
    public int VoipEchoCancellerTailLength { get; set; }
    public int VoipEchoCancellerDelay { get; set; }
    public int VoipEchoCancellerLevelAdjust { get; set; }
    public bool IsVoipAgcEnabled { get; set; }
    public int VoipAgcCenterShiftLevel { get; set; }
    public int VoipAgcExponentMaxValue { get; set; }
    public int VoipAgcSilenceThresholdValue { get; set; }
    public int VoipAgcSilenceHangoverValue { get; set; }
    public bool UseServerHardwareCodecAndAnalogGains { get; set; }
    public int CodecPortRxMode { get; set; }
    public int CodecPortRxGain { get; set; }
    public int CodecPortRxGainSig { get; set; }
    public int CodecPortRxGainMon { get; set; }
    public int CodecPortTxGain { get; set; }
    public int AnalogPortRxMode { get; set; }
    public int AnalogPortRxGain { get; set; }
    public int AnalogPortRxGainSig { get; set; }
    public int AnalogPortRxGainMon { get; set; }
    public int AnalogPortTxMode { get; set; }
    public int AnalogPortTxGain { get; set; }
    public int AnalogPortTxGainCid { get; set; }
    /// <summary>
    /// VoipDialAllChannels dials this address for the channel and skips the channel when the
    /// address is empty or null.
    /// </summary>
    public string ConferenceAddress { get; set; }
    public bool RadioAlwaysOffHook { get; set; }
}
