/*
 * An error message paired with an ErrorType, which defaults to Undefined.
 */
namespace CimClient.Core.Messaging.Messages.Errors
{
    public class Error
    {
        public string Message { get; set; }
        public ErrorType Type { get; set; } = ErrorType.Undefined;
    }
}
