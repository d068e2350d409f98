/*
 * Checks radio resource 12 and the 4-wire resource 13 of a running client, using
 * PhoneJobsTests.Message to send dispatch messages and Report to feed voice events. B7 shortens
 * the transmit timeout in the served config. B12 adds a second 4-wire radio that shares the TX of
 * resource 13.
 */
using CimClient.Core.Messaging.Messages;
using CimClient.Core.State;
using vocal_tellaro_gateway;
using static CimClient.Tests.PhoneJobsTests;

namespace CimClient.Tests;

/// <summary>The radios' jobs in the running client (B7, B8).</summary>
public class RadioJobsTests
{
    private const string Radio = "[Radio 2W => (c-2, rid-12, type-Radio)] ";

    /// <summary>
    /// A foot-pedal PTT press or release for resource 12.
    /// </summary>
    private static string Ptt(bool pressed) => Message(MessageType.PttStateChanged, new { cimResourceId = 12, pttTypeId = (int)PttType.FootPedal, isPressed = pressed });

    [Fact]
    public void B7_PttKeysTheRadioWithGuardTonesHeldWhileRingingInAndStoppedOnTimeout()
    {
        // Sets a 2000 ms transmit timeout on the second configured resource, so the last press
        // below is cut off after two seconds.
        using var artemis = new ArtemisServer(config => config["resources"]![1]!["radioTransmitTimeoutInMs"] = 2000);
        using var client = new CimClientProgram(artemis).Ready();
        // Voice on channel 2, then silence, rings the radio in.
        client.Report(VocalWrapper.VCSTAT__VAD_ON, 0, 2).Report(VocalWrapper.VCSTAT__VAD_OFF, 0, 2);
        client.WaitFor(Radio + "Transition completed [Idle] => (RingInStarted) => [RingingIn]");

        artemis.Send(Ptt(true));
        // A PTT press while RingingIn is only cached, and answering applies it once OnCall, which
        // starts the guard tones.
        client.WaitFor(Radio + "RingingIn caching PTT state");
        artemis.Send(Message(MessageType.TriggerCimResource, new { cimResourceId = 12, trigger = (int)Trigger.Answer }));
        client.WaitFor(Radio + "PTT was pressed while RingingIn (state: OnCall)");
        client.WaitFor(Radio + "playing guard tones (3 -5 0 2175 -13  1200 -10  2175 -30 250 1  60 1  0)");

        artemis.Send(Ptt(false));
        client.WaitFor(Radio + "stopping guard tones");
        artemis.Send(Ptt(true));
        // A press held past the timeout stops PTT and guard tones and sends TransmitStopped with
        // reason 0.
        client.WaitFor(Radio + "radio transmit timeout, stopping PTT and guard tones");
        artemis.WaitFor($"\"cimId\":1,\"cimResourceId\":12,\"reason\":0,\"typeId\":{(int)MessageType.TransmitStopped}");
    }

    [Fact]
    public void B8_TheRadioChannelToneIsPlayedAndReported()
    {
        using var artemis = new ArtemisServer();
        using var client = new CimClientProgram(artemis).Ready();
        // The name is passed in already quoted, as it appears in the JSON.
        string Changed(int channel, string name, int reason)
            => $"\"cimResourceId\":12,\"radioChannelId\":{channel},\"radioChannelName\":{name},\"reason\":{reason},\"typeId\":{(int)MessageType.RadioChannelChanged}";
        // At start, channel 1 is reported with reason 3 and its tone is played.
        artemis.WaitFor(Changed(1, "\"Channel 1\"", 3));
        Assert.Contains(Radio + "RadioChannel playing tone (2 -4 0 2175 -13  1200 -10 250 1  300 -1)", client.Output);

        // A dispatched change to channel 2 plays that channel's tone and is reported with reason
        // 0.
        artemis.Send(Message(MessageType.ChangeRadioChannel, new { cimId = 1, cimResourceId = 12, radioChannelId = 2, radioChannelName = "Channel 2" }));
        client.WaitFor(Radio + "RadioChannel playing tone (2 -4 0 2175 -13  1400 -10 250 1  300 -1)");
        artemis.WaitFor(Changed(2, "\"Channel 2\"", 0));

        artemis.Send(Message(MessageType.TriggerCimResource, new { cimResourceId = 12, trigger = (int)Trigger.PickUp }));
        client.WaitFor(Radio + "Transition completed [PickingUp] => (PickedUp) => [OnCall]");
        artemis.Send(Message(MessageType.TriggerCimResource, new { cimResourceId = 12, trigger = (int)Trigger.HangUp }));
        // Hanging up returns the radio to channel 1, reported with reason 1.
        artemis.WaitFor(Changed(1, "\"Channel 1\"", 1));
    }
}

