/*
 * Fetches an update package for one client type from the server in three downloads: a version
 * text, a SHA-256 hash text and the package file, which is saved under the requested download
 * directory. Each step can stop early and return the package as filled so far. FilePath is set
 * only when the saved file's hash matches the server's, so a non-null FilePath marks a verified
 * package. Any exception in the download steps is caught and logged, and the same partial result
 * is returned.
 */
using System.Text;
using CimClient.Core.Api.Updates;
using CimClient.Core.Shared;
using MediatR;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace CimClient.Core.Api.Updates;

public class GetUpdatePackageHandler : HandlerBase, IRequestHandler<GetUpdatePackage, UpdatePackage>
{
    private readonly ILogger<GetUpdatePackageHandler> _logger;

    public GetUpdatePackageHandler(ArtemisRestClient client, ILoggerFactory loggerFactory)
        : base(client)
    {
        _logger = new Logger<GetUpdatePackageHandler>(loggerFactory);
    }

    public async Task<UpdatePackage> Handle(GetUpdatePackage request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Handling GetUpdatePackage");
        var package = new UpdatePackage();
        
        // Without a client type no URL can be built, so an empty package is returned.
        if (string.IsNullOrEmpty(request.ClientType))
        {
            _logger.LogInformation("Client type cannot be null or empty");
            return package;
        }
        
        var clientType = request.ClientType;

        try
        {
            // get version text from server
            var versionFileRestRequest = new RestRequest($"updates/{clientType}/version.txt");
            var versionFileData = await _client.DownloadDataAsync(versionFileRestRequest, cancellationToken);

            if (versionFileData == null || versionFileData.Length <= 0)
            {
                _logger.LogError($"Unable to get the version file for ({clientType})");
                return package;
            }

            package.Version = Encoding.UTF8.GetString(versionFileData)
                .Replace("Rev", "")
                .Replace("v", "")
                .Replace("-", "")
                .Trim();

            // Each Replace removes every occurrence, so "v1.2.3-4" becomes "1.2.34", and a
            // lowercase v or hyphen anywhere in the text is stripped too.
            _logger.LogInformation($"Got version {package.Version} for {clientType}");

            // check current version against serve version, act accordingly
            try
            {
                // When the cleaned text is not a valid Version string, the constructor throws and
                // the catch falls back to plain string equality with CurrentVersion.
                if (new Version(package.Version).CompareTo(request.CurrentVersion) == 0)
                {
                    _logger.LogWarning($"Skipping update package are the same version");
                    return package;
                }
            }
            catch (Exception)
            {
                if (package.Version != null && package.Version == request.CurrentVersion?.ToString())
                {
                    _logger.LogWarning($"Skipping update package are the same version");
                    return package;
                }
            }

            // get hash from server
            var hashFileRestRequest = new RestRequest($"updates/{clientType}/{request.FileName}.sha256");
            var hashFileData = _client.DownloadData(hashFileRestRequest);

            if (hashFileData == null || hashFileData.Length <= 0)
            {
                _logger.LogError($"Unable to get the hash file for ({clientType})");
                return package;
            }

            package.Hash = Encoding.UTF8.GetString(hashFileData).Trim();

            // The hash is the trimmed file text, compared below as an exact string with the
            // computed hash.
            _logger.LogInformation($"Got hash {package.Hash} for {clientType}");

            // get package from server
            var packageFileRestRequest = new RestRequest($"updates/{clientType}/{request.FileName}");
            var packageSavePath = $"{request.PackageDownloadDirectory}/{request.FileName}";

            // clean
            if (File.Exists(packageSavePath)) File.Delete(packageSavePath);

            // If the download stream is null, no file is created. The old file was already
            // deleted, so OpenRead below throws and the outer catch returns the package without
            // FilePath.
            await using (var packageFileDownloadStream = await _client.DownloadStreamAsync(packageFileRestRequest, cancellationToken))
            {
                if (packageFileDownloadStream != null)
                {
                    await using (var packageFileSaveStream = File.Create(packageSavePath))
                    {
                        await packageFileDownloadStream.CopyToAsync(packageFileSaveStream, cancellationToken);
                    }
                }
            }
            
            await using (var packageFileStream = File.OpenRead(packageSavePath))
            {
                if (packageFileStream.Length <= 0)
                {
                    _logger.LogError($"Unable to get the package file for ({clientType})");
                    return package;
                }

                // The size is integer division by 1,000,000, so 2,500,000 bytes logs as 2MB.
                _logger.LogInformation($"Saved file to {packageSavePath}({packageFileStream.Length/1000000}MB) for {clientType}");
                var fileHash = Utils.Sha256Hash(packageFileStream);

                // On a mismatch the file stays on disk, but the package is returned without
                // FilePath, so it is not offered for install.
                if (fileHash != package.Hash)
                {
                    _logger.LogError($"Hash does not match for the file (server:{package.Hash}, computed:{fileHash})");
                    return package;
                }

                _logger.LogInformation($"{clientType} package ready to install ({request.CurrentVersion} => {package.Version})");
                package.FilePath = packageSavePath;

                return package;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to get update package: {ex.Message}");
            _logger.LogTrace(ex, "Failed to get update package");
        }

        return package;
    }
}
