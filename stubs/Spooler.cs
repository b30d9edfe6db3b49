// Stand-in for the Windows print spooler's state, compiled into the System.Management,
// System.Printing and System.Management.Automation stand-ins and read by win32.c as well: the
// folder that SPOOLER_DIR names, created when missing, holds one plain file a table (ports,
// driverstore, drivers, queues, default), one record a line, its fields split by tabs and the
// name first.
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class Spooler
{
    static string PathOf(string table)
    {
        string dir = System.Environment.GetEnvironmentVariable("SPOOLER_DIR");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, table);
    }

    internal static List<string[]> Read(string table)
    {
        string path = PathOf(table);
        if (!File.Exists(path))
        {
            return new List<string[]>();
        }
        return File.ReadAllLines(path).Where(line => line != "").Select(line => line.Split('\t')).ToList();
    }

    internal static string[] Find(string table, string name)
    {
        return Read(table).FirstOrDefault(row => row[0] == name);
    }

    /// <summary>Adds the row, or replaces the one of the same name.</summary>
    internal static void Put(string table, params string[] row)
    {
        List<string[]> rows = Read(table);
        rows.RemoveAll(old => old[0] == row[0]);
        rows.Add(row);
        Write(table, rows);
    }

    internal static bool Remove(string table, string name)
    {
        List<string[]> rows = Read(table);
        bool removed = rows.RemoveAll(row => row[0] == name) > 0;
        Write(table, rows);
        return removed;
    }

    static void Write(string table, List<string[]> rows)
    {
        File.WriteAllLines(PathOf(table), rows.Select(row => string.Join("\t", row)));
    }
}
