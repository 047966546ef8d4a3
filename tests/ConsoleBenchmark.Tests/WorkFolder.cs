using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace ConsoleBenchmark.Tests
{
    /// <summary>
    /// A temporary working directory holding input/ and an ffmpeg folder, made current for one test.
    /// </summary>
    sealed class WorkFolder : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes the current directory.
        /// </summary>
        private readonly string previous = Directory.GetCurrentDirectory();
        private readonly string path = Directory.CreateTempSubdirectory("ConsoleBenchmark").FullName;

        public WorkFolder()
        {
            Directory.CreateDirectory(Path.Combine(path, "input"));
            // The ffmpeg folder in the work directory links to the stubs found from the source
            // tree.
            Directory.CreateSymbolicLink(Path.Combine(path, "ffmpeg"), Stubs());
            Directory.SetCurrentDirectory(path);
            // A static setting, reset in every test so no earlier value carries over.
            FFmpeg.FFmpegVmafPath = "ffmpeg";
        }

        /// <summary>
        /// CallerFilePath is this file's compile-time path, so stubs resolve from the source, not
        /// the build output.
        /// </summary>
        private static string Stubs([CallerFilePath] string source = "")
            => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "..", "stubs", "ffmpeg"));

        /// <summary>
        /// Makes a one second test video of the given size.
        /// </summary>
        public static void Video(string file, string size)
            => Run("ffmpeg", $"-v error -f lavfi -i testsrc=size={size}:rate=10 -t 1 -c:v libx264 \"{file}\"");

        /// <summary>
        /// Reads a video's size as WIDTHxHEIGHT with the system's ffprobe.
        /// </summary>
        public static string Size(string video)
            => Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=s=x:p=0 \"{video}\"").Trim();

        private static string Run(string program, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true });
            // Read to the end before waiting, so a full pipe cannot block the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            // Leaves the folder first, since a current directory may not be deletable.
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(path, true);
        }
    }
}
