/*
 * Wraps a Stateless state machine over CimResourceState and Trigger for one CimResource, and
 * configures every permitted transition in the constructor. Triggers come in through Fire, which
 * stores the TriggerCommand before firing. The entry actions run inside that Fire call and read
 * the stored command, so the order matters. Instead of calling the Vocal layer directly, the entry
 * actions turn call-state changes into a Vocal.TriggerCommand that is assigned to the resource.
 * Unhandled triggers and completed transitions are passed to the two public callbacks.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.State.Vocal;
using Stateless;

namespace CimClient.Core.State;

using static CimResourceState;
using static Trigger;

public class StateMachine : IStateMachine
{
    private readonly CimResource _cimResource;
    private readonly StateMachine<CimResourceState, Trigger> _stateMachine;
    /// <summary>
    /// This is the last command given to Fire. The entry actions read its DialString, so it has to
    /// be set before the trigger fires.
    /// </summary>
    private TriggerCommand _triggerCommand;

    public StateMachine(CimResource cimResource, CimResourceState initialState = Undefined)
    {
        _cimResource = cimResource;
        _stateMachine = new StateMachine<CimResourceState, Trigger>(initialState);

        // This replaces Stateless's default exception for a trigger the current state does not
        // permit. The callback gets the state and the trigger, and the state stays as it was.
        _stateMachine.OnUnhandledTrigger((state, trigger) => { TransitionError?.Invoke(state, trigger); });

        _stateMachine.OnTransitionCompleted(transition => { TransitionCompleted?.Invoke(transition); });
        
        // Undefined leaves only on Unregistered, so a new machine has to go through Unavailable
        // and then Registered before it reaches Idle.
        _stateMachine.Configure(Undefined)
            .Permit(Unregistered,Unavailable);
        
        _stateMachine.Configure(Unavailable)
            .Permit(Registered, Idle);

            // Coming back to Idle after a failed or timed-out pickup or answer sends a Vocal
            // HangUp. Arriving through RingInStopped, HungUp or HangingUpFailed sends nothing from
            // here.
            _stateMachine.Configure(Idle)
            .OnEntryFrom(AnsweringFailed, () => FireAtVocal(Vocal.Trigger.HangUp), $"Vocal({Vocal.Trigger.HangUp})")
            .OnEntryFrom(AnsweringTimedOut, () => FireAtVocal(Vocal.Trigger.HangUp), $"Vocal({Vocal.Trigger.HangUp})")
            .OnEntryFrom(PickingUpFailed, () => FireAtVocal(Vocal.Trigger.HangUp), $"Vocal({Vocal.Trigger.HangUp})")
            .OnEntryFrom(PickingUpTimedOut, () => FireAtVocal(Vocal.Trigger.HangUp), $"Vocal({Vocal.Trigger.HangUp})")
            .Permit(PickUp, PickingUp)
            .Permit(RingInStarted, RingingIn)
            .Permit(Unregistered, Unavailable);
        
        // On an outgoing call, entering PickingUp asks Vocal to connect to SIP, using the dial
        // string of the PickUp command.
        _stateMachine.Configure(PickingUp)
            .OnEntry(() => FireAtVocal(Vocal.Trigger.ConnectToSip), $"Vocal({Vocal.Trigger.ConnectToSip})")
            .Permit(PickedUp, OnCall)
            .Permit(PickingUpTimedOut, Idle)
            .Permit(PickingUpFailed, Idle)
            .Permit(Unregistered, Unavailable);

        _stateMachine.Configure(RingingIn)
            .Permit(Answer, Answering)
            .Permit(AnsweredInParallel, OnCall)
            .Permit(StopRingIn, RingInStopping)
            .Permit(Unregistered, Unavailable);

        _stateMachine.Configure(RingInStopping)
            .Permit(RingInStopped, Idle)
            .Permit(Unregistered, Unavailable);

        _stateMachine.Configure(Answering)
            .OnEntry(() => FireAtVocal(Vocal.Trigger.AnswerIncomingCall), $"Vocal({Vocal.Trigger.AnswerIncomingCall})")
            .Permit(Answered, OnCall)
            .Permit(AnsweringTimedOut, Idle)
            .Permit(AnsweringFailed, Idle)
            .Permit(Unregistered, Unavailable);
        

        // Only AnsweredInParallel sends ConnectToSip on entry. Arriving through PickedUp or
        // Answered adds nothing, because PickingUp or Answering already sent their own Vocal
        // trigger on entry.
        _stateMachine.Configure(OnCall)
            .OnEntryFrom(AnsweredInParallel, () => FireAtVocal(Vocal.Trigger.ConnectToSip), $"Vocal({Vocal.Trigger.ConnectToSip})")
            .Permit(HangUp, HangingUp)
            .Permit(AnsweringTimedOut, Idle)
            .Permit(PickingUpTimedOut, Idle)
            .Permit(Unregistered, Unavailable);

        _stateMachine.Configure(HangingUp)
            .OnEntry(() => FireAtVocal(Vocal.Trigger.HangUp), $"Vocal({Vocal.Trigger.HangUp})")
            .Permit(HungUp, Idle)
            .Permit(HangingUpFailed, Idle)
            .Permit(Unregistered, Unavailable);
    }

    public Action<CimResourceState, Trigger> TransitionError { get; set; }
    public Action<StateMachine<CimResourceState, Trigger>.Transition> TransitionCompleted { get; set; }
    public CimResourceState State => _stateMachine.State;

    /// <summary>
    /// For example, firing PickUp while in Idle stores the command and moves to PickingUp. The
    /// entry action then builds a ConnectToSip Vocal command that carries this command's
    /// DialString.
    /// </summary>
    public void Fire(TriggerCommand triggerCommand)
    {
        _triggerCommand = triggerCommand;
        _stateMachine.Fire(triggerCommand.Trigger);
    }

    /// <summary>
    /// This does not fire anything. It creates a Vocal.TriggerCommand for the resource and assigns
    /// it to VocalTriggerCommand, copying the dial string from the last command given to Fire.
    /// </summary>
    private void FireAtVocal(Vocal.Trigger trigger)
    {
        _cimResource.VocalTriggerCommand = new Vocal.TriggerCommand(trigger, _cimResource)
            { DialString = _triggerCommand?.DialString };
    }
}
