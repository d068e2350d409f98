/*
 * Enumerations carried in hub messages: message kinds, the PTT source of a press, why transmit
 * stopped, error kinds and why a radio channel changed. Each enum starts with Undefined, so a
 * value left at its default of 0 reads as Undefined rather than as a real value.
 */
namespace CimClient.Core.Messaging.Messages
{
    /// <summary>
    /// Most kinds pair a command with its past-tense outcome, such as FlashLine followed by
    /// LineFlashed or ErrorFlashingLine.
    /// </summary>
    public enum MessageType
    {
        Undefined,
        CimResourcesTransitioned,
        TriggerCimResource,
        ErrorTriggeringCimResource,
        PttStateChanged,
        Dial,
        DtmfPressed,
        DtmfReleased,
        UpdateConfig,
        ConfigUpdated,
        Restart,
        Restarting,
        Restarted,
        UpdateApp,
        UpdateOs,
        UploadLogs,
        ChangeRadioChannel,
        RadioChannelChanged,
        FlashLine,
        LineFlashed,
        ErrorFlashingLine,
        TransferConferenceChannel,
        ConferenceChannelTransferred,
        AlertDtmfSequenceDetected,
        TransmitStopped
    }

    /// <summary>The PTT a dispatcher pressed.</summary>
    public enum PttType
    {
        Undefined,
        FootPedal,
        Aux,
        PrimaryHandset,
        SecondaryHandset
    }

    public enum TransmitStoppedReason
    {
        Undefined
    }
}

namespace CimClient.Core.Messaging.Messages.Errors
{
    public enum ErrorType
    {
        Undefined,
        ErrorFlashingLine
    }
}

namespace CimClient.Core.Messaging.Messages.RadioChannel
{
    public enum Reason
    {
        Undefined,
        HangUp,
        Patch,
        CimStartup
    }
}
