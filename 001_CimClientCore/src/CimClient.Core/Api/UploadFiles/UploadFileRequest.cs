/*
 * An immutable MediatR request that holds a file path and the FileType cast to its integer value
 * for the upload call.
 */
using MediatR;

namespace CimClient.Core.Api.UploadFiles
{
    public class UploadFileRequest : IRequest<UploadFileResponse>
    {
        public string Path { get; }

        public int FileTypeId { get; }

        public UploadFileRequest(string path, FileType fileType)
        {
            Path = path;
            FileTypeId = (int)fileType;
        }
    }
}
