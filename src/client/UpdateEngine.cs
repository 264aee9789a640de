/*
 * Brings a game folder up to date with a signed release. Fetch downloads and verifies the manifest
 * and keeps it in Current, which Plan and Install both require. Plan compares each file for the
 * chosen language against the folder and an installed.json record, and returns the files that
 * differ. Install builds those files in a staging folder from matching local chunks or chunk files
 * from GetChunk. It then swaps them in with backups, rolling back on failure, and records
 * fingerprints for the next Plan. SafePath checks every manifest path before it is touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AllodsRebirth;

/// <summary>
/// Written after each install. Plan uses the per-path fingerprints (size, last-write ticks, hash)
/// to skip rehashing files that are unchanged since then.
/// </summary>
public sealed record InstalledState(long Sequence, string Version, string Language, Dictionary<string, Fingerprint> Files);
public sealed partial class UpdateEngine
{
    /// <summary>
    /// Shared by manifest parsing and installed.json. Reads are case-insensitive, and the state
    /// file is written camel-cased and indented.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() {PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true};
    /// <summary>
    /// Only lowercase hex is accepted, which is why every computed hash is lowercased before
    /// comparison.
    /// </summary>
    private static readonly Regex HashPattern = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    private readonly HttpClient http;
    private readonly string publicKey;
    private readonly Uri baseUri;
    public Release? Current { get; private set; }
    /// <summary>
    /// With redirects disabled, a 3xx reply to Fetch fails in EnsureSuccessStatusCode instead of
    /// being followed.
    /// </summary>
    public UpdateEngine(Uri baseUri, string publicKey) { this.baseUri = baseUri; this.publicKey = publicKey; http = new(new HttpClientHandler{AllowAutoRedirect = false}) {Timeout = TimeSpan.FromMinutes(10)}; http.DefaultRequestHeaders.UserAgent.ParseAdd("AllodsRebirth/1.0.0"); }
    public static string EmbeddedPublicKey() { using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AllodsRebirth.Assets.update-public.pem") ?? throw new InvalidOperationException("Update verification key is missing."); using var reader = new StreamReader(stream); return reader.ReadToEnd(); }
    /// <summary>
    /// Turns a slash-separated manifest path into a full path under root, or throws. It rejects
    /// backslashes, colons, leading slashes and percent signs. It also rejects empty segments such
    /// as in "a//b", dot segments, trailing dots or spaces, and device names like "con.txt". Paths
    /// under Personal, any dot-leading top folder (which covers .rebirth) and any user.cfg are
    /// refused.
    /// </summary>
    public static string SafePath(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.Contains(':') || path.StartsWith('/') || path.Contains('%')) throw new InvalidDataException("Invalid update path.");
        var parts = path.Split('/');
        if (parts.Any(p => p is ""or "."or ".."|| p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase))) throw new InvalidDataException("Unsafe update path.");
        if (parts[0].Equals("Personal", StringComparison.OrdinalIgnoreCase) || parts[0].StartsWith('.') || parts.Any(p => p.Equals("user.cfg", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Update tried to change personal data.");
        root = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        // The root gets a trailing separator before the prefix test, so root C:\Game does not
        // accept C:\GameX\file.
        if (!full.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update escaped the game folder.");
        // Checks every ancestor folder for a reparse point, up to and including root itself. For
        // example, a/b.txt under C:\Game checks C:\Game\a, then C:\Game, then stops.
        for (var dir = Path.GetDirectoryName(full); dir != null; dir = Path.GetDirectoryName(dir)) { if (Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update folders cannot contain links."); if (string.Equals(dir, root, StringComparison.OrdinalIgnoreCase)) break; }
        if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update files cannot be links.");
        return full;
    }
    /// <summary>
    /// The envelope holds a base64 payload and signature. The payload bytes are checked with RSA
    /// PKCS#1 v1.5 over SHA-256 and returned only when the signature matches, so callers parse the
    /// signed bytes themselves.
    /// </summary>
    public static byte[] VerifyPayload(byte[] bytes, string key)
    {
        var envelope = JsonSerializer.Deserialize<Envelope>(bytes, Json) ?? throw new InvalidDataException("Empty update manifest.");
        var payload = Convert.FromBase64String(envelope.Payload);
        using var rsa = RSA.Create(); rsa.ImportFromPem(key);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("Update signature is invalid. No files were installed.");
        return payload;
    }
    /// <summary>
    /// Beyond the signature, the release must use schema 1 and accept this launcher's version. It
    /// needs a positive sequence and 1 to 50000 files. Paths are checked against a temp root for
    /// shape only. Path plus language must be unique, language must be null, ar or en, and chunk
    /// sizes must sum to the file size with each chunk between 1 byte and 4 MiB. A 5 MiB file
    /// therefore needs at least two chunks, while an empty file passes with none.
    /// </summary>
    public static Release Verify(byte[] bytes, string key) { var release = JsonSerializer.Deserialize<Release>(VerifyPayload(bytes, key), Json) ?? throw new InvalidDataException("Empty release."); if (release.Schema != 1 || !Version.TryParse(release.MinimumLauncher, out var min) || min > Assembly.GetExecutingAssembly().GetName().Version || release.Sequence <= 0 || release.Files.Count == 0 || release.Files.Count>50000) throw new InvalidDataException("Unsupported update manifest. Download the latest launcher."); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var f in release.Files){SafePath(Path.Combine(Path.GetTempPath(),"rebirth-validation"),f.Path); if(!names.Add(f.Path+"|"+f.Language)||!HashPattern.IsMatch(f.Sha256)||f.Size<0||f.Language is not (null or"ar"or"en")||f.Chunks.Sum(c=>c.Size)!=f.Size||f.Chunks.Any(c=>!HashPattern.IsMatch(c.Sha256)||c.Size<=0||c.Size>4194304))throw new InvalidDataException("Malformed file manifest.");}return release; }
    /// <summary>
    /// The 32 MiB cap is checked against Content-Length and again while streaming, since the header
    /// can be absent. Current is set only after Verify succeeds.
    /// </summary>
    public async Task<Release> Fetch(CancellationToken token) { using var response = await http.GetAsync(new Uri(baseUri, "channels/stable.json"), HttpCompletionOption.ResponseHeadersRead, token); response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > 32*1024*1024)throw new InvalidDataException("Manifest too large."); await using var stream = await response.Content.ReadAsStreamAsync(token); using var output = new MemoryStream(); var buffer = new byte[65536]; int read; while ((read = await stream.ReadAsync(buffer,token)) != 0) { if (output.Length + read > 32 * 1024 * 1024) throw new InvalidDataException("Manifest too large."); output.Write(buffer, 0, read); } return Current = Verify(output.ToArray(), publicKey); }
    public static bool GameRunning(string root)
    {
        // A matching process whose module path cannot be read counts as running, so updates stop
        // rather than risk replacing files in use.
        foreach (var process in Process.GetProcessesByName("AOgame")) using (process) try { if (string.Equals(process.MainModule?.FileName, Path.Combine(root, "bin", "AOgame.exe"), StringComparison.OrdinalIgnoreCase)) return true; } catch { return true; }
        return false;
    }
    private static async Task<string> HashFile(string file, CancellationToken token) { await using var stream = File.OpenRead(file); return Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant(); }
    /// <summary>
    /// Any read or parse failure gives null, which Plan treats as having no record and so hashes
    /// every same-size file.
    /// </summary>
    public static InstalledState? ReadState(string path) { try { return JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(path), Json); } catch { return null; } }
    /// <summary>
    /// Returns the manifest files for the language that are missing, have the wrong size, or hash
    /// differently from the manifest.
    /// </summary>
    public async Task<List<ClientFile>> Plan(string root, string language, bool repair, IProgress<ProgressInfo> progress, CancellationToken token)
    {
        var release = Current ?? throw new InvalidOperationException("Check for updates first.");
        var stateRoot = Path.Combine(root, ".rebirth");
        var state = ReadState(Path.Combine(stateRoot, "installed.json"));
        // A lower sequence than the installed one is refused; an equal one is allowed so repairs
        // can rerun the same release.
        if (state != null && release.Sequence < state.Sequence) throw new InvalidDataException("An older update was refused.");
        var files = release.Files.Where(f => f.Language == null || f.Language == language).ToList();
        // Verify only keeps path plus language unique, so a shared file and a language file with
        // the same path are caught here.
        if (files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count) throw new InvalidDataException("Duplicate update destinations.");
        var pending = new List<ClientFile>();
        for (var i = 0; i < files.Count; i++)
        {
            token.ThrowIfCancellationRequested(); var file = files[i]; var path = SafePath(root, file.Path); var info = new FileInfo(path); progress.Report(new("checking", file.Path, i + 1, files.Count));
            // A missing or wrong-size file is queued without hashing. Otherwise it is hashed only
            // on repair, without state, or when the stored fingerprint no longer matches.
            if (!info.Exists || info.Length != file.Size) pending.Add(file);
            else if (repair || state == null || !state.Files.TryGetValue(file.Path, out var fingerprint) || fingerprint.Sha256 != file.Sha256 || fingerprint.Size != info.Length || fingerprint.Modified != info.LastWriteTimeUtc.Ticks)
                if (await HashFile(path, token) != file.Sha256) pending.Add(file);
        }
        return pending;
    }
    /// <summary>
    /// Needs Current and the list from Plan. Each file is assembled and hash-checked in staging
    /// before any game file is replaced.
    /// </summary>
    public async Task Install(string root, string language, List<ClientFile> pending, IProgress<ProgressInfo> progress, CancellationToken token)
    {
        if (GameRunning(root)) throw new IOException("Close Allods before updating this client."); var release = Current ?? throw new InvalidOperationException("No release selected."); var stateRoot = Path.Combine(root, ".rebirth"); Directory.CreateDirectory(stateRoot);
        if ((File.GetAttributes(stateRoot) & FileAttributes.ReparsePoint) != 0) throw new IOException("Update cache cannot be a link.");
        var total = pending.Sum(f => f.Size); long done = 0; var staging = Path.Combine(stateRoot, "staging", release.Sequence.ToString());
        // Space for staging and backups is required. For example, 1 GiB of pending data needs 2
        // GiB plus 256 MiB free.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!); if (drive.AvailableFreeSpace < total * 2 + 256L * 1024 * 1024) throw new IOException("Not enough free space for this update and its backup.");
        foreach (var file in pending)
        {
            token.ThrowIfCancellationRequested(); var staged = SafePath(staging, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(staged)!); var existing=SafePath(root,file.Path);
            await using (var output = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            await using (var local = File.Exists(existing) ? File.OpenRead(existing) : null)
            {
                // Chunks are matched at the same offset in the old file. A too-short tail is
                // skipped by moving the position, so later chunks keep their offsets. With chunks
                // of 4, 4 and 1 MiB and a 6 MiB local file, only the first can be reused; the
                // other two come from GetChunk. Reused bytes still count toward progress.
                foreach (var chunk in file.Chunks) { token.ThrowIfCancellationRequested(); byte[]? localBytes = null; if (local != null && local.Position + chunk.Size <= local.Length) { localBytes = new byte[(int)chunk.Size]; await local.ReadExactlyAsync(localBytes, token); if (Convert.ToHexString(SHA256.HashData(localBytes)).ToLowerInvariant() != chunk.Sha256) localBytes=null; } else if (local != null) local.Position = Math.Min(local.Length, local.Position + chunk.Size); if (localBytes != null) await output.WriteAsync(localBytes, token); else { await using var input = File.OpenRead(await GetChunk(root, chunk, token)); await input.CopyToAsync(output, token); } done += chunk.Size; progress.Report(new("downloading", file.Path, done, total)); }
            }
            if (await HashFile(staged, token) != file.Sha256) throw new InvalidDataException("Assembled file failed verification.");
        }
        token.ThrowIfCancellationRequested();
        // Checked again because downloading can take long enough for the game to be started.
        if (GameRunning(root)) throw new IOException("Close Allods before applying the update.");
        var applied = new List<(string Target, string Backup, bool Existed)>();
        // File.Replace moves the old file into backups/<sequence> and the staged file into place,
        // while new files are simply moved. On any failure, applied steps are undone newest first,
        // restoring backups or deleting added files, and the error is rethrown.
        try { foreach (var file in pending) { var target = SafePath(root, file.Path); var staged = SafePath(staging, file.Path); var backup = SafePath(Path.Combine(stateRoot, "backups", release.Sequence.ToString()), file.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)!); Directory.CreateDirectory(Path.GetDirectoryName(backup)!); var existed = File.Exists(target); if (existed) File.Replace(staged, target, backup, true); else File.Move(staged, target); applied.Add((target, backup, existed)); } }
        catch { foreach (var item in applied.AsEnumerable().Reverse()) { if (item.Existed) File.Move(item.Backup, item.Target, true); else File.Delete(item.Target); } throw; }
        var installed = new Dictionary<string, Fingerprint>(StringComparer.OrdinalIgnoreCase);
        // Fingerprints cover every file for the language, not just replaced ones. The current
        // length and write time are stored with the manifest hash so the next Plan can skip
        // hashing.
        foreach (var file in release.Files.Where(f => f.Language == null || f.Language == language)) { var info = new FileInfo(SafePath(root, file.Path)); installed[file.Path] = new(info.Length, info.LastWriteTimeUtc.Ticks, file.Sha256); }
        var state = new InstalledState(release.Sequence, release.Version, language, installed);
        // Writing to a .pending file and moving it over installed.json avoids leaving a
        // half-written record in place.
        var statePath = Path.Combine(stateRoot, "installed.json"); await File.WriteAllTextAsync(statePath + ".pending", JsonSerializer.Serialize(state, Json)); File.Move(statePath + ".pending", statePath,true);
        // Cached chunk files are named by hash, so each chunk used by this install is removed
        // once.
        foreach (var id in pending.SelectMany(f => f.Chunks).Select(c => c.Sha256).Distinct()) { var cached = Path.Combine(stateRoot, "chunks", id); if (File.Exists(cached)) File.Delete(cached); }
        progress.Report(new("ready", release.Version, total, total));
    }
}
