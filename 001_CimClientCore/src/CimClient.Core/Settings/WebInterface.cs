/*
 * Groups the web interface's username, password hash, JWT secret and RSA key XML as plain settable
 * strings.
 */
using CimClient.Core.Settings.Notification;
using MediatR;
using Newtonsoft.Json;

namespace CimClient.Core.Settings;
/// <summary>
/// Newtonsoft.Json skips properties left null when it serializes this object.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class WebInterface
{
    public string Username { get; set; }
    public string PasswordHash { get; set; }
    public string JWTSecret { get; set; }
    public string RSAKeyXml { get; set; }
}
