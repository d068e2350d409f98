/*
 * Drives the CIM board through the Vocal SDK wrapper and turns the SDK's status reports into
 * adapter events. Start-up writes configuration keys, saves them and starts the SDK with this
 * object registered as its callback. Per-channel commands then set parameters and fire SDK events,
 * returning the SDK's integer result cast to ErrorType. The SIP resource list captured at start-up
 * is the shared state that later calls read to find used channels, conference addresses and debug
 * channels. Status reports arrive through ReportStatus and are dispatched by status code.
 */
using System.Security.Cryptography;
using CimClient.Core.Api.Configs.Cim;
using CimClient.Infrastructure.Dtos;
using CimClient.Infrastructure.SpTable;
using Microsoft.Extensions.Logging;
using vocal_tellaro_gateway;
using Symlist = vocal_tellaro_gateway.VocalWrapper.Symlist;

namespace CimClient.Infrastructure;

/// <summary>
/// The CIM board driven through the Vocal SDK (VocalWrapper), the way VocalWrapperMain drives each feature;
/// the SDK's status reports come back as this adapter's events.
/// </summary>
public class VocalAdapter : ICimAdapter, VocalWrapper.ICallback
{
    /// <summary>
    /// The number of channels that get a SIP provider block at start-up. Loops over the live board
    /// use GetChannelCount instead.
    /// </summary>
    private const int ChannelCount = 16;
    /// <summary>
    /// An extra wait after each DTMF digit, on top of its generate duration, before the next digit
    /// is sent.
    /// </summary>
    private const int DtmfGapInMs = 80;

    private readonly VocalWrapper _vocal = new();
    /// <summary>
    /// Captured from InitInfo at start-up and read by GetDebugChannels and VoipDialAllChannels. It
    /// starts empty, so those calls also work before any start-up.
    /// </summary>
    private List<SipResourceInfo> _sipResourceInfos = new();
    /// <summary>
    /// Set only by Startup and cleared by Shutdown. Both Initialize overloads and UnInitialize
    /// check it.
    /// </summary>
    private bool _running;
    /// <summary>
    /// The LCD is started on its first write and has to be started again after a shutdown.
    /// </summary>
    private bool _lcdStarted;

    public event Func<LogLevel, string, bool, Task>? OnLogMessage;
    public event Action<int, DisconnectCallState>? OnDisconnectCallStateChanged;
    public event Action<int, OutgoingCallState>? OnOutgoingCallStateChanged;
    public event Action<int, IncomingCallState>? OnIncomingCallStateChanged;
    public event Action<int, RadioStatus>? OnRadioStateChanged;
    public event Action<int, SpeechStatus>? OnSpeechStateChanged;
    public event Action<int, ChannelCallerId>? OnCallerIdReceived;
    public event Action<int, CallProgressToneDetectionStatus>? OnCallProgressToneDetectionStatus;
    public event Action<int, ushort>? OnDtmfDetected;
    public event Action<int>? OnSipChannelRegistered;
    public event Action<int, int>? OnSipChannelErrorRegistering;

    #region Start and stop

    public Task<ErrorType> Initialize(CimConfig cimConfig)
    {
        // A second call while the SDK is running returns AlreadyInitialized without touching the
        // SDK. Otherwise the SDK's startup result, where 0 means success, is cast to ErrorType.
        if (_running) return Task.FromResult(ErrorType.AlreadyInitialized);

        return Task.FromResult((ErrorType)Startup());
    }

