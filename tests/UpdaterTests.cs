/*
 * Integration tests that run the updater over HTTP against a busybox httpd bound to loopback. Each
 * case gets its own folder under the server root, holding manifest.txt and files/<rel>, and a
 * sibling "<name>-game" folder that the updater writes into. Helpers build manifest lines from
 * generated bytes, write the manifest, run the updater and record every progress callback so tests
 * can assert on the last or first report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// The stand-in patch server: busybox httpd on a free loopback port, serving one folder per case.
public sealed class PatchServer : IDisposable
{
    /// <summary>
    /// The folder name carries a fresh GUID, so parallel or repeated runs never share a root.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
    public readonly int Port = FreePort();
    private readonly Process httpd;

    public PatchServer()
    {
        Directory.CreateDirectory(Root);
        httpd = Process.Start(new ProcessStartInfo("busybox", "httpd -f -p 127.0.0.1:" + Port + " -h " + Root)
            { UseShellExecute = false });
        // Polls the port up to 50 times at 100 ms intervals, about five seconds in all, and
        // returns as soon as a TCP connect succeeds.
        for (int i = 0; i < 50; i++)
            try { new TcpClient("127.0.0.1", Port).Close(); return; }
            catch (SocketException) { Thread.Sleep(100); }
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped so httpd can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        httpd.Kill();
        Directory.Delete(Root, true);
    }
}

public class UpdaterTests : IClassFixture<PatchServer>
{
    private readonly PatchServer server;
    private readonly List<(string Status, long Done, long Total)> reports = new List<(string, long, long)>();

    public UpdaterTests(PatchServer server) { this.server = server; }

    /// <summary>
    /// A fixed seed gives identical bytes on every call, so Bytes(8, 5) can be regenerated later to
    /// compare against a downloaded file.
    /// </summary>
    private static byte[] Bytes(int size, int seed)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }

    // Serves data as files/<rel> of the case and returns its manifest line.
    private string Line(string name, string rel, byte[] data, string flags = "-", string sha = null)
    {
        string file = Path.Combine(server.Root, name, "files", rel);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, data);
        using (SHA256 hash = SHA256.Create())
            sha = sha ?? string.Concat(hash.ComputeHash(data).Select(b => b.ToString("x2")));
        // The line has the form "<64 lowercase hex SHA-256> <length> <flags> <rel>", for example
        // "… 10 - sub dir/a b.txt" for the 10-byte file, so rel may contain spaces.
        return sha + " " + data.Length + " " + flags + " " + rel;
    }

    // Writes the case's manifest.txt, then runs the updater on the case's own game folder.
    private Updater.Result Run(string name, params string[] manifest)
    {
        string dir = Directory.CreateDirectory(Path.Combine(server.Root, name)).FullName;
        // With no lines given, the earlier manifest stays in place, which lets a case be run again
        // unchanged.
        if (manifest.Length > 0) File.WriteAllText(Path.Combine(dir, "manifest.txt"), string.Join("\n", manifest) + "\n");
        // Reports are cleared so that reports.Last() reflects only this run.
        reports.Clear();
        return Updater.Run("http://127.0.0.1:" + server.Port + "/" + name, Game(name),
            (status, done, total) => reports.Add((status, done, total)));
    }

    private string Game(string name)
    {
        string game = Path.Combine(server.Root, name + "-game");
        Directory.CreateDirectory(game);
        return game;
    }

    [Fact]
    public void UpdateBringsFilesAndSkipsUnchangedOnes()
    {
        byte[] small = Bytes(10, 1), big = Bytes(200000, 2);
        Updater.Result result = Run("update", Line("update", "sub dir/a b.txt", small), Line("update", "x/y/z.bin", big));
        Assert.True(result.Ok, result.Error);
        Assert.Equal(2, result.Downloaded);
        Assert.Equal(small, File.ReadAllBytes(Path.Combine(Game("update"), "sub dir", "a b.txt")));
        string local = Path.Combine(Game("update"), "x", "y", "z.bin");
        Assert.Equal(big, File.ReadAllBytes(local));
        // 200010 = 10 + 200000, the combined size of both files; the final report must show
        // everything done.
        Assert.Equal((200010L, 200010L), (reports.Last().Done, reports.Last().Total));

        result = Run("update");
        Assert.Equal(0, result.Downloaded);
        Assert.Equal("Todo al dia", reports.Last().Status);

        // Same length, different bytes: exactly one redownload proves the change is detected by
        // content and not by size.
        File.WriteAllBytes(local, Bytes(200000, 3));
        Assert.Equal(1, Run("update").Downloaded);
        Assert.Equal(big, File.ReadAllBytes(local));
    }

    [Fact]
    public void KeepFlagLeavesExistingUserDataAndRestoresMissing()
    {
        File.WriteAllText(Path.Combine(Game("keep"), "user.cfg"), "mine");
        // Both entries carry the "k" flag: the existing user.cfg must keep "mine", while the
        // absent gone.cfg must be fetched.
        Updater.Result result = Run("keep", Line("keep", "user.cfg", Bytes(8, 4), "k"), Line("keep", "gone.cfg", Bytes(8, 5), "k"));
        Assert.True(result.Ok, result.Error);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Game("keep"), "user.cfg")));
        Assert.Equal(Bytes(8, 5), File.ReadAllBytes(Path.Combine(Game("keep"), "gone.cfg")));
    }

    [Fact]
    public void InterruptedDownloadIsResumedWithRange()
    {
        byte[] data = Bytes(300000, 6);
        // Leaves the first 100000 bytes as a .part file; the first "Descargando" report already
        // past that mark shows the download resumed rather than restarting.
        File.WriteAllBytes(Path.Combine(Game("resume"), "data.bin.part"), data.Take(100000).ToArray());
        Updater.Result result = Run("resume", Line("resume", "data.bin", data));
        Assert.True(result.Ok, result.Error);
        Assert.True(reports.First(r => r.Status.StartsWith("Descargando")).Done > 100000);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Game("resume"), "data.bin")));
    }

    [Fact]
    public void LauncherIsStagedAsNewForTheRestart()
    {
        string launcher = Path.Combine(Game("self"), Updater.LauncherName);
        File.WriteAllText(launcher, "running");
        Updater.Result result = Run("self", Line("self", Updater.LauncherName, Bytes(5000, 7)));
        Assert.True(result.Ok && result.RestartNeeded, result.Error);
        // The running launcher stays untouched and the downloaded copy sits beside it as
        // <launcher>.new, with RestartNeeded set.
        Assert.Equal(Bytes(5000, 7), File.ReadAllBytes(launcher + ".new"));
        Assert.Equal("running", File.ReadAllText(launcher));
    }

    [Fact]
    public void RefusedInputFailsWithUpdatersError()
    {
        // The first field is not a 64-hex digest, so the manifest is rejected; "../escape.txt"
        // climbs out of the game folder and is refused.
        Assert.Contains("manifest invalido", Run("bad", "abc 1 - x.txt").Error);
        Assert.Contains("ruta no permitida", Run("escape", Line("escape", "../escape.txt", Bytes(4, 8))).Error);

        Updater.Result result = Run("corrupt", Line("corrupt", "c.bin", Bytes(4, 9), sha: new string('0', 64)));
        Assert.Contains("descarga corrupta", result.Error);
        Assert.False(result.Ok);
        // A digest mismatch must leave no file at all in the game folder, not even a partial one.
        Assert.Empty(Directory.GetFiles(Game("corrupt")));

        // A second FreePort has nothing listening on it, so every request fails.
        string url = "http://127.0.0.1:" + PatchServer.FreePort() + "/";
        result = Updater.Run(url, Game("offline"), (s, d, t) => { });
        Assert.False(result.Ok || result.CanPlayAnyway);
        Assert.NotNull(result.Error);
        Directory.CreateDirectory(Path.Combine(Game("offline"), "local"));
        File.WriteAllText(Path.Combine(Game("offline"), "local", "DBO_graficos.exe"), "");
        // The same offline failure yields CanPlayAnyway once local/DBO_graficos.exe exists.
        Assert.True(Updater.Run(url, Game("offline"), (s, d, t) => { }).CanPlayAnyway);
    }
}
