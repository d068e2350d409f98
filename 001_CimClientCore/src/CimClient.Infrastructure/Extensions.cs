/*
 * Converts a DTMF digit code reported by the SDK into its character.
 */
using vocal_tellaro_gateway;

namespace CimClient.Infrastructure;

public static class Extensions
{
    /// <summary>The character of a DTMF digit as the SDK reports it.</summary>
    public static char DtmfToAscii(ushort digit)
    {
        if (digit == VocalWrapper.DTMF_DIGIT_R)
            return 'R';

        // The R code is checked before this mask, which keeps only the low four bits. For example,
        // a masked 12 that matches none of the checks below gives 'a' + 2, which is 'c'.
        digit &= 0x0F;
        if (digit == VocalWrapper.DTMF_DIGIT_STAR)
            return '*';
        if (digit == VocalWrapper.DTMF_DIGIT_POUND)
            return '#';
        if (digit <= VocalWrapper.DTMF_DIGIT_9)
            return (char)('0' + digit);
        return (char)('a' + digit - 10);
    }
}
