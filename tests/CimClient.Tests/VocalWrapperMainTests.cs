/*
 * Runs the VocalWrapper console menu end to end for each board type, typing answers into it the
 * way a user would. Each test builds a VocalMenu for a board id, picks items by name and then
 * quits. The results are checked against the console Output, the call log read back from the run
 * folder and, in one test, the vocal.cfg file written there. Expected log text is built from
 * VocalWrapper constants, so the tests follow those values instead of copying literals. Menu
 * numbers are typed one-based, while the log shows zero-based channels: typing channel 2 for Hook
 * Flash is expected to log channel 1.
 */
using vocal_tellaro_gateway;

namespace CimClient.Tests;

/// <summary>Jobs A1-A11: the Vocal SDK console menu, typed into as a user does, on the SDK stand-in.</summary>
public class VocalWrapperMainTests
{
    /// <summary>
    /// Board ids passed to the program as VOCAL_BOARD_ID; each Theory row below pairs one of them
    /// with an item only that board's menu prints and a call only that board's startup makes.
    /// </summary>
    private const int Cim = 1, Opim = 2, Opra = 3;

    [Theory]
    [InlineData(Cim, "Hook Flash", "vocal_get_cfg_parameter(system_board_id) = 1")]
    [InlineData(Opim, "OPIM Set Control", "vocal_voipapi_add_hw_audio_route(264, 259)")]
    [InlineData(Opra, "OPRA Set Control", "vocal_voipapi_set_hw_control(2050, 1)")]
    public void A1_StartsTheBoardsMenuAndQuits(int board, string boardItem, string startupCall)
    {
        using var menu = new VocalMenu(board);
        // Quit types q and throws TimeoutException if the program does not exit, so every
        // assertion below reads a finished log.
        var output = menu.Quit();

        Assert.Contains(": " + boardItem, output);
        // The log must open with startup and close with shutdown, so quitting has to run the whole
        // shutdown before the process ends.
        Assert.StartsWith("vocal_system_startup(1, VocalWrapper)", menu.Log);
        Assert.Contains(startupCall, menu.Log);
        Assert.EndsWith("vocal_system_shutdown()\n", menu.Log);
        // Only the OPIM board is expected to add a conference port at startup; the other two
        // boards must log none.
        if (board == Opim)
        {
            Assert.Contains("vocal_voipapi_conference_add_port(17, 15)", menu.Log);
        }
        else
        {
            Assert.DoesNotContain("conference_add_port", menu.Log);
        }
    }

    [Fact]
    public void A2_OffHookOnHookAndHookFlash()
    {
        using var menu = new VocalMenu(Cim);
        // Menus(2) waits until the menu has been printed again, which means Off Hook has finished
        // and its state change is already in Output.
        menu.Choose("Off Hook", "2").Menus(2);
        Assert.Contains("channel 2 state changed to 0x2", menu.Output);
        // The constructor already waits for the startup channel states (0x1), so the on-hook check
        // below reads only the text printed after this point; otherwise the startup line would
        // pass it.
        int offHook = menu.Output.Length;
        menu.Choose("On Hook", "2").Choose("Hook Flash", "2").Quit();

        Assert.Contains("channel 2 state changed to 0x1", menu.Output[offHook..]);
        Assert.Contains($"vocal_set_event(0x{VocalWrapper.VCEVENT__HOOK_FLASH:x4}, 1)", menu.Log);
        // Hook Flash is a CIM item, so the OPIM menu must not offer it at all.
        using var opim = new VocalMenu(Opim);
        Assert.DoesNotContain("Hook Flash", opim.Quit());
    }

    [Fact]
    public void A3_PttToggles()
    {
        using var menu = new VocalMenu(Cim);
        // The same item is chosen twice on channel 3. Waiting for the second menu lets the first
        // toggle, to ON, end before the second one, to OFF, is typed.
        menu.Choose("PTT", "3").Menus(2);
        menu.Choose("PTT", "3").Quit();

        Assert.Contains("Channel 3 audio PTT is ON", menu.Output);
        Assert.Contains("Audio PTT on channel 3 is OFF", menu.Output);
    }

