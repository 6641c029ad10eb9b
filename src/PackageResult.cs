/*
 * Holds the outcome record of building one package for upload.
 */
namespace Telredor.Patching;

public sealed record PackageResult(string Id, string UploadDirectory, int NewChunks, long NewBytes, long GameBytes);
