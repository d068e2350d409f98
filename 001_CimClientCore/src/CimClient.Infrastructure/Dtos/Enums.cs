/*
 * Enumerations of adapter results and of states the board reports. Several of them have aliases
 * that share one value, so either name compares equal.
 */
namespace CimClient.Infrastructure.Dtos;

/// <summary>Result of an adapter call: the SDK's result code, 0 being success.</summary>
public enum ErrorType
{
    /// <summary>
    /// VocalAdapter casts raw SDK result codes into this enum, so a failing call can carry a value
    /// that has no name here.
    /// </summary>
    Ok = 0,
    OK = Ok,
    NoError = Ok,
    AlreadyInitialized = 1001,
    AlreadyUninitialized = 1002,
    InvalidOperation = 1003
}

public enum ResultCode
{
    SUCCESS = 0,
    FAILURE = -1
}

public enum SpeechStatus
{
    Unknown,
    On,
    Off,
    SPEECH = On,
    SILENCE = Off
}

public enum IncomingCallState
{
    ALERTING,
    INCOMING_CALL,
    CANCEL_RECEIVED,
    EARLY_MEDIA,
    CALL_TIMEOUT
}

public enum OutgoingCallState
{
    RINGING,
    ANSWERED,
    REJECTED
}

public enum DisconnectCallState
{
    LOCAL_DISCONNECT,
    REMOTE_DISCONNECT
}

public enum RadioStatus
{
    ACTIVE,
    INACTIVE
}

public enum RadioControlMode
{
    Undefined,
    RxDetectionDisabled,
    VOX,
    Vad,
    RADIO_STANDBY
}

public enum ChannelMuteStatus
{
    UNMUTED,
    RX_MUTED,
    TX_MUTED,
    MUTE,
    /// <summary>
    /// Aliases by value: UNMUTE and Disabled equal UNMUTED, Tx equals RX_MUTED, and Rx equals
    /// TX_MUTED.
    /// </summary>
    UNMUTE = UNMUTED,
    Disabled = UNMUTED,
    Tx = RX_MUTED,
    Rx = TX_MUTED
}

public enum DeviceType
{
    SIP_INTERCOM,
    SIP_DIGITAL_PHONE
}

public enum CallProgressToneDetectionStatus
{
    DetectionTimeout,
    BusyTone,
    ContinuousTone,
    SilenceTone,
    UnknownStatus,
    NoneDetected,
    OutOfRangeFrequencyDetected
}

public enum SipRegistrationStatus
{
    Success,
    Failure
}

/// <summary>Colour of a channel's LED; SipRegistrationStatus casts to it.</summary>
public enum LedColor
{
    /// <summary>
    /// Green is 0 and Red is 1, equal to Success and Failure, so a SipRegistrationStatus casts
    /// straight to its LED colour.
    /// </summary>
    Green = SipRegistrationStatus.Success,
    Red = SipRegistrationStatus.Failure
}
