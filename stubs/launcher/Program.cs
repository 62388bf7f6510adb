// Stand-in for the launcher that Form1 starts at the end: it only leaves a trace that it was started,
// a line on standard output and the same line in launcher_started.txt beside itself.
using System;
using System.IO;

namespace stand_in_launcher
{
    internal static class Program
    {
        static void Main()
        {
            string trace = $"stand-in launcher started: {AppDomain.CurrentDomain.BaseDirectory}";
            Console.WriteLine(trace);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_started.txt"), trace + Environment.NewLine);
        }
    }
}