/// <summary>B12: a TX channel shared by two 4-wire radios, in the sip conferences for good, moves to the radio keyed.</summary>
public class SharedTxJobsTests
{
    [Fact]
    public void B12_TheSharedTxIsTransferredByTheSipServiceOrRejoinedWhenNoAnswerComes()
    {
        using var artemis = new ArtemisServer(config =>
        {
            // The clone keeps every other field of resource 13, its TX among them, but gets its
            // own id, name, conference channel 1004 and RX channel 105.
            var second = (Newtonsoft.Json.Linq.JObject)config["resources"]![2]!.DeepClone();
            second["id"] = 14;
            second["name"] = "Radio 4W B";
            second["conferenceChannel"] = "1004";
            second["rxChannelId"] = 105;
            second["rxChannel"] = Newtonsoft.Json.Linq.JObject.FromObject(new { id = 105, name = "Radio 4W B RX", eamChannelId = 6, sipAddress = "cim1-radio4wb-rx" });
            ((Newtonsoft.Json.Linq.JArray)config["resources"]!).Add(second);
        });
        // Four resources must reach Idle here.
        using var client = new CimClientProgram(artemis, new() { ["System__IsRadioSipConferencingForever"] = "true" });
        client.WaitFor("] => (Registered) => [Idle]", 4);
        string Ptt(int resource, bool pressed) => Message(MessageType.PttStateChanged, new { cimResourceId = resource, pttTypeId = 1, isPressed = pressed });
        var transfer = $"\"resourceSipAddress\":\"cim1-radio4w-tx\",\"typeId\":{(int)MessageType.TransferConferenceChannel}";

        artemis.Send(Message(MessageType.TriggerCimResource, new { cimResourceId = 13, trigger = (int)Trigger.PickUp }));
        client.WaitFor("[Radio 4W => (rxc-5, txc-4, rid-13, type-Radio)] Transition completed [PickingUp] => (PickedUp) => [OnCall]");
        // Keying radio 14 makes the client ask to move cim1-radio4w-tx from conference 1003 to
        // 1004, and the confirmation sent back marks it transferred.
        artemis.Send(Ptt(14, true));
        artemis.WaitFor("{\"fromConferenceChannel\":\"1003\",\"toConferenceChannel\":\"1004\"," + transfer);
        artemis.Send(Message(MessageType.ConferenceChannelTransferred, new { fromConferenceChannel = "1003", toConferenceChannel = "1004", resourceSipAddress = "cim1-radio4w-tx" }));
        client.WaitFor("transferred status (cim1-radio4w-tx:[from:1003 => to:1004], transferred:True)");

        artemis.Send(Ptt(14, false));
        // Keying 13 asks to move it back, but no confirmation is sent, so the client logs
        // transferred False and rejoins the TX to 1003 itself.
        artemis.Send(Ptt(13, true));
        artemis.WaitFor("{\"fromConferenceChannel\":\"1004\",\"toConferenceChannel\":\"1003\"," + transfer);
        client.WaitFor("transferred status (cim1-radio4w-tx:[from:1004 => to:1003], transferred:False)");
        client.WaitFor("[Radio 4W => (rxc-5, txc-4, rid-13, type-Radio)] joining tx to (conference:1003, status:Ok)");
    }
}
