using System;
using System.Runtime.InteropServices;

namespace vocal_tellaro_gateway {

    public partial class VocalWrapper {

        /* Events the application sets (vocal_set_event). */
        public const int VCEVENT__OFFHOOK = 0x7E01;
        /// <summary>
        /// Event codes run from 0x7E01 to 0x7E0B, all within the ushort that SetEvent passes.
        /// </summary>
        public const int VCEVENT__ONHOOK = 0x7E02;
        public const int VCEVENT__HOOK_FLASH = 0x7E03;
        public const int VCEVENT__ANALOG_PTT_ON = 0x7E04;
        public const int VCEVENT__ANALOG_PTT_OFF = 0x7E05;
        public const int VCEVENT__INITIATE_PHONE_CALL = 0x7E06;
        public const int VCEVENT__DTMF_PARAMETER_UPDATED = 0x7E07;
        public const int VCEVENT__EXECUTE_TGEN_TONE = 0x7E08;
        public const int VCEVENT__STOP_TONE_GENERATOR = 0x7E09;
        public const int VCEVENT__RESET_PHYSICAL_INTERFACE = 0x7E0A;
        public const int VCEVENT__SET_IPBX_GAIN = 0x7E0B;

        /* Statuses Vocal reports (report status callback). */
        public const int VSTAT_IPBX_CALL_RINGING = 0x7F01;
        /// <summary>
        /// Status codes run from 0x7F01 to 0x7F1E and arrive in ReportStatusCallback as ushort.
        /// </summary>
        public const int VSTAT_IPBX_REMOTE_DISCONNECT = 0x7F02;
        public const int VSTAT_IPBX_CALL_PROGRESSING = 0x7F03;
        public const int VSTAT_IPBX_SIP_REGISTRATION_STATUS = 0x7F04;
        public const int VSTAT_IPBX_CALL_ACCEPTED = 0x7F05;
        public const int VSTAT_IPBX_REMOTE_REJECT = 0x7F06;
        public const int VSTAT_LOW_LEVEL_PORT_STATUS_CHANGED = 0x7F07;
        public const int VSTAT_TELEPHONE_DEVICE_STATUS_CHANGED = 0x7F08;
        public const int VSTAT_SYSTEM_WARNING = 0x7F09;
        public const int VSTAT_RTP_SESSION_STARTED = 0x7F0A;
        public const int VSTAT_RTP_SESSION_STOPPED = 0x7F0B;
        public const int VSTAT_RADIO_ACTIVE = 0x7F0C;
        public const int VSTAT_RADIO_INACTIVE = 0x7F0D;
        public const int VSTAT_RTP_JITTER_BUFFER_STATUS_CHANGED = 0x7F0E;
        public const int VSTAT_MEDIA_SESSION_STATUS_CHANGED = 0x7F0F;
        public const int VSTAT_VOX_ON = 0x7F10;
        public const int VSTAT_VOX_OFF = 0x7F11;
        public const int VCSTAT__RTP_DTMF_RECEIVED = 0x7F12;
        public const int VCSTAT__EVENT_DTMF_TONE_DETECTED = 0x7F13;
        public const int VCSTAT__EVENT_DTMF_TONE_UNDETECTED = 0x7F14;
        public const int VCSTAT__CONTROL_CHANGED_NOTIFY = 0x7F15;
        public const int VCSTAT__VAD_ON = 0x7F16;
        public const int VCSTAT__VAD_OFF = 0x7F17;
        public const int VCSTAT__TELEPHONE_READY = 0x7F18;
        public const int VPSTAT__TONE_DETECTOR_EVENT = 0x7F19;
        public const int VPSTAT__CP_DIALTONE_FOUND = 0x7F1A;
        public const int VPSTAT__CP_DIALTONE_LOST = 0x7F1B;
        public const int VPSTAT__CP_BUSY_FOUND = 0x7F1C;
        public const int VPSTAT__CP_RRING_FOUND = 0x7F1D;
        public const int VPSTAT__CP_SILENCE_FOUND = 0x7F1E;

        /* Device state (svalue of VSTAT_TELEPHONE_DEVICE_STATUS_CHANGED), type and port modes. */
        public const int TELEPHONE_DEVICE_STATE_IDLE = 0x0001;
        /// <summary>
        /// 0x0006 covers bits 0x0002 and 0x0004.
        /// </summary>
        public const int TELEPHONE_DEVICE_STATE_ORIGINATE_MASK = 0x0006;
        public const int TELEPHONE_DEVICE_TYPE_FXO = IPBX_DEV__FXO;
        public const int TELEPHONE_DEVICE_TYPE_APPLICATION_EXTENSION = 0x00C0;
        public const int RSYNC_MODE_TELEPHONY = 1;
        public const int TSYNC_MODE_AS_RSYNC_PLAYBACK = 2;
        public const int IPBX_FLAGS__SIP_CALL_ACTIVE = 0x0002;