    public Task<ResultCode> Initialize(InitInfo initInfo)
    {
        // Stopping a running SDK first means that calling this again restarts the SDK with the
        // settings written below.
        if (_running) Shutdown();

        // Keep the list, because the loops below and later calls such as GetDebugChannels and
        // VoipDialAllChannels read it.
        _sipResourceInfos = initInfo.SipServerInfos;
        SetCfg("sip_local_port", initInfo.LocalSipPort);
        SetCfg("sip_remote_port", initInfo.RemoteSipPort);
        SetCfg("system_thread_priority_low", initInfo.SystemThreadPriorityLow);
        SetCfg("system_thread_priority_high", initInfo.SystemThreadPriorityHigh);
        SetCfg("ipbx_tone_gain", initInfo.IpbxToneGain);
        SetCfg("ipbx_tone_max", initInfo.IpbxToneMax);
        SetCfg("dtmf_rx_gain", initInfo.DtmfRxGain);
        SetCfg("rtp_encode_gain", initInfo.RtpEncodeGain);
        SetCfg("rtp_decode_gain", initInfo.RtpDecodeGain);
        SetCfg("dtmf_space_duration", initInfo.DtmfSpaceDuration);
        SetCfg("codec_ring_silence_period", initInfo.CodecRingSilencePeriod);
        SetCfg("codec_line_in_use_inhibit", initInfo.CodecLineInUseInhibit);
        SetCfg("codec_disconnect_silence_enable", initInfo.IsCodecDisconnectSilenceEnabled);
        SetCfg("codec_disconnect_silence_duration", initInfo.CodecDisconnectSilenceDurationInMs);
        SetCfg("codec_disconnect_silence_threshold", initInfo.CodecDisconnectSilenceThresholdInDb);
        // Null tones are written as empty strings rather than passed on as null.
        SetCfg("codec_disconnect_tone_1", initInfo.CodecDisconnectTone1 ?? "");
        SetCfg("codec_disconnect_tone_2", initInfo.CodecDisconnectTone2 ?? "");
        SetCfg("codec_disconnect_tone_3", initInfo.CodecDisconnectTone3 ?? "");
        SetCfg("hook_flash_duration", initInfo.LineFlashDurationInMs);
        // The ALSA keys are written only when those settings are present; otherwise they are not
        // set here.
        if (initInfo.AlsaInfo != null)
        {
            SetCfg("alsa_buffer_depth", initInfo.AlsaInfo.BufferDepthInMilliseconds);
            SetCfg("alsa_buffer_cushion", initInfo.AlsaInfo.BufferCushionInMilliseconds);
        }
        SetCfg("log.enable", initInfo.IsVocalLogEnabled);

        // one SIP provider a channel; a channel without a resource has none, so it does not register
        for (var channel = 0; channel < ChannelCount; channel++)
        {
            // Find returns null for a channel with no resource. Its provider keys are still
            // written, as empty values and a 0 interval, which overwrites any earlier values for
            // that channel.
            var info = _sipResourceInfos.Find(ssi => ssi.ChannelId == channel);
            // The key prefix has a double underscore, for example 3__voip_provider_1 for channel
            // 3. The echo and AGC keys below use a single underscore, for example
            // 3_voip_agc_enable.
            var key = $"{channel}__voip_provider_1";
            SetCfg(key + ".user_name", info?.Username ?? "");
            SetCfg(key + ".auth_name", info?.AuthenticationName ?? "");
            SetCfg(key + ".password", info?.Password ?? "");
            SetCfg(key + ".display_name", info?.DisplayName ?? "");
            SetCfg(key + ".domain_name", info?.Domain ?? "");
            SetCfg(key + ".proxy_name", info?.ProxyDomain ?? "");
            SetCfg(key + ".registrar_name", info?.RegisterDomain ?? "");
            SetCfg(key + ".registration_interval", info?.SipServerReRegistrationIntervalInSeconds ?? 0);
            // The audio keys below are written only for channels that have a resource.
            if (info == null) continue;

            SetCfg($"{channel}_voip_echo_canceller_enable", info.IsVoipEchoCancellerEnabled);
            SetCfg($"{channel}_voip_echo_canceller_mode", info.VoipEchoCancellerMode);
            SetCfg($"{channel}_voip_echo_canceller_tail_length", info.VoipEchoCancellerTailLength);
            SetCfg($"{channel}_voip_echo_canceller_delay", info.VoipEchoCancellerDelay);
            SetCfg($"{channel}_voip_echo_canceller_level_adjust", info.VoipEchoCancellerLevelAdjust);
            SetCfg($"{channel}_voip_agc_enable", info.IsVoipAgcEnabled);
            SetCfg($"{channel}_voip_agc_center_shift_level", info.VoipAgcCenterShiftLevel);
            SetCfg($"{channel}_voip_agc_exponent_max", info.VoipAgcExponentMaxValue);
            SetCfg($"{channel}_voip_agc_silence_threshold", info.VoipAgcSilenceThresholdValue);
            SetCfg($"{channel}_voip_agc_silence_hangover", info.VoipAgcSilenceHangoverValue);
        }
        // The file is saved before Startup, so the SDK starts with the values just written.
        _vocal.SaveConfigFile();

        var result = Startup();
        // A failed start returns FAILURE before any per-channel parameter is set, and _running
        // stays false.
        if (result != 0) return Task.FromResult(ResultCode.FAILURE);

        foreach (var info in _sipResourceInfos)
        {
            var channel = info.ChannelId;
            // SIP_INTERCOM channels become application extensions with analog port modes. Every
            // other device type is set up as FXO with the codec port rx mode.
            if (info.DeviceType == DeviceType.SIP_INTERCOM)
            {
                _vocal.SetIntParameter(Symlist.parm__ipbx_device_type, channel, VocalWrapper.TELEPHONE_DEVICE_TYPE_APPLICATION_EXTENSION);
                _vocal.SetIntParameter(Symlist.parm__analog_port_rx_mode, channel, info.AnalogPortRxMode);
                _vocal.SetIntParameter(Symlist.parm__analog_port_tx_mode, channel, info.AnalogPortTxMode);
            }
            else
            {
                _vocal.SetIntParameter(Symlist.parm__ipbx_device_type, channel, VocalWrapper.TELEPHONE_DEVICE_TYPE_FXO);
                _vocal.SetIntParameter(Symlist.parm__codec_port_rx_mode, channel, info.CodecPortRxMode);
            }
            SetMute(channel, info.ChannelMuteStatus);
            SetGains(channel, info.IpbxVoiceTxGain, info.IpbxVoiceRxGain);
        }

        return Task.FromResult(ResultCode.SUCCESS);
    }

