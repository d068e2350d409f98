/*
 * Contract of a Stateless state machine over CimResourceState and Trigger. Fire applies a trigger
 * command, and the two callbacks report finished transitions and triggers that failed in a given
 * state.
 */
using Stateless;

namespace CimClient.Core.State;

public interface IStateMachine
{
    Action<CimResourceState, Trigger> TransitionError { get; set; }
    Action<StateMachine<CimResourceState, Trigger>.Transition> TransitionCompleted { get; set; }
    void Fire(TriggerCommand triggerCommand);
}