        /* Older names of existing constants. */
        public const int DTMF_DIGIT_9 = DTMF__DIGIT_9;
        /// <summary>
        /// Members assigned from another constant share its value, so both names change together.
        /// Members given a literal stand alone.
        /// </summary>
        public const int DTMF_DIGIT_STAR = DTMF__DIGIT_STAR;
        public const int DTMF_DIGIT_POUND = DTMF__DIGIT_POUND;
        public const int DTMF_DIGIT_R = DTMF__DIGIT_HOOKFLASH;
        public const int DTMF_RECEIVE_METHOD_AUDIO = 1;
        public const int DTMF_RECEIVE_METHOD_RTP = 2;
        public const int DTMF_RECEIVE_METHOD_SIP = 3;
        public const int RADIO_CONTROL_TYPE_VOX = RADIO_CONTROL__VOX;
        public const int RADIO_CONTROL_TYPE_VAD = RADIO_CONTROL__VAD;
        public const int REQUEST_METHOD_MESSAGE = SIP_METHOD_MESSAGE;
        public const int SIP_MESSAGE_DIRECTION_SEND = SIP_MESSAGE_DIR_SEND;
        public const int ANALOG_LOOPBACK_RX = ANALOG_LOOPBACK_RX_MUTE;
        public const int ANALOG_LOOPBACK_TX = ANALOG_LOOPBACK_TX_MUTE;
        public const int CALL_PROGRESS_DIALTONE = CP_STATUS_GROUP__DIALTONE;
        public const int FP_CONTROL_UP = CIM_INPUT__UP;
        public const int FP_CONTROL_DOWN = CIM_INPUT__DOWN;
        public const int FP_CONTROL_LEFT = CIM_INPUT__LEFT;
        public const int FP_CONTROL_RIGHT = CIM_INPUT__RIGHT;
        public const int FP_CONTROL_CENTER = CIM_INPUT__CENTER;
        public const int LED_CIM_LED_RED = CIM_LED__CHANNEL_R;
        public const int LED_CIM_LED_GREEN = CIM_LED__CHANNEL_G;
        public const int LED_CIM_LCD_BACKLIGHT = CIM_LED__LCD_BACKLIGHT;
        public const int LED_OPIM_BOARD_RED = OPIM_LED__OPIM_R;
        public const int LED_OPIM_BOARD_GREEN = OPIM_LED__OPIM_G;
        public const int LED_OPIM_SELECTED_RED = OPIM_LED__SELECTED_R;
        public const int LED_OPIM_SELECTED_GREEN = OPIM_LED__SELECTED_G;
        public const int LED_OPIM_UNSELECTED_RED = OPIM_LED__UNSELECTED_R;
        public const int LED_OPIM_UNSELECTED_GREEN = OPIM_LED__UNSELECTED_G;
        public const int LED_OPIM_SPARE_RED = OPIM_LED__SPARE_R;
        public const int LED_OPIM_SPARE_GREEN = OPIM_LED__SPARE_G;
        public const int LED_OPIM_LCD_BACKLIGHT = OPIM_LED__LCD_BACKLIGHT;
        public const int LED_OPRA_AUX_RED = OPRA_LED__AUX_R;
        public const int LED_OPRA_AUX_GREEN = OPRA_LED__AUX_G;
        public const int LED_OPRA_OPRA_RED = OPRA_LED__OPRA_R;
        public const int LED_OPRA_OPRA_GREEN = OPRA_LED__OPRA_G;
        public const int LED_OPRA_LCD_BACKLIGHT = OPRA_LED__LCD_BACKLIGHT;
        public const int LED_OFF = 0;
        public const int LED_ON = 1;
        public const int LCD_CLEAR = 0;
        public const int LCD_CURSOR_ON = 3;

        /** Board controls read with GetControl and reported by VCSTAT__CONTROL_CHANGED_NOTIFY. */
        public static class Controllist {
            public const int control__opim_volume_select = OPIM_INPUT__SELECTED_VOLUME;
            public const int control__opim_button_select = OPIM_INPUT__SELECTED_BUTTON;
            public const int control__opim_volume_unselect = OPIM_INPUT__UNSELECTED_VOLUME;
            public const int control__opim_button_unselect = OPIM_INPUT__UNSELECTED_BUTTON;
            public const int control__opim_foot_pedal_detect = OPIM_INPUT__FOOT_PEDAL_DETECTED;
            public const int control__opim_foot_pedal_ptt = OPIM_INPUT__FOOT_PEDAL_PTT;
            public const int control__opim_aux_ptt = OPIM_INPUT__AUX_PTT;
            public const int control__opim_handset_primary_ptt = OPIM_INPUT__PRIMARY_HANDSET_PTT;
            public const int control__opim_handset_secondary_ptt = OPIM_INPUT__SECONDARY_HANDSET_PTT;
            public const int control__opim_handset_primary_hook = OPIM_INPUT__PRIMARY_HANDSET_HOOK_STATE;
            public const int control__opim_handset_secondary_hook = OPIM_INPUT__SECONDARY_HANDSET_HOOK_STATE;
            public const int control__opim_lcd_up = OPIM_INPUT__LCD_UP;
            public const int control__opim_lcd_center = OPIM_INPUT__LCD_CENTER;
            public const int control__opim_lcd_down = OPIM_INPUT__LCD_DOWN;
            public const int control__opim_power_select = OPIM_OUTPUT__SELECTED_POWER;
            public const int control__opra_lcd_up = OPRA_INPUT__LCD_UP;
            public const int control__opra_lcd_down = OPRA_INPUT__LCD_DOWN;
            public const int control__opra_lcd_center = OPRA_INPUT__LCD_CENTER;
            public const int control__opra_volume = OPRA_INPUT__AUX_VOLUME;
            public const int control__opra_switch = OPRA_INPUT__OPRA_SWITCH;
            public const int control__opra_button = OPRA_INPUT__AUX_BUTTON;
            public const int control__opra_detect_1 = OPRA_INPUT__DETECT_1;
            public const int control__opra_detect_2 = OPRA_INPUT__DETECT_2;
        }

        /// <summary>
        /// Callback is read by static methods, so it is shared by every instance. Constructing a
        /// wrapper clears it and the delegate fields, but registers nothing with native code.
        /// </summary>
        public VocalWrapper() { 
            Callback = null;
            ClearCallbackPointers();
        }

	    /** Establishes the internal callback pointers */
	    private void SetCallbackPointers() { 

		    // Each assignment creates a delegate. Keeping it in a field keeps it reachable,
		    // because the garbage collector does not track the function pointer handed to native
		    // code.
		    FormatPrintRoutinePtr = FormattedPrintRoutineCallback;
		    TimerTickPtr = TimerTickCallback;
		    ReportStatusPtr = ReportStatusCallback;
		    MessageReceivePtr = MessageReceiveCallback;
		    MessageResponsePtr = MessageResponseCallback;
		    SipNewMessagePtr = SipNewMessageCallback;
		    SipNewCallIdPtr = SipNewCallIdCallback;
		    SipNewCallPtr = SipNewCallCallback;
		    SipTcpDisconnectPtr = SipTcpDisconnectCallCallback;
		    ConfigOverridePtr = ConfigOverrideCallback;
		    RandomBitsPtr = RandomBitsCallback;
        }

	   	/** Clears the internal callback pointers */
	    private void ClearCallbackPointers() {
            
		    FormatPrintRoutinePtr = null;
		    TimerTickPtr = null;
		    ReportStatusPtr = null;
		    MessageReceivePtr = null;	
		    MessageResponsePtr = null;
		    SipNewMessagePtr = null;
		    SipNewCallIdPtr = null;
		    SipNewCallPtr = null;
		    SipTcpDisconnectPtr = null;
		    ConfigOverridePtr = null;
		    RandomBitsPtr = null;
        }

	    /** Used to set the single instance exported (static) callbacks provided in this file */
	    private void SetNativeCallbacks() {

		    // All eleven pointers are passed together. A null delegate is marshalled as a null
		    // function pointer, which is how SetCallback(null) and SystemShutdown unregister the
		    // callbacks.
		    vocal_set_formatted_print_routine_callback(FormatPrintRoutinePtr);
		    vocal_set_timer_tick_callback(TimerTickPtr);
		    vocal_set_report_status_callback(ReportStatusPtr);
		    vocal_set_message_receive_callback(MessageReceivePtr);
		    vocal_set_message_response_callback(MessageResponsePtr);
		    vocal_set_sip_new_message_callback(SipNewMessagePtr);
		    vocal_set_sip_new_call_id_callback(SipNewCallIdPtr);
		    vocal_set_sip_new_call_callback(SipNewCallPtr);
		    vocal_set_sip_tcp_disconnect_callback(SipTcpDisconnectPtr);
		    vocal_set_config_override_callback(ConfigOverridePtr);
		    vocal_set_random_bits_callback(RandomBitsPtr);
        }

