// Stand-in for ffmpeg.exe, ffprobe.exe and deno.exe: built under each of those names, it runs the
// program of its own name found on PATH (Debian's ffmpeg package, the npm package deno) with the
// same arguments. That program takes this process over, so output and exit code pass through.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

static class Relay {
    [DllImport("libc", SetLastError = true)] static extern int execvp(string file, string[] argv);
    static int Main(string[] args) {
        string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        string[] argv = new string[args.Length + 2]; argv[0] = name; args.CopyTo(argv, 1);
        execvp(name, argv);
        Console.Error.WriteLine(name + ": not found on PATH (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