    [Fact]
    public void A4_VoipDialling()
    {
        using var menu = new VocalMenu(Cim);
        // The second VOIP Dial on channel 1 gives an empty address and is expected to log the
        // on-hook event for channel index 0. The two Dial All items take no answers.
        menu.Choose("VOIP Dial", "1", "sip:5000@127.0.0.1").Choose("VOIP Dial", "1", "")
            .Choose("Voip Dial All Channels").Choose("Voip Dial All Channels 4W").Quit();

        Assert.Contains("Dialing sip:5000@127.0.0.1 on channel 1...", menu.Output);
        Assert.Contains("NewSipCallId() - channel: 1, call_id: 1-stand-in@vocal", menu.Output);
        Assert.Contains("The far end of our outgoing call on channel 1 is ringing", menu.Output);
        Assert.Contains($"vocal_set_event(0x{VocalWrapper.VCEVENT__ONHOOK:x4}, 0)", menu.Log);
        Assert.Contains("dialing '228' on channel 15", menu.Log);
        Assert.Contains($"vocal_set_parameter({(int)VocalWrapper.Symlist.parm__analog_loopback}, {VocalWrapper.ANALOG_LOOPBACK_RX}, 15)", menu.Log);
        Assert.Contains($"vocal_set_parameter({(int)VocalWrapper.Symlist.parm__analog_loopback}, {VocalWrapper.ANALOG_LOOPBACK_TX}, 14)", menu.Log);
    }

    [Fact]
    public void A5_FxoDialSendsDtmfDigits()
    {
        using var menu = new VocalMenu(Cim);
        // Each digit of 12# is sent as its own DTMF tone; the log names channel index 3 for menu
        // channel 4.
        menu.Choose("FXO Dial", "4", "12#").Quit();

        Assert.Contains("Dialing 12# on channel 4...", menu.Output);
        Assert.Contains("Sending DTMF digits to LOCAL: 1 2 # ", menu.Output);
        Assert.Contains("generating DTMF '#' on channel 3", menu.Log);
    }

    [Fact]
    public void A6_RadioControl()
    {
        using var menu = new VocalMenu(Cim);
        // Radio Control on menu channel 5 with answers 1, 1 is expected to start VOX on channel
        // index 4.
        menu.Choose("On All Radio Control", "2").Choose("Off All Radio Control").Choose("Radio Control", "5", "1", "1").Quit();

        Assert.Contains($"vocal_voipapi_start_radio_control(15, {VocalWrapper.RADIO_CONTROL__VAD})", menu.Log);
        Assert.Contains($"vocal_set_parameter({(int)VocalWrapper.Symlist.parm__generic_vad_threshold}, -16, 15)", menu.Log);
        Assert.Contains("vocal_voipapi_stop_radio_control(15)", menu.Log);
        Assert.Contains("Starting VOX detection on channel 4", menu.Output);
        Assert.Contains($"vocal_voipapi_start_radio_control(4, {VocalWrapper.RADIO_CONTROL__VOX})", menu.Log);
    }

