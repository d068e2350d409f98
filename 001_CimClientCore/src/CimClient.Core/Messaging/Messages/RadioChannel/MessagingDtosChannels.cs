/*
 * ChangeRadioChannel and RadioChannelChanged have identical fields: a Cim id, a resource id, a
 * radio channel by id and name, and a Reason. Only the TypeId set in each constructor tells them
 * apart.
 */
namespace CimClient.Core.Messaging.Messages.RadioChannel
{
    public class ChangeRadioChannel : MessageBase
    {
        public ChangeRadioChannel()
        {
            TypeId = MessageType.ChangeRadioChannel;
        }

        public int CimId { get; set; }

        public int CimResourceId { get; set; }

        public int RadioChannelId { get; set; }

        public string RadioChannelName { get; set; }

        public Reason Reason { get; set; }
    }

    public class RadioChannelChanged : MessageBase
    {
        public RadioChannelChanged()
        {
            TypeId = MessageType.RadioChannelChanged;
        }

        public int CimId { get; set; }

        public int CimResourceId { get; set; }

        public int RadioChannelId { get; set; }

        public string RadioChannelName { get; set; }

        public Reason Reason { get; set; }
    }
}
