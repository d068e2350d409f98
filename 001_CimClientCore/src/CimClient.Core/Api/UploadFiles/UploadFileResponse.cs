/*
 * The upload endpoint's reply. Every property is nullable, so a caller must check each one for
 * null before using it.
 */
namespace CimClient.Core.Api.UploadFiles
{
    public class UploadFileResponse
    {
        public int? Id { get; set; }
        public int? TypeId { get; set; }
        public string? SaveDirectory { get; set; }
        public string? SaveFileName { get; set; }
        public string? FormFieldName { get; set; }
        public int? EncryptionScheme { get; set; }
        public int? Size { get; set; }
    }
}