    [Fact]
    public void A7_ChannelSettings()
    {
        using var menu = new VocalMenu(Cim);
        menu.Choose("Echo All", "1").Choose("Agc All", "2").Choose("Configure Device Type All", "2")
            .Choose("Channel Type", "6", "1").Choose("Audio Delay", "6", "120").Choose("IPBX Gain", "6", "-3", "4").Quit();

        // The channel settings are checked in the vocal.cfg file the program writes into its run
        // folder, as well as in the log.
        var cfg = File.ReadAllText(Path.Combine(menu.Folder, "vocal.cfg"));
        Assert.Contains("15_voip_echo_canceller_enable=1", cfg);
        Assert.Contains("15_voip_agc_enable=0", cfg);
        Assert.Contains("15__voip_provider_1.display_name=Radio15", cfg);
        Assert.Contains($"vocal_set_parameter({(int)VocalWrapper.Symlist.parm__ipbx_device_type}, {VocalWrapper.TELEPHONE_DEVICE_TYPE_FXO}, 5)", menu.Log);
        Assert.Contains($"vocal_set_event(0x{VocalWrapper.VCEVENT__RESET_PHYSICAL_INTERFACE:x4}, 5)", menu.Log);
        Assert.Contains($"vocal_set_parameter({(int)VocalWrapper.Symlist.parm__tx_delay}, 120, 5)", menu.Log);
        Assert.Contains($"vocal_set_parameter({(int)VocalWrapper.Symlist.parm__ipbx_voice_tx_gain}, -3, 5)", menu.Log);
        Assert.Contains($"vocal_set_event(0x{VocalWrapper.VCEVENT__SET_IPBX_GAIN:x4}, 5)", menu.Log);
    }

    [Fact]
    public void A8_Tones()
    {
        using var menu = new VocalMenu(Cim);
        menu.Choose("Tone Generator", "1", "1", "1000", "-10").Choose("Tone Generator", "1", "0").Choose("Tone Detector", "2", "1");
        // Waits until the detector's test tone has started, so that the detector is stopped only
        // after it has been running.
        menu.WaitFor("Starting test tone '1200 Hz' on channel 2");
        menu.Choose("Tone Detector", "2", "0").Choose("Start Call Progress Tone", "3").Choose("Notch Filter", "3", "1", "3").Quit();

        Assert.Contains("Playing continuous tone: '1 0 0 1000 -10'", menu.Output);
        Assert.Contains($"vocal_set_event(0x{VocalWrapper.VCEVENT__STOP_TONE_GENERATOR:x4}, 0)", menu.Log);
        Assert.Contains("vocal_voipapi_start_tone_detector(1, 5, 853) [800 Hz mask 0x1]", menu.Log);
        Assert.Contains("Starting test tone '1000 Hz' on channel 2", menu.Output);
        Assert.Contains("vocal_voipapi_stop_tone_detector(1)", menu.Log);
        Assert.Contains($"vocal_voipapi_start_call_progress_tone_detector(2, 0x{VocalWrapper.CP_STATUS_GROUP__DIALTONE:x4})", menu.Log);
        Assert.Contains("vocal_voipapi_start_notch_filter(2, 1, 2175, 7, 3)", menu.Log);
    }

    [Fact]
    public void A9_SendMessage()
    {
        using var menu = new VocalMenu(Cim);
        menu.Choose("Send Message").Quit();

        Assert.Contains("SIP message sent on channel 1", menu.Output);
        Assert.Contains("- call_id: 1-stand-in@vocal, cseq: 1", menu.Output);
        Assert.Contains($"'Hello', 0, 0, {VocalWrapper.SIP_METHOD_MESSAGE})", menu.Log);
    }

