namespace CimClient.Core.Api.UploadFiles;

/// <summary>What an uploaded file is, sent as its typeId.</summary>
public enum FileType
{
    LogFile = 1,
    CimRecording = 2
}
