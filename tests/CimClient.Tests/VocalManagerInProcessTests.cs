/*
 * Checks the Vocal layer in two ways. B19 runs the client's own build with simulation mode on and
 * no board library, and counts the state messages the server receives. B20 resolves VocalManager
 * from the container Services builds, after fetching the CIM config. It then makes each channel
 * call once on channel 9, followed by the all-channel calls and UnInitialize. Finally it checks
 * that the adapter's log messages contain every expected SDK call.
 */
using CimClient.Core;
using CimClient.Core.Messaging;
using CimClient.Core.Shared;
using CimClient.Core.State;
using CimClient.Core.Vocal;
using CimClient.Infrastructure;
using CimClient.Infrastructure.Dtos;
using CimClient.Infrastructure.SpTable;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using vocal_tellaro_gateway;

namespace CimClient.Tests;

/// <summary>B19: the program started in simulation mode, without the SDK; B20: VocalManager called directly, joined to the real services and adapter as Program joins them.</summary>
public class VocalManagerInProcessTests
{
    private static ServiceProvider Services(string artemisUrl)
    {
        var services = new ServiceCollection();
        // The only configuration is the Artemis URL and API key, held in memory.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Artemis:ServiceUrl"] = artemisUrl,
            ["Artemis:ApiKey"] = "key"
        }).Build());
        services.AddLogging();
        // MediatR handlers are found in the assembly that holds StateService.
        services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<StateService>());
        // Every registration is a singleton, so each resolve of a service returns the same
        // instance.
        services.AddSingleton<ArtemisRestClient>();
        services.AddSingleton<IMessagingService, MessagingService>();
        services.AddSingleton<Client>();
        services.AddSingleton<IStateService, StateService>();
        services.AddSingleton<ICimAdapter, VocalAdapter>();
        services.AddSingleton<IVocalManager, VocalManager>();
        return services.BuildServiceProvider();
    }

    [Fact]
    public void B19_SimulationModeBringsTheResourcesToIdleWithoutTheBoard()
    {
        using var artemis = new ArtemisServer();
        // Maps the test's build output path, taken relative to the test project, onto the
        // 001_CimClientCore project, giving the client project's own build output.
        var ownFolder = Path.Combine(RunningProgram.Root, "001_CimClientCore", Path.GetRelativePath(Path.Combine(RunningProgram.Root, "tests/CimClient.Tests"), AppContext.BaseDirectory));
        Assert.False(File.Exists(Path.Combine(ownFolder, "libvocal.so")));
        // Double underscores in these names stand for the colon of nested configuration keys in
        // .NET.
        using var client = new RunningProgram(Path.Combine(ownFolder, "CimClient.dll"), environment: new()
        {
            ["Artemis__ServiceUrl"] = artemis.Url,
            ["System__IsSimulationMode"] = "true",
            ["LD_LIBRARY_PATH"] = ""
        });

        // Waits for three messages with that state change, then checks that resources 11, 12 and
        // 13 each sent exactly one with currentState 2.
        artemis.WaitFor("\"previousState\":1,\"currentState\":2", 3);
        Assert.All(new[] { 11, 12, 13 }, resource => Assert.Single(artemis.Messages, m => m.Contains($"\"cimResourceId\":{resource},") && m.Contains("\"currentState\":2")));
    }

    [Fact]
    public async Task B20_TheChannelCallsReachTheBoard()
    {
        using var artemis = new ArtemisServer();
        await using var services = Services(artemis.Url);
        var trace = new List<string>();
        // Collects the adapter's log lines; the lock guards the list in case the handler runs on
        // another thread.
        services.GetRequiredService<ICimAdapter>().OnLogMessage += (_, message, _) => { lock (trace) trace.Add(message); return Task.CompletedTask; };
        // The CIM config is loaded from the server before Initialize, which the test expects to
        // succeed.
        await ((StateService)services.GetRequiredService<IStateService>()).GetCimConfigFromArtemisServer();
        var vocal = services.GetRequiredService<IVocalManager>();
        Assert.True(await vocal.Initialize());
        const int channel = 9;
        // These helpers format the trace lines for an event or a parameter on channel 9, with the
        // event code printed as four hex digits.
        string Event(int vocalEvent) => $"vocal_set_event(0x{vocalEvent:x4}, {channel})";
        string Parameter(VocalWrapper.Symlist parameter, int value) => $"vocal_set_parameter({(int)parameter}, {value}, {channel})";

        // Channel 9 is among the debug channels and 0 is not.
        Assert.Contains(channel, await vocal.GetDebugChannels());
        Assert.DoesNotContain(0, await vocal.GetDebugChannels());
        Assert.Equal(ErrorType.Ok, await vocal.OffHook(channel));
        // OffHook and OnHook change the hook status that both status calls report.
        Assert.True((await vocal.GetChannelStatus(channel)).GpioHc);
        await vocal.OnHook(channel);
        Assert.False((await vocal.GetAllChannelStatus())[channel].GpioHc);
        await vocal.OnPtt(channel);
        await vocal.OffPtt(channel);
        await vocal.ConferenceIncomingChannel(channel);
        await vocal.ConferenceOutgoingChannel(channel);
        await vocal.ChannelGenerateDtmf(channel, "7#");
        await vocal.GenerateTones(channel, "1 0 0 1000 -10");
        await vocal.StopTones(channel);
        await vocal.EnableNotchFilter(channel, true, false, 1, 2175, 7);
        await vocal.DisableNotchFilter(channel, false, true);
        await vocal.SetAdditiveTone(channel, true);
        await vocal.StartToneDetector(channel, [new ToneDetectSetting { DemodFrequency = 8192, Mask = 1 }]);
        await vocal.StopToneDetector(channel);
        await vocal.UpdateGainParameters(channel, -6, 3);
        await vocal.SetRxDetectionMode(channel, RadioControlMode.VOX);
        await vocal.SetRxDetectionMode(channel, RadioControlMode.RxDetectionDisabled);
        await vocal.CallProgressTone(true, channel);
        Assert.Equal("OK", await vocal.FxoHookFlash(channel));
        await vocal.VoipDialAllChannels();
        await vocal.OnAllRadioControls();
        await vocal.OffAllRadioControls();
        await vocal.HookAll(true);
        await vocal.EchoAll(false);
        await vocal.AgcAll(true);
        await vocal.NotchFilterAll(false);
        await vocal.CallProgressToneAll(false);
        // UnInitialize is expected to produce the system shutdown call at the end of the expected
        // list.
        await vocal.UnInitialize();

        // The lines for channels 5 and 15 are expected from the all-channel calls made after the
        // channel 9 calls.
        string[] expected =
        [
            Event(VocalWrapper.VCEVENT__OFFHOOK), Event(VocalWrapper.VCEVENT__ONHOOK),
            Event(VocalWrapper.VCEVENT__ANALOG_PTT_ON), Event(VocalWrapper.VCEVENT__ANALOG_PTT_OFF),
            $"dialing '1002' on channel {channel}", $"generating DTMF '7' on channel {channel}", $"generating DTMF '#' on channel {channel}",
            $"vocal_voipapi_set_tone_parameters({channel}, '1 0 0 1000 -10')", Event(VocalWrapper.VCEVENT__EXECUTE_TGEN_TONE), Event(VocalWrapper.VCEVENT__STOP_TONE_GENERATOR),
            $"vocal_voipapi_start_notch_filter({channel}, 1, 2175, 7, 2)", $"vocal_voipapi_stop_notch_filter({channel}, 1)",
            Parameter(VocalWrapper.Symlist.parm__tone_additive, 1),
            $"vocal_voipapi_start_tone_detector({channel}, 1, 853) [1000 Hz mask 0x1]", $"vocal_voipapi_stop_tone_detector({channel})",
            Parameter(VocalWrapper.Symlist.parm__ipbx_voice_tx_gain, -6), Parameter(VocalWrapper.Symlist.parm__ipbx_voice_rx_gain, 3), Event(VocalWrapper.VCEVENT__SET_IPBX_GAIN),
            $"vocal_voipapi_start_radio_control({channel}, {VocalWrapper.RADIO_CONTROL__VOX})", $"vocal_voipapi_stop_radio_control({channel})",
            $"vocal_voipapi_start_call_progress_tone_detector({channel}, 0x{VocalWrapper.CP_STATUS_GROUP__SILENCE | VocalWrapper.CP_STATUS_GROUP__DIALTONE | VocalWrapper.CP_STATUS_GROUP__BUSY | VocalWrapper.CP_STATUS_GROUP__RRING:x4})",
            Event(VocalWrapper.VCEVENT__HOOK_FLASH),
            "dialing '1003' on channel 5", "vocal_voipapi_start_radio_control(15, 8)", "vocal_voipapi_stop_radio_control(15)",
            "vocal_set_event(0x7e01, 15)", "vocal_set_cfg_parameter(15_voip_echo_canceller_enable, 0)", "vocal_set_cfg_parameter(15_voip_agc_enable, 1)",
            "vocal_voipapi_stop_notch_filter(15, 3)", "vocal_voipapi_stop_call_progress_tone_detector(15)", "vocal_system_shutdown()"
        ];
        // Each expected line is looked for anywhere in the joined trace, so neither order nor
        // extra lines are checked.
        var all = string.Join("\n", trace.ToArray());
        foreach (var line in expected)
        {
            Assert.Contains(line, all);
        }
    }
}
