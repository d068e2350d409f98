/*
 * Plain data passed between the CIM client and the board adapter: LCD text, voice activity
 * detection settings, call progress tone choices, hook status, caller id and hook flash results.
 */
namespace CimClient.Infrastructure.Dtos;

public class LcdInfo
{
    /// <summary>
    /// There is no Row3: VocalAdapter.WriteToLcd leaves the third display row as it was.
    /// </summary>
    public string Row1 { get; set; }
    public string Row2 { get; set; }
    public string Row4 { get; set; }
}

public class VoiceActivityDetectionInfo
{
    public int Threshold { get; set; }
    public int HangoverDuration { get; set; }
    public int BpfCenter { get; set; }
    public int BpfQValue { get; set; }
}

/// <summary>Which call progress tones a channel detects.</summary>
public class CallProgressTone
{
    /// <summary>
    /// Enabled and ChannelId are fixed here. The three detection flags are set afterwards and only
    /// matter when Enabled is true.
    /// </summary>
    public CallProgressTone(bool enabled, int channelId)
    {
        Enabled = enabled;
        ChannelId = channelId;
    }

    public bool Enabled { get; }
    public int ChannelId { get; }
    public bool IsCallProgressToneDialToneDetectionEnabled { get; set; }
    public bool IsCallProgressToneBusyDetectionEnabled { get; set; }
    public bool IsCallProgressToneRingDetectionEnabled { get; set; }
}

public class ChannelStatus
{
    public int ChannelId { get; set; }

    /// <summary>Hook state: true when the channel is off hook.</summary>
    public bool GpioHc { get; set; }
}

public class ChannelCallerId
{
    public string Time { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
}

public class HookFlashResult
{
    public bool Success { get; set; }
    public int ResultCode { get; set; }
    public string ResultMessage { get; set; }
}
