/*
 * Message payloads that derive from MessageBase, which holds the envelope: type, sender, version,
 * guid, correlation id, send time and recipient list. Each derived constructor stamps its own
 * MessageType into TypeId so a receiver can tell payloads apart. No shown constructor fills the
 * other envelope fields, so they stay at their defaults until set. The classes are property bags
 * with no validation.
 */
using CimClient.Core.Messaging.Messages.Errors;
using CimClient.Core.State;

namespace CimClient.Core.Messaging.Messages
{

    public class CimResourcesTransitioned : MessageBase
    {
        public CimResourcesTransitioned()
        {
            TypeId = MessageType.CimResourcesTransitioned;
        }

        /// <summary>
        /// The list starts empty so callers can add transitions without a null check.
        /// </summary>
        public List<Transition> Transitions { get; set; } = new List<Transition>();
    }

    public class Dial : MessageBase
    {
        public Dial()
        {
            TypeId = MessageType.Dial;
        }

        /// <summary>
        /// CimResourceId is a non-nullable int while CimId is optional, so an unset resource id
        /// reads as 0.
        /// </summary>
        public int CimResourceId { get; set; }

        public int? CimId { get; set; }

        public string DialString { get; set; }
    }

    public class DtmfPressed : MessageBase
    {
        public DtmfPressed()
        {
            TypeId = MessageType.DtmfPressed;
        }
        public int CimResourceId { get; set; }
        public int? CimId { get; set; }
        public string Dtmf { get; set; }
    }

    public class DtmfReleased : MessageBase
    {
        //Currently same as DtmfPressed
        public DtmfReleased()
        {
            TypeId = MessageType.DtmfReleased;
        }
        public int CimResourceId { get; set; }
        public int? CimId { get; set; }
        public string Dtmf { get; set; }
    }

    public class ErrorTriggeringCimResource : MessageBase
    {
        public ErrorTriggeringCimResource()
        {
            TypeId = MessageType.ErrorTriggeringCimResource;
        }

        public int CimResourceId { get; set; }
        public CimResourceState State { get; set; }
        public Trigger Trigger { get; set; }
    }

    /// <summary>
    /// Unlike most messages here, this one carries names next to the Cim and resource ids, plus the
    /// detected sequence.
    /// </summary>
    public class AlertDtmfSequenceDetected : MessageBase
    {
        public AlertDtmfSequenceDetected()
        {
            TypeId = MessageType.AlertDtmfSequenceDetected;
        }

        public int CimId { get; set; }
        public string CimName { get; set; }
        public int CimResourceId { get; set; }
        public string CimResourceName { get; set; }
        public string DtmfSequence { get; set; }
    }

    /// <summary>
    /// MessageBase sets no TypeId itself, so a bare MessageBase carries the enum's zero value.
    /// </summary>
    public class MessageBase
    {
        public MessageType TypeId { get; set; }

        public string From { get; set; }

        public int Version { get; set; }
        public string Guid { get; set; }

        public string CorrelationId { get; set; }

        public DateTime SendTime { get; set; }

        /// <summary>
        /// The list starts empty, so recipients can be added without creating it first.
        /// </summary>
        public List<string> To { get; set; } = new List<string>();
    }

    /// <summary>
    /// PttTypeId holds a PttType enum value despite its Id suffix.
    /// </summary>
    public class PttStateChanged : MessageBase
    {
        public PttStateChanged()
        {
            TypeId = MessageType.PttStateChanged;
        }
        public int CimResourceId { get; set; }
        public PttType PttTypeId { get; set; }
        public bool IsPressed { get; set; }
        public bool Force { get; set; }
    }

    /// <summary>
    /// The two flags are independent, and nothing here stops both, either or neither being set.
    /// </summary>
    public class Restart : MessageBase
    {
        public Restart()
        {
            TypeId = MessageType.Restart;
        }
        public bool RestartApp { get; set; }
        public bool RestartDevice { get; set; }
    }

    /// <summary>
    /// Restarted and Restarting carry nothing beyond the envelope and their TypeId.
    /// </summary>
    public class Restarted : MessageBase
    {
        public Restarted()
        {
            TypeId = MessageType.Restarted;
        }
    }

    public class Restarting : MessageBase
    {
        public Restarting()
        {
            TypeId = MessageType.Restarting;
        }
    }

    /// <summary>
    /// This is the only message here whose constructor takes arguments, so it has no parameterless
    /// constructor.
    /// </summary>
    public class TransferConferenceChannel : MessageBase
    {
        public TransferConferenceChannel(string fromConferenceChannel, string toConferenceChannel, string resourceSipAddress)
            : base()
        {
            FromConferenceChannel = fromConferenceChannel;
            ToConferenceChannel = toConferenceChannel;
            ResourceSipAddress = resourceSipAddress;
            TypeId = MessageType.TransferConferenceChannel;
        }

        public string FromConferenceChannel { get; set; }

        public string ToConferenceChannel { get; set; }

        public string ResourceSipAddress { get; set; }
    }

    /// <summary>
    /// Echoes the three channel fields of TransferConferenceChannel and adds FromCallGuid and
    /// LegGuid.
    /// </summary>
    public class ConferenceChannelTransferred : MessageBase
    {
        public ConferenceChannelTransferred()
        {
            TypeId = MessageType.ConferenceChannelTransferred;
        }

        public string FromConferenceChannel { get; set; }

        public string ToConferenceChannel { get; set; }

        public string ResourceSipAddress { get; set; }

        public string FromCallGuid { get; set; }

        public string LegGuid { get; set; }
    }

    public class TransmitStopped : MessageBase
    {
        public TransmitStopped()
        {
            TypeId = MessageType.TransmitStopped;
        }

        public int CimId { get; set; }

        public int CimResourceId { get; set; }

        /// <summary>
        /// The default of Undefined means a sender that leaves out the reason still sends a defined
        /// value.
        /// </summary>
        public TransmitStoppedReason Reason { get; set; } = TransmitStoppedReason.Undefined;

    }

    public class TriggerCimResource : MessageBase
    {
        public TriggerCimResource()
        {
            TypeId = MessageType.TriggerCimResource;
        }

        public Trigger Trigger { get; set; }
        public int CimResourceId { get; set; }
        public string DialString { get; set; }
    }

    /// <summary>
    /// Carries no payload beyond the envelope.
    /// </summary>
    public class ConfigUpdated : MessageBase
    {
        public ConfigUpdated()
        {
            TypeId = MessageType.ConfigUpdated;
        }
    }
    
    public class UpdateConfig : MessageBase
    {
        public UpdateConfig()
        {
            TypeId = MessageType.UpdateConfig;
        }
        
        /// <summary>
        /// RestartApp and UpdatingOs are public fields, not properties, and both are false unless
        /// set.
        /// </summary>
        public bool RestartApp = false;
        public bool UpdatingOs = false;
    }
}
