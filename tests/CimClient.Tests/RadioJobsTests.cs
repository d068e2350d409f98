using CimClient.Core.Messaging.Messages;
using CimClient.Core.State;
using vocal_tellaro_gateway;
using static CimClient.Tests.PhoneJobsTests;

namespace CimClient.Tests;

/// <summary>The radios' jobs in the running client (B7, B8).</summary>
public class RadioJobsTests
{
    private const string Radio = "[Radio 2W => (c-2, rid-12, type-Radio)] ";

    private static string Ptt(bool pressed) => Message(MessageType.PttStateChanged, new { cimResourceId = 12, pttTypeId = (int)PttType.FootPedal, isPressed = pressed });

    [Fact]
    public void B7_PttKeysTheRadioWithGuardTonesHeldWhileRingingInAndStoppedOnTimeout()
    {
        using var artemis = new ArtemisServer(config => config["resources"]![1]!["radioTransmitTimeoutInMs"] = 2000);
        using var client = new CimClientProgram(artemis).Ready();
        client.Report(VocalWrapper.VCSTAT__VAD_ON, 0, 2).Report(VocalWrapper.VCSTAT__VAD_OFF, 0, 2);
        client.WaitFor(Radio + "Transition completed [Idle] => (RingInStarted) => [RingingIn]");

        artemis.Send(Ptt(true));
        client.WaitFor(Radio + "RingingIn caching PTT state");
        artemis.Send(Message(MessageType.TriggerCimResource, new { cimResourceId = 12, trigger = (int)Trigger.Answer }));
        client.WaitFor(Radio + "PTT was pressed while RingingIn (state: OnCall)");
        client.WaitFor(Radio + "playing guard tones (3 -5 0 2175 -13  1950 -20  2175 -30 250 1  40 1  0)");

        artemis.Send(Ptt(false));
        client.WaitFor(Radio + "stopping guard tones");
        artemis.Send(Ptt(true));
        client.WaitFor(Radio + "radio transmit timeout, stopping PTT and guard tones");
        artemis.WaitFor($"\"cimId\":1,\"cimResourceId\":12,\"reason\":0,\"typeId\":{(int)MessageType.TransmitStopped}");
    }

    [Fact]
    public void B8_TheRadioChannelToneIsPlayedAndReported()
    {
        using var artemis = new ArtemisServer();
        using var client = new CimClientProgram(artemis).Ready();
        string Changed(int channel, string name, int reason)
            => $"\"cimResourceId\":12,\"radioChannelId\":{channel},\"radioChannelName\":{name},\"reason\":{reason},\"typeId\":{(int)MessageType.RadioChannelChanged}";
        artemis.WaitFor(Changed(0, "null", 3));
        Assert.Contains(Radio + "RadioChannel playing tone (2 -4 0 2175 -13  1200 -10 250 1  300 -1)", client.Output);

        artemis.Send(Message(MessageType.ChangeRadioChannel, new { cimId = 1, cimResourceId = 12, radioChannelId = 2, radioChannelName = "Channel 2" }));
        client.WaitFor(Radio + "RadioChannel playing tone (2 -4 0 2175 -13  1400 -10 250 1  300 -1)");
        artemis.WaitFor(Changed(2, "\"Channel 2\"", 0));

        artemis.Send(Message(MessageType.TriggerCimResource, new { cimResourceId = 12, trigger = (int)Trigger.PickUp }));
        client.WaitFor(Radio + "Transition completed [PickingUp] => (PickedUp) => [OnCall]");
        artemis.Send(Message(MessageType.TriggerCimResource, new { cimResourceId = 12, trigger = (int)Trigger.HangUp }));
        artemis.WaitFor(Changed(1, "\"Channel 1\"", 1));
    }
}
