/*
 * Holds one CIM client's settings as settable properties, most with defaults, and turns some of
 * them into derived values. GetAtaSampleRecordingChannels expands a channel spec into a list of
 * channel numbers and caches that list in a private property, so its first call fixes the result
 * for the object's lifetime. Each GetCodecDisconnectToneN method formats its tone's fields into a
 * space-separated string, or returns null when that tone is disabled. The Resources list starts
 * empty rather than null.
 */
using System;
using System.Collections.Generic;
using CimClient.Infrastructure.Dtos;

namespace CimClient.Core.Api.Configs.Cim;

public class CimConfig
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string SipServerUrl { get; set; }
    public string SipPassword { get; set; }
    public int LocalSipPort { get; set; }
    public int RemoteSipPort { get; set; }

    public int SystemThreadPriorityLow { get; set; } = 90;
    public int SystemThreadPriorityHigh { get; set; } = 90;

    public int IpbxToneGain { get; set; } = 0;

    public int IpbxToneMax { get; set; } = -12;

    public int AlsaBufferDepthInMs { get; set; } = 64;
    public int AlsaBufferCushionInMs { get; set; } = 32;

    public int DtmfRxGain { get; set; } = 0;
    public int RtpEncodeGain { get; set; } = 0;
    public int RtpDecodeGain { get; set; } = 0;

    public int DtmfInitialDelayInMs { get; set; } = 3000;
    public int DtmfSpaceDurationInMs { get; set; } = 100;
    public int DtmfPauseDurationInMs { get; set; } = 2000;

    public int CodecRingSilencePeriodInMs { get; set; } = 6200;

    #region Sample Recording

    public bool IsAtaSampleRecordingEnabled { get; set; } = false;
    public int AtaSampleRecordingFirstChannel { get; set; } = 0;
    public int AtaSampleRecordingChannelCount { get; set; } = 0;
    /// <summary>
    /// A space-separated list of single channels and "first-last" ranges, such as "1 3-5". When
    /// empty, it is built from AtaSampleRecordingFirstChannel and AtaSampleRecordingChannelCount.
    /// </summary>
    public string AtaSampleRecordingChannelList { get; set; } = null;
    public int AtaSampleRecordingMode { get; set; } = 0;
    public int AtaSampleRecordingMaxSampleCount { get; set; } = 0;

    /// <summary>
    /// Cache filled by GetAtaSampleRecordingChannels. Once set, later edits to the channel
    /// properties no longer change what that method returns.
    /// </summary>
    private List<int> AtaSampleRecordingChannels { get; set; } = null;
    public AtaRecordSample SampleAudioRecording { get; set; } = null;

    /// <summary>
    /// Returns the cached list if there is one. Otherwise it parses AtaSampleRecordingChannelList
    /// and stores the result. An empty or unparsable spec gives an empty list, and only a non-empty
    /// result is cached.
    /// </summary>
    public List<int> GetAtaSampleRecordingChannels()
    {
        if (AtaSampleRecordingChannels != null)
            return AtaSampleRecordingChannels;

        List<int> channelList = new List<int>();

        // Used only when no explicit list is given, the first channel is in 0..15, and the count
        // is positive. A count of 0 leaves the list empty, so nothing is recorded.
        if (String.IsNullOrEmpty(AtaSampleRecordingChannelList)
            && AtaSampleRecordingFirstChannel >= 0 && AtaSampleRecordingFirstChannel <= 15
            && AtaSampleRecordingChannelCount > 0)
        {
            int fc = AtaSampleRecordingFirstChannel;
            int lc = AtaSampleRecordingFirstChannel + AtaSampleRecordingChannelCount - 1;

            // The last channel is capped at 15. For example, first 14 and count 4 give 17, which
            // becomes 15, so the spec is "14-15" and the result is [14, 15].
            if (lc > 15)
                lc = 15;

            // Writes the generated range back into the public property, so callers see it after
            // this call.
            AtaSampleRecordingChannelList = $"{fc}-{lc}";
        }

        if (String.IsNullOrEmpty(AtaSampleRecordingChannelList))
            return channelList;

        // Consecutive spaces produce empty sections. These fail both parses below and are skipped.
        string[] sections = AtaSampleRecordingChannelList.Split(" ");

        foreach (string section in sections)
        {
            // Whole numbers are added as they are, including negatives such as "-3", because
            // TryParse accepts a sign.
            if (Int32.TryParse(section, out int ch))
            {
                channelList.Add(ch);
            }
            else
            {
                // Anything that does not split into exactly two parts, such as "x" or "1-2-3", is
                // skipped without error.
                string[] rangeStr = section.Split("-");

                if (rangeStr.Length != 2)
                    continue;

                int first = -1;
                int last = -1;

                if (Int32.TryParse(rangeStr[0], out int firstInt))
                    first = firstInt;

                if (Int32.TryParse(rangeStr[1], out int lastInt))
                    last = lastInt;

                // A negative or unparsable end, or a reversed range such as "5-3", is skipped. So
                // "1 3-5 5-3" yields [1, 3, 4, 5]. Duplicates across sections are kept.
                if (first <= -1 || last <= -1 || last < first)
                    continue;

                while (first <= last)
                {
                    channelList.Add(first);
                    first++;
                }
            }
        }

        AtaSampleRecordingChannels = channelList;

        return AtaSampleRecordingChannels;
    }

    #endregion

    #region VOIP AGC/LEC Sample Recording
    public bool IsVoipAgcSampleRecordingEnabled { get; set; } = false;
    public int VoipAgcSampleRecordingChannel { get; set; } = 0;

    public bool IsVoipLecSampleRecordingEnabled { get; set; } = false;
    public int VoipLecSampleRecordingChannel { get; set; } = 0;

    #endregion

    #region VOCAL Log

    public bool IsVocalLogEnabled { get; set; } = false;
    public string VocalLogAtaLevel { get; set; } = "2";
    public string VocalLogSipLevel { get; set; } = "2";
    public string VocalLogRtpLevel { get; set; } = "2";
    public string VocalLogMgcLevel { get; set; } = "2";
    public string VocalLogNetLevel { get; set; } = "2";
    public string VocalLogOmcLevel { get; set; } = "2";
    public string VocalLogPmpLevel { get; set; } = "2";

    #endregion

    #region Codec Disconnect Silence

    public bool IsCodecDisconnectSilenceEnabled { get; set; } = false;
    public int CodecDisconnectSilenceDurationInMs { get; set; } = 15000;
    public int CodecDisconnectSilenceThresholdInDb { get; set; } = 0;

    #endregion

    #region Codec Disconnect Tone1
    public bool IsCodecDisconnectTone1Enabled { get; set; } = false;    
    public int CodecDisconnectTone1Frequency1InHz { get; set; } = 480;
    public int CodecDisconnectTone1Frequency1LevelInDb { get; set; } = -40;
    public int CodecDisconnectTone1Frequency2InHz { get; set; } = 620;
    public int CodecDisconnectTone1Frequency2LevelInDb { get; set; } = -40;
    public int CodecDisconnectTone1OnTimeInMs { get; set; } = 500;
    /// <summary>
    /// Nullable so a tone can have no off time. GetCodecDisconnectTone1 then lowers the cadence
    /// count from 2 to 1.
    /// </summary>
    public int? CodecDisconnectTone1OffTimeInMs { get; set; } = 500;
    public int CodecDisconnectTone1DurationInMs { get; set; } = 5000;
    public int CodecDisconnectTone1BandwidthInHz { get; set; } = 30;

    /// <summary>
    /// With the defaults and the tone enabled, this returns "2 2 0 480 -40 620 -40 500 500".
    /// Disabled returns null.
    /// </summary>
    public string GetCodecDisconnectTone1()
    {
        if (!IsCodecDisconnectTone1Enabled)
            return null;

        int cadenceCount = 2;

        // The count is 2 when both on and off times are present, or 1 when only the on time is.
        if (CodecDisconnectTone1OffTimeInMs == null)
            cadenceCount--;

        // A null off time interpolates as an empty string and leaves a trailing space, which Trim
        // removes.
        return $"2 {cadenceCount} 0 {CodecDisconnectTone1Frequency1InHz} {CodecDisconnectTone1Frequency1LevelInDb} {CodecDisconnectTone1Frequency2InHz} {CodecDisconnectTone1Frequency2LevelInDb} {CodecDisconnectTone1OnTimeInMs} {CodecDisconnectTone1OffTimeInMs}".Trim();
    }

    #endregion

    #region Codec Disconnect Tone2
    public bool IsCodecDisconnectTone2Enabled { get; set; } = false;    
    public int CodecDisconnectTone2Frequency1InHz { get; set; } = 480;
    public int CodecDisconnectTone2Frequency1LevelInDb { get; set; } = -40;
    public int CodecDisconnectTone2Frequency2InHz { get; set; } = 620;
    public int CodecDisconnectTone2Frequency2LevelInDb { get; set; } = -40;
    public int CodecDisconnectTone2OnTimeInMs { get; set; } = 250;
    public int? CodecDisconnectTone2OffTimeInMs { get; set; } = 250;
    public int CodecDisconnectTone2DurationInMs { get; set; } = 5000;
    public int CodecDisconnectTone2BandwidthInHz { get; set; } = 30;

    /// <summary>
    /// Same format as tone 1. With the defaults and the tone enabled, this returns "2 2 0 480 -40
    /// 620 -40 250 250".
    /// </summary>
    public string GetCodecDisconnectTone2()
    {
        if (!IsCodecDisconnectTone2Enabled)
            return null;

        int cadenceCount = 2;

        if (CodecDisconnectTone2OffTimeInMs == null)
            cadenceCount--;

        return $"2 {cadenceCount} 0 {CodecDisconnectTone2Frequency1InHz} {CodecDisconnectTone2Frequency1LevelInDb} {CodecDisconnectTone2Frequency2InHz} {CodecDisconnectTone2Frequency2LevelInDb} {CodecDisconnectTone2OnTimeInMs} {CodecDisconnectTone2OffTimeInMs}".Trim();
    }

    #endregion

    #region Codec Disconnect Tone3
    public bool IsCodecDisconnectTone3Enabled { get; set; } = false;
    public int CodecDisconnectTone3Frequency1InHz { get; set; } = 350;
    public int CodecDisconnectTone3Frequency1LevelInDb { get; set; } = -40;
    public int CodecDisconnectTone3Frequency2InHz { get; set; } = 440;
    public int CodecDisconnectTone3Frequency2LevelInDb { get; set; } = -40;
    public int CodecDisconnectTone3OnTimeInMs { get; set; } = 0;
    public int? CodecDisconnectTone3OffTimeInMs { get; set; } = null;
    public int CodecDisconnectTone3DurationInMs { get; set; } = 5000;
    public int CodecDisconnectTone3BandwidthInHz { get; set; } = 30;

    /// <summary>
    /// Same format as tone 1. With the defaults (off time null), enabling this tone returns "2 1 0
    /// 350 -40 440 -40 0", with no off-time field.
    /// </summary>
    public string GetCodecDisconnectTone3()
    {
        if (!IsCodecDisconnectTone3Enabled)
            return null;

        int cadenceCount = 2;

        if (CodecDisconnectTone3OffTimeInMs == null)
            cadenceCount--;

        return $"2 {cadenceCount} 0 {CodecDisconnectTone3Frequency1InHz} {CodecDisconnectTone3Frequency1LevelInDb} {CodecDisconnectTone3Frequency2InHz} {CodecDisconnectTone3Frequency2LevelInDb} {CodecDisconnectTone3OnTimeInMs} {CodecDisconnectTone3OffTimeInMs}".Trim();
    }

    #endregion

    #region Line Flash

    public int LineFlashDurationInMs { get; set; } = 500;

    #endregion
    /// <summary>
    /// Starts as an empty list, so it can be enumerated without a null check unless a caller
    /// assigns null.
    /// </summary>
    public List<CimResource> Resources { get; set; } = new List<CimResource>();
}
