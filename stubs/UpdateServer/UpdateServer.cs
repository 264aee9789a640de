// Stand-in for the publisher's update server: it publishes a folder of game files as a release signed with the
// stand-in's own key pair (update-private.pem here, src/client/Assets/update-public.pem in the engine) and serves it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AllodsRebirth;

public static class UpdateServer
{
    public const int ChunkSize = 1024 * 1024;
    public static async Task Main(string[] args) { var release = Publish(args[0], args[1], long.Parse(args[2]), args[3]); var port = args.Length > 4 ? int.Parse(args[4]) : 5080; using var listener = Serve(args[0], release, port); Console.WriteLine($"Serving {release.Version} ({release.Files.Count} files) on http://127.0.0.1:{port}/"); await Task.Delay(Timeout.Infinite); }
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    // a file under a top-level ar/ or en/ folder is that language's version of the path below it
    public static Release Publish(string folder, string version, long sequence, string notes)
    {
        var files = new List<ClientFile>();
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var path = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/'); var parts = path.Split('/', 2); var language = parts.Length == 2 && parts[0] is "ar" or "en" ? parts[0] : null;
            var bytes = File.ReadAllBytes(file);
            files.Add(new(language == null ? path : parts[1], bytes.Length, Hash(bytes), bytes.Chunk(ChunkSize).Select(c => new Chunk(Hash(c), c.Length)).ToList(), language));
        }
        return new(1, version, sequence, notes, "1.0.0", files);
    }
    public static byte[] Sign(Release release)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, UpdateEngine.Json);
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("update-private.pem")!; using var reader = new StreamReader(stream); using var rsa = RSA.Create(); rsa.ImportFromPem(reader.ReadToEnd());
        return JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(payload), Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))), UpdateEngine.Json);
    }
    // GET channels/stable.json gives the signed release, GET chunks/<sha256> that chunk's bytes read from its file, anything else 404
    public static HttpListener Serve(string folder, Release release, int port)
    {
        var channel = Sign(release); var chunks = new Dictionary<string, (string File, long Offset, int Size)>();
        foreach (var file in release.Files) { long offset = 0; foreach (var chunk in file.Chunks) { chunks.TryAdd(chunk.Sha256, (Path.Combine(folder, file.Language ?? "", file.Path), offset, (int)chunk.Size)); offset += chunk.Size; } }
        var listener = new HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context; try { context = await listener.GetContextAsync(); } catch (Exception) when (!listener.IsListening) { return; }
                var path = context.Request.Url!.AbsolutePath; byte[]? body = null;
                if (path == "/channels/stable.json") body = channel;
                else if (path.StartsWith("/chunks/") && chunks.TryGetValue(path["/chunks/".Length..], out var found)) { await using var input = File.OpenRead(found.File); input.Position = found.Offset; body = new byte[found.Size]; await input.ReadExactlyAsync(body); }
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
