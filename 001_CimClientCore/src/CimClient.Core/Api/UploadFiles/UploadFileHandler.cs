/*
 * Uploads a local file as a multipart POST to files/upload through the shared client from
 * HandlerBase, with the numeric file type sent as the typeId parameter. The handler first checks
 * that the file exists, then sends the request and returns the deserialized body only when the
 * status is 200. A missing file or any other outcome is logged and gives null.
 */
using System.Net;
using CimClient.Core.Shared;
using MediatR;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace CimClient.Core.Api.UploadFiles
{
    public class UploadFileHandler : HandlerBase, IRequestHandler<UploadFileRequest, UploadFileResponse>
    {
        private readonly ILogger<UploadFileHandler> _logger;

        public UploadFileHandler(ArtemisRestClient client, ILoggerFactory loggerFactory) : base(client)
        {
            _logger = new Logger<UploadFileHandler>(loggerFactory);
        }

        public async Task<UploadFileResponse?> Handle(UploadFileRequest request, CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Handling UploadFile: (path:{request.Path}, type:{request.FileTypeId})");

            string filePath = request.Path;

            // The check runs before the request is built, so a missing path returns null without
            // any network call.
            if (!File.Exists(filePath))
            {
                _logger.LogInformation("Failed to UploadFile: file does not exist");
                return null;
            }

            RestRequest restRequest = new RestRequest("files/upload", Method.Post).
                AddOrUpdateParameter("typeId", request.FileTypeId).
                AddFile("file", filePath, "application/octet-stream");

            restRequest.RequestFormat = DataFormat.None;

            RestResponse<UploadFileResponse> response = await _client.ExecuteAsync<UploadFileResponse>(restRequest, cancellationToken);

            // Only status 200 counts as success, so a 201 or any other 2xx reply falls through to
            // the failure path and returns null.
            if (response != null && response.StatusCode == HttpStatusCode.OK)
            {
                _logger.LogInformation("File uploaded successfully: (Content: " + response.Content + ")");

                return response.Data;
            }

            //If we get here then something went wrong
            _logger.LogInformation($"Failed to UploadFile: ({response.ErrorMessage} => {response.Content})");
            _logger.LogDebug(response.ErrorException?.StackTrace);

            return null;
        }
    }
}
