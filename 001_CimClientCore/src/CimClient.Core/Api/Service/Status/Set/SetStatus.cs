/*
 * Carries the client's id, address, OS and software versions as a MediatR request whose boolean
 * reply reports success.
 */
using MediatR;

namespace CimClient.Core.Api.Service.Status.Set;

public class SetStatus : IRequest<bool>
{
    public int? ClientId { get; set; }
    public string? ClientVersion { get; set; }
    public string? ClientIp { get; set; }
    public string? ClientOs { get; set; }
    public string? OsImageVersion { get; set; }
    public string? VocalSdkVersion { get; set; }
}
