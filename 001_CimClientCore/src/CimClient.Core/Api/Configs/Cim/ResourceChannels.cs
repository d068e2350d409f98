/*
 * Data shapes for a resource's channels in the CIM config: receive and transmit channels built on
 * Channel, radio channels with their tone frequencies, and tone generator strings with their
 * delays.
 */
namespace CimClient.Core.Api.Configs.Cim;

public class RxChannel : Channel
{
}

public class TxChannel : Channel
{
    public bool OnCall { get; set; }
}

public class RadioChannel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int ToneFrequencyInHz { get; set; }
    /// <summary>
    /// Optional: null when the radio channel sets no frequency for this transmit tone.
    /// </summary>
    public int? Transmit1ToneFrequencyInHz { get; set; }
    public int? Transmit2ToneFrequencyInHz { get; set; }
}

/// <summary>Tone generator strings and the time they take before the additive tones start.</summary>
public class ToneInfo
{
    public string GuardToneSequence { get; set; }
    public string RadioChannelSequence { get; set; }
    public int AdditiveGuardToneDelay { get; set; }
    public int AdditiveRadioChannelToneDelay { get; set; }
}
