/*
 * Carries the same four nullable ids as FlashLine. Its constructor sets TypeId to LineFlashed.
 */
namespace CimClient.Core.Messaging.Messages.FxoFlash
{
    public class LineFlashed : MessageBase
    {
        public LineFlashed()
        {
            TypeId = MessageType.LineFlashed;
        }

        public int? OpId { get; set; }
        public int? OpResourceId { get; set; }
        public int? CimId { get; set; }
        public int? CimResourceId { get; set; }
    }
}
