// Stand-in for the Windows shell's explorer.exe: prints what it was asked to open or select and
// whether that exists.
using System;
using System.IO;

static class Explorer {
    static int Main(string[] args) {
        string arg = string.Join(" ", args);
        bool select = arg.StartsWith("/select,", StringComparison.OrdinalIgnoreCase);
        string path = select ? arg.Substring(8) : arg;
        bool exists = File.Exists(path) || Directory.Exists(path);
        Console.WriteLine("explorer.exe: " + (select ? "select " : "open ") + path + (exists ? " (exists)" : " (missing)"));
        return exists ? 0 : 1;
    }
}