    public Task<ErrorType> UnInitialize()
    {
        // Returns AlreadyUninitialized without calling the SDK when it was never started or is
        // already stopped.
        if (!_running) return Task.FromResult(ErrorType.AlreadyUninitialized);

        Shutdown();
        return Task.FromResult(ErrorType.Ok);
    }

    public Task<string?> GetSdkVersion()
    {
        // Major and minor version are both read from channel 0; for example, 5 and 2 give "5.2".
        return Task.FromResult<string?>(
            $"{_vocal.GetIntParameter(Symlist.major_version, 0)}.{_vocal.GetIntParameter(Symlist.minor_version, 0)}");
    }

    private int Startup()
    {
        // This object is registered for the SDK's callbacks before the SDK starts, so the callback
        // methods below receive its status reports and log output.
        _vocal.SetCallback(this);
        var result = _vocal.SystemStartup(new[] { "CimClient" });
        // Any nonzero startup result leaves the adapter marked as not running.
        _running = result == 0;
        return result;
    }

    private void Shutdown()
    {
        _vocal.SystemShutdown();
        _running = false;
        // Clearing this makes the next LCD write start the display again.
        _lcdStarted = false;
    }

    #endregion

    #region Calls

    /// <summary>
    /// Answering is a dial to the conference address on the same channel.
    /// </summary>
    public Task<ErrorType> AnswerIncomingCall(int channelId, string conference) => DialSipAddress(channelId, conference);

    /// <summary>Takes the channel off hook and calls the address, as VocalWrapperMain's VOIP Dial does.</summary>
    public Task<ErrorType> DialSipAddress(int channelId, string address)
    {
        // The channel goes off hook first, then the dial string is set, then the call event places
        // the call to that address. Only the result of the last event is returned.
        _vocal.SetEvent(VocalWrapper.VCEVENT__OFFHOOK, channelId);
        _vocal.SetStringParameter(Symlist.parm__api_dial_string, channelId, address);
        return Result(_vocal.SetEvent(VocalWrapper.VCEVENT__INITIATE_PHONE_CALL, channelId));
    }

    public Task<ErrorType> FxoHangUp(int channelId) => Result(_vocal.SetEvent(VocalWrapper.VCEVENT__ONHOOK, channelId));

    public Task<ErrorType> TakeResourceOffHook(int channelId) => Result(_vocal.SetEvent(VocalWrapper.VCEVENT__OFFHOOK, channelId));

    public Task<HookFlashResult> FxoHookFlash(int channelId)
    {
        // Unlike the other commands, the raw code is kept. Success is true when the code is 0;
        // otherwise the message names the code, so result 5 gives "Vocal hook flash error 5".
        var result = _vocal.SetEvent(VocalWrapper.VCEVENT__HOOK_FLASH, channelId);
        return Task.FromResult(new HookFlashResult
        {
            Success = result == 0,
            ResultCode = result,
            ResultMessage = result == 0 ? "OK" : $"Vocal hook flash error {result}"
        });
    }

    public Task<ErrorType> FxoSetPtt(int channelId, bool on)
        => Result(_vocal.SetEvent(on ? VocalWrapper.VCEVENT__ANALOG_PTT_ON : VocalWrapper.VCEVENT__ANALOG_PTT_OFF, channelId));

    /// <summary>Sends DTMF digits, each for <paramref name="durationMs"/> or until the token is cancelled; ',' pauses.</summary>
    public async Task<ErrorType> FxoDial(int channelId, string digits, int durationMs, CancellationTokenSource? cancellationTokenSource, bool remote)
    {
        // Without a token source the digit loop cannot be cancelled.
        var token = cancellationTokenSource?.Token ?? CancellationToken.None;
        // Duration, playback and transmit method are set once for the whole string, before any
        // digit. remote selects RTP; otherwise transmission is off.
        _vocal.SetIntParameter(Symlist.parm__voip_dtmf_generate_duration, channelId, durationMs);
        _vocal.SetIntParameter(Symlist.parm__voip_dtmf_generate_playback_enable, channelId, 1);
        _vocal.SetIntParameter(Symlist.parm__voip_dtmf_transmit_method, channelId,
            remote ? VocalWrapper.DTMF_TRANSMIT_METHOD_RTP : VocalWrapper.DTMF_TRANSMIT_METHOD_OFF);

        try
        {
            // Each character, including a comma, takes durationMs + 80 ms. For example, "12,3"
            // with 100 ms takes four steps of 180 ms, and the comma sends nothing.
            foreach (var digit in digits)
            {
                if (digit != ',')
                {
                    // The digit's character code is passed as the int parameter, and the update
                    // event then makes the SDK generate it.
                    _vocal.SetIntParameter(Symlist.parm__voip_dtmf_generate_digit, channelId, digit);
                    _vocal.SetEvent(VocalWrapper.VCEVENT__DTMF_PARAMETER_UPDATED, channelId);
                }
                await Task.Delay(durationMs + DtmfGapInMs, token);
            }
        }
        catch (TaskCanceledException)
        {
            // A cancel during a wait stops the tone generator to cut off a digit that is still
            // playing. The method still returns Ok, as it does after a completed string.
            _vocal.SetEvent(VocalWrapper.VCEVENT__STOP_TONE_GENERATOR, channelId);
        }

        return ErrorType.Ok;
    }

