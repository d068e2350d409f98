/*
 * A MediatR request asking for an UpdatePackage by client type, file name and current version,
 * with the download directory defaulting to /tmp.
 */
using MediatR;

namespace CimClient.Core.Api.Updates
{
    public class GetUpdatePackage : IRequest<UpdatePackage>
    {
        public string ClientType { get; set; }
        
        public string PackageDownloadDirectory { get; set; } = "/tmp";

        public string FileName { get; set; }
        
        public Version CurrentVersion { get; set; }
    }
}