	    /** Registers an instance of the C# callback interface for asynchronous delegate calling. */
	    public void SetCallback(ICallback cb) 
        {
            // The delegate fields must be set or cleared before SetNativeCallbacks hands them to
            // native code.
            Callback = cb;

    		if (Callback == null) {
                ClearCallbackPointers();
            } else { 
                SetCallbackPointers();
            }
            
            SetNativeCallbacks();
        }


	    /* Public wrapper for the native library: */
	    public int GetChannelCount() 
        { 
		    return vocal_get_channel_count();
        }

	    public int SystemStartup(string[] args) 
        { 
		    // args.Length is passed as the argument count, so args must not be null.
		    return vocal_system_startup(args.Length, args);
        }

	    public void SystemShutdown() 
        { 
		    // Native shutdown runs first and the callbacks are unregistered after it, so callbacks
		    // raised during shutdown still reach Callback.
		    vocal_system_shutdown();
            ClearCallbackPointers();
		    SetNativeCallbacks();
        }

	    public void SetCfgParameter(string name, string val) 
        { 
		    vocal_set_cfg_parameter(name, val);
        }

	    public string GetCfgParameter(string name)
        {
		    string result;
		    // The value must fit in 256 bytes including its terminating zero, since
		    // PtrToStringAnsi reads up to the first zero.
		    const int res_size = 256;
		    IntPtr res = Marshal.AllocHGlobal(res_size);

		    vocal_get_cfg_parameter(name, res, res_size);

		    result = Marshal.PtrToStringAnsi(res);
		    Marshal.FreeHGlobal(res);

		    return result;
        }

	    public int SaveConfigFile() 
        {
		    return vocal_save_config_file();
        }

	    public int ReloadConfigFile() 
        {
		    return vocal_reload_config_file();
        }

	    public void SetStringParameter(Symlist index, int channel, string val)
        {
		    // The buffer is freed as soon as vocal_set_parameter returns. The length counts the
		    // terminating zero, so "abc" gives 4. The last argument is 1 for string values and 0
		    // for integer values in these wrappers.
		    IntPtr data = Marshal.StringToHGlobalAnsi(val);
		    vocal_set_parameter((int)index, data, val.Length + 1, (ushort)channel, 1);
		    Marshal.FreeHGlobal(data);
        }

	    public void SetIntParameter(Symlist index, int channel, int val) 
        {
		    // Only the first two bytes are copied. On a little-endian machine that means only the
		    // low 16 bits reach native code: 70000 (0x11170) arrives as 0x1170, which is 4464.
		    byte[] int_bytes = BitConverter.GetBytes(val);
            
		    /* Copy the data from the managed-code to unmanaged-code. */
		    IntPtr data = Marshal.AllocHGlobal(2);
		    Marshal.Copy(int_bytes, 0, data, 2);
		    vocal_set_parameter((int) index, data, 1, (ushort)channel, 0);
		    Marshal.FreeHGlobal(data);
		    return;
        }

	    public string GetStringParameter(Symlist index, int channel)
        {
		    const int result_size = 256;
		    IntPtr result = Marshal.AllocHGlobal(result_size);

		    vocal_get_parameter((int) index, result, result_size, (ushort)channel, 1);
		    string sresult =  Marshal.PtrToStringAnsi(result);
		    Marshal.FreeHGlobal(result);
		    return sresult;
        }

	    public ushort GetIntParameter(Symlist index, int channel)
        {
		    // Two bytes are read back as an unsigned 16-bit value, so results range from 0 to
		    // 65535.
		    IntPtr result_data = Marshal.AllocHGlobal(2);
		    byte[] tmp = new byte[2];
		    vocal_get_parameter((int) index, result_data, 1, (ushort)channel, 0);
		    Marshal.Copy(result_data, tmp, 0, 2);
		    Marshal.FreeHGlobal(result_data);
		    return BitConverter.ToUInt16(tmp, 0);
        }

	    public int SetEvent(int vevent, int channel) 
        {
		    // Values are cast to ushort unchecked: -1 becomes 65535 and 0x17E01 becomes 0x7E01.
		    return vocal_set_event((ushort)vevent, (ushort)channel);
        }

	    public int SetEventOnTimeout(int vevent, int channel, int timeout)
        {
		    // A timeout above 65535 wraps the same way.
		    return vocal_set_event_on_timeout((ushort)vevent, (ushort)channel, (ushort)timeout);
        }

	    public int CancelTimedEvent(int vevent, int channel)
        {
		    return vocal_cancel_timed_event((ushort)vevent, (ushort)channel);
        }

	    public int ReportStatus( int vstatus, int svalue, int channel)
        {
		    return vocal_report_status((ushort)vstatus, (ushort)svalue, (ushort)channel);
        }

	    /**
	     * Configures the processing of the audio device. This API has no effect on the configuration of the audio device.
	     * 
	     *  @param control Operation mode for the audio device. See definitions for AUDIO_DEVICE_CONTROL for more information.
	     * 
	     * @return VPQ_AUDIO_STATE indicating the state of the audio device after the requested control operations are complete.
	     * Note that if Vocal is configured to switch automatically between it's two audio devices, this return value may not
	     * match the requested operation mode. See VPQ_AUTO_SWITCHING_DEVICES for more information.
	     */
	    public int SetAudioDeviceControl(int control)
        {
		    return vocal_snd_set_audio_device_control((ushort)control);
        }

	    public int GetAudioState()
        {
		    return vocal_snd_get_audio_state();
        }

	    public int SendMessage(string uri, string message, bool in_dialog, int channel, int messagetype) 
        {
		    int res;
		    // Native code writes the call id into these 96 bytes and the CSeq into the 4-byte
		    // buffer below.
		    const int call_id_size = 96;

		    /* Call ID is returned to C# in this buffer. */
		    IntPtr call_id_buf = Marshal.AllocHGlobal(call_id_size);

		    /* CSeq is returned to C# in this buffer; naturally it's an uint. */
		    IntPtr cseq_buf = Marshal.AllocHGlobal(4);
		    byte[] int_bytes = new byte[4];

		    res = vocal_voipapi_message_send(
			    uri,
			    message,
			    (ushort)(in_dialog ? 1 : 0),
			    (ushort)channel,
			    call_id_buf, cseq_buf,
			    messagetype);
		    // Both outputs are read whatever res holds. Check res before relying on MessageCallId
		    // and MessageCseq.
		    MessageCallId = Marshal.PtrToStringAnsi(call_id_buf);
		    Marshal.Copy(cseq_buf, int_bytes, 0, 4);
		    // Byte order follows the machine, as native code wrote the value in place.
		    MessageCseq = BitConverter.ToUInt32(int_bytes, 0);

		    Marshal.FreeHGlobal(call_id_buf);
		    Marshal.FreeHGlobal(cseq_buf);

		    return res;
        }

