/*
 * Holds one channel's voice and audio settings with their defaults, maps the port mode and notch
 * direction enums to the integer codes the vocal layer expects, and derives gain values from
 * RxLevel and TxLevel. CalculateGains picks a phone or radio formula by resource type. Each
 * formula always rewrites RxLevelDbOffset and TxLevelDbOffset. The codec or analog port gains and
 * the IPBX voice gains are written only when the matching UseServer flag is false. RxLevel and
 * TxLevel must be set before CalculateGains runs, and calling it again recomputes from the current
 * levels.
 */
namespace CimClient.Core.Api.Configs.Cim;

public class Channel
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public int PortId { get; set; }
    public string? SipAddress { get; set; }
    public int EamChannelId { get; set; } = -1;
    public int SipServerReRegistrationIntervalInSeconds { get; set; } = 120;

    public bool UseServerIpbxGains { get; set; } = false;
    public int IpbxVoiceTxGain { get; set; } = 0;
    public int IpbxVoiceRxGain { get; set; } = 0;

    public int RxLevel { get; set; } = 0;

    // max is +18 float is truncated to ints for to convert dB to gain scalar
    public int RxLevelDbOffset { get; set; }

    public int TxLevel { get; set; } = 0;

    public int TxLevelDbOffset { get; set; }

    public bool IsVoipEchoCancellerEnabled { get; set; } = true;
    public int VoipEchoCancellerMode { get; set; } = 0;

    public int VoipEchoCancellerTailLengthInMs { get; set; } = 16;
    public int VoipEchoCancellerDelayInMs { get; set; } = 68;
    public int VoipEchoCancellerLevelAdjust { get; set; } = 6;

    public bool IsVoipAgcEnabled { get; set; } = false;
    public int VoipAgcCenterShiftLevel { get; set; } = 1;
    public int VoipAgcExponentMaxValue { get; set; } = 5;
    public int VoipAgcSilenceThresholdValue { get; set; } = 750;
    public int VoipAgcSilenceHangoverValue { get; set; } = 24;

    public bool UseServerHardwareCodecAndAnalogGains { get; set; } = false;

    public PortMode CodecPortRxMode { get; set; } = PortMode.Ain;
    public int CodecPortRxGain { get; set; } = 15;
    public int CodecPortRxGainSig { get; set; } = 15;
    public int CodecPortRxGainMonitor { get; set; } = 15;
    public int CodecPortTxGain { get; set; } = 0;

    public PortMode AnalogPortRxMode { get; set; } = PortMode.Ain;
    public int AnalogPortRxGain { get; set; } = 15;
    public int AnalogPortRxGainSig { get; set; } = 15;
    public int AnalogPortRxGainMonitor { get; set; } = 15;
    public PortMode AnalogPortTxMode { get; set; } = PortMode.Default;
    public int AnalogPortTxGain { get; set; } = 0;
    public int AnalogPortTxGainCid { get; set; } = 0;

    public bool IsVoiceActivityDetectionEnabled { get; set; } = true;
    public int VoiceActivityDetectionThreshold { get; set; } = -35;
    public int VoiceActivityDetectionHangoverDurationInMs { get; set; } = 200;
    public int IncomingVoiceActivityDetectionHangoverDurationInMs { get; set; } = 5;
    public int VoiceActivityDetectionBpfCenter { get; set; } = 800;
    public int VoiceActivityDetectionBpfQValue { get; set; } = 3;

    public bool IsNotchFilterEnabled { get; set; } = true;
    public int NotchFilterStageCount { get; set; } = 1;
    public int NotchFilterFrequency { get; set; } = 2175;
    public int NotchFilterQValue { get; set; } = 7;
    public NotchFilterDirection NotchFilterDirection { get; set; } = NotchFilterDirection.Both;

    public int VoiceTxDelayInMs { get; set; } = 0;
    public int VoiceRxDelayInMs { get; set; } = 0;

    /// <summary>
    /// Ain and any value not listed fall to the default branch and give 1, so the codes returned
    /// are 0 to 4.
    /// </summary>
    public int GetVocalPortMode(PortMode portMode)
    {
        switch (portMode)
        {
            case PortMode.Default:
                return 0;
            case PortMode.Sig:
                return 2;
            case PortMode.Mon:
                return 3;
            case PortMode.Cid:
                return 4;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Both and any unlisted value give 3, so an unknown direction filters both ways.
    /// </summary>
    public int GetVocalNotchFilterDirection(NotchFilterDirection notchFilterDirection)
    {
        switch (notchFilterDirection)
        {
            case NotchFilterDirection.Tx:
                return 1;
            case NotchFilterDirection.Rx:
                return 2;
            case NotchFilterDirection.Both:
            default:
                return 3;
        }
    }

    /// <summary>
    /// Resource types other than Phone and Radio match no case and leave every property unchanged,
    /// including the dB offsets.
    /// </summary>
    public void CalculateGains(ResourceType resourceType, int ipbxToneGain)
    {
        switch (resourceType)
        {
            case ResourceType.Phone:
                CalculateGainsForPhone(ipbxToneGain);
                break;
            case ResourceType.Radio:
                CalculateGainsForRadio(ipbxToneGain);
                break;
        }
    }

    private void CalculateGainsForPhone(int ipbxToneGain)
    {
        // The locals start at the values kept when RxLevel falls outside -40 to +10: codec gain
        // 15, IPBX TX gain 0 and the -10 offset set below.
        var codecPortRxGain = 15;
        var codecPortTxGain = 0;
        var ipbxLinearTxGain = 0;
        // The IPBX RX gain is TxLevel raised by 12, so TxLevel 0 gives 12 and TxLevel -6 gives 6.
        var ipbxLinearRxGain = TxLevel + 12;
        /* Calculate Digital Gain. */
        RxLevelDbOffset = -10;
        // The TX offset is the tone gain negated, so ipbxToneGain 3 gives -3.
        TxLevelDbOffset = -1 * ipbxToneGain;

        switch (RxLevel)
        {
            /* RX Level between +10 and -20, no IPBX gain */
            case >= -20 and <= 10:
                codecPortRxGain = 15;
                // For example, RxLevel 0 gives IPBX TX gain -10, RxLevel -20 gives 10 and RxLevel
                // 10 gives -20, with codec gain fixed at 15.
                ipbxLinearTxGain = -10 - RxLevel;
                RxLevelDbOffset = -10;
                break;
            /* RX Level between -20 and -40, reduce CODEC gain and increase IPBX gain */
            case >= -40 and < -20:
                // For example, RxLevel -30 gives codec gain 25 and offset -20, and RxLevel -40
                // gives codec gain 35 and offset -30.
                codecPortRxGain = -5 - RxLevel;
                ipbxLinearTxGain = 0;
                RxLevelDbOffset = RxLevel + 10;
                break;
        }
        
        // The Sig and monitor gains take the same value as the plain RX gain.
        if (!UseServerHardwareCodecAndAnalogGains)
        {
            CodecPortRxGain = codecPortRxGain;
            CodecPortRxGainSig = codecPortRxGain;
            CodecPortRxGainMonitor = codecPortRxGain;
            CodecPortTxGain = codecPortTxGain;
        }

        if (!UseServerIpbxGains)
        {
            IpbxVoiceTxGain = ipbxLinearTxGain;
            IpbxVoiceRxGain = ipbxLinearRxGain;
        }
    }
    
    private void CalculateGainsForRadio(int ipbxToneGain)
    {
        // These values are kept when RxLevel is below -40 or above 10: analog RX gain 5, IPBX TX
        // gain 0 and offset 0.
        var codecAnalogPortRxGain = 5;
        var codecAnalogPortTxGain = 0;
        var ipbxLinearTxGain = 0;
        // For radios the IPBX RX gain is TxLevel raised by 3, where phones add 12.
        var ipbxLinearRxGain = TxLevel + 3;
        /* Calculate Digital Gain. */
        RxLevelDbOffset = 0;
        TxLevelDbOffset = -1 * ipbxToneGain;

        // Cases are tried in order, so the first takes -40 through 5, and the second, though
        // written from -40, only ever receives 6 through 10.
        switch (RxLevel)
        {
            /* RX Level between 6 and -40, no IPBX gain */
            case < 6 and >= -40:
                // For example, RxLevel -10 gives analog gain 15 and offset -10, and RxLevel 5
                // gives analog gain 0 and offset 5.
                codecAnalogPortRxGain = 5 - RxLevel;
                ipbxLinearTxGain = 0;
                RxLevelDbOffset = RxLevel;
                break;
            /* RX Level between +10 and 6, reduce CODEC gain and increase IPBX gain */
            case > -40 and <= 10:
                codecAnalogPortRxGain = 0;
                // For example, RxLevel 8 gives IPBX TX gain -3, with analog gain 0 and offset 5.
                ipbxLinearTxGain = 5 - RxLevel;
                RxLevelDbOffset = 5;
                break;
        }

        if (!UseServerHardwareCodecAndAnalogGains)
        {
            // Only the analog port gains are set for radios, and the codec port gains keep their
            // values.
            AnalogPortRxGain = codecAnalogPortRxGain;
            AnalogPortRxGainSig = codecAnalogPortRxGain;
            AnalogPortRxGainMonitor = codecAnalogPortRxGain;

            AnalogPortTxGain = codecAnalogPortTxGain;
            AnalogPortTxGainCid = codecAnalogPortTxGain;
        }

        if (!UseServerIpbxGains)
        {
            IpbxVoiceTxGain = ipbxLinearTxGain;
            IpbxVoiceRxGain = ipbxLinearRxGain;
        }
    }
}
