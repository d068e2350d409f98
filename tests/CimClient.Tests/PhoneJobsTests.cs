/*
 * Drives phone resource 11 of a running client through messages posted to the Artemis server and
 * through line events fed with Report. Each job is checked by the lines the client logs and the
 * messages the server relays. Message builds each dispatch message, and the radio tests reuse it.
 * OnCall puts the phone on a call first for the jobs that need one.
 */
using CimClient.Core.Messaging.Messages;
using CimClient.Core.State;
using Newtonsoft.Json.Linq;
using vocal_tellaro_gateway;

namespace CimClient.Tests;

/// <summary>The phone's jobs in the running client, from the dispatch system's messages and the line's events (B2-B6, B10).</summary>
public class PhoneJobsTests
{
    private const string Phone = "[Phone 1 => (c-0, rid-11, type-Phone)] ";

    /// <summary>
    /// The server relays a message to the groups in its to list, and the client joined client.id.1
    /// at start, so this is how a test reaches it.
    /// </summary>
    public static string Message(MessageType type, object fields)
    {
        var message = JObject.FromObject(fields);
        message["typeId"] = (int)type;
        message["from"] = "client.type.artemis-service";
        message["to"] = new JArray("client.id.1");
        return message.ToString();
    }

    /// <summary>
    /// Matches any error report the client sends, whatever resource or trigger it names.
    /// </summary>
    public static readonly string ErrorTriggering = $"\"typeId\":{(int)MessageType.ErrorTriggeringCimResource},\"from\"";

    private static string Fire(Trigger trigger) => Message(MessageType.TriggerCimResource, new { cimResourceId = 11, trigger = (int)trigger });

    /// <summary>
    /// Both programs come back undisposed, so each caller wraps them in using blocks.
    /// </summary>
    private static (ArtemisServer, CimClientProgram) OnCall()
    {
        var artemis = new ArtemisServer();
        var client = new CimClientProgram(artemis).Ready();
        artemis.Send(Fire(Trigger.PickUp));
        client.WaitFor(Phone + "Transition completed [PickingUp] => (PickedUp) => [OnCall]");
        return (artemis, client);
    }

    [Fact]
    public void B2_APickUpDialsTheConferenceAndARefusedTriggerIsReported()
    {
        var (artemis, client) = OnCall();
        using (artemis)
        using (client)
        {
            Assert.Contains(Phone + "Transition completed [Idle] => (PickUp) => [PickingUp]", client.Output);
            Assert.Contains(Phone + "activating for outgoing call (conference#:1001", client.Output);

            // A second PickUp while OnCall is refused with exactly one error naming the OnCall
            // state and the PickUp trigger.
            artemis.Send(Fire(Trigger.PickUp));
            artemis.WaitFor($"\"cimResourceId\":11,\"state\":{(int)CimResourceState.OnCall},\"trigger\":{(int)Trigger.PickUp},\"typeId\":{(int)MessageType.ErrorTriggeringCimResource}");
            Assert.Single(artemis.Messages, m => m.Contains(ErrorTriggering));
        }
    }

    [Fact]
    public void B3_ACancelledRingStopsAndAnEarlyMediaRingIsAnsweredInParallel()
    {
        using var artemis = new ArtemisServer();
        using var client = new CimClientProgram(artemis).Ready();

        client.Report(VocalWrapper.VSTAT_IPBX_CALL_RINGING, 0, 0);
        client.WaitFor(Phone + "Transition completed [Idle] => (RingInStarted) => [RingingIn]");
        // A remote reject of 487 while ringing stops the ring and returns the phone to Idle.
        client.Report(VocalWrapper.VSTAT_IPBX_REMOTE_REJECT, 487, 0);
        client.WaitFor(Phone + "Transition completed [RingInStopping] => (RingInStopped) => [Idle]");

        client.Report(VocalWrapper.VSTAT_IPBX_CALL_RINGING, 0, 0);
        // The first RingingIn line is still in the output, so the second ring is awaited as the
        // second occurrence.
        client.WaitFor(Phone + "Transition completed [Idle] => (RingInStarted) => [RingingIn]", 2);
        // Active media while RingingIn moves the phone to OnCall by AnsweredInParallel, without
        // PickingUp.
        client.Report(VocalWrapper.VSTAT_MEDIA_SESSION_STATUS_CHANGED, VocalWrapper.VOIP_API_MEDIA_ACTIVE_BIT, 0);
        client.WaitFor(Phone + "Transition completed [RingingIn] => (AnsweredInParallel) => [OnCall]");
        client.WaitFor(Phone + "vocal trigger ConnectToSip");
        // The test expects this logged error for PickedUp from OnCall, yet the hang-up after it
        // must not produce an error message.
        client.WaitFor(Phone + "transition Error (PickedUp) => (OnCall)");
        artemis.Send(Fire(Trigger.HangUp));
        artemis.WaitFor("\"trigger\":15,\"previousState\":8,\"currentState\":2");
        Assert.DoesNotContain(artemis.Messages, m => m.Contains(ErrorTriggering));
    }

