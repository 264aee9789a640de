using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace AllodsRebirth;

public sealed partial class UpdateEngine
{
    // the chunk's bytes in the cache that Install clears after a successful install; a cached chunk that still matches is reused, so an interrupted update resumes
    private async Task<string> GetChunk(string root, Chunk chunk, CancellationToken token)
    {
        var cache = Path.Combine(root, ".rebirth", "chunks"); Directory.CreateDirectory(cache); var path = Path.Combine(cache, chunk.Sha256);
        // A cached file is reused only if its hash still equals its name; a partial or corrupt one
        // is downloaded again and overwritten.
        if (File.Exists(path) && await HashFile(path, token) == chunk.Sha256) return path;
        var bytes = await http.GetByteArrayAsync(new Uri(baseUri, "chunks/" + chunk.Sha256), token);
        // Size and hash are both checked before writing, so a bad download never enters the cache.
        if (bytes.Length != chunk.Size || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != chunk.Sha256) throw new InvalidDataException("Downloaded chunk failed verification.");
        await File.WriteAllBytesAsync(path, bytes, token); return path;
    }
}
