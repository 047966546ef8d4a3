/*
 * Drives the benchmark. Main points VMAF scoring at the ffmpeg folder, then runs every input file
 * through the three encoding methods. It does this for each mix of size limit (none or 500 pixels)
 * and bitrate (70, 5 or 1 Mbps).
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ConsoleBenchmark
{
    class Program
    {

        static string OutputFormat = "mp4";
        static string DefaultEncoder = "h264";
        static string HardwareAcceleratorText = "h264_nvenc";
        static string _FFmpegPath = "ffmpeg";
        static string _FFmpegNvidiaPath = "ffmpeg";
        
        static void Main(string[] args)
        {
            Console.WriteLine("Hello World!");

            FFmpeg.FFmpegVmafPath = _FFmpegPath;

            _BenchmarkAll("", "70");
            _BenchmarkAll("", "5");
            _BenchmarkAll("", "1");
            _BenchmarkAll("500", "70");
            _BenchmarkAll("500", "5");
            _BenchmarkAll("500", "1");
        }

        private static void _BenchmarkAll(string ResolutionText, string BitrateText)
        {
            var files = Directory.GetFiles("input"); //get all video files in directory

            //Some programs have problems with white space so we need to remove white spaces
            for (int i = 0; i < files.Length; i++)
            {
                // Arguments are built by plain string concatenation, so a space would split a
                // path; the rename happens on disk, so later calls find no spaces.
                if (files[i].Contains(" "))
                {
                    var newName = files[i].Replace(" ", "_");
                    File.Move(files[i], newName);
                    files[i] = newName;
                }
            }

            float progress = 0;
            // Each file is encoded three times, so 4 files give 100/12 ≈ 8.33 per encode. With no
            // files the loops do nothing and only 0 and 100 are printed.
            float OneStep = 100f / (files.Length * 3); //3 loops
            Console.WriteLine(progress);

            var totalTime = TimeSpan.Zero;
            foreach (var item in files)
            {
                var time = FFmpeg.TranscodeDefaultFFmpeg(_FFmpegPath, item, DefaultEncoder, BitrateText, OutputFormat, ResolutionText);

                progress += OneStep;
                Console.WriteLine(progress);

                totalTime += time;
            }



            totalTime = TimeSpan.Zero;
            foreach (var item in files)
            {
                // Only this method uses the Nvidia ffmpeg folder and the NVENC encoder name.
                var time = FFmpeg.TranscodeGPUAccelerated(_FFmpegNvidiaPath, item, HardwareAcceleratorText, BitrateText, OutputFormat, ResolutionText);

                progress += OneStep;
                Console.WriteLine(progress);

                totalTime += time;
            }

            totalTime = TimeSpan.Zero;
            foreach (var item in files)
            {
                var time = FFmpeg.TranscodeGPUDefault(_FFmpegPath, item, DefaultEncoder, BitrateText, OutputFormat, ResolutionText);

                progress += OneStep;
                Console.WriteLine(progress);

                totalTime += time;
            }

            // Printed outright, so the run always ends at 100 despite float rounding.
            Console.WriteLine(100);
        }
    }
}
