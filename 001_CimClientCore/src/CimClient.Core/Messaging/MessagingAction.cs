/*
 * Wrappers for raw string messages. The send form also lists target group names, starting as an
 * empty list.
 */
using CimClient.Core.Messaging;

namespace CimClient.Core.Messaging
{
    public class ReceiveMessageRequest
    {
        public string Message { get; set; }
    }

    public class SendMessageRequest
    {
        public string Message { get; set; }

        public List<string> GroupNames { get; set; } = new List<string>();
    }
}