    /// <summary>
    /// Asks the SDK to report a dial-tone-lost status for the channel and returns the SDK's raw
    /// result.
    /// </summary>
    public Task<int> SendDialToneLostEvent(int channelId)
        => Task.FromResult(_vocal.ReportStatus(VocalWrapper.VPSTAT__CP_DIALTONE_LOST, 0, channelId));

    #endregion

    #region Tones

    public Task<ErrorType> FxoGenerateTones(int channelId, string toneString)
    {
        // The tone string is set first and the execute event then plays it. Only the result of
        // that event is returned.
        _vocal.SetToneParameters(channelId, toneString);
        return Result(_vocal.SetEvent(VocalWrapper.VCEVENT__EXECUTE_TGEN_TONE, channelId));
    }

    public Task<ErrorType> FxoStopTones(int channelId) => Result(_vocal.SetEvent(VocalWrapper.VCEVENT__STOP_TONE_GENERATOR, channelId));

    public Task<ErrorType> FxoSetAdditiveTone(int channelId, bool set)
    {
        // Only sets the parameter and always reports Ok.
        _vocal.SetIntParameter(Symlist.parm__tone_additive, channelId, set ? 1 : 0);
        return Task.FromResult(ErrorType.Ok);
    }

    /// <summary>
    /// direction is passed to the SDK as an int; NotchFilterAll uses 3.
    /// </summary>
    public Task<ErrorType> FxoStartNotchFilter(int channelId, int stageCount, int frequency, int q, int direction)
        => Result(_vocal.StartNotchFilter(channelId, stageCount, frequency, q, direction));

    public Task<ErrorType> FxoStopNotchFilter(int channelId, int direction) => Result(_vocal.StopNotchFilter(channelId, direction));

    public Task<ErrorType> FxoStartToneDetector(int channelId, int packetLength, ToneDetectSetting[] toneDetectSettings)
    {
        // Each setting is copied field by field into the SDK's coefficient type, keeping the array
        // order.
        var coefs = toneDetectSettings.Select(tds => new VocalWrapper.ToneDetectorCoef
        {
            DemodFrequency = tds.DemodFrequency,
            PhaseLimit = tds.PhaseLimit,
            Threshold = tds.Threshold,
            OffToOn = tds.OffToOn,
            OnKeep = tds.OnKeep,
            OnToOff = tds.OnToOff,
            Mask = tds.Mask
        }).ToArray();
        return Result(_vocal.StartToneDetector(channelId, packetLength, coefs));
    }

    public Task<ErrorType> FxoStopToneDetector(int channelId) => Result(_vocal.StopToneDetector(channelId));

    public Task<ErrorType> CallProgressTone(CallProgressTone callProgressTone)
    {
        // When disabled, the detector for the channel is stopped, whatever the detection flags
        // say.
        if (!callProgressTone.Enabled) return Result(_vocal.StopCallProgressToneDetector(callProgressTone.ChannelId));

        // Silence detection is always in the mask, and each enabled flag adds its group. For
        // example, dial tone and busy give SILENCE | DIALTONE | BUSY.
        var mask = VocalWrapper.CP_STATUS_GROUP__SILENCE;
        if (callProgressTone.IsCallProgressToneDialToneDetectionEnabled) mask |= VocalWrapper.CP_STATUS_GROUP__DIALTONE;
        if (callProgressTone.IsCallProgressToneBusyDetectionEnabled) mask |= VocalWrapper.CP_STATUS_GROUP__BUSY;
        if (callProgressTone.IsCallProgressToneRingDetectionEnabled) mask |= VocalWrapper.CP_STATUS_GROUP__RRING;
        return Result(_vocal.StartCallProgressToneDetector(callProgressTone.ChannelId, mask));
    }

    #endregion

    #region Audio and radio control

    public Task<ErrorType> UpdateVoiceGainParameters(int channelId, int voiceTxGain, int voiceRxGain)
        => Result(SetGains(channelId, voiceTxGain, voiceRxGain));

    /// <summary>
    /// Both delays are set together, so leaving out rxDelay resets the receive delay to 0.
    /// </summary>
    public Task SetVoiceDelay(int channelId, int txDelay, int rxDelay = 0)
    {
        _vocal.SetIntParameter(Symlist.parm__tx_delay, channelId, txDelay);
        _vocal.SetIntParameter(Symlist.parm__rx_delay, channelId, rxDelay);
        return Task.CompletedTask;
    }