	    public int IpAddressChanged(string new_ip_address, uint scope_id, bool force_update) 
        {
		    return vocal_voipapi_ip_address_changed(
			    new_ip_address,
			    scope_id,
			    (ushort)(force_update ? 1 : 0));
        }

	    public int StartRadioControl(int channel, int mode) 
        {
		    return vocal_voipapi_start_radio_control((ushort)channel, (ushort)mode);
        }

	    public int StopRadioControl(int channel) 
        {
		    return vocal_voipapi_stop_radio_control((ushort)channel);
        }

	    public int I2CRead8(int bus, int addr, int reg, byte[] buf, int buflen) 
        {
		    // buf must hold at least buflen bytes, otherwise Marshal.Copy throws after the native
		    // read has already run.
		    IntPtr data_buf = Marshal.AllocHGlobal(buflen);
		    int res = vocal_voipapi_i2c_read8(bus, addr, reg, data_buf, buflen);
		    Marshal.Copy(data_buf, buf, 0, buflen);
		    Marshal.FreeHGlobal(data_buf);
		    return res;
        }

	    public int I2CWrite8(int bus, int addr, int reg, byte[] buf, int buflen)
        {
		    IntPtr data_buf = Marshal.AllocHGlobal(buflen);

		    /* Copy the data from the managed-code to unmanaged-code. */
		    Marshal.Copy(buf, 0, data_buf, buflen);

		    int res = vocal_voipapi_i2c_write8(bus, addr, reg, data_buf, buflen);

		    Marshal.FreeHGlobal(data_buf);
		    return res;
        }

	    public int ClearAllAudioRoutes() 
        {
		    return vocal_voipapi_clear_all_hw_audio_routes();
        }

	    public int AddAudioRoute(int input, int output) 
        {
		    return vocal_voipapi_add_hw_audio_route(input, output);
        }

	    public int SetGain(int id, int val) 
        {
		    return vocal_voipapi_set_hw_gain(id, val);
        }

	    public int SetControl(int id, int val) 
        {
		    return vocal_voipapi_set_hw_control(id, val);
        }

	    public int GetControl(int id, out int val) 
        {
		    int res;

		    IntPtr tmp = Marshal.AllocHGlobal(4);
		    res = vocal_voipapi_get_hw_control(id, tmp);

		    // Read whatever res holds; val is only meaningful when res reports success.
		    val = Marshal.ReadInt32(tmp);

		    Marshal.FreeHGlobal(tmp);
		    return res;
        }

	    public int SetLed(int id, int index, int val) 
        {
		    return vocal_voipapi_set_led(id, index, val);
        }

	    public int ConferenceClearAll() 
        {
		    return vocal_voipapi_conference_clear_all();
        }

	    public int ConferenceAddPort(int port_a, int port_b) 
        {
		    return vocal_voipapi_conference_add_port((ushort)port_a, (ushort)port_b);
        }

	    public int ConferenceRemovePort(int port_a, int port_b) 
        {
		    return vocal_voipapi_conference_remove_port((ushort)port_a, (ushort)port_b);
        }

	    public int LcdStartup(int orientation, int cursor) 
        {
		    return vocal_voipapi_lcd_startup(orientation, cursor);
        }

	    public (int, int) LcdGetSize() 
        {
		    int x, y;
		    // px and py each receive one 4-byte int.
		    IntPtr px = Marshal.AllocHGlobal(4);
		    IntPtr py = Marshal.AllocHGlobal(4);
		    vocal_voipapi_lcd_get_size(px, py);
		    x = Marshal.ReadInt32(px);
		    y = Marshal.ReadInt32(py);

		    Marshal.FreeHGlobal(px);
		    Marshal.FreeHGlobal(py);

		    return (x, y);
        }

	    public int LcdClear()
        {
		    return vocal_voipapi_lcd_clear();
        }

	    public int LcdSetCursorPos(int row, int col) 
        {
		    return vocal_voipapi_lcd_set_cursor_pos(row, col);
        }

	    public int LcdPrint(string message) 
        {
		    return vocal_voipapi_lcd_print(message);
        }

	    public int LcdShutdown() 
        {
		    return vocal_voipapi_lcd_shutdown();
        }

	    public int SetToneParameters(int channel, string pstr) 
        {
		    return vocal_voipapi_set_tone_parameters((ushort)channel, pstr);
        }

	    public int StartToneDetector(int channel, int slew_rate, ToneDetectorCoef[] coefs)
        {
		    // The coefficients form one contiguous native array, with element i at data + i *
		    // size. With six shorts and a ushort, size is 14, so 3 coefficients take 42 bytes and
		    // the third starts at offset 28.
		    int size = Marshal.SizeOf<tone_detector_coef_t>();
		    IntPtr data = Marshal.AllocHGlobal(size * coefs.Length);

		    /* Copy the coefficients into the native structure array. */
		    for (int i = 0; i < coefs.Length; i++) {
			    tone_detector_coef_t coef = new tone_detector_coef_t {
				    demod_frequency = coefs[i].DemodFrequency,
				    phase_limit = coefs[i].PhaseLimit,
				    threshold = coefs[i].Threshold,
				    off_to_on = coefs[i].OffToOn,
				    on_keep = coefs[i].OnKeep,
				    on_to_off = coefs[i].OnToOff,
				    mask = coefs[i].Mask
			    };
			    // false because the fresh buffer holds no earlier structure to free.
			    Marshal.StructureToPtr(coef, data + i * size, false);
            }

		    // The count is cast to ushort and slew_rate to short, so both wrap outside those
		    // ranges.
		    int res = vocal_voipapi_start_tone_detector((ushort)channel, (ushort)coefs.Length, (short)slew_rate, data);
		    Marshal.FreeHGlobal(data);
		    return res;
        }

	    public int StopToneDetector(int channel) 
        {
		    return vocal_voipapi_stop_tone_detector((ushort)channel);
        }

	    public int StartNotchFilter(int channel, int stage_count, int frequency, int q, int direction)
        {
		    return vocal_voipapi_start_notch_filter((ushort)channel, stage_count, frequency, q, direction);
        }

