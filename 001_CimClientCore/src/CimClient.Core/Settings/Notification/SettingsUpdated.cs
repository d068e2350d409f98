using MediatR;

namespace CimClient.Core.Settings.Notification
{
    /// <summary>
    /// Create a new SettingsUpdated, this hold no data as it just notifies that some settings where updated
    /// </summary>
    public class SettingsUpdated : INotification
    {
    }
}
