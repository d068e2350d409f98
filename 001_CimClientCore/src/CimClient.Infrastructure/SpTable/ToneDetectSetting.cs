namespace CimClient.Infrastructure.SpTable;

/// <summary>Coefficients of one tone of the tone detector (VocalWrapper.ToneDetectorCoef).</summary>
public class ToneDetectSetting
{
    public short DemodFrequency { get; set; }
    public short PhaseLimit { get; set; }
    public short Threshold { get; set; }
    public short OffToOn { get; set; }
    public short OnKeep { get; set; }
    public short OnToOff { get; set; }
    public ushort Mask { get; set; }
}