    [Fact]
    public void B4_AHangUpACallTimeoutAndAPlaceOnHoldEndTheCall()
    {
        var (artemis, client) = OnCall();
        using (artemis)
        using (client)
        {
            artemis.Send(Fire(Trigger.PlaceOnHold));
            // PlaceOnHold stops transmitting, and the HangUp that follows still ends the call.
            client.WaitFor(Phone + "received PlaceOnHold message stopping transmitting");
            artemis.Send(Fire(Trigger.HangUp));
            client.WaitFor(Phone + "Transition completed [HangingUp] => (HungUp) => [Idle]");

            artemis.Send(Fire(Trigger.PickUp));
            client.WaitFor(Phone + "Transition completed [PickingUp] => (PickedUp) => [OnCall]", 2);
            // A remote reject of 408 during the second call ends it through HangingUp to Idle.
            client.Report(VocalWrapper.VSTAT_IPBX_REMOTE_REJECT, 408, 0);
            client.WaitFor(Phone + "Transition completed [HangingUp] => (HungUp) => [Idle]", 2);
        }
    }

    [Fact]
    public void B5_TheDialStringIsCleanedPrefixedAndDialledOneAtATime()
    {
        var (artemis, client) = OnCall();
        using (artemis)
        using (client)
        {
            artemis.Send(Message(MessageType.Dial, new { cimResourceId = 11, dialString = "555-12#" }));
            // 555-12# loses its hyphen and gains a leading 9, giving 955512#.
            client.WaitFor(Phone + "dialing [555-12# => 955512#]");
            artemis.Send(Message(MessageType.Dial, new { cimResourceId = 11, dialString = "777" }));
            // A dial while another is in progress is refused, with both strings named; an empty
            // string is refused as invalid.
            client.WaitFor(Phone + "failed to dial `777` already dialing `555-12#`");
            artemis.Send(Message(MessageType.Dial, new { cimResourceId = 11, dialString = "" }));
            client.WaitFor(Phone + "failed to dial `` invalid dial string");
        }
    }

    [Fact]
    public void B6_ADtmfDigitSoundsFromPressToRelease()
    {
        var (artemis, client) = OnCall();
        using (artemis)
        using (client)
        {
            // The digits are passed on as sent, x included, on both press and release.
            artemis.Send(Message(MessageType.DtmfPressed, new { cimResourceId = 11, dtmf = "5x" }));
            client.WaitFor(Phone + "dtmf pressed (digits:5x)");
            artemis.Send(Message(MessageType.DtmfReleased, new { cimResourceId = 11, dtmf = "5x" }));
            client.WaitFor(Phone + "dtmf released (digits:5x)");
        }
    }

    [Fact]
    public void B10_AFlashOfTheLineIsReportedToTheOperatorOrRefused()
    {
        var (artemis, client) = OnCall();
        using (artemis)
        using (client)
        {
            artemis.Send(Message(MessageType.FlashLine, new { opId = 5, cimResourceId = 11 }));
            // On a call, a flash is reported as LineFlashed to client.id.5, the group named by
            // opId 5.
            artemis.WaitFor($"\"typeId\":{(int)MessageType.LineFlashed},\"from\":\"client.id.1\"");
            Assert.Contains("Message from client 1 to [client.id.5]", artemis.Output);

            artemis.Send(Fire(Trigger.HangUp));
            client.WaitFor(Phone + "Transition completed [HangingUp] => (HungUp) => [Idle]");
            artemis.Send(Message(MessageType.FlashLine, new { opId = 5, cimResourceId = 11 }));
            // With no call the flash fails, and the client sends the Vocal code -1 in an error
            // body.
            artemis.WaitFor("\"vocalErrorCode\":\"-1\",\"error\":{\"message\":\"Vocal hook flash error -1\",\"type\":1}");

            artemis.Send(Fire(Trigger.PickUp));
            client.WaitFor(Phone + "Transition completed [PickingUp] => (PickedUp) => [OnCall]", 2);
            client.Report(VocalWrapper.VSTAT_IPBX_REMOTE_REJECT, 408, 0);
            client.WaitFor(Phone + "Transition completed [HangingUp] => (HungUp) => [Idle]", 2);
        }
    }
}