    public Task MuteChannel(int channelId, ChannelMuteStatus channelMuteStatus)
    {
        SetMute(channelId, channelMuteStatus);
        return Task.CompletedTask;
    }

    public Task<ErrorType> StartRadioActivityDetection(int channelId, RadioControlMode mode, VoiceActivityDetectionInfo? voiceActivityDetectionInfo)
    {
        // Only VOX and Vad map to a radio control. Undefined, RxDetectionDisabled and
        // RADIO_STANDBY all start RADIO_CONTROL__NONE.
        var control = mode switch
        {
            RadioControlMode.VOX => VocalWrapper.RADIO_CONTROL__VOX,
            RadioControlMode.Vad => VocalWrapper.RADIO_CONTROL__VAD,
            _ => VocalWrapper.RADIO_CONTROL__NONE
        };
        // VAD parameters are written only in Vad mode and only when they are given; otherwise the
        // channel's VAD parameters are not changed here.
        if (control == VocalWrapper.RADIO_CONTROL__VAD && voiceActivityDetectionInfo != null)
        {
            _vocal.SetIntParameter(Symlist.parm__generic_vad_threshold, channelId, voiceActivityDetectionInfo.Threshold);
            _vocal.SetIntParameter(Symlist.parm__generic_vad_hangover_duration, channelId, voiceActivityDetectionInfo.HangoverDuration);
            _vocal.SetIntParameter(Symlist.parm__generic_vad_bpf_center, channelId, voiceActivityDetectionInfo.BpfCenter);
            _vocal.SetIntParameter(Symlist.parm__generic_vad_bpf_qval, channelId, voiceActivityDetectionInfo.BpfQValue);
        }
        return Result(_vocal.StartRadioControl(channelId, control));
    }

    public Task<ErrorType> StopRadioActivityDetection(int channelId) => Result(_vocal.StopRadioControl(channelId));

    public Task<bool> IsVadActive(int channelId) => Task.FromResult(_vocal.GetIntParameter(Symlist.stat__generic_vad_active, channelId) != 0);

    public Task<ChannelStatus> ChannelStatus(int channelId)
    {
        // Hook state is one bit of the codec GPIO status word, so GpioHc is true when that bit is
        // set.
        var gpio = _vocal.GetIntParameter(Symlist.stat__discrete_codec_gpio, channelId);
        return Task.FromResult(new ChannelStatus
        {
            ChannelId = channelId,
            GpioHc = (gpio & VocalWrapper.DISCRETE_CODEC_HC_BIT) != 0
        });
    }

    public async Task<List<ChannelStatus>> AllChannelStatus()
    {
        var statuses = new List<ChannelStatus>();
        // Loops up to the channel count the SDK reports, not ChannelCount, and reads each entry
        // through ChannelStatus.
        for (var channel = 0; channel < _vocal.GetChannelCount(); channel++)
        {
            statuses.Add(await ChannelStatus(channel));
        }
        return statuses;
    }

    /// <summary>The channels that no resource uses: free for trying the board.</summary>
    public Task<int[]> GetDebugChannels()
    {
        // A channel is free when no SIP resource from the last start-up names it. For example,
        // resources on channels 0 and 2 of a four-channel board leave {1, 3}. Before any start-up,
        // every channel is listed.
        return Task.FromResult(Enumerable.Range(0, _vocal.GetChannelCount())
            .Where(channel => _sipResourceInfos.All(ssi => ssi.ChannelId != channel)).ToArray());
    }

    #endregion

    #region Board

    public Task WriteToLcd(LcdInfo lcdInfo)
    {
        // On the first write only, the backlight is turned on and the LCD is started; Shutdown
        // resets the flag.
        if (!_lcdStarted)
        {
            _vocal.SetLed(VocalWrapper.LED_CIM_LCD_BACKLIGHT, 0, VocalWrapper.LED_ON);
            _vocal.LcdStartup(VocalWrapper.LCD_CLEAR, VocalWrapper.LCD_CURSOR_ON);
            _lcdStarted = true;
        }

        // Only the column count is used, to pad each row.
        var (_, columns) = _vocal.LcdGetSize();
        // The index is the display row, so Row4 goes to row 3 and the null at row 2 leaves that
        // row as it was.
        var rows = new[] { lcdInfo.Row1, lcdInfo.Row2, null, lcdInfo.Row4 };
        for (var row = 0; row < rows.Length; row++)
        {
            if (rows[row] == null) continue;
            _vocal.LcdSetCursorPos(row, 0);
            // Padding to the full width overwrites leftover characters. For example, "Idle" on 16
            // columns prints 4 letters and 12 spaces.
            _vocal.LcdPrint(rows[row]!.PadRight(columns));
        }
        return Task.CompletedTask;
    }

