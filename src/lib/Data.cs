/*
 * Wraps JavaScriptSerializer output, file writes, hashing and path checks used by the other
 * classes. Read and Write round-trip settings as string-keyed dictionaries, while Map, Get, Str
 * and Arr let callers walk parsed JSON without type checks or null tests. Root is mutable, and
 * Game is recomputed from it on each read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// Shared JSON, file and crypto helpers for the native launcher.
internal static class Data
{
    public static readonly string Bundle = AppDomain.CurrentDomain.BaseDirectory;
    public static string Root = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "StargateExpedition");
    /// <summary>
    /// Computed on each access, so reassigning Root also moves this folder.
    /// </summary>
    public static string Game { get { return Path.Combine(Root, "minecraft"); } }
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer {
        MaxJsonLength = 32 * 1024 * 1024
    };

    /// <summary>
    /// Any non-dictionary input, including null, yields a new empty dictionary, so chained lookups
    /// on missing keys end in null rather than throwing.
    /// </summary>
    public static Dictionary<string, object> Map(object o)
    { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    public static object Get(object o, string key)
    { var m = Map(o); return m.ContainsKey(key) ? m[key] : null; }
    /// <summary>
    /// A missing key gives null, which Convert.ToString turns into an empty string.
    /// </summary>
    public static string Str(object o, string key)
    { return Convert.ToString(Get(o, key)); }
    /// <summary>
    /// Parsed arrays may arrive as object[] or ArrayList; anything else becomes an empty array.
    /// </summary>
    public static object[] Arr(object o)
    {
        var a = o as object[]; if (a != null) return a;
        var ar = o as ArrayList; return ar == null ? new object[0] : ar.ToArray();
    }
    public static Dictionary<string, object> Read(string path)
    { return Map(Json.DeserializeObject(File.ReadAllText(path))); }
    public static void Write(string path, object o)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Writing to a side file and then swapping it in means the target is replaced only after
        // the full JSON has been written, and is written as UTF-8 without a byte-order mark.
        string temp = path + ".tmp";
        File.WriteAllText(temp, Json.Serialize(o), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
    public static string Hash(string path, string algorithm)
    {
        // Only the exact string "SHA1" selects SHA-1; any other value uses SHA-256. Output is
        // lowercase hex without dashes, so bytes AB 01 become "ab01".
        using (var stream = File.OpenRead(path))
        using (var hash = algorithm == "SHA1" ? (HashAlgorithm)SHA1.Create()
                                             : SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(stream))
                .Replace("-", "").ToLowerInvariant();
    }
    public static string SafePath(string root, string relative)
    {
        string fullRoot = Path.GetFullPath(root);
        string full = Path.GetFullPath(Path.Combine(root,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "C:\rootx" matching root "C:\root";
        // "a/../../x" resolves outside and throws, as does a path equal to the root itself.
        if (!full.StartsWith(fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Chemin de fichier invalide.");
        return full;
    }
    public static void Open(string url)
    { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
}
