/*
 * Runs the update engine against a real loopback server. Each test gets its own temp folder
 * holding a source tree and an empty game folder. Start publishes or takes a release, serves it
 * from that source on a free port, and returns an engine for it. Dispose closes every server
 * started and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace AllodsRebirth;

// UpdateEngine checks, updates and repairs against the stand-in update server on 127.0.0.1
public sealed class UpdateEngineTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("rebirth-").FullName;
    private readonly List<HttpListener> servers = new();
    /// <summary>
    /// Has no handler, so progress reports are dropped.
    /// </summary>
    private readonly Progress<ProgressInfo> progress = new();
    private string Source => Path.Combine(temp, "source");
    private string Game => Path.Combine(temp, "game");

    public UpdateEngineTests()
    {
        // world.pak is 2,500,000 bytes, which splits at 1,048,576 into chunks of 1,048,576,
        // 1,048,576 and 402,848 bytes; the en and ar readmes publish as readme.txt in two
        // languages.
        Write("bin/AOgame.exe", "exe"u8.ToArray()); Write("data/world.pak", RandomNumberGenerator.GetBytes(2500000)); Write("en/readme.txt", "hello"u8.ToArray()); Write("ar/readme.txt", "مرحبا"u8.ToArray());
        Directory.CreateDirectory(Game);
    }
    public void Dispose() { servers.ForEach(s => s.Close()); Directory.Delete(temp, true); }
    private void Write(string path, byte[] bytes) { var file = Path.Combine(Source, path); Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllBytes(file, bytes); }
    private UpdateEngine Start(Release release, string? key = null)
    {
        // Port 0 lets the system pick a free port, which is released so the server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        servers.Add(UpdateServer.Serve(Source, release, port)); return new UpdateEngine(new Uri($"http://127.0.0.1:{port}/"), key ?? UpdateEngine.EmbeddedPublicKey());
    }
    private async Task Update(UpdateEngine engine, bool repair = false) { await engine.Fetch(default); await engine.Install(Game, "en", await engine.Plan(Game, "en", repair, progress, default), progress, default); }
    // flips one byte inside the second chunk, the length kept
    private static void Alter(string file) { using var stream = File.Open(file, FileMode.Open); stream.Position = 1500000; var b = stream.ReadByte(); stream.Position--; stream.WriteByte((byte)~b); }
    private void AssertInstalled(string path, string from) => Assert.Equal(File.ReadAllBytes(Path.Combine(Source, from)), File.ReadAllBytes(Path.Combine(Game, path)));

    [Fact]
    public async Task CheckForUpdatesAcceptsOnlyTheSignedChannel()
    {
        var release = UpdateServer.Publish(Source, "1.2.0", 3, "notes");
        var fetched = await Start(release).Fetch(default);
        Assert.Equal(JsonSerializer.Serialize(release, UpdateEngine.Json), JsonSerializer.Serialize(fetched, UpdateEngine.Json));
        using var other = RSA.Create(2048);
        // The same signed channel checked with an unrelated key must fail in Fetch itself.
        await Assert.ThrowsAsync<CryptographicException>(() => Start(release, other.ExportSubjectPublicKeyInfoPem()).Fetch(default));
    }

    [Fact]
    public async Task UpdateInstallsTheCommonAndChosenLanguageFiles()
    {
        var engine = Start(UpdateServer.Publish(Source, "1.0.0", 1, "first"));
        await engine.Fetch(default);
        var pending = await engine.Plan(Game, "en", false, progress, default);
        // The ar readme is left out, and common files carry a null language, shown as nothing
        // after the bar.
        Assert.Equal(new[] { "bin/AOgame.exe|", "data/world.pak|", "readme.txt|en" }, pending.Select(f => f.Path + "|" + f.Language).Order());
        Assert.True(pending.Single(f => f.Path == "data/world.pak").Chunks.Count > 1);
        await engine.Install(Game, "en", pending, progress, default);
        AssertInstalled("bin/AOgame.exe", "bin/AOgame.exe"); AssertInstalled("data/world.pak", "data/world.pak"); AssertInstalled("readme.txt", "en/readme.txt");
        var state = JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(Path.Combine(Game, ".rebirth", "installed.json")), UpdateEngine.Json)!;
        Assert.Equal((1L, "en"), (state.Sequence, state.Language));
        // The chunk cache is emptied once the install succeeds.
        Assert.Empty(Directory.GetFiles(Path.Combine(Game, ".rebirth", "chunks")));
        // A second plan over an unchanged install finds nothing to do.
        Assert.Empty(await engine.Plan(Game, "en", false, progress, default));
    }

    [Fact]
    public async Task RepairFindsAndRestoresAFileAlteredInPlace()
    {
        var engine = Start(UpdateServer.Publish(Source, "1.0.0", 1, "first"));
        await Update(engine);
        var file = Path.Combine(Game, "data/world.pak"); var modified = File.GetLastWriteTimeUtc(file);
        Alter(file);
        // Size and modification time are restored, so only the content differs; a normal plan must
        // miss it while a repair plan finds exactly that file.
        File.SetLastWriteTimeUtc(file, modified);
        Assert.Empty(await engine.Plan(Game, "en", false, progress, default));
        Assert.Equal("data/world.pak", Assert.Single(await engine.Plan(Game, "en", true, progress, default)).Path);
        await Update(engine, true);
        AssertInstalled("data/world.pak", "data/world.pak");
    }

    [Fact]
    public void MalformedManifestsAndUnsafePathsAreRefused()
    {
        var release = UpdateServer.Publish(Source, "1.0.0", 1, "first"); var file = release.Files.Single(f => f.Path == "data/world.pak");
        // Each bad manifest is properly signed, so the refusal must come from Verify's content
        // checks: a path leaving the folder, a hash that is not lowercase hex, a size off by one.
        foreach (var bad in new[] { file with { Path = "../world.pak" }, file with { Sha256 = "XYZ" }, file with { Size = file.Size + 1 } })
            Assert.Throws<InvalidDataException>(() => UpdateEngine.Verify(UpdateServer.Sign(release with { Files = [bad] }), UpdateEngine.EmbeddedPublicKey()));
        // Expected refusals: a dot segment, paths under Personal and cfg/user.cfg, a backslash,
        // and a reserved device name.
        foreach (var path in new[] { "data/../x", "Personal/save.dat", "cfg/user.cfg", "data\\x", "bin/CON.txt" })
            Assert.Throws<InvalidDataException>(() => UpdateEngine.SafePath(Game, path));
        Assert.Equal(Path.Combine(Game, "data", "world.pak"), UpdateEngine.SafePath(Game, "data/world.pak"));
    }

    [Fact]
    public async Task OlderReleasesAndWrongChunksAreRefused()
    {
        var first = UpdateServer.Publish(Source, "1.0.0", 2, "first");
        await Update(Start(first));
        // Re-serves the installed release as sequence 1 after sequence 2; Fetch accepts it and
        // Plan refuses it.
        var older = Start(first with { Sequence = 1 });
        await older.Fetch(default);
        Assert.Equal("An older update was refused.", (await Assert.ThrowsAsync<InvalidDataException>(() => older.Plan(Game, "en", false, progress, default))).Message);
        Write("data/world.pak", RandomNumberGenerator.GetBytes(2500000)); var second = Start(UpdateServer.Publish(Source, "1.1.0", 3, "second"));
        // Altered after publishing, so the server sends chunk bytes that no longer match the
        // manifest's hashes.
        Alter(Path.Combine(Source, "data/world.pak"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(second));
        // The failed update leaves the first release's world.pak in place.
        Assert.Equal(first.Files.Single(f => f.Path == "data/world.pak").Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Game, "data/world.pak")))).ToLowerInvariant());
    }
}
