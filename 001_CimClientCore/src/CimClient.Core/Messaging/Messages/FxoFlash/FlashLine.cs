/*
 * The line flash message, identified by four nullable Op and Cim ids. Its constructor sets TypeId
 * to FlashLine.
 */
using CimClient.Core.Messaging.Messages.Errors;

namespace CimClient.Core.Messaging.Messages.FxoFlash
{
    public class FlashLine : MessageBase
    {
        public FlashLine()
        {
            TypeId = MessageType.FlashLine;
        }

        public int? OpId { get; set; }
        public int? OpResourceId { get; set; }
        public int? CimId { get; set; }
        public int? CimResourceId { get; set; }
    }
}