	    public int StopNotchFilter(int channel, int direction) 
        {
		    return vocal_voipapi_stop_notch_filter((ushort)channel, direction);
        }

	    public int StartCallProgressToneDetector(int channel, int detect_mask)
        {
		    return vocal_voipapi_start_call_progress_tone_detector((ushort)channel, (ushort)detect_mask);
        }

	    public int StopCallProgressToneDetector(int channel)
        {
		    return vocal_voipapi_stop_call_progress_tone_detector((ushort)channel);
        }

	    /* Static C# Callbacks exposed to native code */

	    private static void FormattedPrintRoutineCallback(string str, int str_len) 
        {
		    // Native code can only reach these while they are registered, and SetCallback(null)
		    // and SystemShutdown unregister them.
		    Callback.FormattedPrintRoutine(str);
        }

	    private static void TimerTickCallback(int tick_cnt) 
        { 
		    Callback.TimerTick(tick_cnt);
        }

	    private static void ReportStatusCallback(ushort channel, ushort status, ushort svalue) 
        {
		    Callback.ReportStatus(channel, status, svalue);
        }

	    /// <summary>
	    /// The fields are copied out of the native structure before the application runs. The reply
	    /// goes back to native code through out_response.
	    /// </summary>
	    private static void MessageReceiveCallback(ushort channel, ref message_info_t minfo, ref  sip_response_t out_response)
        {
		    /* Populate the managed code message info object */
		    MessageInfo cs_message_info = new MessageInfo
			    {
				    MessageBody = new string(minfo.message_body),
				    ContactName = new string(minfo.contact_name),
				    UserName = new string(minfo.user_name),
				    DisplayName = new string(minfo.display_name),
				    EndpointName = new string(minfo.endpoint_name),
				    RemoteAddress = new string(minfo.remote_address),
				    MessageBodyType = minfo.message_body_type
			    };

		    /* Do the callback */
		    var cs_response = Callback.MessageReceive(channel, cs_message_info);

		    /* Copy out the results */
		    out_response.reason_phrase = cs_response.ReasonPhrase;
		    // MessageReceive must return a non-null SipResponse, because both of its fields are
		    // read here. reason_phrase goes back as a fixed 96-character field.
		    out_response.status = cs_response.Status;
        }

	    /* Static C# Callback */
	    private static void  MessageResponseCallback(
		    ushort channel,
		    string call_id,
		    uint cseq,
		    ref sip_response_t response)
        {
		    /* Populate the managed code message response record */
		    SipResponse cs_response = new()
			    {
				    ReasonPhrase = new string(response.reason_phrase),
				    Status = response.status
			    };
		    Callback.MessageResponse(channel, call_id, cseq, cs_response);
        }

	    /* Static C# Callback */
	    private static void SipNewMessageCallback(ushort channel, string message, ushort direction) 
        {
		    Callback.NewSipMessage(channel, message, direction);
        }

	    /* Static C# Callback: the application may replace the call id in the native buffer. */
	    private static void SipNewCallIdCallback(ushort channel, IntPtr call_id, uint max_call_id_size, ushort request_method)
        {
		    // The incoming id is read as ANSI. A null id from the application becomes an empty
		    // string, so only the terminating zero is written.
		    string cs_call_id = Callback.NewSipCallId(channel, Marshal.PtrToStringAnsi(call_id), request_method) ?? "";
		    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(cs_call_id);
		    // One byte is kept for the terminator. With max_call_id_size 32, a 40-byte id is cut
		    // to 31 bytes and the zero goes at offset 31.
		    int len = Math.Min(bytes.Length, (int)max_call_id_size - 1);
		    Marshal.Copy(bytes, 0, call_id, len);
		    Marshal.WriteByte(call_id, len, 0);
        }

	    /* Static C# Callback */
	    private static void SipNewCallCallback(ushort channel, string dial_string) 
        {
		    Callback.NewSipCall(channel, dial_string);
        }

	    /* Static C# Callback */
	    private static void SipTcpDisconnectCallCallback(
		    ushort channel,
		    ushort request_method,
		    string call_id,
		    ushort provider_index,
		    ushort local_disconnect)
        {
		    // Any non-zero local_disconnect becomes true.
		    Callback.TcpDisconnect(
			    channel,
			    request_method,
			    call_id,
			    provider_index,
			    local_disconnect != 0);
        }

	    private static void ConfigOverrideCallback() 
        {
		    Callback.ConfigOverride();
        }

	    /*
	    * This function will be called by Vocal if it needs random bits.  Currently
	    * it is only called during startup and only if the TLS library needs the bits.  
	    */
	    private static void RandomBitsCallback(IntPtr r, uint rsz)
        {
		    /* Our C# caller will fill this byte array with random bytes, if they
		        are indeed available so we can return them to the C entity. */
		    byte[] by = new byte[rsz];

		    /* Call the managed code */
		    int res = Callback.RandomBits(by);

		    /* If 0 is returned then there are no bits returned to Vocal, which is fatal. */
		    if (res != 0) { 
			    /* Copy the unmanaged bytes back into Vocal to use. */
			    Marshal.Copy(by, 0 ,r , (int)rsz);
            }
        }

        /** Managed code record of a SIP response. */
        public class SipResponse {
            public string ReasonPhrase;
            public ushort Status;
        }

        /** Managed code record of a received SIP MESSAGE. */
        public class MessageInfo {
            /// <summary>
            /// Filled from message_info_t, whose text fields are fixed inline ANSI arrays of 2500,
            /// 4 × 64 and 96 bytes, 2852 bytes in all before message_body_type.
            /// </summary>
            public string MessageBody;
            public string ContactName;
            public string UserName;
            public string DisplayName;
            public string EndpointName;
            public string RemoteAddress;
            public ushort MessageBodyType;
        }

        /** Managed code record of the tone detector coefficients. */
        public class ToneDetectorCoef {
            /// <summary>
            /// The field types match tone_detector_coef_t one for one, so StartToneDetector copies
            /// them without conversion.
            /// </summary>
            public short DemodFrequency;
            public short PhaseLimit;
            public short Threshold;
            public short OffToOn;
            public short OnKeep;
            public short OnToOff;
            public ushort Mask;
        }

