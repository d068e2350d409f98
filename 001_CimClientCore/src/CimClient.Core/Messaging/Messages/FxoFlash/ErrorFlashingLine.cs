/*
 * Reports a failed line flash with the same nullable Op and Cim ids as FlashLine, plus a
 * VocalErrorCode and an Error. The constructor sets TypeId.
 */
using CimClient.Core.Messaging.Messages.Errors;

namespace CimClient.Core.Messaging.Messages.FxoFlash
{
    public class ErrorFlashingLine : MessageBase
    {
        public ErrorFlashingLine()
        {
            TypeId = MessageType.ErrorFlashingLine;
        }

        public int? OpId { get; set; }
        public int? OpResourceId { get; set; }
        public int? CimId { get; set; }
        public int? CimResourceId { get; set; }
        public string VocalErrorCode { get; set; }
        public Error Error { get; set; }
    }
}
