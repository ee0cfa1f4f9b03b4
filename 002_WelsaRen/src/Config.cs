// Settings of the core: the server it talks to, the transfer chunk size, the capabilities it
// tells its peers, and the extra JSON coders every Thoth call uses.
using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace WelsaRen
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class Config
  {
    /// <summary>
    /// The server's base address; init sets it from the stored setting "DevSettingsServer".
    /// </summary>
    public static string server { get; set; } = "https://app.files.example";

    /// <summary>
    /// Bytes of file data in one packet of a transfer.
    /// </summary>
    public static long chunkSize { get; set; } = 16384L;

    public static long SupportedCapabilities { get; } = 0L;

    /// <summary>
    /// Longs travel as strings, as JSON numbers cannot hold all of them.
    /// </summary>
    public static ExtraCoders extra { get; } = Extra.withInt64(Extra.empty);

    public static HttpMessageHandler getHandler(HttpClientHandler handler) => handler;

    internal static readonly FileExtensionContentTypeProvider contentTypes = new FileExtensionContentTypeProvider();

    /// <summary>
    /// The MIME type of a file by its extension; None for an unknown one.
    /// </summary>
    public static FSharpOption<string> tryFileMimeType(string path) =>
      contentTypes.TryGetContentType(Path.GetFileName(path ?? ""), out var mimeType) ? FSharpOption<string>.Some(mimeType) : null;
  }
}
