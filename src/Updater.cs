/*
 * Brings an install directory in line with a remote manifest of SHA-256 hashes, sizes and flags,
 * then reports the outcome in a Result. Run fetches and parses the manifest and checks each local
 * file against it. A path-keyed cache of size and write time lets unchanged files skip re-hashing.
 * Missing or changed files are downloaded one by one with resume and hash checks. When the
 * launcher itself changes, it is staged beside the running exe; the caller must then call
 * RestartIntoNewLauncher, and CleanOldLauncher on the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

// Launcher updater (minimal).
//   GET <base>/manifest.txt   lines: "<sha256> <size> <flags> <relpath with />"
//   GET <base>/files/<relpath with %20 etc.>
// flags: chars "k" = keep if exists (user data), other chars ignored (reserved)
public static class Updater
{
    /// <summary>
    /// Compared case-insensitively with each manifest path to spot the entry that replaces the
    /// running executable.
    /// </summary>
    public const string LauncherName = "DBO Launcher.exe";
    private const string CacheName = ".dbo_update_cache";

    public class Result
    {
        /// <summary>
        /// Set only after every pending file has been downloaded and the cache saved; any exception
        /// leaves it false with Error holding the message.
        /// </summary>
        public bool Ok;
        public bool RestartNeeded;
        public bool CanPlayAnyway;   // local\DBO_graficos.exe is present
        public string Error;
        public int Downloaded;
    }

    private class Entry
    {
        /// <summary>
        /// Url keeps the manifest's forward slashes for the request, while Path uses backslashes
        /// for local paths and cache keys.
        /// </summary>
        public string Sha, Path, Url;
        public long Size;
        public bool KeepIfExists;
    }

    public delegate void Progress(string status, long done, long total);

    public static Result Run(string baseUrl, string dir, Progress progress)
    {
        var result = new Result();
        // Computed before the try, so the caller learns whether the existing install can run even
        // when updating fails.
        result.CanPlayAnyway = File.Exists(Path.Combine(dir, "local\\DBO_graficos.exe"));
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Without the trailing slash, the concatenations below would produce base +
            // "manifest.txt" with no separator.
            if (!baseUrl.EndsWith("/")) baseUrl += "/";

            progress("Buscando actualizaciones...", 0, 0);
            List<Entry> manifest = Parse(DownloadText(baseUrl + "manifest.txt"));
            Dictionary<string, string> cache = LoadCache(dir);

            var pending = new List<Entry>();
            long totalBytes = 0;
            for (int i = 0; i < manifest.Count; i++)
            {
                Entry e = manifest[i];
                string path = SafePath(dir, e.Path);
                // Reports at entries 0, 200, 400 and so on, to keep the callback cheap on large
                // manifests.
                if (i % 200 == 0) progress("Verificando archivos...", i, manifest.Count);
                if (File.Exists(path))
                {
                    if (e.KeepIfExists) continue;        // user data: only missing files get restored
                    FileInfo fi = new FileInfo(path);
                    // The size check is cheap and comes first; LocalSha hashes the file only when
                    // the cache entry is stale or missing.
                    if (fi.Length == e.Size && LocalSha(cache, e.Path, fi) == e.Sha) continue;
                }
                pending.Add(e);
                totalBytes += e.Size;
            }

            // Holds the bytes of finished files. `before` is copied per iteration so the lambda
            // adds this file's offset: with files of 100 and 50 bytes, the second reports 100 +
            // got.
            long baseDone = 0;
            foreach (Entry e in pending)
            {
                bool selfPatch = e.Path.Equals(LauncherName, StringComparison.OrdinalIgnoreCase);
                string target = SafePath(dir, e.Path);
                string stage = selfPatch ? target + ".new" : target;   // running exe can't be overwritten
                long before = baseDone;
                Download(baseUrl + "files/" + Uri.EscapeUriString(e.Url), stage, e,
                    got => progress("Descargando " + e.Path, before + got, totalBytes));
                baseDone += e.Size;
                if (selfPatch)
                {
                    // The staged .new file is left out of the cache, since the target path still
                    // holds the old launcher.
                    result.RestartNeeded = true;
                }
                else
                {
                    // Records the new file's size and write time, so the next run trusts the hash
                    // without reading the file.
                    cache[e.Path] = CacheLine(new FileInfo(target), e.Sha);
                }
                result.Downloaded++;
            }

            // Reached only when no exception occurred; on failure, cache entries added this run
            // are lost and those files get hashed again next time.
            SaveCache(dir, cache);
            progress(pending.Count == 0 ? "Todo al dia" : "Actualizado (" + pending.Count + " archivos)",
                     totalBytes, totalBytes);
            result.Ok = true;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    private static string DownloadText(string url)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 8000;
        req.ReadWriteTimeout = 15000;
        using (WebResponse resp = req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return sr.ReadToEnd();
    }

    // After downloading "DBO Launcher.exe.new": swap it in and restart. Returns an error string on failure.
    public static string RestartIntoNewLauncher()
    {
        // Order matters: remove any stale .old, rename the running exe out of the way, move .new
        // into its place, then start it.
        string exe = Process.GetCurrentProcess().MainModule.FileName;
        string old = exe + ".old";
        try
        {
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            File.Move(exe + ".new", exe);
            Process.Start(exe);
        }
        catch (Exception ex)
        {
            // If the swap failed after the rename, the old exe is put back so the launcher path is
            // not left empty.
            try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); } catch { }
            return ex.Message;
        }
        // Reached only after the new process started, so the return below is never used on
        // success.
        Environment.Exit(0);
        return null;
    }

    // Removes the previous launcher left behind by a self-patch.
    public static void CleanOldLauncher()
    {
        try
        {
            File.Delete(Process.GetCurrentProcess().MainModule.FileName + ".old");
        }
        catch { }
    }

    private static List<Entry> Parse(string text)
    {
        var list = new List<Entry>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.Length == 0 || line[0] == '#') continue;
            // A limit of 4 parts keeps spaces inside the relative path, e.g. "<hash> 1024 k dir/my
            // file.dat" gives Url "dir/my file.dat".
            string[] p = line.Split(new[] { ' ' }, 4);
            // Rejects lines with fewer than four fields or a hash that is not 64 characters;
            // long.Parse below throws on a bad size, and Run catches both.
            if (p.Length != 4 || p[0].Length != 64) throw new InvalidDataException("manifest invalido: " + line);
            list.Add(new Entry
            {
                Sha = p[0].ToLowerInvariant(),
                Size = long.Parse(p[1]),
                KeepIfExists = p[2].Contains("k"),
                Url = p[3],
                Path = p[3].Replace('/', '\\')
            });
        }
        return list;
    }

    private static string SafePath(string dir, string rel)
    {
        // The trailing separator stops a sibling such as "C:\game2" from passing the prefix check
        // against "C:\game".
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel));
        // Rejects absolute paths and ".." segments that resolve outside the install directory.
        if (Path.IsPathRooted(rel) || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ruta no permitida en el manifest: " + rel);
        return full;
    }

    // Single-file streaming download with Range resume, hash+size verification, atomic rename.
    private static void Download(string url, string target, Entry e, Action<long> onBytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string part = target + ".part";
        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A .part that is already full size or larger cannot be resumed correctly, so it is
        // discarded.
        if (existing >= e.Size) { File.Delete(part); existing = 0; }

        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 30000;
        req.ReadWriteTimeout = 60000;
        if (existing > 0) req.AddRange(existing);      // resume

        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        {
            // A server that ignores Range replies with 200 and the whole body; in that case the
            // file is rewritten from zero with Create instead of appended.
            bool resumed = existing > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
            if (!resumed) existing = 0;
            using (Stream input = resp.GetResponseStream())
            using (FileStream output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create,
                                                      FileAccess.Write))
            {
                byte[] buf = new byte[64 * 1024];
                int n;
                // Starts at the resumed length so progress counts bytes already on disk.
                long got = existing;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    output.Write(buf, 0, n);
                    got += n;
                    onBytes(got);
                }
            }
        }

        FileInfo fi = new FileInfo(part);
        // The .part is deleted on mismatch, so a retry downloads from scratch instead of resuming
        // corrupt data.
        if (fi.Length != e.Size || HashFile(part) != e.Sha)
        {
            File.Delete(part);
            throw new IOException("descarga corrupta (sha256 no coincide): " + e.Path + ". Vuelve a intentar.");
        }
        if (File.Exists(target)) File.Delete(target);
        File.Move(part, target);
    }

    private static string HashFile(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
        {
            StringBuilder sb = new StringBuilder(64);
            foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // cache line: "<path>|<size>|<lastWriteUtcTicks>|<sha256>" — avoids re-hashing gigabytes every run.
    private static Dictionary<string, string> LoadCache(string dir)
    {
        // Keys are case-insensitive, matching how Windows treats file paths.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string file = Path.Combine(dir, CacheName);
        if (File.Exists(file))
            foreach (string line in File.ReadAllLines(file))
            {
                int i = line.IndexOf('|');
                // The key runs up to the first '|' and the value is "size|ticks|sha"; lines with
                // no '|', or one at the start, are skipped.
                if (i > 0) map[line.Substring(0, i)] = line.Substring(i + 1);
            }
        return map;
    }

    private static void SaveCache(string dir, Dictionary<string, string> cache)
    {
        var lines = new List<string>();
        foreach (KeyValuePair<string, string> kv in cache) lines.Add(kv.Key + "|" + kv.Value);
        File.WriteAllLines(Path.Combine(dir, CacheName), lines.ToArray());
    }

    private static string CacheLine(FileInfo fi, string sha)
    {
        return fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + sha;
    }

    private static string LocalSha(Dictionary<string, string> cache, string rel, FileInfo fi)
    {
        string line;
        if (cache.TryGetValue(rel, out line))
        {
            string[] p = line.Split('|');
            // Both size and write ticks must match exactly; any edit or touch of the file forces a
            // re-hash.
            if (p.Length == 3 && p[0] == fi.Length.ToString() && p[1] == fi.LastWriteTimeUtc.Ticks.ToString())
                return p[2];
        }
        string sha = HashFile(fi.FullName);
        // Writes the fresh entry back so SaveCache persists it at the end of Run.
        cache[rel] = CacheLine(fi, sha);
        return sha;
    }
}