        /** C# callback interface implemented by the application. */
        public interface ICallback {
            void FormattedPrintRoutine(string str);
            void TimerTick(int tick_cnt);
            void ReportStatus(int channel, int status, int svalue);
            /// <summary>
            /// Must not return null, because MessageReceiveCallback reads both fields of the
            /// result.
            /// </summary>
            SipResponse MessageReceive(int channel, MessageInfo info);
            void MessageResponse(int channel, string call_id, uint cseq, SipResponse response);
            void NewSipMessage(int channel, string message, int direction);
            /// <summary>
            /// May return null; the wrapper then writes an empty id.
            /// </summary>
            string NewSipCallId(int channel, string call_id, int request_method);
            void NewSipCall(int channel, string dial_string);
            void TcpDisconnect(int channel, int request_method, string call_id, int provider_index, bool local_disconnect);
            void ConfigOverride();
            /// <summary>
            /// Fill the bytes and return non-zero. On 0 the native buffer is left untouched.
            /// </summary>
            int RandomBits(byte[] bytes);
        }

        /** This structure is used to pass contents of received messages to the receive callback, vocal_fp_message_receive, using a pointer. */
        public struct message_info_t {
		    /** Contents of the message to be delivered to the far-end endpoint */
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2500)]
		    public string message_body;
		    /** The user part of the SIP URL to be used in the contact field */
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		    public string contact_name;
		    /** The name of the user corresponding to the device at the contact location */
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		    public string user_name;
		    /** The display name part of the SIP To and From fields */
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		    public string display_name;
		    /** The name of the local endpoint sending the message */
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		    public string endpoint_name;
		    /** The SIP URL of the far-end of the message. */
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
		    public string remote_address;

