/*
 * Gives each caller a database on its own temporary file, named timebreak- plus a new GUID without
 * dashes.
 */
using System;
using System.IO;
using Common;

namespace TimeBreak.Tests
{
    /// <summary>A SQLiteCommunication2 on a new temporary file.</summary>
    static class TestDb
    {
        public static string NewPath() => Path.Combine(Path.GetTempPath(), "timebreak-" + Guid.NewGuid().ToString("N") + ".dat");

        public static IDBCommunication2 New() => new SQLiteCommunication2(NewPath());
    }
}
