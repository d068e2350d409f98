namespace CimClient.Core.Api.Configs.Cim;

/// <summary>A resource's kind, as the config's TypeId gives it.</summary>
public enum ResourceType
{
    Phone = 1,
    Radio = 2
}

public enum PortMode
{
    Default,
    Ain,
    Sig,
    Mon,
    Cid
}

public enum NotchFilterDirection
{
    Tx,
    Rx,
    Both
}

/// <summary>What rings a radio in: voice on its receive channel, an alert DTMF sequence, or either.</summary>
public enum IncomingCallTrigger
{
    Vad,
    VadOrDtmf,
    Dtmf
}
