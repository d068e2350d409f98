/*
 * Drives a CimResource, a Channel and a CimConfig directly, with no program or server running, and
 * compares their results with fixed expectations. The state tests build a resource through
 * ResourceIn, which fires a list of triggers in order. That leaves behind the final state, the
 * recorded Transition and the vocal command of the last trigger. The other tests set properties on
 * fresh objects and compare the generated tone strings, delays, gains and channel lists with
 * literal values, so any change in their formatting, even a doubled space, fails them.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.State;
using VocalTrigger = CimClient.Core.State.Vocal.Trigger;

namespace CimClient.Tests;

/// <summary>The rules the CIM client's jobs rest on: a resource's state machine, its tone sequences and gains, the config.</summary>
public class ResourceRulesTests
{
    /// <summary>
    /// The fixed Id and names make the resource the same in every test. Its starting state is
    /// whatever a new CimResource holds, and every caller here begins with Unregistered then
    /// Registered, which the first theory row shows ends in Idle.
    /// </summary>
    private static CimResource ResourceIn(params Trigger[] triggers)
    {
        var resource = new CimResource { Id = 7, CimId = 1, CimName = "cim", Name = "phone" };
        foreach (var trigger in triggers)
        {
            // Cleared before each trigger so that afterwards VocalTriggerCommand holds only what
            // the last trigger set. A last trigger that sets none leaves it null, which is what
            // the null rows expect.
            resource.VocalTriggerCommand = null;
            resource.Fire(new TriggerCommand(trigger));
        }
        return resource;
    }

    /// <summary>
    /// Each row gives the expected state, the expected vocal command or null, and the trigger path.
    /// For example, PickUp then PickingUpFailed returns to Idle with a HangUp command, while PickUp
    /// then PickedUp ends OnCall with no command.
    /// </summary>
    [Theory]
    [InlineData(CimResourceState.Idle, null, Trigger.Unregistered, Trigger.Registered)]
    [InlineData(CimResourceState.PickingUp, VocalTrigger.ConnectToSip, Trigger.Unregistered, Trigger.Registered, Trigger.PickUp)]
    [InlineData(CimResourceState.OnCall, null, Trigger.Unregistered, Trigger.Registered, Trigger.PickUp, Trigger.PickedUp)]
    [InlineData(CimResourceState.Idle, VocalTrigger.HangUp, Trigger.Unregistered, Trigger.Registered, Trigger.PickUp, Trigger.PickingUpFailed)]
    [InlineData(CimResourceState.Answering, VocalTrigger.AnswerIncomingCall, Trigger.Unregistered, Trigger.Registered, Trigger.RingInStarted, Trigger.Answer)]
    [InlineData(CimResourceState.Idle, VocalTrigger.HangUp, Trigger.Unregistered, Trigger.Registered, Trigger.RingInStarted, Trigger.Answer, Trigger.AnsweringTimedOut)]
    [InlineData(CimResourceState.OnCall, VocalTrigger.ConnectToSip, Trigger.Unregistered, Trigger.Registered, Trigger.RingInStarted, Trigger.AnsweredInParallel)]
    [InlineData(CimResourceState.Idle, null, Trigger.Unregistered, Trigger.Registered, Trigger.RingInStarted, Trigger.StopRingIn, Trigger.RingInStopped)]
    [InlineData(CimResourceState.HangingUp, VocalTrigger.HangUp, Trigger.Unregistered, Trigger.Registered, Trigger.PickUp, Trigger.PickedUp, Trigger.HangUp)]
    [InlineData(CimResourceState.Idle, null, Trigger.Unregistered, Trigger.Registered, Trigger.PickUp, Trigger.PickedUp, Trigger.HangUp, Trigger.HungUp)]
    [InlineData(CimResourceState.Unavailable, null, Trigger.Unregistered, Trigger.Registered, Trigger.PickUp, Trigger.PickedUp, Trigger.Unregistered)]
    public void EachTriggerLeadsToItsStateAndVocalCommand(CimResourceState state, VocalTrigger? vocalTrigger, params Trigger[] triggers)
    {
        var resource = ResourceIn(triggers);

        Assert.Equal(state, resource.CurrentCimResourceState);
        Assert.Equal(vocalTrigger, resource.VocalTriggerCommand?.Trigger);
        // Transition describes the last accepted trigger and the state it led to, so it must agree
        // with the final state.
        Assert.Equal(triggers[^1], resource.Transition.Trigger);
        Assert.Equal(state, resource.Transition.CurrentState);
    }

    [Fact]
    public void ARefusedTriggerIsReportedAndLeavesTheState()
    {
        var resource = ResourceIn(Trigger.Unregistered, Trigger.Registered);
        (CimResourceState, Trigger)? refused = null;
        // The handler records the state the resource was in and the trigger it refused.
        resource.TransitionError += (state, trigger) => refused = (state, trigger);
        // Cleared so the later null check proves that a refused trigger records no transition.
        resource.Transition = null;

        // Answer from Idle is refused here; the theory reaches Answering only by way of
        // RingInStarted.
        resource.Fire(new TriggerCommand(Trigger.Answer));

        Assert.Equal((CimResourceState.Idle, Trigger.Answer), refused);
        Assert.Equal(CimResourceState.Idle, resource.CurrentCimResourceState);
        Assert.Null(resource.Transition);
    }

    [Fact]
    public void ThePickUpDialStringReachesTheVocalCommand()
    {
        var resource = ResourceIn(Trigger.Unregistered, Trigger.Registered);

        // The dial string given with PickUp is carried into the vocal command, which also points
        // back to the resource that fired it.
        resource.Fire(new TriggerCommand(Trigger.PickUp) { DialString = "5551234" });

        Assert.Equal("5551234", resource.VocalTriggerCommand.DialString);
        Assert.Same(resource, resource.VocalTriggerCommand.CimResource);
    }

    [Fact]
    public void GuardToneSequenceFollowsTheEnabledTones()
    {
        // A new resource's defaults yield the full guard sequence. Turning off the transmit 1 and
        // low-level tones shortens the string, and with the high-level tone also off no sequence
        // is produced at all (null).
        var resource = new CimResource();

        var audio = resource.GenerateGuardToneSequence();
        Assert.Equal("3 -5 0 2175 -13  1950 -20  2175 -30 250 1  40 1  0", audio.GuardToneSequence);
        Assert.Equal(290, audio.AdditiveGuardToneDelay);

        resource.IsTransmit1ToneEnabled = false;
        resource.IsLowLevelGuardToneEnabled = false;
        Assert.Equal("1 -2 0 2175 -13 250 -1", resource.GenerateGuardToneSequence().GuardToneSequence);

        resource.IsHighLevelGuardToneEnabled = false;
        Assert.Null(resource.GenerateGuardToneSequence().GuardToneSequence);
    }

    [Fact]
    public void RadioChannelTonesReplaceTheTransmitTones()
    {
        var resource = new CimResource
        {
            AreRadioChannelsEnabled = true,
            RadioChannels = [new RadioChannel { Id = 4, Name = "ch 4", ToneFrequencyInHz = 1200, Transmit2ToneFrequencyInHz = 1400 }],
            RadioChannelToneLevelInDb = -10,
            RadioChannelToneDurationInMs = 500,
            RadioChannelTransmit1ToneDurationInMs = 60,
            RadioChannelTransmit2ToneDurationInMs = 70
        };
        // With radio channels enabled but none selected yet, no change sequence is generated.
        Assert.Null(resource.GenerateChangeRadioChannelToneSequence().RadioChannelSequence);

        // The list holds one channel at position 0, so the 4 passed here matches its Id.
        resource.SetSelectedRadioChannel(4);

        var guard = resource.GenerateGuardToneSequence();
        // The selected channel's 1200 and 1400 Hz appear in the sequence at the channel tone level
        // of -10, in place of the transmit tones of the default sequence.
        Assert.Equal("4 -7 0 2175 -13  1200 -10  1400 -10  2175 -30 250 1  60 1  70 1  0", guard.GuardToneSequence);
        // 130 equals the two transmit durations set above added together, 60 + 70.
        Assert.Equal(130, guard.AdditiveRadioChannelToneDelay);
        var change = resource.GenerateChangeRadioChannelToneSequence();
        Assert.Equal("2 -4 0 2175 -13  1200 -10 250 1  500 -1", change.RadioChannelSequence);
        // 750 equals the RadioChannelToneDurationInMs of 500 plus the 250 that also appears in the
        // change sequence.
        Assert.Equal(750, change.AdditiveRadioChannelToneDelay);
    }

    [Fact]
    public void GainsAreCalculatedFromTheLevelsUnlessTheServerSetsThem()
    {
        // Four cases with fixed expected tuples: a quiet phone with a second argument of 2, a loud
        // phone, a radio that keeps the server's IPBX gains, and a loud radio.
        var phone = new Channel { RxLevel = -30, TxLevel = 3 };
        phone.CalculateGains(ResourceType.Phone, 2);
        Assert.Equal((25, 0, 15, -20, -2), (phone.CodecPortRxGain, phone.IpbxVoiceTxGain, phone.IpbxVoiceRxGain, phone.RxLevelDbOffset, phone.TxLevelDbOffset));

        var loudPhone = new Channel { RxLevel = 5 };
        loudPhone.CalculateGains(ResourceType.Phone, 0);
        Assert.Equal((15, -15, -10), (loudPhone.CodecPortRxGain, loudPhone.IpbxVoiceTxGain, loudPhone.RxLevelDbOffset));

        // With UseServerIpbxGains set, the preset IpbxVoiceTxGain of 9 comes back unchanged while
        // the analog port gains are still filled in.
        var radio = new Channel { RxLevel = -10, TxLevel = 1, UseServerIpbxGains = true, IpbxVoiceTxGain = 9 };
        radio.CalculateGains(ResourceType.Radio, 0);
        Assert.Equal((15, 15, -10, 9, 0), (radio.AnalogPortRxGain, radio.AnalogPortRxGainSig, radio.RxLevelDbOffset, radio.IpbxVoiceTxGain, radio.IpbxVoiceRxGain));

        var loudRadio = new Channel { RxLevel = 8, TxLevel = 1 };
        loudRadio.CalculateGains(ResourceType.Radio, 0);
        Assert.Equal((0, -3, 4, 5), (loudRadio.AnalogPortRxGain, loudRadio.IpbxVoiceTxGain, loudRadio.IpbxVoiceRxGain, loudRadio.RxLevelDbOffset));
    }

    [Fact]
    public void AtaRecordingChannelsComeFromTheListOrTheRange()
    {
        // Single numbers and ascending ranges are accepted; the token x and the descending range
        // 7-6 add nothing, so only 1, 3, 4 and 5 come back.
        Assert.Equal([1, 3, 4, 5], new CimConfig { AtaSampleRecordingChannelList = "1 3-5 x 7-6" }.GetAtaSampleRecordingChannels());
        // Without a list the first-channel and count pair is used, yet a count of 4 starting at 14
        // yields only 14 and 15.
        Assert.Equal([14, 15], new CimConfig { AtaSampleRecordingFirstChannel = 14, AtaSampleRecordingChannelCount = 4 }.GetAtaSampleRecordingChannels());
        // With neither form set, the result is an empty collection, not null.
        Assert.Empty(new CimConfig().GetAtaSampleRecordingChannels());
    }

    [Fact]
    public void CodecDisconnectTonesAreWrittenForTheEnabledTones()
    {
        var config = new CimConfig { IsCodecDisconnectTone1Enabled = true, IsCodecDisconnectTone3Enabled = true };

        Assert.Equal("2 2 0 480 -40 620 -40 500 500", config.GetCodecDisconnectTone1());
        // Only enabled tones are written; tone 2 was left off and returns null.
        Assert.Null(config.GetCodecDisconnectTone2());
        Assert.Equal("2 1 0 350 -40 440 -40 0", config.GetCodecDisconnectTone3());
    }
}
