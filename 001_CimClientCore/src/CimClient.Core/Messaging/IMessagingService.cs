/*
 * Contract of the messaging link with the Artemis hub. Each incoming hub message has its own On…
 * callback, and each callback is nullable, so an unassigned one leaves that message without a
 * handler. Outgoing messages are the Send… and past-tense methods, some of them carrying the CIM's
 * id.
 */
using CimClient.Core.Api.Configs.Cim;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.Messaging.Messages.FxoFlash;
using CimClient.Core.Messaging.Messages.RadioChannel;
using CimClient.Core.State;

namespace CimClient.Core.Messaging;

/// <summary>The SignalR connection to the Artemis hub: the messages received and the messages sent.</summary>
public interface IMessagingService
{
    Func<TriggerCimResource, Task>? OnTriggerCimResourceMessage { get; set; }
    Func<PttStateChanged, Task>? OnPttStateChangedMessage { get; set; }
    Func<Dial, Task>? OnDialMessage { get; set; }
    Func<DtmfPressed, Task>? OnDtmfPressedMessage { get; set; }
    Func<DtmfReleased, Task>? OnDtmfReleasedMessage { get; set; }
    /// <summary>
    /// The only message callback with a result: the handler reports a bool.
    /// </summary>
    Func<UpdateConfig, Task<bool>>? OnUpdateConfigMessage { get; set; }
    Func<ChangeRadioChannel, Task>? OnChangeRadioChannelMessage { get; set; }
    Func<FlashLine, Task>? OnFlashLineMessage { get; set; }
    Func<Task<bool>>? OnSignalrDisconnected { get; set; }

    /// <summary>
    /// cimId is nullable, so a connection can be opened without a CIM id.
    /// </summary>
    Task<bool> Connect(int? cimId);
    Task<bool> JoinGroups(List<string> groupNames);
    Task<bool> LeaveGroups(List<string> groupNames);
    Task SendCimResourcesTransitionedMessages(int cimId, Transition transition);
    Task SendErrorTriggeringCimResource(CimResource resource, CimResourceState state, Trigger trigger);
    /// <summary>
    /// Of the outgoing sends, only this one reports a bool back.
    /// </summary>
    Task<bool> SendTransferConferenceChannelMessage(int cimId, TransferConferenceChannel transferConferenceChannel);
    Task SendAlertDtmfSequenceDetectedMessage(int cimId, AlertDtmfSequenceDetected alertDtmfSequenceDetected);
    Task SendTransmitStoppedMessage(TransmitStopped transmitStopped);
    Task RadioChannelChanged(RadioChannelChanged radioChannelChanged);
    Task LineFlashed(LineFlashed lineFlashed);
    Task ErrorFlashingLine(ErrorFlashingLine errorFlashingLine);
}
