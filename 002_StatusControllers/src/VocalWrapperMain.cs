/*
 * Runs an interactive console test program on top of a VocalWrapper instance. run() opens a log
 * file, registers this object as the wrapper's callback, starts the system, and then loops on a
 * numbered main menu until the user quits or a shutdown warning arrives. Each menu entry reads
 * more choices from the console and turns them into wrapper calls: setting parameters, firing
 * per-channel events, changing configuration, or driving board hardware such as LEDs, the LCD,
 * audio routes and gains. In the other direction, the wrapper reports call, registration, tone,
 * DTMF and control events through the public callback methods, and ReportStatus prints them and
 * updates the shared ChannelInfo table that the dialing menus read back. Board-specific behaviour
 * is chosen at run time from the system_board_id configuration value.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;


// Main menu for the Vocal wrapper.
namespace vocal_tellaro_gateway
{
	/// <summary>
	/// Acts as both the menu driver and the callback target. run() passes this same instance to
	/// SetCallback, so the wrapper reaches ReportStatus and the other public methods through this
	/// object while the menu methods drive the same wrapper. Both sides read and write ChannelInfo.
	/// </summary>
	class VocalWrapperMain : VocalWrapper.ICallback
	{
		/// <summary>
		/// Created and started in run(). Every other method dereferences it, so none of them may
		/// run before run() has constructed it.
		/// </summary>
		VocalWrapper vocal;
		/// <summary>
		/// Read once from the wrapper after SystemStartup. It bounds the channel prompts and the
		/// all-channel loops. A value below 2 makes MenuGetChannel skip the prompt and use channel
		/// 0.
		/// </summary>
		int channel_count;
		/// <summary>
		/// Opened by LogFileStartup before the wrapper exists and closed last in run().
		/// FormattedPrintRoutine writes through it, so it has to be open whenever the wrapper can
		/// call back.
		/// </summary>
		StreamWriter logfile = null;
		/// <summary>
		/// Set by ReportStatus on a system warning and polled once per main-menu pass in run(). The
		/// loop therefore ends only after the current menu action and its console input have
		/// finished.
		/// </summary>
		bool shutdown_flag = false;
		/// <summary>
		/// While this is true, a system warning is still printed but does not set shutdown_flag, so
		/// the main loop keeps running.
		/// </summary>
		bool restart_in_progress = false;

		/// <summary>
		/// Per-channel cache that callbacks fill and menu actions read. flags holds bits placed by
		/// SetBit. sub_state is the last device state reported by
		/// VSTAT_TELEPHONE_DEVICE_STATUS_CHANGED. remote_id is the number of the last incoming or
		/// connected outgoing call. tonedt_prev_detect is the previous tone-detector bitmask.
		/// tonedt_test_state is 0 while the tone test is off, otherwise the 1-based position of the
		/// next test tone.
		/// </summary>
		struct SChannelInfo
		{
			public int flags;
			public int sub_state;
			public string remote_id;
			public int tonedt_prev_detect;
			public int tonedt_test_state;
		}

		/// <summary>
		/// Fixed at 16 entries whatever channel_count is; indexes come straight from callback and
		/// menu channel numbers. SChannelInfo is a struct, so code must assign through
		/// ChannelInfo[channel].field; that changes the array element itself rather than a copy.
		/// </summary>
		SChannelInfo[] ChannelInfo = new SChannelInfo[16];

		/// <summary>
		/// Overwritten on each run, because LogFileStartup opens it with append set to false.
		/// </summary>
		const string LOG_FILENAME = "vocal_mdm_log.x";
		/// <summary>
		/// These are bit positions, not masks: SetBit(flags, 1) sets mask 0x02, and position 2
		/// would set mask 0x04.
		/// </summary>
		const int CHANNEL_FLAG_CALL_ESTABLISHED_BIT = 1;
		const int CHANNEL_FLAG_MEDIA_STARTED_BIT = 2;

		// Tone Detector/demod tests
		readonly int[] tonedt_frequencies = { 800, 1000, 1200, 1400, 1600 };
		/// <summary>
		/// Must stay parallel to tonedt_frequencies. Entry i labels detector bit i (mask 1 &lt;&lt;
		/// i), both when MenuToneDetectorOptions configures the detector and when ReportStatus
		/// decodes its events.
		/// </summary>
		readonly string[] tonedt_names = { "800 Hz", "1000 Hz", "1200 Hz", "1400 Hz", "1600 Hz" };
		/// <summary>
		/// tonedt_test_names and tonedt_test_tones are parallel and must have the same length.
		/// TonedtTestUpdate indexes both with the same state value and wraps on the tones array's
		/// length.
		/// </summary>
		readonly string[] tonedt_test_names = { "1000 Hz", "1200 Hz", "1600 Hz" };
		/// <summary>
		/// Each entry is handed unchanged to SetToneParameters before the tone-generator event
		/// fires.
		/// </summary>
		readonly string[] tonedt_test_tones = { "1 2 0 1000 -7 1000 1000", "1 2 0 1200 -7 1000 1000", "1 2 0 1600 -7 1000 1000" };

		/// <summary>
		/// Used in both directions. TonedtTestStart and TonedtTestUpdate pass it to SetEvent and
		/// SetEventOnTimeout, and ReportStatus compares incoming status codes against it to step
		/// the test. It must therefore not equal any status constant that ReportStatus checks
		/// earlier in its chain.
		/// </summary>
		const int EVENT__TONEDT_TEST_UPDATE = 0x6F00;

		/// <summary>
		/// Re-reads system_board_id on every call instead of caching it. The three BoardIs methods
		/// compare the same value to "1", "2" and "3", so at most one is true. A board with any
		/// other id gets the fallback branches, for example the CIM list in MenuLed and no routing
		/// in SetAudioRoutes.
		/// </summary>
		private bool BoardIsCIM()
		{
			string ret = vocal.GetCfgParameter("system_board_id");
			if (ret.Equals("1"))
			{
				return true;
			}

			return false;
		}

		private bool BoardIsOPIM()
		{
			string ret = vocal.GetCfgParameter("system_board_id");
			if (ret.Equals("2"))
			{
				return true;
			}

			return false;
		}

		private bool BoardIsOPRA()
		{
			string ret = vocal.GetCfgParameter("system_board_id");
			if (ret.Equals("3"))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns val with bit position bit set. Example: SetBit(0, 1) gives 2, and SetBit(2, 1)
		/// leaves 2 unchanged.
		/// </summary>
		private int SetBit(int val, int bit)
		{
			return (val | (0x01 << bit));
		}

		/// <summary>
		/// Clears bit position bit. Example: ClearBit(3, 1) gives 1, because ~(1 &lt;&lt; 1) keeps
		/// every bit except bit 1.
		/// </summary>
		private int ClearBit(int val, int bit)
		{
			return (val & ~(0x1 << bit));
		}
		/// <summary>
		/// Writes 1 to parm__analog_loopback, arms state 1 and fires the update event. ReportStatus
		/// routes that event to TonedtTestUpdate, which begins the repeating tone cycle.
		/// </summary>
		private void TonedtTestStart(int channel)
		{
			vocal.SetIntParameter(VocalWrapper.Symlist.parm__analog_loopback, channel, 1);
			ChannelInfo[channel].tonedt_test_state = 0x01;
			vocal.SetEvent(EVENT__TONEDT_TEST_UPDATE, channel);
		}

		/// <summary>
		/// Setting state 0 is what ends the cycle. The next pending update event reaches
		/// TonedtTestUpdate, sees a state below 1 and returns without rescheduling.
		/// </summary>
		private void TonedtTestStop(int channel)
		{
			vocal.SetIntParameter(VocalWrapper.Symlist.parm__analog_loopback, channel, 0);
			ChannelInfo[channel].tonedt_test_state = 0x00;
		}

		/// <summary>
		/// Plays the current test tone and reschedules itself. Example: with state 3 it picks index
		/// 2 (the 1600 Hz entry), increments to 4, which exceeds the 3 tones and wraps to 1. The
		/// next timeout plays 1000 Hz again, and 1000, 1200, 1600 repeat until TonedtTestStop sets
		/// state 0.
		/// </summary>
		private void TonedtTestUpdate(int channel)
		{
			if (ChannelInfo[channel].tonedt_test_state < 1)
			{
				return;
			}

			// state - 1 turns the 1-based state into an array index; the state-below-1 guard above
			// keeps this from reaching -1.
			string tone = tonedt_test_tones[ChannelInfo[channel].tonedt_test_state - 1];
			string name = tonedt_test_names[ChannelInfo[channel].tonedt_test_state - 1];
			ChannelInfo[channel].tonedt_test_state += 1;
			if (ChannelInfo[channel].tonedt_test_state > tonedt_test_tones.Length)
			{
				ChannelInfo[channel].tonedt_test_state = 0x01;
			}

			Console.Write("Starting test tone '{0}' on channel {1}\n", name, (channel + 1));
			vocal.SetToneParameters(channel, tone);
			vocal.SetEvent(VocalWrapper.VCEVENT__EXECUTE_TGEN_TONE, channel);
			// Schedules the next step with 200 as the timeout argument. The loop continues only
			// while each such event comes back into ReportStatus as EVENT__TONEDT_TEST_UPDATE.
			vocal.SetEventOnTimeout(EVENT__TONEDT_TEST_UPDATE, channel, 200);
		}


		/// <summary>
		/// Reads the caller details from the wrapper and prints a banner. It also stores the
		/// caller-ID number as the channel's remote_id; PrintOutgoingCallConnectedInfo overwrites
		/// that field with the dialed number on outgoing calls.
		/// </summary>
		private void PrintIncomingCallInfo(int channel)
		{
			string remoteAddress = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_remote_address, channel);
			string cidNumber = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_cid_number, channel);
			string cidName = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_cid_name, channel);
			string localNumber = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_local_incoming_number, channel);

			Console.Write("\n*************************************************************************\n\n");
			Console.Write("Incoming Call\n");
			Console.Write("    channel: {0}\n", channel + 1);
			Console.Write("    from: {0} - {1} ({2})\n", cidNumber, cidName, remoteAddress);
			Console.Write("    to: {0}\n", localNumber);
			Console.Write("\n*************************************************************************\n\n");

			ChannelInfo[channel].remote_id = cidNumber;
		}

		private void PrintOutgoingCallConnectedInfo(int channel)
		{
			string remoteAddress = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_remote_address, channel);
			string remoteName = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_remote_name, channel);
			string remoteNumber = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_remote_outgoing_number, channel);
			string localNumber = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_local_outgoing_number, channel);

			Console.Write("\n*************************************************************************\n\n");
			Console.Write("Outgoing call connected\n");
			Console.Write("    channel: {0}\n", channel + 1);
			Console.Write("    to: {0} - {1} ({2})\n", remoteNumber, remoteName, remoteAddress);
			Console.Write("    from: {0}\n", localNumber);
			Console.Write("\n*************************************************************************\n\n");

			ChannelInfo[channel].remote_id = remoteNumber;
		}

		/// <summary>
		/// Cause and reason are fetched only when the wrapper reports a remote disconnect.
		/// Otherwise the local side is taken to have hung up and cause stays 0. A remote disconnect
		/// with cause 0 prints only the far-side line, without cause or text.
		/// </summary>
		private void PrintDisconnectInfo(int channel)
		{
			int status;
			int cause = 0;
			string reason = "";

			status = vocal.GetIntParameter(VocalWrapper.Symlist.parm__api_remote_disconnect, channel);
			if (status != 0)
			{
				cause = vocal.GetIntParameter(VocalWrapper.Symlist.parm__api_hangup_status, channel);
				reason = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_hangup_reason_phrase, channel);
			}

			Console.Write("\n*************************************************************************\n\n");
			Console.Write("Call Disconnected\n");
			Console.Write("    channel: {0}\n", channel + 1);
			if (status != 0)
			{
				Console.Write("    Far side hung up\n");
				if (cause != 0)
				{
					Console.Write("    cause: {0}\n", cause);
					Console.Write("    text: '{0}'\n", reason);
				}
			}
			else
			{
				Console.Write("\t   We hung up\n");
			}
			Console.Write("\n*************************************************************************\n\n");
		}

		/// <summary>
		/// The reject reason is always read, but cause and text are printed only when the reject
		/// status is non-zero.
		/// </summary>
		private void PrintMissedCallInfo(int channel)
		{
			int status = 0;

			status = vocal.GetIntParameter(VocalWrapper.Symlist.parm__api_reject_status, channel);
			string reason = vocal.GetStringParameter(VocalWrapper.Symlist.parm__api_reject_reason_phrase, channel);

			Console.Write("\n*************************************************************************\n\n");
			Console.Write("Missed Call\n");
			Console.Write("    channel: {0}\n", channel + 1);
			if (status != 0)
			{
				Console.Write("    cause: {0}\n", status);
				Console.Write("    text: '{0}'\n", reason);
			}
			Console.Write("\n*************************************************************************\n\n");
		}

		/// <summary>
		/// svalue packs three fields: bits 0-10 are the response code, bits 11-14 a zero-based
		/// provider index, and bit 15 an unregister flag. Example: 0x08C8 gives response 200,
		/// provider 1 (shown as 2) and register mode. It therefore prints success and looks up the
		/// user and domain of provider 2.
		/// </summary>
		private void PrintRegistrationStatus(int channel, int svalue)
		{
			int response = svalue & 0x7FF;
			int provider = (svalue >> 11) & 0x0f;
			int unregister = (svalue >> 15) & 1;

			if (unregister != 0)
			{
				// Codes up to 100 count as in progress, exactly 200 as success, and every other
				// code, including other 2xx values, is printed as an error.
				if (response <= 100)
				{
					Console.Write("VOIP Provider {0}:{1} trying to un-register...\n", channel + 1, provider + 1);
				}
				else if (response == 200)
				{
					Console.Write("VOIP Provider {0}:{1} un-registered successfully.\n", channel + 1, provider + 1);
				}
				else
				{
					Console.Write("VOIP Provider {0}:{1} error while un-registering: {2}\n", channel + 1, provider + 1, response);
				}
			}
			else
			{
				if (response <= 100)
				{
					Console.Write("VOIP Provider {0}:{1} trying to register...\n", channel + 1, provider + 1);
				}
				else if (response == 200)
				{
					string key, user, domain;

					// The configuration keys mix a zero-based channel with a one-based provider.
					// Example: channel 0 with provider field 1 gives
					// "0__voip_provider_2.user_name".
					key = string.Format("{0}__voip_provider_{1}.user_name", channel, provider+1);
					user = vocal.GetCfgParameter(key);
					key = string.Format("{0}__voip_provider_{1}.domain_name", channel, provider+1);
					domain = vocal.GetCfgParameter(key);

					Console.Write("VOIP Provider {0}:{1} registered successfully.\n", channel + 1, provider + 1);
					Console.Write("Registered as: {0}@{1}\n", user, domain);
				}
				else
				{
					Console.Write("VOIP Provider {0}:{1} error while registering: {2}\n", channel + 1, provider + 1, response);
				}
			}
		}

		/// <summary>
		/// Bit 15 of svalue set means the media session started; clear means it stopped. Other bits
		/// are ignored, and nothing is stored in ChannelInfo.
		/// </summary>
		private void HandleMediaSession(int channel, int svalue)
		{
			if ((svalue & 0x8000) != 0)
			{
				Console.Write("Media started on channel {0}\n", channel + 1);
			}
			else
			{
				Console.Write("Media stopped on channel {0}\n", channel + 1);
			}
		}

		/// <summary>
		/// Any method value other than the three known constants prints as "[unknown]". The digit
		/// is printed as its raw integer, not converted by DtmfVocalToAscii.
		/// </summary>
		private void PrintReceivedDtmf(int channel)
		{
			int digit, method;
			string methodstr = "[unknown]";
			digit = vocal.GetIntParameter(VocalWrapper.Symlist.parm__voip_dtmf_receive_digit, channel);
			method = vocal.GetIntParameter(VocalWrapper.Symlist.parm__voip_dtmf_receive_method, channel);

			if (method == VocalWrapper.DTMF_RECEIVE_METHOD_AUDIO)
			{
				methodstr = "audio";
			}
			else if (method == VocalWrapper.DTMF_RECEIVE_METHOD_RTP)
			{
				methodstr = "rtp";
			}
			else if (method == VocalWrapper.DTMF_RECEIVE_METHOD_SIP)
			{
				methodstr = "sip";
			}

			Console.Write("Channel {0} received DTMF digit {1} as {2}\n", (channel + 1), digit, methodstr);
		}

		/// <summary>
		/// Writes the given text only to the log file, not the console. AutoFlush, set in
		/// LogFileStartup, pushes each write out immediately.
		/// </summary>
		public void FormattedPrintRoutine(string str)
		{
			logfile.Write(str);
		}

		/// <summary>
		/// Empty body, so tick notifications have no effect in this program.
		/// </summary>
		public void TimerTick(int tick_cnt)
		{
		}

		/// <summary>
		/// Maps a wrapper DTMF code to a printable character. DTMF_DIGIT_R is tested before
		/// masking; every other code keeps only its low 4 bits, so star and pound match only if
		/// their constants fit in those 4 bits. Values up to DTMF_DIGIT_9 become '0' plus the value
		/// (5 gives '5'). Any remaining value v becomes 'a' + (v - 10), so 12 would give 'c'.
		/// </summary>
		public char DtmfVocalToAscii(int digit)
		{
			if (digit == VocalWrapper.DTMF_DIGIT_R)
				return 'R';

			digit = digit & 0x0F;
			if (digit == VocalWrapper.DTMF_DIGIT_STAR)
				digit = '*';
			else if (digit == VocalWrapper.DTMF_DIGIT_POUND)
				digit = '#';
			else if (digit <= VocalWrapper.DTMF_DIGIT_9)
				digit += '0';
			else
				digit += ('a' - 10);

			return (char)digit;
		}

		/// <summary>
		/// Handles both the tone-on and tone-off statuses. The digit is read from stat__dtmf_detect
		/// at the moment of the callback, not passed in.
		/// </summary>
		public void HandleLocalDtmfDetect(int channel, bool tone_on)
		{
			int digit = vocal.GetIntParameter(VocalWrapper.Symlist.stat__dtmf_detect, channel);

			Console.Write("Local DTMF tone '{0}' is {1}\n", DtmfVocalToAscii(digit), (tone_on ? "ON" : "OFF"));
		}

		/// <summary>
		/// Prints the three FXO caller-ID status strings. The channel appears here as its raw
		/// zero-based value.
		/// </summary>
		public void HandleReceivedCidInfo(int channel)
		{
			string time = vocal.GetStringParameter(VocalWrapper.Symlist.stat__ipbx_fxo_incoming_time, channel);
			string number = vocal.GetStringParameter(VocalWrapper.Symlist.stat__ipbx_fxo_incoming_user_name, channel);
			string name = vocal.GetStringParameter(VocalWrapper.Symlist.stat__ipbx_fxo_incoming_display_name, channel);

			Console.Write("Caller ID received on channel {0}\n", channel);
			Console.Write("time: {0}\n", time);
			Console.Write("name: {0}\n", name);
			Console.Write("number: {0}\n", number);
		}

		/// <summary>
		/// Linear chain from control id to label; any id not listed returns "[unknown control]".
		/// HandleOpimControlChanged uses the result only as a label, so the value is still printed
		/// for unknown ids.
		/// </summary>
		public string OpimControlString(int control)
		{
			if (control == VocalWrapper.Controllist.control__opim_volume_select)
			{
				return "Selected volume";
			}
			else if (control == VocalWrapper.Controllist.control__opim_button_select)
			{
				return "Selected button";
			}
			else if (control == VocalWrapper.Controllist.control__opim_volume_unselect)
			{
				return "Unselected volume";
			}
			else if (control == VocalWrapper.Controllist.control__opim_button_unselect)
			{
				return "Unselected button";
			}
			else if (control == VocalWrapper.Controllist.control__opim_foot_pedal_detect)
			{
				return "Foot pedal detected";
			}
			else if (control == VocalWrapper.Controllist.control__opim_foot_pedal_ptt)
			{
				return "Foot pedal PTT";
			}
			else if (control == VocalWrapper.Controllist.control__opim_aux_ptt)
			{
				return "Aux PTT";
			}
			else if (control == VocalWrapper.Controllist.control__opim_handset_primary_ptt)
			{
				return "Primary Handset PTT";
			}
			else if (control == VocalWrapper.Controllist.control__opim_handset_secondary_ptt)
			{
				return "Secondary Handset PTT";
			}
			else if (control == VocalWrapper.Controllist.control__opim_handset_primary_hook)
			{
				return "Primary Handset Hook";
			}
			else if (control == VocalWrapper.Controllist.control__opim_handset_secondary_hook)
			{
				return "Secondary Handset Hook";
			}
			else if (control == VocalWrapper.Controllist.control__opim_lcd_up)
			{
				return "LCD up";
			}
			else if (control == VocalWrapper.Controllist.control__opim_lcd_center)
			{
				return "LCD center";
			}
			else if (control == VocalWrapper.Controllist.control__opim_lcd_down)
			{
				return "LCD down";
			}

			return "[unknown control]";
		}

		/// <summary>
		/// svalue from ReportStatus arrives here as the control id. The current value is then
		/// queried with GetControl rather than taken from the notification.
		/// </summary>
		public void HandleOpimControlChanged(int control)
		{
			int val;
			vocal.GetControl(control, out val);

			Console.Write("{0} changed: {1}\n", OpimControlString(control), val);
		}

		/// <summary>
		/// Same lookup for the five front-panel control constants used when the board id is CIM.
		/// </summary>
		public string CimControlString(int control)
		{
			if (control == VocalWrapper.FP_CONTROL_UP)
			{
				return "FP Up";
			}
			else if (control == VocalWrapper.FP_CONTROL_DOWN)
			{
				return "FP Down";
			}
			else if (control == VocalWrapper.FP_CONTROL_LEFT)
			{
				return "FP Left";
			}
			else if (control == VocalWrapper.FP_CONTROL_RIGHT)
			{
				return "FP Right";
			}
			else if (control == VocalWrapper.FP_CONTROL_CENTER)
			{
				return "FP Center";
			}

			return "[unknown control];";
		}

		public void HandleCimControlChanged(int control)
		{
			int val;
			vocal.GetControl(control, out val);

			Console.Write("{0} changed: {1}\n", CimControlString(control), val);
		}

		/// <summary>
		/// OPRA counterpart of OpimControlString, covering eight controls with the same unknown-id
		/// fallback.
		/// </summary>
		public string OpraControlString(int control)
		{
			if (control == VocalWrapper.Controllist.control__opra_lcd_up)
			{
				return "LCD Up";
			}
			else if (control == VocalWrapper.Controllist.control__opra_lcd_down)
			{
				return "LCD Down";
			}
			else if (control == VocalWrapper.Controllist.control__opra_lcd_center)
			{
				return "LCD Center";
			}
			else if (control == VocalWrapper.Controllist.control__opra_volume)
			{
				return "AUX Volume";
			}
			else if (control == VocalWrapper.Controllist.control__opra_switch)
			{
				return "OPRA Switch";
			}
			else if (control == VocalWrapper.Controllist.control__opra_button)
			{
				return "AUX Button";
			}
			else if (control == VocalWrapper.Controllist.control__opra_detect_1)
			{
				return "Detect 1";
			}
			else if (control == VocalWrapper.Controllist.control__opra_detect_2)
			{
				return "Detect 2";
			}

			return "[unknown control];";
		}

		public void HandleOpraControlChanged(int control)
		{
			int val;
			vocal.GetControl(control, out val);

			Console.Write("{0} changed: {1}\n", OpraControlString(control), val);
		}

		/// <summary>
		/// Empty body; ReportStatus routes VCSTAT__TELEPHONE_READY here, so that status is consumed
		/// without output.
		/// </summary>
		public void HandleTelephonyReady(int channel)
		{
		}

		/// <summary>
		/// Central status dispatcher. It tests status against one constant after another, handles
		/// the first match and returns at once; statuses that match nothing fall off the end
		/// silently. What svalue means depends on the status: a packed registration word, a tone
		/// bitmask, a control id, a device state, or flag bits at the top of a 16-bit word.
		/// </summary>
		public void ReportStatus(int channel, int status, int svalue)
		{
			if (status == VocalWrapper.VSTAT_IPBX_CALL_RINGING)
			{
				PrintIncomingCallInfo(channel);
				return;
			}

			if (status == VocalWrapper.VSTAT_IPBX_REMOTE_DISCONNECT)
			{
				PrintDisconnectInfo(channel);
				// Only the established bit is cleared; remote_id and sub_state keep their last
				// values.
				ChannelInfo[channel].flags = ClearBit(ChannelInfo[channel].flags, CHANNEL_FLAG_CALL_ESTABLISHED_BIT);
				return;
			}

			if (status == VocalWrapper.VSTAT_IPBX_CALL_PROGRESSING)
			{
				// Only the top five bits (mask 0xF800) select the progress case. Example: svalue
				// 0x2005 masks to 0x2000 and counts as answered. Any other masked value is
				// ignored.
				if ((svalue & 0xF800) == 0x0800)
				{
					Console.Write("The far end of our outgoing call on channel {0} is ringing\n", channel + 1);
				}
				else if ((svalue & 0xF800) == 0x2000)
				{
					Console.Write("Our outgoing call on channel {0} was answered\n", channel + 1);
					ChannelInfo[channel].flags = SetBit(ChannelInfo[channel].flags,CHANNEL_FLAG_CALL_ESTABLISHED_BIT);
					PrintOutgoingCallConnectedInfo(channel);
				}
				else if ((svalue & 0xF800) == 0x9000)
				{
					Console.Write("Our outgoing call on channel {0} was rejected\n", channel + 1);
					// Puts the channel back on hook through a delayed event with timeout argument
					// 20 rather than at once.
					vocal.SetEventOnTimeout(VocalWrapper.VCEVENT__ONHOOK, channel, 20);
				}

				return;
			}

			if (status == VocalWrapper.VSTAT_IPBX_SIP_REGISTRATION_STATUS)
			{
				PrintRegistrationStatus(channel, svalue);
				return;
			}

			if (status == VocalWrapper.VSTAT_IPBX_CALL_ACCEPTED)
			{
				Console.Write("We answered an incoming call on channel {0}\n", channel + 1);
				ChannelInfo[channel].flags = SetBit(ChannelInfo[channel].flags, CHANNEL_FLAG_CALL_ESTABLISHED_BIT);
				return;
			}

			if (status == VocalWrapper.VSTAT_IPBX_REMOTE_REJECT)
			{
				PrintMissedCallInfo(channel);
				return;
			}

			if (status == VocalWrapper.VSTAT_LOW_LEVEL_PORT_STATUS_CHANGED)
			{
				return;
			}

			if (status == VocalWrapper.VSTAT_TELEPHONE_DEVICE_STATUS_CHANGED)
			{
				// Writes ChannelInfo only when channel is below 16, the array length. sub_state
				// then drives the off-hook decisions in MenuVoipDial, MenuVoipDialAll,
				// MenuVoipDialAll4W and MenuFxoDial.
				if (channel < 16)
				{
					ChannelInfo[channel].sub_state = svalue;
					Console.Write("channel {0} state changed to 0x{1:X}\n", channel + 1, svalue);
				}
				return;
			}

			if (status == VocalWrapper.VSTAT_SYSTEM_WARNING)
			{
				Console.Write("System Shutdown\n");
				// restart_in_progress suppresses the shutdown, so run() keeps looping.
				if (!restart_in_progress)
				{
					shutdown_flag = true;
				}
				return;
			}

			if (status == VocalWrapper.VSTAT_RTP_SESSION_STARTED)
			{
				Console.Write("Channel {0} receiving RTP\n", channel + 1);
				return;
			}

			if (status == VocalWrapper.VSTAT_RTP_SESSION_STOPPED)
			{
				Console.Write("RTP ended on channel {0}\n", channel + 1);
				return;
			}

			if (status == VocalWrapper.VSTAT_RADIO_ACTIVE)
			{
				Console.Write("Channel {0} audio PTT is ON\n", channel + 1);
				return;
			}

			if (status == VocalWrapper.VSTAT_RADIO_INACTIVE)
			{
				Console.Write("Audio PTT on channel {0} is OFF\n", channel + 1);
				return;
			}

			if (status == VocalWrapper.VSTAT_RTP_JITTER_BUFFER_STATUS_CHANGED)
			{
				// Bit 15 clear reports an allocation, and set reports a deallocation.
				if ((svalue & 0x8000) == 0x0000)
				{
					Console.Write("channel {0} ALLOCATE\n", channel + 1);
				}
				else
				{
					Console.Write("channel {0} DEALLOCATE\n", channel + 1);
				}
				return;
			}

			if (status == VocalWrapper.VSTAT_MEDIA_SESSION_STATUS_CHANGED)
			{
				HandleMediaSession(channel, svalue);
				return;
			}

			if (status == VocalWrapper.VCSTAT__RTP_DTMF_RECEIVED)
			{
				PrintReceivedDtmf(channel);
				return;
			}

			// svalue is a bitmask in which bit i matches tonedt_frequencies[i], because
			// MenuToneDetectorOptions gives each coefficient set Mask = 1 << i. Only bits that
			// differ from the previous mask are printed. Example: previous 0b00010 and current
			// 0b00110 report only 1200 Hz ON; a later 0b00100 reports 1000 Hz OFF.
			if (status == VocalWrapper.VPSTAT__TONE_DETECTOR_EVENT)
			{
				int mask;
				int curState = svalue;
				int prevState = ChannelInfo[channel].tonedt_prev_detect;

				for (int i = 0; i < tonedt_frequencies.Length; i++)
				{
					mask = (1 << i);

					if ((curState & mask) != (prevState & mask))
					{
						if ((curState & mask) != 0)
						{
							Console.Write("Detected tone '{0}' ON - channel {1}\n", tonedt_names[i], channel + 1);
						}
						else
						{
							Console.Write("Detected tone '{0}' OFF - channel {1}\n", tonedt_names[i], channel + 1);
						}
					}
				}

				// Stored after the comparison, so the next event is compared against this one. The
				// first event on a channel is compared against 0.
				ChannelInfo[channel].tonedt_prev_detect = svalue;
				return;
			}

			// Internal test event scheduled by TonedtTestStart and TonedtTestUpdate; it is routed
			// back into the test loop here.
			if (status == EVENT__TONEDT_TEST_UPDATE)
			{
				TonedtTestUpdate(channel);
				return;
			}

			////////////////////
			// OPIM Events
			////////////////////
			if (status == VocalWrapper.VCSTAT__EVENT_DTMF_TONE_DETECTED)
			{
				HandleLocalDtmfDetect(channel, true);
				return;
			}

			if (status == VocalWrapper.VCSTAT__EVENT_DTMF_TONE_UNDETECTED)
			{
				HandleLocalDtmfDetect(channel, false);
				return;
			}

			if (status == VocalWrapper.VCSTAT__CONTROL_CHANGED_NOTIFY)
			{
				// The board id decides which label table reads svalue as a control id. On any
				// other board id nothing is printed.
				if (BoardIsCIM())
				{
					HandleCimControlChanged(svalue);
				}
				else if (BoardIsOPIM())
				{
					HandleOpimControlChanged(svalue);
				}
				else if (BoardIsOPRA())
				{
					HandleOpraControlChanged(svalue);
				}
				return;
			}

			if (status == VocalWrapper.VSTAT_VOX_ON)
			{
				Console.Write("Channel {0} VOX ON\n", channel + 1);
				return;
			}
			if (status == VocalWrapper.VSTAT_VOX_OFF)
			{
				Console.Write("Channel {0} VOX OFF\n", channel + 1);
				return;
			}

			if (status == VocalWrapper.VCSTAT__VAD_ON)
			{
				Console.Write("Channel {0} VAD ON\n", channel + 1);
				return;
			}

			if (status == VocalWrapper.VCSTAT__VAD_OFF)
			{
				Console.Write("Channel {0} VAD OFF\n", channel + 1);
				return;
			}

			if (status == VocalWrapper.VCSTAT__TELEPHONE_READY)
			{
				HandleTelephonyReady(channel);
				return;
			}

			if (status == VocalWrapper.VPSTAT__CP_DIALTONE_FOUND)
			{
				Console.Write("CP[{0}] - DIALTONE_FOUND\n", channel + 1);
				return;
			}

			if (status == VocalWrapper.VPSTAT__CP_DIALTONE_LOST)
			{
				Console.Write("CP[{0}] - DIALTONE_LOST\n", channel + 1);
				return;
			}
			if (status == VocalWrapper.VPSTAT__CP_BUSY_FOUND)
			{
				Console.Write("CP[{0}] - BUSY_FOUND\n", channel + 1);
				return;
			}
			if (status == VocalWrapper.VPSTAT__CP_RRING_FOUND)
			{
				Console.Write("CP[{0}] - RRING_FOUND\n", channel + 1);
				return;
			}
		}

		/// <summary>
		/// Prints every field of the received message and always answers with status 200 and reason
		/// "OK", whatever the content.
		/// </summary>
		public VocalWrapper.SipResponse MessageReceive(int channel, VocalWrapper.MessageInfo minfo)
		{
			Console.Write("MessageReceive() - channel: {0}\n", channel + 1);
			Console.Write("         message_body: {0}\n", minfo.MessageBody);
			Console.Write("         contact_name: {0}\n", minfo.ContactName);
			Console.Write("            user_name: {0}\n", minfo.UserName);
			Console.Write("         display_name: {0}\n", minfo.DisplayName);
			Console.Write("        endpoint_name: {0}\n", minfo.EndpointName);
			Console.Write("       remote_address: {0}\n", minfo.RemoteAddress);
			Console.Write("    message_body_type: {0}\n", minfo.MessageBodyType);

			VocalWrapper.SipResponse response = new VocalWrapper.SipResponse();
			response.ReasonPhrase = "OK";
			response.Status = 200;
			return response;
		}

		/// <summary>
		/// Prints the status and reason phrase of a response. call_id and cseq are not printed
		/// here; MenuSendMessage prints the ones the wrapper exposes after sending.
		/// </summary>
		public void MessageResponse(int channel, string call_id, uint cseq, VocalWrapper.SipResponse response)
		{
			Console.Write("MessageResponse() - channel: {0}\n", channel + 1);
			Console.Write("    {0} - '{1}'\n", response.Status, response.ReasonPhrase);
		}

		public void NewSipMessage(int channel, string message, int direction)
		{
			if (direction == VocalWrapper.SIP_MESSAGE_DIRECTION_SEND)
			{
				Console.Write("SIP message sent on channel {0}\n", channel + 1);
			}
			else
			{
				Console.Write("SIP message received on channel {0}\n", channel + 1);
			}
		}

		/// <summary>
		/// Logs the request and returns call_id unchanged.
		/// </summary>
		public string NewSipCallId(int channel, string call_id, int request_method)
		{
			Console.Write("NewSipCallId() - channel: {0}, call_id: {1}, request_method: {2}\n", channel + 1, call_id, request_method);
			return call_id;
		}

		public void NewSipCall(int channel, string dial_string)
		{
		}

		public void TcpDisconnect(int channel, int request_method, string call_id, int provider_index, bool local_disconnect)
		{
		}

		public void ConfigOverride()
		{
		}

		/// <summary>
		/// Fills the whole caller-supplied buffer from the platform's cryptographic random
		/// generator and reports 1. A new generator is created and disposed on each call.
		/// </summary>
		public int RandomBits(byte[] bytes)
		{
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			return 1;
		}

		/// <summary>
		/// Sets duration, local playback and transmit method, then sends each character as one
		/// digit update. After each digit it sleeps duration + 80 = 230 ms, which spans the 150 ms
		/// tone plus an 80 ms gap. With neither local nor remote set, it returns 0 after writing
		/// the parameters but before sending anything.
		/// </summary>
		private int GenerateDtmf(string digits, int channel, bool local, bool remote)
		{
			ushort duration = 150;
			vocal.SetIntParameter(VocalWrapper.Symlist.parm__voip_dtmf_generate_duration, channel, duration);

			ushort playback_enable = local ? (ushort)1 : (ushort)0;
			vocal.SetIntParameter(VocalWrapper.Symlist.parm__voip_dtmf_generate_playback_enable, channel, playback_enable);

			ushort transmit_method = 0; //local
			if (remote)
				transmit_method = VocalWrapper.DTMF_TRANSMIT_METHOD_RTP;

			vocal.SetIntParameter(VocalWrapper.Symlist.parm__voip_dtmf_transmit_method, channel, transmit_method);

			ushort digit;
			string direction;

			if (local && remote)
				direction = "LOCAL and REMOTE";
			else if (local)
				direction = "LOCAL";
			else if (remote)
				direction = "REMOTE";
			else
				return 0;

			Console.Write("Sending DTMF digits to {0}: ", direction);
			foreach (char c in digits)
			{
				// The character code itself becomes the digit value, so '5' is sent as 53 and '*'
				// as 42. No mapping to the wrapper's DTMF digit constants is done.
				digit = (ushort)c;
				Console.Write("{0} ", c);
				vocal.SetIntParameter(VocalWrapper.Symlist.parm__voip_dtmf_generate_digit, channel, digit);
				vocal.SetEvent(VocalWrapper.VCEVENT__DTMF_PARAMETER_UPDATED, channel);
				Thread.Sleep(duration + 80);
			}
			Console.Write("\ndone.\n");

			return 1;
		}

		/// <summary>
		/// Returns a zero-based channel or -1. On single-channel boards it returns 0 without
		/// prompting. Otherwise input is one-based: "3" with 8 channels gives 2, while "0", "9" or
		/// non-numeric text give -1.
		/// </summary>
		private int MenuGetChannel()
		{
			if (channel_count < 2) // Single channel board - no number
				return 0;

			Console.Write("Channel[{0} - {1}]: ", 1, channel_count);
			string str = Console.ReadLine();
			int value;
			if (Int32.TryParse(str, out value))
			{
				value--;
				if ((value < 0) || (value >= channel_count))
				{
					Console.Write("Invalid channel - {0}\n", value);
					return -1; //invalid
				}
				return value;
			}

			return -1; //invalid
		}

		/// <summary>
		/// Only fires the event. The channel's sub_state changes later, if at all, when a device
		/// status callback reaches ReportStatus.
		/// </summary>
		private int MenuOffHook()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			vocal.SetEvent(VocalWrapper.VCEVENT__OFFHOOK, channel);

			return 0;
		}

		private int MenuOnHook()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			vocal.SetEvent(VocalWrapper.VCEVENT__ONHOOK, channel);

			return 0;
		}

		private int MenuHookFlash()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			vocal.SetEvent(VocalWrapper.VCEVENT__HOOK_FLASH, channel);

			return 0;
		}

		/// <summary>
		/// Toggles PTT from the current stat__radio_ptt_active reading: 0 turns it on, and any
		/// other value turns it off.
		/// </summary>
		private int MenuPTT()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			int stat = vocal.GetIntParameter(VocalWrapper.Symlist.stat__radio_ptt_active, channel);

			if (stat == 0)
			{
				vocal.SetEvent(VocalWrapper.VCEVENT__ANALOG_PTT_ON, channel);
			}
			else
			{
				vocal.SetEvent(VocalWrapper.VCEVENT__ANALOG_PTT_OFF, channel);
			}

			return 0;
		}

		/// <summary>
		/// Goes off hook first only when the cached sub_state equals TELEPHONE_DEVICE_STATE_IDLE
		/// exactly. An empty dial string undoes that with an on-hook event and returns 0. Otherwise
		/// the dial string parameter is written before the initiate event is fired.
		/// </summary>
		private int MenuVoipDial()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			if (ChannelInfo[channel].sub_state == VocalWrapper.TELEPHONE_DEVICE_STATE_IDLE)
			{
				vocal.SetEvent(VocalWrapper.VCEVENT__OFFHOOK, channel);
			}

			Console.Write("Enter VOIP Dialstring: ");
			string dialstring = Console.ReadLine();
			if (string.IsNullOrEmpty(dialstring))
			{
				vocal.SetEvent(VocalWrapper.VCEVENT__ONHOOK, channel);
				return 0;
			}

			Console.Write("Dialing {0} on channel {1}...\n", dialstring, channel + 1);
			vocal.SetStringParameter(VocalWrapper.Symlist.parm__api_dial_string, channel, dialstring);
			vocal.SetEvent(VocalWrapper.VCEVENT__INITIATE_PHONE_CALL, channel);

			return 1;
		}

		/// <summary>
		/// Dials a fixed number on each of 16 channels, with consecutive pairs sharing a number:
		/// channels 0 and 1 dial "221", and 14 and 15 dial "228". The keys index ChannelInfo and go
		/// straight to the wrapper, so they must stay below 16; channel_count does not limit them.
		/// </summary>
		private int MenuVoipDialAll()
		{
			Dictionary<int, string> dialbook = new Dictionary<int, string>
			{
				{ 0, "221" }, { 1, "221" },
				{ 2, "222" }, { 3, "222" },
				{ 4, "223" }, { 5, "223" },
				{ 6, "224" }, { 7, "224" },
				{ 8, "225" }, { 9, "225" },
				{ 10, "226" }, { 11, "226" },
				{ 12, "227" }, { 13, "227" },
				{ 14, "228" }, { 15, "228" },
			};

			foreach (KeyValuePair<int, string> kvp in dialbook)
			{
				int channel = kvp.Key;
				string dialstring = kvp.Value;

				if (ChannelInfo[channel].sub_state == VocalWrapper.TELEPHONE_DEVICE_STATE_IDLE)
				{
					vocal.SetEvent(VocalWrapper.VCEVENT__OFFHOOK, channel);
				}
				// The 250 ms pauses after going off hook and after dialing space the event bursts
				// out across channels.
				Thread.Sleep(250);

				Console.Write("Dialing {0} on channel {1}...\n", dialstring, channel + 1);
				vocal.SetStringParameter(VocalWrapper.Symlist.parm__api_dial_string, channel, dialstring);
				vocal.SetEvent(VocalWrapper.VCEVENT__INITIATE_PHONE_CALL, channel);
				Thread.Sleep(250);
			}

			return 1;
		}

		/// <summary>
		/// Same dialing loop as MenuVoipDialAll, plus an analog loopback mode set between going off
		/// hook and dialing. Even channels get ANALOG_LOOPBACK_TX and odd ones ANALOG_LOOPBACK_RX.
		/// So channel 4 (TX) and channel 5 (RX) both dial "223".
		/// </summary>
		private int MenuVoipDialAll4W()
		{
			Dictionary<int, string> dialbook = new Dictionary<int, string>
			{
				{ 0, "221" }, { 1, "221" },
				{ 2, "222" }, { 3, "222" },
				{ 4, "223" }, { 5, "223" },
				{ 6, "224" }, { 7, "224" },
				{ 8, "225" }, { 9, "225" },
				{ 10, "226" }, { 11, "226" },
				{ 12, "227" }, { 13, "227" },
				{ 14, "228" }, { 15, "228" },
			};

			foreach (KeyValuePair<int, string> kvp in dialbook)
			{
				int channel = kvp.Key;
				string dialstring = kvp.Value;
				int loopback;

				if ((channel % 2) == 0)
					loopback = VocalWrapper.ANALOG_LOOPBACK_TX;
				else
					loopback = VocalWrapper.ANALOG_LOOPBACK_RX;

				if (ChannelInfo[channel].sub_state == VocalWrapper.TELEPHONE_DEVICE_STATE_IDLE)
				{
					vocal.SetEvent(VocalWrapper.VCEVENT__OFFHOOK, channel);
				}
				Thread.Sleep(250);

				vocal.SetIntParameter(VocalWrapper.Symlist.parm__analog_loopback, channel, loopback);

				Console.Write("Dialing {0} on channel {1}...\n", dialstring, channel + 1);
				vocal.SetStringParameter(VocalWrapper.Symlist.parm__api_dial_string, channel, dialstring);
				vocal.SetEvent(VocalWrapper.VCEVENT__INITIATE_PHONE_CALL, channel);
				Thread.Sleep(250);
			}

			return 1;
		}

		/// <summary>
		/// Any answer not starting with '1' or '2', including an empty line, returns 0 without
		/// touching any channel. Otherwise the chosen type is applied to every channel below
		/// channel_count.
		/// </summary>
		private int MenuOnAllRadioControl()
		{
			int type;

			Console.Write("Mode:\n");
			Console.Write("   1. VOX\n");
			Console.Write("   2. VAD\n");
			string input = Console.ReadLine();
			if( !string.IsNullOrEmpty(input) && input[0] == '1' )
			{
				type = VocalWrapper.RADIO_CONTROL_TYPE_VOX;
			}
			else if( !string.IsNullOrEmpty(input) && input[0] == '2' )
			{
				type = VocalWrapper.RADIO_CONTROL_TYPE_VAD;
			}
			else
			{
				return 0;
			}

			for (int channel=0; channel < channel_count; channel++)
			{
				// VAD channels get the same four tuning values as MenuRadioControl before radio
				// control starts; VOX writes none.
				if (type == VocalWrapper.RADIO_CONTROL_TYPE_VAD)
				{
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__generic_vad_threshold, channel, -16);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__generic_vad_hangover_duration, channel, 400);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__generic_vad_bpf_center, channel, 800);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__generic_vad_bpf_qval, channel, 3);
				}
				vocal.StartRadioControl(channel, type);
				Thread.Sleep(250);
			}

			return 1;
		}

		private int MenuOffAllRadioControl()
		{
			for (int channel=0; channel < channel_count; channel++)
			{
				vocal.StopRadioControl(channel);
				Thread.Sleep(250);
			}

			return 1;
		}

		/// <summary>
		/// Only an answer starting with '1' enables; '2', anything else or an empty line disables
		/// on every channel. Keys are built per channel, so channel 3 gives
		/// "3_voip_echo_canceller_enable". The file is saved once, after the loop.
		/// </summary>
		private int MenuEchoAll()
		{
			bool enable;

			Console.Write("Enable ECHO:\n");
			Console.Write("   1. TRUE\n");
			Console.Write("   2. FALSE\n");
			string input = Console.ReadLine();
			if( !string.IsNullOrEmpty(input) && input[0] == '1' )
			{
				enable = true;
			}
			else
			{
				enable = false;
			}

			for (int channel=0; channel < channel_count; channel++)
			{
				vocal.SetCfgParameter( $"{channel}_voip_echo_canceller_enable", enable?"1":"0" );
				Thread.Sleep(250);
			}
			vocal.SaveConfigFile();

			return 1;
		}

		/// <summary>
		/// Same pattern as MenuEchoAll, for the "&lt;channel&gt;_voip_agc_enable" keys.
		/// </summary>
		private int MenuAgcAll()
		{
			bool enable;

			Console.Write("Enable AGC:\n");
			Console.Write("   1. TRUE\n");
			Console.Write("   2. FALSE\n");
			string input = Console.ReadLine();
			if( !string.IsNullOrEmpty(input) && input[0] == '1' )
			{
				enable = true;
			}
			else
			{
				enable = false;
			}

			for (int channel=0; channel < channel_count; channel++)
			{
				vocal.SetCfgParameter( $"{channel}_voip_agc_enable", enable?"1":"0" );
				Thread.Sleep(250);
			}
			vocal.SaveConfigFile();

			return 1;
		}

		/// <summary>
		/// Anything but a leading '1' selects radio. Each channel's provider-1 display name goes
		/// into configuration, e.g. "Phone0" under "0__voip_provider_1.display_name". Device type
		/// and port modes go through runtime integer parameters. SaveConfigFile runs once at the
		/// end.
		/// </summary>
		private int MenuConfigureDeviceTypeAll()
		{
			bool phone;
			Console.Write("Device Type:\n");
			Console.Write("   1. Phone\n");
			Console.Write("   2. Radio\n");
			string input = Console.ReadLine();
			if( !string.IsNullOrEmpty(input) && input[0] == '1' )
			{
				phone = true;
			}
			else
			{
				phone = false;
			}

			for (int channel=0; channel < channel_count; channel++)
			{
				string key = $"{channel}__voip_provider_1";
				// Phone mode sets the codec port receive mode. Radio mode instead sets both the
				// analog port receive and transmit modes.
				if (phone)
				{
					vocal.SetCfgParameter( key+".display_name", $"Phone{channel}" );
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__ipbx_device_type, channel, VocalWrapper.TELEPHONE_DEVICE_TYPE_FXO);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__codec_port_rx_mode, channel, VocalWrapper.RSYNC_MODE_TELEPHONY);
				}
				else
				{
					vocal.SetCfgParameter( key+".display_name", $"Radio{channel}" );
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__ipbx_device_type, channel, VocalWrapper.TELEPHONE_DEVICE_TYPE_APPLICATION_EXTENSION);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__analog_port_rx_mode, channel, VocalWrapper.RSYNC_MODE_TELEPHONY);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__analog_port_tx_mode, channel, VocalWrapper.TSYNC_MODE_AS_RSYNC_PLAYBACK);
				}
				Thread.Sleep(250);
			}
			vocal.SaveConfigFile();
			return 1;
		}

		private int MenuStartCallProgressTone()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			// Starts only the dial-tone variant of the call-progress detector. ReportStatus prints
			// the VPSTAT__CP_* statuses.
			vocal.StartCallProgressToneDetector(channel, VocalWrapper.CALL_PROGRESS_DIALTONE);
			return 1;
		}

		/// <summary>
		/// Unlike MenuVoipDial, the idle test here is a bit test: off hook is sent when all
		/// TELEPHONE_DEVICE_STATE_IDLE bits are present in sub_state. Digits are then played only
		/// if sub_state, which only ReportStatus updates, has an originate bit by the time the
		/// digits are entered. If it does not, nothing is dialed and no on-hook event is sent.
		/// </summary>
		private int MenuFxoDial()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			if ((ChannelInfo[channel].sub_state & VocalWrapper.TELEPHONE_DEVICE_STATE_IDLE) == VocalWrapper.TELEPHONE_DEVICE_STATE_IDLE)
			{
				vocal.SetEvent(VocalWrapper.VCEVENT__OFFHOOK, channel);
			}

			Console.Write("Enter DTMF digits: ");
			string dtmf_digits = Console.ReadLine();
			if (string.IsNullOrEmpty(dtmf_digits))
			{
				vocal.SetEvent(VocalWrapper.VCEVENT__ONHOOK, channel);
				return 0;
			}

			if ((ChannelInfo[channel].sub_state & VocalWrapper.TELEPHONE_DEVICE_STATE_ORIGINATE_MASK) == 0)
			{
				Console.Write("Channel {0} not in originate or connected state for FXO dialing\n", channel + 1);
				return 0;
			}

			Console.Write("Dialing {0} on channel {1}...\n", dtmf_digits, channel + 1);
			// Plays the digits locally only; no RTP transmission is selected.
			GenerateDtmf(dtmf_digits, channel, true, false);

			return 1;
		}

		/// <summary>
		/// Sends a fixed text to a fixed destination. The sip_call argument is true when channel
		/// 0's cached flags share any bit with IPBX_FLAGS__SIP_CALL_ACTIVE. The call id and CSeq
		/// printed afterwards are read from the wrapper's properties once SendMessage returns.
		/// </summary>
		private int MenuSendMessage()
		{
			string destination = "sip:3335100@10.1.1.246:5060";
			string msg = "Hello";
			bool sip_call = ((ChannelInfo[0].flags & VocalWrapper.IPBX_FLAGS__SIP_CALL_ACTIVE) == 0)?false:true;
			vocal.SendMessage(destination, msg, sip_call, 0, VocalWrapper.REQUEST_METHOD_MESSAGE);

			Console.Write("Sent SIP message to {0} - call_id: {1}, cseq: {2}\n", destination, vocal.MessageCallId, vocal.MessageCseq);
			return 0;
		}

		/// <summary>
		/// Plays a continuous tone built as "1 0 0 &lt;freq&gt; &lt;level&gt;", so 1000 Hz at -10
		/// dB gives "1 0 0 1000 -10". "0" stops the generator. Any other answer, or input that
		/// Int32.Parse rejects, returns 0 without playing.
		/// </summary>
		private int MenuToneGenOptions()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return 0;
			}

			Console.Write("Start (1) or Stop (0): ");
			string choice = Console.ReadLine();
			if (string.IsNullOrEmpty(choice))
			{
				return 0;
			}

			if (choice.Equals("0"))
			{
				vocal.SetEvent(VocalWrapper.VCEVENT__STOP_TONE_GENERATOR, channel);
				return 0;
			}
			else if (!choice.Equals("1"))
			{
				return 0;
			}

			string inputfreq;
			string inputlevel;
			int freq;
			int level;
			try
			{
				Console.Write("Frequency (Hz): ");
				inputfreq = Console.ReadLine();
				freq = Int32.Parse(inputfreq);

				Console.Write("Level (dB): ");
				inputlevel = Console.ReadLine();
				level = Int32.Parse(inputlevel);
			}
			catch (Exception e)
			{
				return 0;
			}
			
			string tone = string.Format("1 0 0 {0} {1}", freq, level);

			Console.Write("Playing continuous tone: '{0}'\n", tone);
			vocal.SetToneParameters(channel, tone);
			vocal.SetEvent(VocalWrapper.VCEVENT__EXECUTE_TGEN_TONE, channel);

			return 1;
		}

		/// <summary>
		/// "1" starts the detector and the looped test tones on the channel. Any other non-empty
		/// answer stops both, and an empty line changes nothing.
		/// </summary>
		private int MenuToneDetectorOptions()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			Console.Write("Start (1) or Stop (0): ");
			string choice = Console.ReadLine();

			if (string.IsNullOrEmpty(choice))
			{
				return 0;
			}

			if (choice.Equals("1"))
			{
				// start TD
				Console.Write("Starting tone detector on channel {0}\n", channel + 1);

				// Builds one coefficient set per frequency. DemodFrequency scales the frequency by
				// 65536/8000: 1000 Hz gives 8192, and 1600 Hz gives 13107 with the fraction
				// dropped. The product stays within int, since 1600 * 65536 is about 1.05e8. Mask
				// 1 << i ties detector bits in VPSTAT__TONE_DETECTOR_EVENT back to
				// tonedt_names[i].
				VocalWrapper.ToneDetectorCoef[] coef_pair = new VocalWrapper.ToneDetectorCoef[tonedt_frequencies.Length];
				for (int i=0; i < tonedt_frequencies.Length; i++)
				{
					coef_pair[i] = new VocalWrapper.ToneDetectorCoef();
					coef_pair[i].DemodFrequency = (short)((tonedt_frequencies[i]*0x10000)/8000);
					coef_pair[i].PhaseLimit = 3277;
					coef_pair[i].Threshold = 34;
					coef_pair[i].OffToOn = 32;
					coef_pair[i].OnKeep = 2;
					coef_pair[i].OnToOff = 4;
					coef_pair[i].Mask = (ushort)(1 << i);
				}

				vocal.StartToneDetector(channel, 853, coef_pair);
				// Starts the repeating test tones right after the detector, on the same channel.
				TonedtTestStart(channel);
			}
			else
			{
				// stop TD
				Console.Write("Stopping tone detector on channel {0}\n", channel + 1);
				vocal.StopToneDetector(channel);
				TonedtTestStop(channel);
			}

			return 1;
		}

		/// <summary>
		/// Passes the parsed delay unchanged to parm__tx_delay. Non-numeric input returns 0 without
		/// writing anything.
		/// </summary>
		private int MenuAudioDelay()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			Console.Write("TX Delay (ms): ");
			int delay;
			string delay_buf = Console.ReadLine();
			try
			{
				delay = Int32.Parse(delay_buf);
			}
			catch (Exception e)
			{
				return 0;
			}

			vocal.SetIntParameter(VocalWrapper.Symlist.parm__tx_delay, channel, delay);
			return 1;
		}

		/// <summary>
		/// Each option writes device type and loopback together and only then fires
		/// VCEVENT__RESET_PHYSICAL_INTERFACE. FXO pairs with ANALOG_LOOPBACK_NONE, Radio RX with
		/// ANALOG_LOOPBACK_RX, and Radio TX with ANALOG_LOOPBACK_TX. Any other number returns 0.
		/// </summary>
		private int MenuChannelType()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			Console.Write("Options:\n");
			Console.Write("   1: FXO\n");
			Console.Write("   2: Radio RX\n");
			Console.Write("   3: Radio TX\n");

			string choice = Console.ReadLine();
			if (choice.Length == 0)
			{
				return 0;
			}

			int value;
			try
			{
				value = int.Parse(choice);
			}
			catch (System.FormatException e)
			{
				return 0;
			}

			switch (value)
			{
				case 1: // FXO
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__ipbx_device_type, channel, VocalWrapper.TELEPHONE_DEVICE_TYPE_FXO);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__analog_loopback, channel, VocalWrapper.ANALOG_LOOPBACK_NONE);
					vocal.SetEvent(VocalWrapper.VCEVENT__RESET_PHYSICAL_INTERFACE, channel);
					break;
				case 2: // Radio RX
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__ipbx_device_type, channel, VocalWrapper.TELEPHONE_DEVICE_TYPE_APPLICATION_EXTENSION);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__analog_loopback, channel, VocalWrapper.ANALOG_LOOPBACK_RX);
					vocal.SetEvent(VocalWrapper.VCEVENT__RESET_PHYSICAL_INTERFACE, channel);
					break;
				case 3: // Radio TX
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__ipbx_device_type, channel, VocalWrapper.TELEPHONE_DEVICE_TYPE_APPLICATION_EXTENSION);
					vocal.SetIntParameter(VocalWrapper.Symlist.parm__analog_loopback, channel, VocalWrapper.ANALOG_LOOPBACK_TX);
					vocal.SetEvent(VocalWrapper.VCEVENT__RESET_PHYSICAL_INTERFACE, channel);
					break;
				default:
					return 0;
			}

			return 1;
		}

		/// <summary>
		/// Only the first character of each answer is checked. The filter is always centred at 2175
		/// Hz with the fixed arguments 1 and 7. Mode 1, 2 or 3 selects TX, RX or both, and stopping
		/// passes only the mode.
		/// </summary>
		private int MenuNotchFilter()
		{
			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			Console.Write("Start (1) or Stop (0): ");
			string choice = Console.ReadLine();

			int start;
			string message;
			if (choice[0] == '1')
			{
				start = 1;
				message = "Starting";
			}
			else if (choice[0] == '0')
			{
				start = 0;
				message = "Stopping";
			}
			else
			{
				return 0;
			}

			Console.Write("TX (1), RX (2) or Both (3) ");
			choice = Console.ReadLine();

			int mode;
			string modestr;
			if (choice[0] == '1')
			{
				mode = 1;
				modestr = "TX";
			}
			else if (choice[0] == '2')
			{
				mode = 2;
				modestr = "RX";
			}
			else if (choice[0] == '3')
			{
				mode = 3;
				modestr = "TX and RX";
			}
			else
			{
				return 0;
			}

			Console.Write("{0} radio guard tone notch filter (2175Hz) for {1} direction on channel {2}\n", message, modestr, channel);

			if (start == 1)
			{
				vocal.StartNotchFilter(channel, 1, 2175, 7, mode);
			}
			else
			{
				vocal.StopNotchFilter(channel, mode);
			}

			return 1;
		}

		/// <summary>
		/// Any first character other than '1' stops radio control and returns 1. For VAD the four
		/// tuning parameters are written before StartRadioControl; VOX starts with whatever the
		/// channel already has.
		/// </summary>
		private int MenuRadioControl()
		{
			int type;

			int channel = MenuGetChannel();
			if (channel < 0)
			{
				return -1;
			}

			Console.Write("Radio Control\n");
			Console.Write("On (1) or Off (0)\n");
			string choice = Console.ReadLine();
			if (choice[0] != '1')
			{
				vocal.StopRadioControl(channel);
				return 1;
			}

			Console.Write("Mode:\n");
			Console.Write("   1. VOX\n");
			Console.Write("   2. VAD\n");
			choice = Console.ReadLine();
			if (choice[0] == '1')
			{
				Console.Write("Starting VOX detection on channel {0}\n", channel);
				type = VocalWrapper.RADIO_CONTROL_TYPE_VOX;
			}
			else if (choice[0] == '2')
			{
				Console.Write("Starting VAD detection on channel {0}\n", channel);
				type = VocalWrapper.RADIO_CONTROL_TYPE_VAD;
				vocal.SetIntParameter(VocalWrapper.Symlist.parm__generic_vad_threshold, channel, -16);
				vocal.SetIntParameter(VocalWrapper.Symlist.parm__generic_vad_hangover_duration, channel, 400);
				vocal.SetIntParameter(VocalWrapper.Symlist.parm__generic_vad_bpf_center, channel, 800);
				vocal.SetIntParameter(VocalWrapper.Symlist.parm__generic_vad_bpf_qval, channel, 3);
			}
			else
			{
				return 0;
			}

			vocal.StartRadioControl(channel, type);

			return 1;
		}

		/// <summary>
		/// Each level is formatted as signed 16-bit fixed point with 8 fractional bits. The integer
		/// part is |x| &gt;&gt; 8, and the two decimals are (|x| &amp; 0xFF) * 100 / 256,
		/// truncated. Example: x = -896 (0xFC80) gives 3 and 50, printed "-3.50". The sign is taken
		/// from x separately because both parts use the absolute value.
		/// </summary>
		private int MenuPowerMeasurement()
		{
			Console.Write("TX\n");
			int i = 0;
			for (; i < channel_count; i++)
			{
				short x = (short)vocal.GetIntParameter(VocalWrapper.Symlist.stat__tx_level_dbm, i);
				int a = Math.Abs(x) >> 8;
				int b = ((Math.Abs(x) & 0xFF) * 100) >> 8;
				Console.Write("  {0}: {1}{2}.{3:D2}\n", i, x < 0 ? "-" : "", a, b);
			}

			Console.Write("RX\n");
			i = 0;
			for (; i < channel_count; i++)
			{
				short x = (short)vocal.GetIntParameter(VocalWrapper.Symlist.stat__rx_level_dbm, i);
				int a = Math.Abs(x) >> 8;
				int b = ((Math.Abs(x) & 0xFF) * 100) >> 8;
				Console.Write("  {0}: {1}{2}.{3:D2}\n", i, x < 0 ? "-" : "", a, b);
			}

			return 1;
		}

		/// <summary>
		/// Reads 120 single-byte registers from device address 0x18 one at a time. It then reads
		/// two 6-byte blocks from 0x6C and 0x6D with register argument -1. The same 6-byte buffer
		/// is reused, so each block overwrites the previous one.
		/// </summary>
		private void I2CDumpRegisters()
		{
			byte[] regdata = new byte[6];

			Console.Write("(0x18) TLV320AIC3106:\n");
			for (int i = 0; i < 120; i++)
			{
				vocal.I2CRead8(1, 0x18, i, regdata, 1);
				Console.Write("   {0}: 0x{1:x2}\n", i, regdata[0]);
			}
			Console.Write("\n");

			Console.Write("(0x6C) TPA0172:\n");
			vocal.I2CRead8(1, 0x6C, -1, regdata, 6);
			for (int i = 0; i < 6; i++)
			{
				Console.Write("   {0}: 0x{1:x2}\n", i, regdata[i]);
			}
			Console.Write("\n");

			Console.Write("(0x6D) TPA0172:\n");
			vocal.I2CRead8(1, 0x6D, -1, regdata, 6);
			for (int i = 0; i < 6; i++)
			{
				Console.Write("   {0}: 0x{1:x2}\n", i, regdata[i]);
			}

			Console.Write("\n");
		}

		/// <summary>
		/// Only the OPIM board offers this. An answer whose first character is not '1' does nothing
		/// but still returns 1.
		/// </summary>
		private int MenuI2C()
		{
			if (!BoardIsOPIM())
			{
				Console.Write("I2C API only supported on OPIM board\n");
				return 0;
			}

			Console.Write("Options:\n");
			Console.Write("   1: Dump Registers\n");

			string choice = Console.ReadLine();
			if (choice.Length == 0)
			{
				return -1;
			}

			if (choice[0] == '1')
			{
				I2CDumpRegisters();
			}

			return 1;
		}

		/// <summary>
		/// Returns 1 for red, 2 for green, 0 when the input is not a number, and -1 for any other
		/// number. Callers test only for 1, so every other result, including 0 and -1, selects the
		/// green LED.
		/// </summary>
		private int LedGetRedOrGreen()
		{
			Console.Write("Color Red (1), Green (2): ");
			string inputColor = Console.ReadLine();
			int color = 1;
			try
			{
				color = Int32.Parse(inputColor);
			}
			catch (Exception e)
			{
				return 0;
			}

			if ((color == 1) || (color == 2))
			{
				return color;
			}

			return -1;
		}

		/// <summary>
		/// Shows a board-specific option list, then replaces the menu number in index with a
		/// wrapper LED constant. channel stays -1 except for the CIM front-panel LEDs, which take a
		/// position 1-16 converted to 0-15. The final state must equal LED_OFF or LED_ON. SetLed
		/// receives the LED constant, the channel and the state.
		/// </summary>
		private int MenuLed()
		{
			Console.Write("Options:\n");
			if (BoardIsOPIM())
			{
				Console.Write("   1. OPIM Board\n");
				Console.Write("   2. OPIM Selected\n");
				Console.Write("   3. OPIM Unselected\n");
				Console.Write("   4. OPIM Spare\n");
				Console.Write("   5. OPIM LCD Backlight\n");
			}
			else if (BoardIsOPRA())
			{
				Console.Write("   1. OPRA Aux\n");
				Console.Write("   2. OPRA Opra\n");
				Console.Write("   3. OPRA LCD Backlight\n");
			}
			else
			{
				Console.Write("   1. CIM Front Panel\n");
				Console.Write("   2. CIM LCD Backlight\n");
			}

			string input = Console.ReadLine();
			int index = -1;
			int channel = -1;
			try
			{
				index = Int32.Parse(input);
			}
			catch (Exception e)
			{
				return 0;
			}

			if (BoardIsOPIM())
			{
				if (index == 1)
				{
					int color = LedGetRedOrGreen();
					if (color == 1) { index = VocalWrapper.LED_OPIM_BOARD_RED; } else { index = VocalWrapper.LED_OPIM_BOARD_GREEN; };
				}
				else if (index == 2)
				{
					int color = LedGetRedOrGreen();
					if (color == 1) { index = VocalWrapper.LED_OPIM_SELECTED_RED; } else { index = VocalWrapper.LED_OPIM_SELECTED_GREEN; };
				}
				else if (index == 3)
				{
					int color = LedGetRedOrGreen();
					if (color == 1) { index = VocalWrapper.LED_OPIM_UNSELECTED_RED; } else { index = VocalWrapper.LED_OPIM_UNSELECTED_GREEN; };
				}
				else if (index == 4)
				{
					int color = LedGetRedOrGreen();
					if (color == 1) { index = VocalWrapper.LED_OPIM_SPARE_RED; } else { index = VocalWrapper.LED_OPIM_SPARE_GREEN; };
				}
				else if (index == 5)
				{
					index = VocalWrapper.LED_OPIM_LCD_BACKLIGHT;
				}
				else
				{
					return 0;
				}
			}
			else if (BoardIsOPRA())
			{
				if (index == 1)
				{
					int color = LedGetRedOrGreen();
					if (color == 1) { index = VocalWrapper.LED_OPRA_AUX_RED; } else { index = VocalWrapper.LED_OPRA_AUX_GREEN; };
				}
				else if (index == 2)
				{
					int color = LedGetRedOrGreen();
					if (color == 1) { index = VocalWrapper.LED_OPRA_OPRA_RED; } else { index = VocalWrapper.LED_OPRA_OPRA_GREEN; };
				}
				else if (index == 3)
				{
					index = VocalWrapper.LED_OPRA_LCD_BACKLIGHT;
				}
				else
				{
					return 0;
				}
			}
			else
			{
				if (index == 1)
				{
					int color = LedGetRedOrGreen();

					Console.Write("Index [1-16]: ");
					string id = Console.ReadLine();
					try
					{
						// Example: entering 16 gives channel 15, the last accepted value. 0 and 17
						// fall outside 0-15, and the check below returns 0.
						channel = Int32.Parse(id) - 1;
					}
					catch (Exception e)
					{
						return 0;
					}

					if (color == 1) { index = VocalWrapper.LED_CIM_LED_RED; } else { index = VocalWrapper.LED_CIM_LED_GREEN; };

					if ((channel < 0) || (channel >= 16))
					{
						/* error */
						return 0;
					}
				}
				else if (index == 2)
				{
					index = VocalWrapper.LED_CIM_LCD_BACKLIGHT;
				}
				else
				{
					/* error */
					return 0;
				}
			}

			Console.Write("State On (1), Off (0): ");
			string state_str = Console.ReadLine();
			int state;
			try
			{
				state = Int32.Parse(state_str);
			}
			catch (Exception e)
			{
				return 0;
			}

			if ((state != VocalWrapper.LED_OFF) && (state != VocalWrapper.LED_ON))
			{
				/* error */
				return 0;
			}

			Console.Write("Setting Led {0}:{1} to {2}\n", index, channel, state);
			vocal.SetLed(index, channel, state);

			return 1;
		}

		/// <summary>
		/// Called once from run() after startup. On OPIM and OPRA boards it clears all routes
		/// before adding the fixed set, so the result does not depend on earlier routing; other
		/// boards keep theirs. The OPRA branch also switches both output power controls on with
		/// value 1.
		/// </summary>
		private void SetAudioRoutes()
		{
			if (BoardIsOPIM())
			{
				Console.Write("Setting OPIM Audio Routes\n");
				vocal.ClearAllAudioRoutes();
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__PRIMARY_HANDSET, VocalWrapper.OPIM_AUDIO__GAIN_AMPLIFIER_LEFT);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__SECONDARY_HANDSET, VocalWrapper.OPIM_AUDIO__GAIN_AMPLIFIER_LEFT);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__AUX_INPUT, VocalWrapper.OPIM_AUDIO__GAIN_AMPLIFIER_RIGHT);

				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__LINE_IN_LEFT, VocalWrapper.OPIM_AUDIO__PRIMARY_HANDSET);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__LINE_IN_LEFT, VocalWrapper.OPIM_AUDIO__SECONDARY_HANDSET);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__LINE_IN_LEFT, VocalWrapper.OPIM_AUDIO__SELECTED_SPEAKER);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__LINE_IN_RIGHT, VocalWrapper.OPIM_AUDIO__UNSELECTED_SPEAKER);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__VOLUME_CONTROL_LEFT, VocalWrapper.OPIM_AUDIO__PRIMARY_HANDSET);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__VOLUME_CONTROL_LEFT, VocalWrapper.OPIM_AUDIO__SECONDARY_HANDSET);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__VOLUME_CONTROL_LEFT, VocalWrapper.OPIM_AUDIO__SELECTED_SPEAKER);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__VOLUME_CONTROL_RIGHT, VocalWrapper.OPIM_AUDIO__UNSELECTED_SPEAKER);

				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__GAIN_AMPLIFIER_LEFT, VocalWrapper.OPIM_AUDIO__LINE_OUT);
				vocal.AddAudioRoute(VocalWrapper.OPIM_AUDIO__GAIN_AMPLIFIER_RIGHT, VocalWrapper.OPIM_AUDIO__LINE_OUT);
			}
			else if (BoardIsOPRA())
			{
				Console.Write("Setting OPRA Audio Routes\n");
				vocal.ClearAllAudioRoutes();
				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__LINE_IN_LEFT, VocalWrapper.OPRA_AUDIO__GAIN_AMPLIFIER_LEFT);
				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__LINE_IN_RIGHT, VocalWrapper.OPRA_AUDIO__GAIN_AMPLIFIER_RIGHT);

				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__LINE_IN_LEFT, VocalWrapper.OPRA_AUDIO__AUX_OUT);
				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__LINE_IN_RIGHT, VocalWrapper.OPRA_AUDIO__OPRA_OUT);
				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__LINE_IN_LEFT, VocalWrapper.OPRA_AUDIO__LINE_OUT_LEFT);
				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__LINE_IN_RIGHT, VocalWrapper.OPRA_AUDIO__LINE_OUT_RIGHT);

				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__VOLUME_CONTROL_LEFT, VocalWrapper.OPRA_AUDIO__LINE_OUT_LEFT);
				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__VOLUME_CONTROL_LEFT, VocalWrapper.OPRA_AUDIO__AUX_OUT);
				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__VOLUME_CONTROL_RIGHT, VocalWrapper.OPRA_AUDIO__LINE_OUT_RIGHT);
				vocal.AddAudioRoute(VocalWrapper.OPRA_AUDIO__VOLUME_CONTROL_RIGHT, VocalWrapper.OPRA_AUDIO__OPRA_OUT);

				vocal.SetControl(VocalWrapper.OPRA_OUTPUT__AUX_OUTPUT_POWER, 1);
				vocal.SetControl(VocalWrapper.OPRA_OUTPUT__OPRA_OUTPUT_POWER, 1);
			}
		}

		/// <summary>
		/// Option 1 clears every route. Option 2 reads two menu numbers and ORs each with
		/// GD_FLAG_AUDIO to form the endpoint ids, so 5 becomes 5 | GD_FLAG_AUDIO. The numbers are
		/// passed on without checking them against the 1-12 list.
		/// </summary>
		private int MenuOpimAudioRoutes()
		{
			Console.Write("Options:\n");
			Console.Write("   1: Disabled all routes\n");
			Console.Write("   2: Enable a route\n");

			string choice = Console.ReadLine();
			int option;
			try
			{
				option = int.Parse(choice);
			}
			catch (System.Exception e)
			{
				return 0;
			}

			if (option == 1)
			{
				vocal.ClearAllAudioRoutes();
			}
			else if (option == 2)
			{
				Console.Write("Options:\n");
				Console.Write("   1: VOLUME_CONTROL_LEFT\n");
				Console.Write("   2: VOLUME_CONTROL_RIGHT\n");
				Console.Write("   3: GAIN_AMPLIFIER_LEFT\n");
				Console.Write("   4: GAIN_AMPLIFIER_RIGHT\n");
				Console.Write("   5: LINE_IN_LEFT\n");
				Console.Write("   6: LINE_IN_RIGHT\n");
				Console.Write("   7: LINE_OUT\n");
				Console.Write("   8: PRIMARY_HANDSET\n");
				Console.Write("   9: SECONDARY_HANDSET\n");
				Console.Write("  10: AUX_INPUT\n");
				Console.Write("  11: SELECTED_SPEAKER\n");
				Console.Write("  12: UNSELECTED_SPEAKER\n");
				Console.Write("\n");
				Console.Write("Input: ");

				string inputbuf = Console.ReadLine();
				Console.Write("Output: ");
				string outputbuf = Console.ReadLine();

				int input_id, output_id;
				try
				{
					input_id = int.Parse(inputbuf) | VocalWrapper.GD_FLAG_AUDIO;
					output_id = int.Parse(outputbuf) | VocalWrapper.GD_FLAG_AUDIO;
				}
				catch (System.Exception e)
				{
					return 0;
				}

				vocal.AddAudioRoute(input_id, output_id);
			}

			return 1;
		}

		/// <summary>
		/// The listed ranges are shown to the user only; the level goes to SetGain as entered. The
		/// menu number becomes the gain id by ORing it with audio_route__gain_name, so 23 becomes
		/// 23 | audio_route__gain_name.
		/// </summary>
		private int MenuOpimGain()
		{
			Console.Write("Gain ID: \n");
			Console.Write("   1: AIC3106_VOLUME_CONTROL_LEFT [-63 - 0]\n");
			Console.Write("   2: AIC3106_VOLUME_CONTROL_RIGHT [-63 - 0]\n");
			Console.Write("   3: AIC3106_PGA_GAIN_LEFT [0 - 60]\n");
			Console.Write("   4: AIC3106_PGA_GAIN_RIGHT [0 - 60]\n");
			Console.Write("   5: AIC3106_PRIMARY_MIC_IN [-12 - 0]\n");
			Console.Write("   6: AIC3106_SECONDARY_MIC_IN [-12 - 0]\n");
			Console.Write("   7: AIC3106_AUX_MIC_IN [-12 - 0]\n");
			Console.Write("   8: AIC3106_LDAC_TO_PRIMARY [-79 - 0]\n");
			Console.Write("   9: AIC3106_LPC_TO_PRIMARY [-79 - 0]\n");
			Console.Write("  10: AIC3106_LDAC_TO_SECONDARY [-79 - 0]\n");
			Console.Write("  11: AIC3106_LPC_TO_SECONDARY [-79 - 0]\n");
			Console.Write("  12: AIC3106_LPGA_TO_PC_OUTPUT [-79 - 0]\n");
			Console.Write("  13: AIC3106_RPGA_TO_PC_OUTPUT [-79 - 0]\n");
			Console.Write("  14: AIC3106_LDAC_TO_SELECTED [-79 - 0]\n");
			Console.Write("  15: AIC3106_LPC_TO_SELECTED [-79 - 0]\n");
			Console.Write("  16: AIC3106_RDAC_TO_UNSELECTED [-79 - 0]\n");
			Console.Write("  17: AIC3106_RPC_TO_UNSELECTED [-79 - 0]\n");
			Console.Write("  18: AIC3106_PRIMARY_OUT [0 - 9]\n");
			Console.Write("  19: AIC3106_SECONDARY_OUT [0 - 9]\n");
			Console.Write("  20: AIC3106_LINE_OUT [0 - 9]\n");
			Console.Write("  21: AIC3106_SELECTED_OUT [0 - 9]\n");
			Console.Write("  22: AIC3106_UNSELECTED_OUT [0 - 9]\n");
			Console.Write("  23: MAX9768_SEL_SPK [-93 - 10]\n");
			Console.Write("  24: MAX9768_UNS_SPK [-93 - 10]\n");
			Console.Write("  25: TPA0712_LINE_OUT [-60 - 20]\n");
			Console.Write("  26: TPA0712_AUX [-60 - 20]\n");
			Console.Write("  27: TPA0712_PRIMARY_HANDSET [-60 - 20]\n");
			Console.Write("  28: TPA0712_SECONDARY_HANDSET [-60 - 20]\n");

			string gain_id_str = Console.ReadLine();
			Console.Write("Level (dB): ");
			string gain_level_str = Console.ReadLine();

			int gain_id;
			int gain_level;
			try
			{
				gain_id = Int32.Parse(gain_id_str) | (int)VocalWrapper.Symlist.audio_route__gain_name;
				gain_level = Int32.Parse(gain_level_str);
			}
			catch (Exception e)
			{
				return 0;
			}

			vocal.SetGain(gain_id, gain_level);
			return 1;
		}

		/// <summary>
		/// Numbers other than 1 or 2 parse successfully but query nothing, and the method still
		/// returns 1.
		/// </summary>
		private int MenuOpimGetControl()
		{
			Console.Write("Control ID: \n");
			Console.Write("   1: Selected Button\n");
			Console.Write("   2: Selected Power\n");

			string input = Console.ReadLine();
			int control_id;
			try
			{
				control_id = Int32.Parse(input);
			}
			catch (Exception e)
			{
				return 0;
			}

			int val;
			if (control_id == 1)
			{
				vocal.GetControl(VocalWrapper.Controllist.control__opim_button_select, out val);
				Console.Write("Selected Button: {0}\n", val);
			}
			else if (control_id == 2)
			{
				vocal.GetControl(VocalWrapper.Controllist.control__opim_power_select, out val);
				Console.Write("Selected Power: {0}\n", val);
			}

			return 1;
		}

		/// <summary>
		/// Same id scheme as the gain menus, but ORed with audio_route__control_name. The value is
		/// sent to SetControl as entered.
		/// </summary>
		private int MenuOpimSetControl()
		{
			Console.Write("Control ID:\n");
			Console.Write("   1: SELECTED_OUTPUT_MUTE\n");
			Console.Write("   2: UNSELECTED_OUTPUT_MUTE\n");
			Console.Write("   3: PRIMARY_12V_ENABLE\n");
			Console.Write("   4: SECONDARY_12V_ENABLE\n");
			Console.Write("   5: MICBIAS\n");
			Console.Write("   6: SELECTED_POWER\n");
			Console.Write("   7: UNSELECTED_POWER\n");
			Console.Write("   8: AUX_POWER\n");
			Console.Write("   9: HANDSET_POWER\n");
			Console.Write("  10: AUX_MPR_EN\n");

			string control_id_str = Console.ReadLine();
			Console.Write("Value to set: ");
			string value_str = Console.ReadLine();

			int control_id;
			int value;
			try
			{
				control_id = Int32.Parse(control_id_str) | (int)VocalWrapper.Symlist.audio_route__control_name;
				value = Int32.Parse(value_str);
			}
			catch (Exception e)
			{
				return 0;
			}

			vocal.SetControl(control_id, value);
			return 1;
		}

		/// <summary>
		/// OPRA version of MenuOpimGain, with the same id encoding and its own 20-entry list.
		/// </summary>
		private int MenuOpraGain()
		{
			Console.Write("Gain ID: \n");
			Console.Write("   1: AIC3106_VOLUME_CONTROL_LEFT [-63 - 0]\n");
			Console.Write("   2: AIC3106_VOLUME_CONTROL_RIGHT [-63 - 0]\n");
			Console.Write("   3: AIC3106_PGA_GAIN_LEFT [0 - 60]\n");
			Console.Write("   4: AIC3106_PGA_GAIN_RIGHT [0 - 60]\n");
			Console.Write("   5: AIC3106_LINE_LEFT_IN [-12 - 0]\n");
			Console.Write("   6: AIC3106_LINE_RIGHT_IN [-12 - 0]\n");
			Console.Write("   7: AIC3106_LDAC_TO_LINE_OUTL [-79 - 0]\n");
			Console.Write("   8: AIC3106_LDAC_TO_AUX [-79 - 0]\n");
			Console.Write("   9: AIC3106_LDAC_TO_OPRA [-79 - 0]\n");
			Console.Write("  10: AIC3106_RDAC_TO_LINE_OUTR [-79 - 0]\n");
			Console.Write("  11: AIC3106_RDAC_TO_AUX [-79 - 0]\n");
			Console.Write("  12: AIC3106_RDAC_TO_OPRA [-79 - 0]\n");
			Console.Write("  13: AIC3106_LPGA_TO_LINE_OUTL [-79 - 0]\n");
			Console.Write("  14: AIC3106_RPGA_TO_LINE_OUTR [-79 - 0]\n");
			Console.Write("  15: AIC3106_LINE_OUTL [0 - 9]\n");
			Console.Write("  16: AIC3106_LINE_OUTR [0 - 9]\n");
			Console.Write("  17: AIC3106_AUX_OUT [0 - 9]\n");
			Console.Write("  18: AIC3106_OPRA_OUT [0 - 9]\n");
			Console.Write("  19: MAX9768_AUX_SPK [-93 - 10]\n");
			Console.Write("  20: MAX9768_OPRA_SPK [-93 - 10]\n");

			string gain_id_str = Console.ReadLine();
			Console.Write("Level (dB): ");
			string gain_level_str = Console.ReadLine();

			int gain_id;
			int gain_level;
			try
			{
				gain_id = Int32.Parse(gain_id_str) | (int)VocalWrapper.Symlist.audio_route__gain_name;
				gain_level = Int32.Parse(gain_level_str);
			}
			catch (Exception e)
			{
				return 0;
			}

			vocal.SetGain(gain_id, gain_level);
			return 1;
		}

		/// <summary>
		/// OPRA version of MenuOpimSetControl, with nine controls and the same control-name id
		/// encoding.
		/// </summary>
		private int MenuOpraSetControl()
		{
			Console.Write("Control ID:\n");
			Console.Write("   1: AUX_OUTPUT_MUTE\n");
			Console.Write("   2: AUX_OUTPUT_POWER\n");
			Console.Write("   3: OPRA_OUTPUT_MUTE\n");
			Console.Write("   4: OPRA_OUTPUT_POWER\n");
			Console.Write("   5: OPRA1_12V_ENABLE\n");
			Console.Write("   6: OPRA2_12V_ENABLE\n");
			Console.Write("   7: OPRA3_12V_ENABLE\n");
			Console.Write("   8: RELAY1_ENABLE\n");
			Console.Write("   9: RELAY2_ENABLE\n");

			string control_id_str = Console.ReadLine();
			Console.Write("Value to set: ");
			string value_str = Console.ReadLine();

			int control_id;
			int value;
			try
			{
				control_id = Int32.Parse(control_id_str) | (int)VocalWrapper.Symlist.audio_route__control_name;
				value = Int32.Parse(value_str);
			}
			catch (Exception e)
			{
				return 0;
			}

			vocal.SetControl(control_id, value);
			return 1;
		}

		/// <summary>
		/// Static state shared between MenuLcd and the stress-test thread. MenuLcd refreshes the
		/// size from LcdGetSize on each visit, before any thread can start, and the thread reads it
		/// for random positions.
		/// </summary>
		static int LcdRows = 0;
		static int LcdCols = 0;
		/// <summary>
		/// Polled by the thread on every loop pass. Setting it true and then joining the thread is
		/// the stop path used by MenuLcd option 6 and by run() on exit.
		/// </summary>
		static bool LcdStressTestStopFlag;
		/// <summary>
		/// null means no stress test is running; MenuLcd uses this to toggle between starting and
		/// stopping.
		/// </summary>
		Thread LcdStressTest = null;
		/// <summary>
		/// Created when the thread starts and cleared when it ends; only the thread uses it.
		/// </summary>
		static Random LcdStressTestRandom;

		/// <summary>
		/// Random.Next excludes its upper bound, so row runs from 0 to LcdRows - 1 and col from 0
		/// to LcdCols - 1. With a 2 x 16 display that is rows 0-1 and columns 0-15.
		/// </summary>
		static void LcdStressTestRandomPos(out int row, out int col)
		{
			row = LcdStressTestRandom.Next(0, LcdRows);
			col = LcdStressTestRandom.Next(0, LcdCols);
		}

		/// <summary>
		/// Builds 5 to 19 characters, each with a code from 0x21 to 0x54; both upper bounds are
		/// excluded by Random.Next.
		/// </summary>
		static string LcdStressTestRandomString()
		{
			int len = LcdStressTestRandom.Next(5, 20);
			StringBuilder str = new StringBuilder();
			for (int i = 0; i < len; i++)
			{
				char c = Convert.ToChar(LcdStressTestRandom.Next(0x21, 0x55));
				str.Append(c);
			}
			return str.ToString();
		}

		/// <summary>
		/// Thread body. It picks the board's backlight, switches it on and starts the LCD. Every
		/// 100 ms it then writes a random string at a random position until the stop flag is set.
		/// Finally it turns the backlight off and shuts the LCD down. It uses the wrapper passed as
		/// the thread argument, which is the same instance as the field.
		/// </summary>
		void LcdStressTestThreadProc(object obj)
		{
			VocalWrapper vocal = (VocalWrapper)obj;
			int backlight = BoardIsOPIM() ? VocalWrapper.LED_OPIM_LCD_BACKLIGHT : BoardIsOPRA() ? VocalWrapper.LED_OPRA_LCD_BACKLIGHT : VocalWrapper.LED_CIM_LCD_BACKLIGHT;

			// Seeded from the current tick count cast to int, so separate runs get different
			// sequences.
			LcdStressTestRandom = new Random((int)(DateTime.Now.Ticks));

			vocal.SetLed(backlight, 0, VocalWrapper.LED_ON);
			vocal.LcdStartup(VocalWrapper.LCD_CLEAR, VocalWrapper.LCD_CURSOR_ON);

			while (!LcdStressTestStopFlag)
			{
				int row;
				int col;
				LcdStressTestRandomPos(out row, out col);
				string str = LcdStressTestRandomString();
				vocal.LcdSetCursorPos(row, col);
				vocal.LcdPrint(str);

				Thread.Sleep(100);
			}

			vocal.SetLed(backlight, 0, VocalWrapper.LED_OFF);
			vocal.LcdShutdown();
			LcdStressTestRandom = null;
		}

		/// <summary>
		/// Queries the LCD size on every visit, so the stress-test fields are current. Options 1
		/// and 2 switch the board's backlight together with the LCD. Option 6 starts the stress
		/// thread or, if one is running, stops it and waits for it.
		/// </summary>
		private int MenuLcd()
		{
			(LcdRows, LcdCols) = vocal.LcdGetSize();
			Console.Write("\n");
			Console.Write("LCD Size: ({0} x {1})\n", LcdRows, LcdCols);

			Console.Write("Options:\n");
			Console.Write("   1. Startup\n");
			Console.Write("   2. Shutdown\n");
			Console.Write("   3. Clear\n");
			Console.Write("   4. Set Cursor Position\n");
			Console.Write("   5. Print\n");
			Console.Write("   6. Stress Test\n");

			string input = Console.ReadLine();
			int index = -1;

			try
			{
				index = Int32.Parse(input);
			}
			catch (Exception e)
			{
				return 0;
			}

			if (index == 1)
			{
				if (BoardIsCIM())
				{
					vocal.SetLed(VocalWrapper.LED_CIM_LCD_BACKLIGHT, 0, VocalWrapper.LED_ON);
				}
				else if (BoardIsOPIM())
				{
					vocal.SetLed(VocalWrapper.LED_OPIM_LCD_BACKLIGHT, 0, VocalWrapper.LED_ON);
				}
				else if (BoardIsOPRA())
				{
					vocal.SetLed(VocalWrapper.LED_OPRA_LCD_BACKLIGHT, 0, VocalWrapper.LED_ON);
				}
				vocal.LcdStartup( VocalWrapper.LCD_CLEAR, VocalWrapper.LCD_CURSOR_ON );
			}
			else if (index == 2)
			{
				if (BoardIsCIM())
				{
					vocal.SetLed(VocalWrapper.LED_CIM_LCD_BACKLIGHT, 0, VocalWrapper.LED_OFF);
				}
				else if (BoardIsOPIM())
				{
					vocal.SetLed(VocalWrapper.LED_OPIM_LCD_BACKLIGHT, 0, VocalWrapper.LED_OFF);
				}
				else if (BoardIsOPRA())
				{
					vocal.SetLed(VocalWrapper.LED_OPRA_LCD_BACKLIGHT, 0, VocalWrapper.LED_OFF);
				}
				vocal.LcdShutdown();
			}
			else if (index == 3)
			{
				vocal.LcdClear();
			}
			else if (index == 4)
			{
				Console.Write("Row: ");
				string row_buf = Console.ReadLine();
				Console.Write("Column: ");
				string col_buf = Console.ReadLine();
				int row, col;
				try
				{
					row = Int32.Parse(row_buf);
					col = Int32.Parse(col_buf);
				}
				catch (Exception e)
				{
					return 0;
				}

				vocal.LcdSetCursorPos(row, col);
			}
			else if (index == 5)
			{
				Console.Write("Message: ");
				string str = Console.ReadLine();
				vocal.LcdPrint(str);
			}
			else if (index == 6)
			{
				if (LcdStressTest == null)
				{
					Console.Write("Starting LCD stress test\n");
					LcdStressTestStopFlag = false;
					// ParameterizedThreadStart hands the wrapper to LcdStressTestThreadProc as its
					// object argument.
					LcdStressTest = new Thread(new ParameterizedThreadStart(LcdStressTestThreadProc));
					LcdStressTest.Start(vocal);
				}
				else
				{
					Console.Write("Stopping LCD stress test\n");
					LcdStressTestStopFlag = true;
					// Join blocks the menu until the thread has seen the flag. That can take up to
					// one 100 ms sleep plus the current write.
					LcdStressTest.Join();
					LcdStressTest = null;
				}
				
			}

			return 1;
		}

		/// <summary>
		/// Both inputs must parse, or neither gain is written. The TX and RX values are stored
		/// first, and then VCEVENT__SET_IPBX_GAIN is fired.
		/// </summary>
		private int MenuIpbxGain()
		{
			int channel = MenuGetChannel();

			if (channel < 0)
			{
				return -1;
			}

			Console.Write("TX Level (dB): ");
			string input_tx = Console.ReadLine();
			Console.Write("RX Level (dB): ");
			string input_rx = Console.ReadLine();

			int tx_level;
			int rx_level;
			try
			{
				tx_level = Int32.Parse(input_tx);
				rx_level = Int32.Parse(input_rx);
			}
			catch (Exception e)
			{
				return 0;
			}

			vocal.SetIntParameter(VocalWrapper.Symlist.parm__ipbx_voice_tx_gain, channel, tx_level);
			vocal.SetIntParameter(VocalWrapper.Symlist.parm__ipbx_voice_rx_gain, channel, rx_level);
			vocal.SetEvent(VocalWrapper.VCEVENT__SET_IPBX_GAIN, channel);

			return 1;
		}

		/// <summary>
		/// SIP-side ports use the channel number directly, while HardwarePort adds 16. Hardware
		/// ports therefore start at 16 and do not overlap SIP ports of channels below 16.
		/// </summary>
		private int SipPort(int channel)
		{
			return channel;
		}

		private int HardwarePort(int channel)
		{
			return (channel + 16);
		}

		/// <summary>
		/// Moves one channel into hardware port 16's conference. The previously selected port loses
		/// both links with port 16 and is added back to port 17. The new port is removed from port
		/// 17 and linked with port 16 in both directions. Example: selecting 5 after 2 relinks port
		/// 2 to 17 and port 5 to 16. A channel of -1 only deselects, and reselecting the current
		/// channel does nothing.
		/// </summary>
		private int ConferenceSetSelectedChannel(int channel)
		{
			if (channel != conference_selected_channel)
			{
				int previous_port = SipPort(conference_selected_channel);
				int new_port = SipPort(channel);

				if((conference_selected_channel >= 0) && (conference_selected_channel < channel_count))
				{
					vocal.ConferenceRemovePort(HardwarePort(0), previous_port);
					vocal.ConferenceRemovePort(previous_port, HardwarePort(0));
					vocal.ConferenceAddPort(HardwarePort(1), previous_port);
				}
				if ((channel >= 0) && (channel < channel_count))
				{
					vocal.ConferenceRemovePort(HardwarePort(1), new_port);
					vocal.ConferenceAddPort(HardwarePort(0), new_port);
					vocal.ConferenceAddPort(new_port, HardwarePort(0));
				}

				conference_selected_channel = channel;
			}

			return 1;
		}

		/// <summary>
		/// On OPIM boards, clears all conference links and joins every SIP port to hardware port 17
		/// with no channel selected. That is the starting state ConferenceSetSelectedChannel builds
		/// on. Other boards are left unchanged.
		/// </summary>
		private int ConferenceInit()
		{
			if (BoardIsOPIM())
			{
				vocal.ConferenceClearAll();

				for (int i = 0; i < channel_count; i++)
				{
					vocal.ConferenceAddPort(HardwarePort(1), SipPort(i));
				}

				conference_selected_channel = -1;
			}

			return 1;
		}

		/// <summary>
		/// A bad channel entry yields -1 from MenuGetChannel and therefore only deselects the
		/// current channel.
		/// </summary>
		private int MenuConference()
		{
			Console.Write("Set Selected Channel:\n");
			int channel = MenuGetChannel();
			ConferenceSetSelectedChannel(channel);

			return 1;
		}

		/// <summary>
		/// Menu actions mostly return -1 for a bad channel, 0 for a cancelled or rejected choice
		/// and 1 for a completed action. MainMenu discards the value.
		/// </summary>
		delegate int menu_callback();
		struct menu_item_s
		{
			public string name;
			public menu_callback callback;

			public menu_item_s(string n, menu_callback c)
			{
				name = n;
				callback = c;
			}
		}

		/// <summary>
		/// -1 means no channel is selected. ConferenceInit resets it, and
		/// ConferenceSetSelectedChannel updates it after relinking ports.
		/// </summary>
		private int conference_selected_channel = -1;

		/// <summary>
		/// Rebuilds the menu on every call. Hook Flash is added only on CIM boards, and the OPIM or
		/// OPRA entries only on those boards, so the numbers of later entries shift with the board.
		/// Quit is the number after the last entry, or any input starting with 'q'. Returns -1 to
		/// quit and 0 otherwise, including for an empty line or an out-of-range number.
		/// </summary>
		private int MainMenu()
		{
			string str;
			int val = 0;
			bool quit_flag = false;
			int i;
			List<menu_item_s> menu_list = new List<menu_item_s>
			{
				new menu_item_s("Voip Dial All Channels", MenuVoipDialAll),
				new menu_item_s("Voip Dial All Channels 4W", MenuVoipDialAll4W),
				new menu_item_s("On All Radio Control", MenuOnAllRadioControl),
				new menu_item_s("Off All Radio Control", MenuOffAllRadioControl),
				new menu_item_s("Echo All", MenuEchoAll),
				new menu_item_s("Agc All", MenuAgcAll),
				new menu_item_s("Configure Device Type All", MenuConfigureDeviceTypeAll),
				new menu_item_s("Start Call Progress Tone", MenuStartCallProgressTone),
				new menu_item_s("Off Hook", MenuOffHook),
				new menu_item_s("On Hook", MenuOnHook),
			};
			if (BoardIsCIM())
			{
				menu_list.Add(new menu_item_s("Hook Flash", MenuHookFlash) );
			}
			menu_list.Add( new menu_item_s("PTT", MenuPTT) );
			menu_list.Add( new menu_item_s("VOIP Dial", MenuVoipDial) );
			menu_list.Add( new menu_item_s("FXO Dial", MenuFxoDial) );
			menu_list.Add( new menu_item_s("Send Message", MenuSendMessage) );
			menu_list.Add( new menu_item_s("Tone Generator", MenuToneGenOptions) );
			menu_list.Add( new menu_item_s("Tone Detector", MenuToneDetectorOptions) );
			menu_list.Add( new menu_item_s("Audio Delay", MenuAudioDelay) );
			menu_list.Add( new menu_item_s("Channel Type", MenuChannelType) );
			menu_list.Add( new menu_item_s("Notch Filter", MenuNotchFilter) );
			menu_list.Add( new menu_item_s("Radio Control", MenuRadioControl) );
			menu_list.Add( new menu_item_s("Power Measurement", MenuPowerMeasurement) );
			menu_list.Add( new menu_item_s("I2C", MenuI2C) );
			menu_list.Add( new menu_item_s("LED", MenuLed) );
			if(BoardIsOPIM())
			{
				menu_list.Add( new menu_item_s("OPIM Audio Routes", MenuOpimAudioRoutes) );
				menu_list.Add( new menu_item_s("OPIM Gain", MenuOpimGain) );
				menu_list.Add( new menu_item_s("OPIM Get Control", MenuOpimGetControl) );
				menu_list.Add( new menu_item_s("OPIM Set Control", MenuOpimSetControl) );
			}
			if (BoardIsOPRA())
			{
				menu_list.Add( new menu_item_s("OPRA Gain", MenuOpraGain) );
				menu_list.Add( new menu_item_s("OPRA Set Control", MenuOpraSetControl) );
			}
			menu_list.Add( new menu_item_s("LCD", MenuLcd) );
			menu_list.Add( new menu_item_s("IPBX Gain", MenuIpbxGain) );
			menu_list.Add( new menu_item_s("Conference", MenuConference) );

			menu_item_s[] menu = menu_list.ToArray();

			Console.Write("Main Menu:\n");
			for (i = 0; i < menu.Length; i++)
			{
				Console.Write("  {0,4}: {1}\n", i + 1, menu[i].name);
			}
			Console.Write("  {0,4}, q: Quit\n", i + 1);

			str = Console.ReadLine();
			if (str.Length == 0)
			{
				return 0;
			}

			// The try also covers the callback. Any exception a menu action throws is caught here
			// and printed as an error instead of ending the program.
			try
			{
				val = Int32.Parse(str);
				if ((val >= 1) && (val <= menu.Length))
				{
					menu[val - 1].callback();
				}
				else if (val == (menu.Length + 1))
				{
					quit_flag = true; //quit
				}
			}
			catch (System.Exception e)
			{
				// Also reached for non-numeric input, which is how "q" and "Q" quit. Any other
				// text prints the parse error.
				if ((str[0] == 'q') || (str[0] == 'Q')) //quit
					quit_flag = true;
				else
					Console.Write("Error: {0}\n", e.Message);
			}

			if (quit_flag == true)
				return -1;

			return 0;
		}

		/// <summary>
		/// AutoFlush makes every write pass straight through to the file instead of waiting in the
		/// writer's buffer.
		/// </summary>
		void LogFileStartup()
		{
			logfile = new StreamWriter(LOG_FILENAME, false);
			logfile.AutoFlush = true;
		}

		void LogFileShutdown()
		{
			logfile.Close();
		}

		/// <summary>
		/// Adds "VocalWrapper" as the first element of the array passed to SystemStartup, so args
		/// {"-x"} becomes {"VocalWrapper", "-x"}. The order of steps matters. The log file opens
		/// before the wrapper exists, and the callback is registered before SystemStartup.
		/// channel_count is read after startup, before ConferenceInit uses it.
		/// </summary>
		public int run(string[] args)
		{
			string[] vocal_args = new string[args.Length + 1];
			vocal_args[0] = "VocalWrapper";
			Array.Copy(args, 0, vocal_args, 1, args.Length);

			LogFileStartup();

			vocal = new VocalWrapper();
			vocal.SetCallback(this);

			vocal.SystemStartup(vocal_args);
			channel_count = vocal.GetChannelCount();
			ConferenceInit();
			SetAudioRoutes();

			// Each pass runs one menu interaction. shutdown_flag is checked before the menu is
			// shown, so a warning that arrives during input takes effect only after that
			// interaction.
			while (true)
			{
				if (shutdown_flag) break;
				if (MainMenu() < 0) break;
				Thread.Sleep(1);
			}

			// Stops and joins the LCD stress thread before SystemShutdown, because until then the
			// thread is still calling the wrapper.
			if (LcdStressTest != null)
			{
				LcdStressTestStopFlag = true;
				LcdStressTest.Join();
				LcdStressTest = null;
			}

			vocal.SystemShutdown();

			// Closed last, after SystemShutdown, so anything written through FormattedPrintRoutine
			// during shutdown still reaches the file.
			LogFileShutdown();

			return 0;
		}

		/// <summary>
		/// The return value of run is ignored, so the process exit code is not taken from it.
		/// </summary>
		static void Main(string[] args)
		{
			VocalWrapperMain vocalmain = new VocalWrapperMain();
			vocalmain.run(args);
		}
	}
}