    [Fact]
    public void A10_BoardIo()
    {
        using (var cim = new VocalMenu(Cim))
        {
            cim.Choose("Power Measurement").Choose("I2C").Choose("LED", "1", "1", "3", "1").Choose("LCD", "5", "Ready").Choose("LCD", "6");
            // LCD item 6 starts a stress test; choosing it again after this point is expected to
            // stop it and then shut the LCD down.
            cim.WaitFor("Starting LCD stress test");
            cim.Choose("LCD", "6").Quit();

            // Power Measurement prints one reading per channel, and on this board the reading for
            // channel 15 is expected to be 0.00.
            Assert.Contains("  15: 0.00\n", cim.Output);
            Assert.Contains("I2C API only supported on OPIM board", cim.Output);
            Assert.Contains($"vocal_voipapi_set_led({VocalWrapper.CIM_LED__CHANNEL_R}, 2, 1)", cim.Log);
            Assert.Contains("LCD Size: (4 x 20)", cim.Output);
            Assert.Contains("vocal_voipapi_lcd_print('Ready')", cim.Log);
            Assert.Contains("Stopping LCD stress test", cim.Output);
            Assert.Contains("vocal_voipapi_lcd_shutdown()", cim.Log);
        }
        // The I2C item that only printed an error on CIM is expected to list devices on OPIM.
        using (var opim = new VocalMenu(Opim))
        {
            opim.Choose("I2C", "1").Choose("Conference", "2").Choose("OPIM Audio Routes", "2", "5", "7").Choose("OPIM Gain", "3", "20")
                .Choose("OPIM Set Control", "6", "1").Choose("OPIM Get Control", "2").Quit();

            Assert.Contains("(0x6D) TPA0172:", opim.Output);
            Assert.Contains("vocal_voipapi_conference_add_port(16, 1)", opim.Log);
            Assert.Contains("vocal_voipapi_add_hw_audio_route(261, 263)", opim.Log);
            Assert.Contains("vocal_voipapi_set_hw_gain(515, 20)", opim.Log);
            Assert.Contains("Selected Power: 1", opim.Output);
        }
        using (var opra = new VocalMenu(Opra))
        {
            opra.Choose("OPRA Gain", "19", "-5").Choose("OPRA Set Control", "8", "1").Choose("LED", "2", "2", "1").Quit();

            Assert.Contains("vocal_voipapi_set_hw_gain(531, -5)", opra.Log);
            Assert.Contains("vocal_voipapi_set_hw_control(2056, 1)", opra.Log);
            Assert.Contains($"vocal_voipapi_set_led({VocalWrapper.OPRA_LED__OPRA_G}, -1, 1)", opra.Log);
        }
    }

    [Fact]
    public void A11_PrintsWhatTheDeviceReports()
    {
        using var menu = new VocalMenu(Cim);
        // Each report is followed by a wait for the text the menu prints for it. The third
        // argument is a zero-based channel: 4 prints Channel 5, 6 prints CP[7], and 2 prints
        // channel 3 or provider 3:1.
        menu.Report(VocalWrapper.VSTAT_IPBX_CALL_RINGING, 0, 0).WaitFor("Incoming Call");
        menu.Report(VocalWrapper.VSTAT_IPBX_CALL_PROGRESSING, 0x2000, 1).WaitFor("Outgoing call connected");
        menu.Report(VocalWrapper.VSTAT_IPBX_REMOTE_DISCONNECT, 486, 1).WaitFor("Far side hung up\n    cause: 486");
        menu.Report(VocalWrapper.VSTAT_IPBX_SIP_REGISTRATION_STATUS, 403, 2).WaitFor("VOIP Provider 3:1 error while registering: 403");
        menu.Report(VocalWrapper.VCSTAT__EVENT_DTMF_TONE_DETECTED, VocalWrapper.DTMF__DIGIT_POUND, 2).WaitFor("Local DTMF tone '#' is ON");
        menu.Report(VocalWrapper.VPSTAT__TONE_DETECTOR_EVENT, 0x4, 2).WaitFor("Detected tone '1200 Hz' ON - channel 3");
        menu.Report(VocalWrapper.VCSTAT__VAD_ON, 0, 4).WaitFor("Channel 5 VAD ON");
        menu.Report(VocalWrapper.VCSTAT__CONTROL_CHANGED_NOTIFY, VocalWrapper.CIM_INPUT__CENTER, 0).WaitFor("FP Center changed: 0");
        menu.Report(VocalWrapper.VPSTAT__CP_BUSY_FOUND, 0, 6).WaitFor("CP[7] - BUSY_FOUND");
        // After the system warning prints System Shutdown, the program ends once an empty line is
        // typed, and the log must still end with shutdown.
        menu.Report(VocalWrapper.VSTAT_SYSTEM_WARNING, 0, 0).WaitFor("System Shutdown");
        Assert.True(menu.Type("").Exits());
        Assert.EndsWith("vocal_system_shutdown()\n", menu.Log);
    }
}
