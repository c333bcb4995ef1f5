/*
 * Fetches files over HTTPS into a target path, skipping work when the existing file or a supplied
 * local copy already has the expected hash. A shared semaphore caps concurrent fetches at six per
 * instance, and each download is streamed to a ".part" file, hashed, then moved into place.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

// Small downloader: six parallel slots, hash check, retry and file replacement.
internal sealed class Downloader
{
    readonly HttpClient http = new HttpClient {
        Timeout = TimeSpan.FromMinutes(3) };
    readonly SemaphoreSlim slots = new SemaphoreSlim(6);
    public async Task Fetch(string url, string path, string hash,
        string algorithm="SHA1", string local=null)
    {
        // Checked before taking a slot, so a refused URL never waits.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new Exception("Source non sécurisée refusée.");
        await slots.WaitAsync();
        try {
            // Hashes are compared as exact strings, so callers must pass lowercase hex as
            // Data.Hash produces.
            if (File.Exists(path) && Data.Hash(path, algorithm) == hash) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (local != null && File.Exists(local) &&
                Data.Hash(local, algorithm) == hash) {
                File.Copy(local, path, true); return;
            }
            // Three attempts in total: failures wait 500 ms, then 1000 ms, and the third failure
            // rethrows its own exception.
            for (int attempt = 0; attempt < 3; attempt++) {
                string temp = path + ".part";
                try {
                    using (var response = await http.GetAsync(url,
                        HttpCompletionOption.ResponseHeadersRead)) {
                        if (!response.IsSuccessStatusCode)
                            throw new Exception("Téléchargement indisponible (HTTP "
                                + (int)response.StatusCode + ").");
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = File.Create(temp))
                            await input.CopyToAsync(output);
                    }
                    if (Data.Hash(temp, algorithm) != hash)
                        throw new Exception("Le téléchargement ne correspond pas au fichier attendu.");
                    // The old file is removed first because File.Move will not overwrite an
                    // existing target.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(temp, path);
                    return;
                } catch {
                    if (attempt == 2) throw;
                }
                await Task.Delay(500 * (attempt + 1));
            }
        } finally { slots.Release(); }
    }
}