		    /** Used to set the content type of the far-end receive HTTP_POST or HTTP_PUT request. */
		    public ushort message_body_type;
        };

        /** A data structure used to set the SIP response code for an inbound SIP MESSAGE responses. */
        public struct sip_response_t {
		    /** A three-digit SIP response code to be returned for a received SIP message*/
		    public ushort status;
		    /** The text message to appear following the response code*/
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
		    public string reason_phrase;
        };

        /**
	 * Structure used for programming coefficients into the DTMFs
	 */
        public struct tone_detector_coef_t {

		    /** Center frequency to detect in Hz */
		    public short demod_frequency;

		    /** step angle per sample at "freq" in 1.11 fixed point format. i.e. +/-1.0 can be represented.
	     */
		    public short phase_limit;

		    /** Threshold squared for detect, 16-bit value. */
		    public short threshold;

		    /** Energy squared threshold to declare tone detect. */
		    public short off_to_on;

		    /** Energy squared threshold to keep tone detect. */
		    public short on_keep;

		    /** Energy squared threshold to declare tone detect end. */
		    public short on_to_off;

		    /** Energy mask result for CPA detection - see VPQ_TONE_DETECTOR_MASK_BP_TC... */
		    public ushort mask;

        };

        /* Vocal Parameter Quarks (VPQs) are used for setting and retrieving parameters, 
	   and setting and receiving status and event information for Vocal.  These are symbols
	   which are transparently instantiated to unsigned shorts for the parameter and 
	   status exchanges. */
        public enum Symlist
        {
            /** Product major version number (used by VQ_GET_MAJOR_VERSION) */
            major_version,
            /** Product minor version number (used by VQ_GET_MINOR_VERSION) */
            minor_version,

            /**  Bitmap to determine which debug trace messages will be generated:

	    VP_BIT0			INFO, INIT and CLOCK

	    VP_BIT1			FSM_EVENTS

	    VP_BIT2			INBOUND SIP MSGS
	    VP_BIT3			INBOUND SIP MSG BODY

	    VP_BIT4			OUTBOUND SIP MSGS
	    VP_BIT5			OUTBOUND SIP MSG BODY

	    VP_BIT6			SIP PARSING

	    VP_BIT7			MGCP INBOUND MSGS

	    VP_BIT8			MGCP OUTBOUND MSGS

	    VP_BIT9			INBOUND HTTP MSGS

	    VP_BIT10		OUTBOUND HTTP MSGS

	    VP_BIT11		HTTP CONNECTIONS/TIMEOUTS

	    VP_BIT12		CHANNEL BUSY/RELEASE/CPA

	    VP_BIT13		RTP INBOUND EVENTS

	    VP_BIT14		RTP OUTBOUND EVENTS

	    VP_BIT15		MEDIA Timer tick

	    VP_BIT16		Inbound TCP Calls

	    VP_BIT17		Inbound Calls Between Endpoints
     
	    VP_BIT18		Analog Call Signals

	    VP_BIT19		Waste of bit to anchor the next field so that subsequent bits are interpretted as chars: spaces, A-R

	    VP_BIT20		See vocal.cfg:debug parameter list for any extension characters.
       
	    The trace system assumes "log.output=0" in vocal.cfg.  Otherwise each trace message will also be printed to the stdout channel. */
            parm__print_event_mask,

            /** String to contain the URI or telephone number to dial for an outgoing call. */
            parm__api_dial_string,

            /** String to fill with the value received via an inbound call caller-id.*/
            parm__api_cid_number,

            /** String to fill with the value received via an inbound call caller-id. */
            parm__api_cid_name,

            /** Not currently implemented in call setup and reporting. */
            parm__api_cid_domain,

            /** String to fill with the URI of the device initiating an inbound SIP call. */
            parm__api_remote_address,

            /** Boolean that indicates if the remote side has initiated a call-disconnect.
                Valid bits: VP_FALSE and VP_TRUE.*/
            parm__api_remote_disconnect,

            /** Used by a TERMPROXY to fill with the DialString value content (telephone number) from the INVITE for an onward call. */
            parm__api_remote_outgoing_number,

            /** Usused by a TERMPROXY to fill with the User Name content (Name) from the INVITE for an onward call. */
            parm__api_remote_name,

            /** String to fill with the telephone number received on a non-SIP loop-start call.
            This value is a part of the "hook-flash" digit stream. */
            parm__api_local_incoming_number,

            /** Not yet used. */
            parm__api_local_outgoing_number,

            /** SIP response code for a call setup. Valid data values are 100-599 inclusive. */
            parm__api_reject_status,

            /** SIP response code description string for a call setup. */
            parm__api_reject_reason_phrase,

            /** SIP response code for a call disconnect. Valid data values are 100-599 inclusive. */
            parm__api_hangup_status,

            /** SIP response code description string for a call disconnect. */
            parm__api_hangup_reason_phrase,

            /** String to fill with the SIP Call-Id value from an inbound SIP session. */
            parm__api_sip_call_id,

            /** String to fill with the value of any required tags in a SIP session Require header. */
            parm__api_sip_required,

            /** String to fill with the value of any supported tags in a SIP session Supported header. */
            parm__api_sip_supported,

            /** Index for the next Via header to be filled. */
            parm__api_sip_via_index,

            /** String to fill with SIP Via header parameter values as the received SIP INVITE headers are 
           processed.  This parameter would normally used in the translation object to set a SIP Via parameter
           value in the outbound SIP INVITE in a TERMPROXY. */
            parm__api_sip_current_via_header,

            /** Defines the ASCII character(s) to be generated as DTMF tones.  
            Each DTFM character will be transmitted according to the parameter value. */
            parm__voip_dtmf_generate_digit,

            /** Defines the duration (in milliseconds) for generation of a DTMF digit. */
            parm__voip_dtmf_generate_duration,

            /** Defines the method to be used for generating and sending a DTMF digit (in-band or out-of-band) 
           when it is the next digit or string of digits to be sent.
           Valid parameter values: VPQ_DTMF_GENERATE_TXRTP, VPQ_DTMF_GENERATE_LOCALAUDIO, VPQ_DTMF_GENERATE_BOTH and VPQ_DTMF_GENERATE_NONE*/
            parm__voip_dtmf_transmit_method,

            /** Boolean which enables the attached digit stream or number string to also be
            played in the local speaker of the Gateway. VP_TRUE To enable, and VP_FALSE to disable (default operation).  */
            parm__voip_dtmf_generate_playback_enable,

            /** ASCII character returned from the DTMF decoder if enabled. */
            parm__voip_dtmf_receive_digit,

            /** Defines the method to be used for receiving a DTMF digit or stream: either in-band
           or out-of-band.  The professional audio cards (PAC) only support VPQ_DTMF_RECEIVE_LOCALAUDIO mode.
           Valid parameter values: VPQ_DTMF_RECEIVE_RXRTP, VPQ_DTMF_RECEIVE_LOCALAUDIO, VPQ_DTMF_RECEIVE_BOTH, and VPQ_DTMF_RECEIVE_NONE. */
            parm__voip_dtmf_receive_method,

            /** Status of the SIP channel.  Returns status on the existence of an outstanding registration, an existing call
            in progress, and other application statuses (VPQ_IPBX_SUB_STATE_XX parameter values). */
            stat__ipbx_sub_state,

            /** Indicates if a call is currently in progress for this channel and device-type and returns the backplane 
           device connectivity state (VPQ_IPBX_DEVICE_STATE_XX parameter values). Note that a device does not report this
           for SIP mode. If mode is other than SIP, you can use this device to determine when the backplane device 
           is finished optimizing before getting the HTTP connectivity status. A mode parameter, VPQ_IPBX_DEVICE_TYPE, 
           must have a valid non-SIP value to report a valid value. */
            stat__ipbx_device_state,

            /// <summary>
            /// Symlist members are numbered by position from 0 and passed as (int)index. Inserting
            /// or reordering a member shifts every later value that native code sees.
            /// </summary>
            parm__ipbx_device_type,

            /** Returns the current channel mode type (VPQ_IPBX_DEVICE_TYPE_XX) programmed via vocal_type_switch() for the channel. */
            stat__ipbx_device_type,

            /** Defines the voice port receive operation state.
                Valid parameter values: VPQ_CODEC_PORT_MODE_DISABLED, VPQ_CODEC_PORT_MODE_ENABLED, and VPQ_CODEC_PORT_RX_MODE_CODED. */
            parm__codec_port_rx_mode,

            /** Defines the voice port transmit operation state.
           Valid parameter values: VPQ_CODEC_PORT_MODE_DISABLED, VPQ_CODEC_PORT_MODE_ENABLED, and VPQ_CODEC_PORT_TX_MODE_CODED. */
            parm__codec_port_tx_mode,

            /** Sets a discrete (per channel within a given hardware type, VPQ_IPBX_DEVICE_TYPE family) receive port operation state.
            Valid parameter values:VPQ_ANALOG_PORT_MODE_NORMAL, VPQ_ANALOG_PORT_MODE_DISCONNECT, VPQ_ANALOG_PORT_MODE_TERMINAL_MUTE,
            VPQ_ANALOG_PORT_MODE_SILENCE, VPQ_ANALOG_PORT_MODE_GENERATOR, VPQ_ANALOG_PORT_MODE_ALL, and VPQ_ANALOG_PORT_MODE_INTERM_MUTE. */
            parm__analog_port_rx_mode,

            /** Sets a discrete (per channel within a given hardware type, VPQ_IPBX_DEVICE_TYPE family) transmit port operation state.
           Valid parameter values:VPQ_ANALOG_PORT_MODE_NORMAL, VPQ_ANALOG_PORT_MODE_DISCONNECT, VPQ_ANALOG_PORT_MODE_TERMINAL_MUTE,
           VPQ_ANALOG_PORT_MODE_SILENCE, VPQ_ANALOG_PORT_MODE_GENERATOR, VPQ_ANALOG_PORT_MODE_ALL, and VPQ_ANALOG_PORT_MODE_INTERM_MUTE.  */
            parm__analog_port_tx_mode,

            /** Allows addition of additional component(s) via vocal_set_parameter() without over-writing the previous value. */
            parm__tone_additive,

            /** Transmit level in dBm standardized for a zero dBm0 test tone; pre-programmed via the reference equalizer but 
            measurable where Sine Generator at port is and any processing occurs for a zero dBm0 test tone. */
            stat__tx_level_dbm,

            /** Receive level in dBm standardized for a zero dBm0 test tone; measured at the port that must pass
           through all reference equalization to yield a zero dBm0 test tone result. */
            stat__rx_level_dbm,

            /** Indicates data is actively being received via the radio receive channel */
            stat__radio_receive_active,

            /** Indicates a data transmit operation is active on the radio channel. */
            stat__radio_ptt_active,

            /** Vocal process priority from vocal.cfg or, default if not given; use vocal_type_switch()
           to correct the value if changed directly in vocal.cfg. */
            stat__sys_process_priority,

            /** Returns the gain factor used to scale the signal presented to the encoder; 
           the signal prior to encoding and packetization. */
            parm__rtp_encode_gain,

            /** Returns the gain factor used to scale the signal presented after the decoder. */
            parm__rtp_decode_gain,

            /** Returns the local port number on which the packet stream will be transmitted. */
            parm__rtp_static_local_port,

            /** Write access to the SDP s= field in outbound SDPs closed for each channel respectively. */
            parm__sdp_channel_session_name,

            /** If VP_TRUE the transmit signal path is looped to the receive signal path such that the Vocal associated Gateway 
           hardware can exercise a self-test(i.e., pass a test signal through a complete transmit and receive path loop
           to the audio interface). */
            parm__analog_loopback,

            /** Voice transmit gain (in mB).  The inefficiency in positive gain values drops accuracy/resolution to 0.25 dB. */
            parm__ipbx_voice_tx_gain,

            /** Voice receive gain (in mB).  The inefficiency in positive gain values drops accuracy/resolution to 0.25 dB. */
            parm__ipbx_voice_rx_gain,

            /** Operations is OFF by default; if set automatically invokes a software-based Transmit Automatic Level Control */
            parm__audio_tx_alc_enable,

            /** Operations if OFF by default; if set automatically invokes a software-based Receive Automatic Level Control */
            parm__audio_rx_alc_enable,

            /** Sets the coefficients for the necessary equalization filter (called one per channel) for the transmit path. */
            parm__audio_tx_equalizer_coef,

            /** Disabled by default; if set, this value will invoke the equalization filter previously set via
           the VPQ_AUDIO_TX_EQUALIZER parameter in the transmit path. */
            parm__audio_tx_equalizer_enable,

            /** Sets the coefficients for the necessary equalization filter (called one per channel) for the receive path. */
            parm__audio_rx_equalizer_coef,

            /** Disabled by default; if set, this value will invoke the equalization filter previously programmed via the VPQ_AUDIO_RX_EQUALIZER parameter. */
            parm__audio_rx_equalizer_enable,

            /** Boolean (VP_TRUE and VP_FALSE) is set if some form of audible energy that exceeds the programmed 
           threshold, result from the vocal_get_parameter() indicates the presence of detectable audio. */
            stat__generic_vad_active,

            /** Sets the voice activity detection sensitivity (default is matched to the physical attachment media, e.g., local audio cards). */
            parm__generic_vad_threshold,

            /** Sets the amount of time electrical activity (stat__generic_vad_active) must be absent before declaring no activity present. */
            parm__generic_vad_hangover_duration,

            /** Used to set the center frequency of the internal bandpass filter for the voice activity detector. */
            parm__generic_vad_bpf_center,

            /** Q value for internal bandpass filter. */
            parm__generic_vad_bpf_qval,

            /** Invokes the use of VOX speech events.  Set to VP_FALSE to prevent the generation of VOX speech events caused by
           the presence of human speech on the specified channel.  */
            parm__voip_channel_speech_vox_enable,

            /** Reads an indicator from most Vocal profiles of a presence of discrete GPIO to detect the codec device as installed 
           in a particular model/configuration. */
            stat__discrete_codec_gpio,

            /**Used exclusively for the RJLTC6 model when an EAM module has been inserted and detected by GPIO. (enables reconfiguration
           for alternate operating modes) */
            stat__ipbx_eam_detect,

            /** Used to set the value (in mB) of the transmit gain correction over all temperatures and frequencies for a particular channel
           within a Gateway device.  */
            parm__hw_tx_gain_correction,

            /** Used to set the value (in mB) of the receive gain correction over all temperatures and frequencies for a particular channel
          within a Gateway device. */
            parm__hw_rx_gain_correction,

            /** Time in milliseconds from when the Vocal initiates FXO/FXS off-hook to when the initial Ring is 
           received from the network.*/
            stat__ipbx_fxo_incoming_time,

            /** Caller-Id Name value as provided by the network server in the first Ring pattern burst on an FXO Loop-start call. */
            stat__ipbx_fxo_incoming_user_name,

            /** Caller-Id Name and Number value as provided by the network server in the first Ring pattern burst on an FXO Loop-start call. */
            stat__ipbx_fxo_incoming_display_name,

            /** Used to return the character value of any DTMF tone received on the specified channel. */
            stat__dtmf_detect,

            /** Configuration for additional media path (Variable AudioSockets between 2 channels) delay. */
            parm__tx_delay,

            /** Configuration for additional media path (Variable AudioSockets between 2 channels) delay. */
            parm__rx_delay,

            /** Flags or-ed into a gain id (SetGain) and an output control id (SetControl). */
            audio_route__gain_name = GD_FLAG_GAIN,
            /// <summary>
            /// These two take explicit values. A member added after them would continue from
            /// GD_FLAG_OUTPUT + 1.
            /// </summary>
            audio_route__control_name = GD_FLAG_OUTPUT
        };

        /** A Vocal callback that provides text for printing. Set by vocal_set_formatted_print_routine_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_format_print_routine_cb_t(
            [MarshalAs(UnmanagedType.LPStr)] string str,
            int str_len);

        /** A Vocal callback that provides time-tick events that synchronize Vocal timing event. Set by vocal_set_timer_tick_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_timer_tick_cb_t(int tick_cnt);

        /** A Vocal callback that provides asynchronous Vocal notification when a status has been reported. Set by vocal_set_report_status_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_report_status_cb_t(
            ushort channel,
            ushort status,
            ushort val);

        /** A Vocal callback that provides asynchronously received SIP MESSAGE contents.  Set by vocal_set_message_receive_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_message_receive_cb_t(
            ushort channel,
            ref message_info_t minfo,
            ref sip_response_t out_response);

        /** A Vocal callback that provides asynchronously received SIP MESSAGE response contents.
           Set by vocal_set_message_response_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_message_response_cb_t(
            ushort channel,
            [MarshalAs(UnmanagedType.LPStr)] string call_id,
            uint cseq,
            ref sip_response_t response);


        /** A Vocal callback that provides asynchronously delivered raw SIP messages of unspecified type. 
           Set by vocal_set_sip_new_message_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_sip_new_message_cb_t(
            ushort channel,
            [MarshalAs(UnmanagedType.LPStr)] string message,
            ushort direction);

        /** A Vocal callback that notifies the application of a new call initiated by a remote device.
           Set by vocal_set_sip_new_call_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_sip_new_call_cb_t(
            ushort channel,
            [MarshalAs(UnmanagedType.LPStr)] string dial_string);

        /** A Vocal callback that exchanges the SIP call id of a new call through a caller-allocated buffer.
           Set by vocal_set_sip_new_call_id_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_sip_new_call_id_cb_t(
             ushort channel,
             [MarshalAs(UnmanagedType.SysInt)] IntPtr call_id,
            uint max_call_id_size,
             ushort request_method);

        /** A Vocal callback that notifies the application of a SIP TCP disconnect.
           Set by vocal_set_sip_tcp_disconnect_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_sip_tcp_disconnect_cb_t(
             ushort channel,
             ushort request_method,
             [MarshalAs(UnmanagedType.LPStr)] string call_id,
             ushort provider_index,
             /* This parameter is VP_TRUE if local user disconnect and
                  is VP_FALSE if remote disconnect */
             ushort local_disconnect);

        /** Callback into the application when a file being used to configure the gateway
           needs to be changed from outside of Vocal. This callback is optional.
           Set by vocal_set_config_override_callback(). */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_config_override_cb_t();

        /** Callback into the application when vocal needs random bits.  This callback
           is used to provide random bits in place of the vocal generator.  
           See "vocal_set_random_bits_callback".
        */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void vocal_random_bits_cb_t(
            IntPtr r,
            uint rsz);
    }
}