    public Task SetLedColor(LedColor ledColor, int channelId, bool on)
    {
        // The colour not chosen is always turned off, and on=false turns both off, so at most one
        // of the channel's two LEDs is lit.
        var state = on ? VocalWrapper.LED_ON : VocalWrapper.LED_OFF;
        _vocal.SetLed(VocalWrapper.LED_CIM_LED_GREEN, channelId, ledColor == LedColor.Green ? state : VocalWrapper.LED_OFF);
        _vocal.SetLed(VocalWrapper.LED_CIM_LED_RED, channelId, ledColor == LedColor.Red ? state : VocalWrapper.LED_OFF);
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only when the saved value is the string "1", which is how SetCfg writes true.
    /// </summary>
    public Task<bool> IsAtaRecording() => Task.FromResult(_vocal.GetCfgParameter("ata_sample_record.enable") == "1");

    public Task<bool> SetAtaRecording(AtaRecordSample ataRecordSample)
    {
        SetCfg("ata_sample_record.channel_list", ataRecordSample.ChannelList ?? "");
        SetCfg("ata_sample_record.start_channel", ataRecordSample.RecordStartChannelNumber);
        SetCfg("ata_sample_record.mode", ataRecordSample.Mode);
        SetCfg("ata_sample_record.limit", ataRecordSample.Limit);
        SetCfg("ata_sample_record.filename", ataRecordSample.Filename ?? "");
        // Enable is written last, after the settings it uses.
        SetCfg("ata_sample_record.enable", ataRecordSample.Enable);
        // Reads the enable key back. The result is true when the key now matches the request and
        // false when the SDK did not keep the value.
        return Task.FromResult(IsAtaRecording().Result == ataRecordSample.Enable);
    }

    #endregion

    #region All channels

    public Task<ErrorType> VoipDialAllChannels()
    {
        // Resources without a conference address are skipped, and Ok is returned whatever each
        // dial reports.
        foreach (var info in _sipResourceInfos.Where(ssi => !string.IsNullOrEmpty(ssi.ConferenceAddress)))
        {
            DialSipAddress(info.ChannelId, info.ConferenceAddress);
        }
        return Task.FromResult(ErrorType.Ok);
    }

    public Task<ErrorType> OnAllRadioControls()
    {
        // The same fixed VAD settings are used for every channel, unlike
        // StartRadioActivityDetection, whose caller supplies them.
        var vad = new VoiceActivityDetectionInfo { Threshold = -16, HangoverDuration = 400, BpfCenter = 800, BpfQValue = 3 };
        return ForAllChannels(channel => StartRadioActivityDetection(channel, RadioControlMode.Vad, vad).Result);
    }

    /// <summary>
    /// StopRadioControl is passed as a method group because it already has the Func&lt;int, int&gt;
    /// shape.
    /// </summary>
    public Task<ErrorType> OffAllRadioControls() => ForAllChannels(_vocal.StopRadioControl);

    /// <summary>
    /// true takes every channel off hook; false puts every channel on hook.
    /// </summary>
    public Task<ErrorType> HookAll(bool enable)
        => ForAllChannels(channel => _vocal.SetEvent(enable ? VocalWrapper.VCEVENT__OFFHOOK : VocalWrapper.VCEVENT__ONHOOK, channel));

    /// <summary>
    /// Writes the per-channel key for every channel and then saves the file. The result is that of
    /// the save, not of each key.
    /// </summary>
    public Task<ErrorType> EchoAll(bool enable) => SetCfgAll("voip_echo_canceller_enable", enable);

    public Task<ErrorType> AgcAll(bool enable) => SetCfgAll("voip_agc_enable", enable);

    /// <summary>
    /// Every channel gets the same one-stage filter with frequency 2175, q 7 and direction 3.
    /// Disabling stops direction 3.
    /// </summary>
    public Task<ErrorType> NotchFilterAll(bool enable)
        => ForAllChannels(channel => enable ? _vocal.StartNotchFilter(channel, 1, 2175, 7, 3) : _vocal.StopNotchFilter(channel, 3));

    /// <summary>
    /// When enabling, all three detections are turned on for every channel. When disabling, the
    /// flags are ignored and each detector is stopped.
    /// </summary>
    public Task<ErrorType> CallProgressToneAll(bool enable)
        => ForAllChannels(channel => CallProgressTone(new CallProgressTone(enable, channel)
        {
            IsCallProgressToneDialToneDetectionEnabled = true,
            IsCallProgressToneBusyDetectionEnabled = true,
            IsCallProgressToneRingDetectionEnabled = true
        }).Result);

    /// <summary>
    /// Runs on every channel even after a failure and returns the first nonzero result. For
    /// example, results 0, 7 and 3 give 7, and all zeros give Ok.
    /// </summary>
    private Task<ErrorType> ForAllChannels(Func<int, int> action)
    {
        var result = 0;
        for (var channel = 0; channel < _vocal.GetChannelCount(); channel++)
        {
            var channelResult = action(channel);
            if (result == 0) result = channelResult;
        }
        return Result(result);
    }

    /// <summary>
    /// Adapts actions that return an ErrorType to the int overload.
    /// </summary>
    private Task<ErrorType> ForAllChannels(Func<int, ErrorType> action) => ForAllChannels(channel => (int)action(channel));

    private Task<ErrorType> SetCfgAll(string name, bool enable)
    {
        for (var channel = 0; channel < _vocal.GetChannelCount(); channel++)
        {
            SetCfg($"{channel}_{name}", enable);
        }
        return Result(_vocal.SaveConfigFile());
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Casts any SDK integer to ErrorType, so codes without a name pass through unchanged.
    /// </summary>
    private static Task<ErrorType> Result(int result) => Task.FromResult((ErrorType)result);

    private void SetCfg(string name, string value) => _vocal.SetCfgParameter(name, value);

    private void SetCfg(string name, int value) => _vocal.SetCfgParameter(name, value.ToString());

    /// <summary>
    /// Bools are stored as "1" and "0", which IsAtaRecording relies on when it reads enable back.
    /// </summary>
    private void SetCfg(string name, bool value) => _vocal.SetCfgParameter(name, value ? "1" : "0");

    private int SetGains(int channelId, int voiceTxGain, int voiceRxGain)
    {
        _vocal.SetIntParameter(Symlist.parm__ipbx_voice_tx_gain, channelId, voiceTxGain);
        _vocal.SetIntParameter(Symlist.parm__ipbx_voice_rx_gain, channelId, voiceRxGain);
        // Both gains are set as parameters and this event then applies them; the event's result is
        // what callers see.
        return _vocal.SetEvent(VocalWrapper.VCEVENT__SET_IPBX_GAIN, channelId);
    }

    /// <summary>Mutes a side of the channel through its analog loopback, as VocalWrapperMain's Channel Type does.</summary>
    private void SetMute(int channelId, ChannelMuteStatus channelMuteStatus)
    {
        // MUTE sets both loopback bits. UNMUTED, its aliases and any other value give no loopback.
        var loopback = channelMuteStatus switch
        {
            ChannelMuteStatus.RX_MUTED => VocalWrapper.ANALOG_LOOPBACK_RX,
            ChannelMuteStatus.TX_MUTED => VocalWrapper.ANALOG_LOOPBACK_TX,
            ChannelMuteStatus.MUTE => VocalWrapper.ANALOG_LOOPBACK_RX | VocalWrapper.ANALOG_LOOPBACK_TX,
            _ => VocalWrapper.ANALOG_LOOPBACK_NONE
        };
        _vocal.SetIntParameter(Symlist.parm__analog_loopback, channelId, loopback);
    }

    #endregion

    #region Vocal callbacks

    public void FormattedPrintRoutine(string str)
    {
        // SDK print text is forwarded at Debug level with its trailing newlines removed; the
        // returned Task is not awaited.
        OnLogMessage?.Invoke(LogLevel.Debug, str.TrimEnd('\n'), true);
    }

    public void ReportStatus(int channel, int status, int svalue)
    {
        switch (status)
        {
            case VocalWrapper.VSTAT_IPBX_SIP_REGISTRATION_STATUS:
                // The low 11 bits hold the response code. Unregister reports and codes of 100 or
                // below raise no event.
                var response = svalue & 0x7FF;
                var unregister = (svalue & VocalWrapper.SIP_REGISTER_STATUS__UNREGISTER_FLAG) != 0;
                if (unregister || response <= 100) return;
                // Only the SDK's success code raises OnSipChannelRegistered. Every other code
                // above 100 is reported as a registration error with that code.
                if (response == VocalWrapper.SIP_REGISTER_STATUS__SUCCESS) OnSipChannelRegistered?.Invoke(channel);
                else OnSipChannelErrorRegistering?.Invoke(channel, response);
                break;
            case VocalWrapper.VSTAT_IPBX_CALL_RINGING:
                // Caller details are read from the channel's status strings. OnCallerIdReceived
                // fires only when a user name is present, while INCOMING_CALL fires in every case.
                var callerId = new ChannelCallerId
                {
                    Time = _vocal.GetStringParameter(Symlist.stat__ipbx_fxo_incoming_time, channel),
                    Username = _vocal.GetStringParameter(Symlist.stat__ipbx_fxo_incoming_user_name, channel),
                    DisplayName = _vocal.GetStringParameter(Symlist.stat__ipbx_fxo_incoming_display_name, channel)
                };
                if (!string.IsNullOrEmpty(callerId.Username)) OnCallerIdReceived?.Invoke(channel, callerId);
                OnIncomingCallStateChanged?.Invoke(channel, IncomingCallState.INCOMING_CALL);
                break;
            // Only a media status with the active bit set is reported as early media. Other media
            // changes match no case and are dropped.
            case VocalWrapper.VSTAT_MEDIA_SESSION_STATUS_CHANGED when (svalue & VocalWrapper.VOIP_API_MEDIA_ACTIVE_BIT) != 0:
                OnIncomingCallStateChanged?.Invoke(channel, IncomingCallState.EARLY_MEDIA);
                break;
            case VocalWrapper.VSTAT_IPBX_REMOTE_REJECT:
                // A reject with value 408 is reported as a timeout, and any other value as a
                // cancel.
                OnIncomingCallStateChanged?.Invoke(channel, svalue == 408 ? IncomingCallState.CALL_TIMEOUT : IncomingCallState.CANCEL_RECEIVED);
                break;
            case VocalWrapper.VSTAT_IPBX_REMOTE_DISCONNECT:
                OnDisconnectCallStateChanged?.Invoke(channel, DisconnectCallState.REMOTE_DISCONNECT);
                break;
            case VocalWrapper.VSTAT_IPBX_CALL_PROGRESSING:
                // The top five bits of the 16 select the outcome: 0x0800 is ringing, 0x2000 is
                // answered and 0x9000 is rejected. Other values raise nothing.
                var progress = svalue & 0xF800;
                if (progress == 0x0800) OnOutgoingCallStateChanged?.Invoke(channel, OutgoingCallState.RINGING);
                else if (progress == 0x2000) OnOutgoingCallStateChanged?.Invoke(channel, OutgoingCallState.ANSWERED);
                else if (progress == 0x9000) OnOutgoingCallStateChanged?.Invoke(channel, OutgoingCallState.REJECTED);
                break;
            // VAD and VOX reports raise the same speech event, so handlers cannot tell which
            // detector fired.
            case VocalWrapper.VCSTAT__VAD_ON:
            case VocalWrapper.VSTAT_VOX_ON:
                OnSpeechStateChanged?.Invoke(channel, SpeechStatus.On);
                break;
            case VocalWrapper.VCSTAT__VAD_OFF:
            case VocalWrapper.VSTAT_VOX_OFF:
                OnSpeechStateChanged?.Invoke(channel, SpeechStatus.Off);
                break;
            case VocalWrapper.VSTAT_RADIO_ACTIVE:
                OnRadioStateChanged?.Invoke(channel, RadioStatus.ACTIVE);
                break;
            case VocalWrapper.VSTAT_RADIO_INACTIVE:
                OnRadioStateChanged?.Invoke(channel, RadioStatus.INACTIVE);
                break;
            // Tone-detected digits and RTP-received digits are read from different SDK values but
            // raise the same OnDtmfDetected.
            case VocalWrapper.VCSTAT__EVENT_DTMF_TONE_DETECTED:
                OnDtmfDetected?.Invoke(channel, _vocal.GetIntParameter(Symlist.stat__dtmf_detect, channel));
                break;
            case VocalWrapper.VCSTAT__RTP_DTMF_RECEIVED:
                OnDtmfDetected?.Invoke(channel, _vocal.GetIntParameter(Symlist.parm__voip_dtmf_receive_digit, channel));
                break;
            case VocalWrapper.VPSTAT__CP_BUSY_FOUND:
                OnCallProgressToneDetectionStatus?.Invoke(channel, CallProgressToneDetectionStatus.BusyTone);
                break;
            case VocalWrapper.VPSTAT__CP_DIALTONE_FOUND:
                OnCallProgressToneDetectionStatus?.Invoke(channel, CallProgressToneDetectionStatus.ContinuousTone);
                break;
            case VocalWrapper.VPSTAT__CP_SILENCE_FOUND:
                OnCallProgressToneDetectionStatus?.Invoke(channel, CallProgressToneDetectionStatus.SilenceTone);
                break;
            // Losing dial tone and finding RRING both report NoneDetected.
            case VocalWrapper.VPSTAT__CP_DIALTONE_LOST:
            case VocalWrapper.VPSTAT__CP_RRING_FOUND:
                OnCallProgressToneDetectionStatus?.Invoke(channel, CallProgressToneDetectionStatus.NoneDetected);
                break;
        }
    }

    /// <summary>
    /// Timer ticks need no handling here.
    /// </summary>
    public void TimerTick(int tick_cnt)
    {
    }

    public VocalWrapper.SipResponse MessageReceive(int channel, VocalWrapper.MessageInfo info)
    {
        // Every incoming SIP message is answered 200 OK, and its content is not examined.
        return new VocalWrapper.SipResponse { ReasonPhrase = "OK", Status = 200 };
    }

    public void MessageResponse(int channel, string call_id, uint cseq, VocalWrapper.SipResponse response)
    {
    }

    public void NewSipMessage(int channel, string message, int direction)
    {
    }

    /// <summary>
    /// Keeps the call id the SDK proposes, unchanged.
    /// </summary>
    public string NewSipCallId(int channel, string call_id, int request_method) => call_id;

    public void NewSipCall(int channel, string dial_string)
    {
    }

    public void TcpDisconnect(int channel, int request_method, string call_id, int provider_index, bool local_disconnect)
    {
    }

    public void ConfigOverride()
    {
    }

    public int RandomBits(byte[] bytes)
    {
        // The SDK asks for random bytes. The buffer is filled in place from the system's
        // cryptographic random generator, and 1 is returned.
        RandomNumberGenerator.Fill(bytes);
        return 1;
    }

    #endregion
}
