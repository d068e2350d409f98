using CimClient.Core.Messaging.Messages;
using CimClient.Core.State;
using vocal_tellaro_gateway;

namespace CimClient.Tests;

/// <summary>Device events reaching the resources' state machines through the adapter, in the running client (B3, B4, B9, B11).</summary>
public class VocalManagerJobsTests
{
    /// <summary>
    /// Log prefixes for resources 11 and 12; the Report calls reach them on channels 0 and 2.
    /// </summary>
    private const string Phone = "[Phone 1 => (c-0, rid-11, type-Phone)] Transition completed ";
    private const string Radio = "[Radio 2W => (c-2, rid-12, type-Radio)] Transition completed ";

    private static string Trigger(int resourceId, Trigger trigger)
        => PhoneJobsTests.Message(MessageType.TriggerCimResource, new { cimResourceId = resourceId, trigger = (int)trigger });

    [Fact]
    public void B3_B4_ARingIsAnsweredIntoTheConferenceAndTheFarEndHangsUp()
    {
        using var artemis = new ArtemisServer();
        using var client = new CimClientProgram(artemis).Ready();

        // A ringing status on channel 0 starts the ring-in, and the server's Answer then takes the
        // phone through Answering to OnCall in the conference.
        client.Report(VocalWrapper.VSTAT_IPBX_CALL_RINGING, 0, 0);
        client.WaitFor(Phone + "[Idle] => (RingInStarted) => [RingingIn]");
        artemis.Send(Trigger(11, Core.State.Trigger.Answer));
        client.WaitFor(Phone + "[RingingIn] => (Answer) => [Answering]");
        client.WaitFor(Phone + "[Answering] => (Answered) => [OnCall]");
        Assert.Contains("answer incoming TX (conference#:(1001)", client.Output);

        // The far end's disconnect hangs the phone up, and the server is told of the move back to
        // Idle.
        client.Report(VocalWrapper.VSTAT_IPBX_REMOTE_DISCONNECT, 0, 0);
        client.WaitFor(Phone + "[OnCall] => (HangUp) => [HangingUp]");
        client.WaitFor(Phone + "[HangingUp] => (HungUp) => [Idle]");
        artemis.WaitFor("\"cimResourceId\":11,\"cimResourceName\":\"Phone 1\",\"trigger\":15,\"previousState\":8,\"currentState\":2");
    }

    [Fact]
    public void B9_VoiceOnTheRadioRingsInAndAlertSequencesAreReported()
    {
        using var artemis = new ArtemisServer(config =>
        {
            // The resource at index 1 gets two alert sequences and a 1000 ms incoming call delay.
            config["resources"]![1]!["csvAlertDtmfSequences"] = "123#,*9";
            config["resources"]![1]!["incomingCallDelayInMs"] = 1000;
        });
        using var client = new CimClientProgram(artemis).Ready();

        // Digits arrive as *, 9, 1, 2, 3, #, so *9 is reported before 123#, each as its own
        // message.
        foreach (var digit in new[] { VocalWrapper.DTMF__DIGIT_STAR, VocalWrapper.DTMF__DIGIT_9, VocalWrapper.DTMF__DIGIT_1, VocalWrapper.DTMF__DIGIT_2, VocalWrapper.DTMF__DIGIT_3, VocalWrapper.DTMF__DIGIT_POUND })
        {
            client.Report(VocalWrapper.VCSTAT__EVENT_DTMF_TONE_DETECTED, digit, 2);
        }
        artemis.WaitFor("\"cimResourceId\":12,\"cimResourceName\":\"Radio 2W\",\"dtmfSequence\":\"*9\",\"typeId\":23");
        artemis.WaitFor("\"cimResourceId\":12,\"cimResourceName\":\"Radio 2W\",\"dtmfSequence\":\"123#\",\"typeId\":23");

        // Voice starting and stopping on channel 2 rings the radio in, and the log shows the
        // incoming call answered.
        client.Report(VocalWrapper.VCSTAT__VAD_ON, 0, 2).Report(VocalWrapper.VCSTAT__VAD_OFF, 0, 2);
        client.WaitFor(Radio + "[Idle] => (RingInStarted) => [RingingIn]");
        Assert.Contains("[Radio 2W => (c-2, rid-12, type-Radio)] incoming answered (status:Ok)", client.Output);

        // the voice still on the radio when the call is hung up rings in again
        artemis.Send(Trigger(12, Core.State.Trigger.Answer));
        client.WaitFor(Radio + "[Answering] => (Answered) => [OnCall]");
        // Voice during the call logs a second speech-on line. The hang-up while it lasts is
        // logged, and voice ending afterwards rings the radio in again, the second such
        // transition.
        client.Report(VocalWrapper.VCSTAT__VAD_ON, 0, 2);
        client.WaitFor("[Radio 2W => (c-2, rid-12, type-Radio)] speech status changed (status:On)", 2);
        artemis.Send(Trigger(12, Core.State.Trigger.HangUp));
        client.WaitFor("[Radio 2W => (c-2, rid-12, type-Radio)] Radio was in speech state when hanging up the call");
        client.Report(VocalWrapper.VCSTAT__VAD_OFF, 0, 2);
        client.WaitFor(Radio + "[Idle] => (RingInStarted) => [RingingIn]", 2);
    }

    [Fact]
    public void B11_ABusyToneHangsThePhoneUpAfterTheDelay()
    {
        using var artemis = new ArtemisServer();
        using var client = new CimClientProgram(artemis).Ready();
        artemis.Send(Trigger(11, Core.State.Trigger.PickUp));
        client.WaitFor(Phone + "[PickingUp] => (PickedUp) => [OnCall]");

        // A dial tone then a busy tone; once the delay timer elapses the phone hangs up to Idle.
        client.Report(VocalWrapper.VPSTAT__CP_DIALTONE_FOUND, 0, 0).Report(VocalWrapper.VPSTAT__CP_BUSY_FOUND, 0, 0);
        client.WaitFor("call progress tone delay timer elapsed for BusyTone");
        client.WaitFor(Phone + "[HangingUp] => (HungUp) => [Idle]");
        Assert.Contains("call progress tone detection status: ContinuousTone", client.Output);
        client.WaitFor("[Phone 1 => (c-0, rid-11, type-Phone)] hangup ring ignore timer started");
        // Once the ring-ignore timer has started, another busy tone tries HangUp from Idle. The
        // refusal is only logged: no ErrorTriggering message reaches the server, and a new pick-up
        // still works.
        client.Report(VocalWrapper.VPSTAT__CP_BUSY_FOUND, 0, 0);
        client.WaitFor("[Phone 1 => (c-0, rid-11, type-Phone)] transition Error (HangUp) => (Idle)");
        artemis.Send(Trigger(11, Core.State.Trigger.PickUp));
        client.WaitFor(Phone + "[PickingUp] => (PickedUp) => [OnCall]", 2);
        Assert.DoesNotContain(artemis.Messages, m => m.Contains(PhoneJobsTests.ErrorTriggering));
    }
}
