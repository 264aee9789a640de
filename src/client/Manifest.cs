/*
 * Records that map the JSON fields of a client release, read and written through System.Text.Json
 * name attributes: a Release lists ClientFiles, each with a whole-file hash and a list of hashed
 * Chunks, and an Envelope pairs a payload string with a signature string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AllodsRebirth;

public sealed record Chunk(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);

/// <summary>
/// Language defaults to null, so an entry whose JSON has no "language" key still reads.
/// </summary>
public sealed record ClientFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("chunks")] List<Chunk> Chunks,
    [property: JsonPropertyName("language")] string? Language = null);

public sealed record Release(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("minimumLauncher")] string MinimumLauncher,
    [property: JsonPropertyName("files")] List<ClientFile> Files);

public sealed record Envelope(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("sig")] string Signature);

/// <summary>
/// Carries no JSON names, unlike the records above.
/// </summary>
public sealed record ProgressInfo(string Stage, string File, long Done, long Total);

// the proof that a local file still carries a release's hash
public sealed record Fingerprint(
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("modified")] long Modified,
    [property: JsonPropertyName("sha256")] string Sha256);
