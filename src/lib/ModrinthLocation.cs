/*
 * Reads custom_dir from the first settings row of an SQLite file through winsqlite3.dll, giving an
 * empty string if the file is missing, cannot be opened or queried, or has no row.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// Modrinth App's custom profiles folder, read from its SQLite app.db through Windows' winsqlite3.dll.
internal static class ModrinthLocation
{
    [DllImport("winsqlite3.dll")] internal static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
    [DllImport("winsqlite3.dll")] internal static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, IntPtr error);
    [DllImport("winsqlite3.dll")] static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int length, out IntPtr statement, IntPtr tail);
    [DllImport("winsqlite3.dll")] static extern int sqlite3_step(IntPtr statement);
    [DllImport("winsqlite3.dll")] static extern IntPtr sqlite3_column_text16(IntPtr statement, int column);
    [DllImport("winsqlite3.dll")] static extern int sqlite3_finalize(IntPtr statement);
    [DllImport("winsqlite3.dll")] internal static extern int sqlite3_close(IntPtr db);
    /// <summary>
    /// The native calls take NUL-terminated UTF-8, so a terminator is appended before encoding.
    /// </summary>
    internal static byte[] Utf8(string text) { return Encoding.UTF8.GetBytes(text + "\0"); }

    public static string ReadCustomDir(string dbPath)
    {
        if (!File.Exists(dbPath)) return "";
        IntPtr db, statement;
        if (sqlite3_open_v2(Utf8(dbPath), out db, 1, IntPtr.Zero) != 0) { sqlite3_close(db); return ""; }
        try {
            // Length -1 makes SQLite read the SQL up to the NUL that Utf8 appends.
            if (sqlite3_prepare_v2(db, Utf8("SELECT custom_dir FROM settings"), -1, out statement, IntPtr.Zero) != 0) return "";
            // A NULL value gives a null pointer, which PtrToStringUni maps to null and ?? then to
            // an empty string; the statement is finalized before the connection is closed.
            try { return sqlite3_step(statement) == 100 ? Marshal.PtrToStringUni(sqlite3_column_text16(statement, 0)) ?? "" : ""; }
            finally { sqlite3_finalize(statement); }
        } finally { sqlite3_close(db); }
    }
}
