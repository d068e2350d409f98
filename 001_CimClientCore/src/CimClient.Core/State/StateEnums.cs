/*
 * States and triggers of a CIM resource's call state machine, plus a separate Vocal.Trigger for
 * the board actions that an entry asks for. The two enums share the name Trigger in different
 * namespaces, so code that uses both must qualify one of them.
 */
namespace CimClient.Core.State
{
    public enum CimResourceState
    {
        Undefined,
        Unavailable,
        Idle,
        PickingUp,
        RingingIn,
        RingInStopping,
        Answering,
        OnCall,
        HangingUp
    }

    public enum Trigger
    {
        Unregistered,
        Registered,
        PickUp,
        PickedUp,
        PickingUpTimedOut,
        PickingUpFailed,
        RingInStarted,
        StopRingIn,
        RingInStopped,
        Answer,
        Answered,
        AnsweredInParallel,
        AnsweringTimedOut,
        AnsweringFailed,
        HangUp,
        HungUp,
        HangingUpFailed,
        PlaceOnHold
    }
}

namespace CimClient.Core.State.Vocal
{
    /// <summary>What a state machine entry asks of the board.</summary>
    public enum Trigger
    {
        AnswerIncomingCall,
        ConnectToSip,
        HangUp,
        StopTransmitting
    }
}
