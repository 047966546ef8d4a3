/*
 * Benchmarks video encodes by running ffmpeg and ffprobe and scoring each encode against its
 * source with VMAF. Each public Transcode method builds an argument string, adding a scale filter
 * when a size limit is given, and passes it to RunFFmpegCommandWithOutput. That method times the
 * encode, upscales back to source size if needed, scores the result and appends a JSON record.
 * Every external program runs through RunCmd. FFmpegVmafPath must be set first, since probing,
 * upscaling and scoring all use it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ConsoleBenchmark
{
    static class FFmpeg
    {
        /// <summary>
        /// Paths of encoded outputs, shared across all calls and kept until DeleteAllResults clears
        /// them.
        /// </summary>
        private static List<string> results = new List<string>();

        /// <summary>
        /// Folder of the ffmpeg and ffprobe used for probing, upscaling and scoring, apart from the
        /// folder whose encode is timed.
        /// </summary>
        public static string FFmpegVmafPath { get; set; }

        public static bool IsLinux()
            => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        /// <summary>
        /// Runs application and cmd commands.
        /// </summary>
        /// <param name="FileName">Path to exe or batch.</param>
        /// <param name="Arguments">Arguments to be applied.</param>
        /// <returns>Output from program or timeout.</returns>
        private static string RunCmd(string FileName, string Arguments)
        {
            const Int32 TimeoutMilliseconds = 7200000; //it's 2 hours just to be safe
            const String Timeout = "Timeout";

            using Process Pc = new Process
            {
                StartInfo =
                {
                    FileName = IsLinux() ? FileName.Replace(".exe", "") : FileName,
                    Arguments = Arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            // Both streams feed one buffer because ffmpeg prints its log, including the VMAF
            // score, to stderr. On Linux StartInfo drops ".exe", so callers can always pass
            // Windows-style names.
            StringBuilder Output = new StringBuilder();
            using (AutoResetEvent OutputWaitHandle = new AutoResetEvent(false))
            using (AutoResetEvent ErrorWaitHandle = new AutoResetEvent(false))
            {
                Pc.OutputDataReceived += (Sender, E) => //out
                {
                    // A null Data marks the end of the stream; setting the handle tells the final
                    // wait that no more lines will arrive.
                    if (E.Data == null)
                    {
                        OutputWaitHandle.Set();
                    }
                    else
                    {
                        Output.AppendLine(E.Data);
                    }
                };
                Pc.ErrorDataReceived += (Sender, E) => //err
                {
                    if (E.Data == null)
                    {
                        ErrorWaitHandle.Set();
                    }
                    else
                    {
                        Output.AppendLine(E.Data);
                    }
                };

                Pc.Start();
                Pc.BeginOutputReadLine();
                Pc.BeginErrorReadLine();

                // WaitForExit with a timeout can return before the handlers receive the last
                // lines, so both end-of-stream signals are awaited too. Each wait may last the
                // full timeout, and if any one misses, the caller gets the literal "Timeout"
                // instead of output.
                return Pc.WaitForExit(TimeoutMilliseconds) && OutputWaitHandle.WaitOne(TimeoutMilliseconds) && ErrorWaitHandle.WaitOne(TimeoutMilliseconds) ?
                           Output.ToString() :
                           Timeout;
            }
        }

        /// <summary>
        /// Runs a commmand and times it.
        /// </summary>
        /// <param name="FileName">Path to program.</param>
        /// <param name="Arguments">Arguments to be applied.</param>
        /// <returns>Timespan- the length of execution.</returns>
        private static TimeSpan RunCmdTimed(string FileName, string Arguments)
        {
            Stopwatch Stopwatch = new Stopwatch();
            Stopwatch.Start();
            RunCmd(FileName, Arguments);
            Stopwatch.Stop();
            return Stopwatch.Elapsed;
        }

        /// <summary>
        /// Deletes all result videos.
        /// </summary>
        public static void DeleteAllResults()
        {
            // Files already gone are skipped, so repeated calls do not throw.
            results.ForEach(c => { if (File.Exists(c)) File.Delete(c); });
            results = new List<string>();
        }

        private static void SaveArgumentsInJsonFile(string path, object arguments)
        {
            var jsonString = JsonConvert.SerializeObject(arguments);
            File.AppendAllText(path, jsonString);
        }

        /// <summary>
        /// One random number from 0 to 999998 names the output, any upscaled copy and the JSON
        /// record alike, tying them together. Only the encode is timed; probing, upscaling and VMAF
        /// run afterwards.
        /// </summary>
        private static TimeSpan RunFFmpegCommandWithOutput(string arguments, string type,
             string ffmpegPath, string input, string encoder, string bitrate, string outputFormat,
              string resolution)
        {
            Directory.CreateDirectory(type);
            Random rnd = new Random();
            var num = rnd.Next(0, 999999);
            string output = Path.Combine(type, $"{num}.{outputFormat}");
            var elapsed = RunCmdTimed($@"{Path.Combine(ffmpegPath, "ffmpeg.exe")}", arguments + " " + output);
            results.Add(output);
            string result = output;

            // A downscaled encode is scaled back with Lanczos to the probed source size, e.g.
            // "1920x1080", and VMAF scores that copy; the copy is written to the working
            // directory, not the type folder.
            if(!string.IsNullOrEmpty(resolution))
            {
                string upscale = $"{num}-upscaled.{outputFormat}";
                string res = GetResolution(input);
                RunCmd($@"{Path.Combine(FFmpegVmafPath, "ffmpeg.exe")}", $"-i {output} -vf scale={res}:flags=lanczos {upscale}");
                result = upscale;
            }

            var vmafResult = CompareVmaf(FFmpegVmafPath, input, result);

            var jsonOutput = "json";
            Directory.CreateDirectory(Path.Combine(jsonOutput, type));

            // Size is taken from the encoded file, not the upscaled copy, so it reflects the
            // chosen bitrate.
            var size = File.Exists(output) ? new FileInfo(output).Length : 0; //a failed encode may leave no file

            SaveArgumentsInJsonFile(Path.Combine(jsonOutput, type, $"{num}.json"), new
            {
                ffmpegPath = ffmpegPath,
                input = input,
                encoder = encoder,
                bitrate = bitrate,
                outputFormat = outputFormat,
                time = elapsed,
                type = type,
                vmaf = vmafResult,
                fileSize = size,
                resolution = resolution
            });

            return elapsed;
        }

        private static string GetResolution(string video)
        {
            // Prints the first video stream's size as "widthxheight"; Trim drops the trailing
            // newline that RunCmd adds.
            return RunCmd($@"{Path.Combine(FFmpegVmafPath, "ffprobe.exe")}", "-v error -select_streams v:0 -show_entries stream=width,height -of csv=s=x:p=0 " + video).Trim();
        }

        /// <summary>
        /// Caps the shorter side of the input at resolution pixels while keeping the aspect ratio
        /// and even dimensions; an empty resolution means no filter at all.
        /// </summary>
        private static string GetScaleArgument(string resolution, string input)
        {
            if (string.IsNullOrEmpty(resolution)) //no resizing was selected
                return "";

            // A non-integer resolution, or probe output such as "Timeout", makes these parses
            // throw.
            int res = int.Parse(resolution);

            var inputResolution = GetResolution(input);

            var widthAndHeight = inputResolution.Split("x");

            int width = int.Parse(widthAndHeight[0]);
            int height = int.Parse(widthAndHeight[1]);

            // Landscape input: the height drops by 2 until it is at most res, so 1080 with res 500
            // ends at 500 while 1081 ends at 499. The width is then derived from the aspect ratio
            // and rounded down to an even number.
            if (width > height) //it is horizontal
            {
                while (height > res)
                {
                    height = height - 2;
                }

                return $@"-vf ""scale=trunc(oh*a/2)*2:{height}""";
            }
            else
            {
                // Portrait or square input: the width steps down instead, and the height is
                // derived from it.
                while (width > res)
                {
                    width = width - 2;
                }

                return $@"-vf ""scale={width}:trunc(ow/a/2)*2""";
            }
        }

        public static TimeSpan TranscodeDefaultFFmpeg(string ffmpegPath, string input, string encoder, string bitrate, string outputFormat, string resolution)
        {
            string type = "FFmpegDefault";

            string scaleArg = GetScaleArgument(resolution, input);

            // Software decode with audio copied; bitrate is in Mbps, so "5" becomes -b:v 5M.
            return RunFFmpegCommandWithOutput($"-extra_hw_frames 64 -vsync 0 -i {input} {scaleArg} -c:a copy -c:v {encoder} -b:v {bitrate}M", type, ffmpegPath, input, encoder, bitrate, outputFormat, resolution);
        }

        /// <summary>
        /// Encodes video using the provided encoder and bitrate in Mbps using Nvidia hardwear acceleration.
        /// </summary>
        /// <param name="ffmpegPath">Folder containing ffmpeg.</param>
        /// <param name="input">Video input file.</param>
        public static TimeSpan TranscodeGPUAccelerated(string ffmpegPath, string input, string encoder, string bitrate, string outputFormat, string resolution)
        {
            string type = "FFmpegNvidia";

            string scaleArg = GetScaleArgument(resolution, input);

            // Decoded frames stay in CUDA memory for the encoder; audio is left to ffmpeg's
            // defaults.
            return RunFFmpegCommandWithOutput($"-extra_hw_frames 64 -vsync 0 -hwaccel cuda -hwaccel_output_format cuda -i {input} {scaleArg} -c:v {encoder} -b:v {bitrate}M", type, ffmpegPath, input, encoder, bitrate, outputFormat, resolution);
        }

        /// <summary>
        /// Encodes video using the provided encoder and bitrate in Mbps using Nvidia hardwear acceleration in decoding step.
        /// </summary>
        /// <param name="ffmpegPath">Folder containing ffmpeg.</param>
        /// <param name="input">Video input file.</param>
        public static TimeSpan TranscodeGPUDefault(string ffmpegPath, string input, string encoder, string bitrate, string outputFormat, string resolution)
        {
            string type = "FFmpegDefaultGPU";

            string scaleArg = GetScaleArgument(resolution, input);

            // CUDA decodes, but without an output format the frames return to system memory before
            // the given encoder runs.
            return RunFFmpegCommandWithOutput($"-hwaccel cuda -i {input} {scaleArg} -c:a copy -c:v {encoder} -b:v {bitrate}M", type, ffmpegPath, input, encoder, bitrate, outputFormat, resolution);
        }

        /// <summary>
        /// Runs ffmpeg and compares video compression quality deffined by VMAF.
        /// </summary>
        /// <param name="ffmpegPath">Folder containing ffmpeg.</param>
        /// <param name="inVideo">Input video</param>
        /// <param name="outVideo">Output video after compression</param>
        public static double CompareVmaf(string ffmpegPath, string inVideo, string outVideo)
        {
            try
            {
                // The encoded video is the first input and the source the second; -f null -
                // discards the filtered video, so only the logged score matters.
                var result = RunCmd($@"{Path.Combine(ffmpegPath, "ffmpeg.exe")}", $"-i {outVideo} -i {inVideo} -lavfi libvmaf=\"vmaf_v0.6.1.json:log_path=VMAF.txt\" -report -f null -");
                string pattern = "VMAF score: ";
                if (result.IndexOf(pattern) > -1)
                {
                    // Everything after the marker is parsed, so any extra trailing text makes
                    // Parse throw and the catch returns -1.
                    var number = result.Substring(result.IndexOf(pattern) + pattern.Length).Trim();
                    return double.Parse(number, System.Globalization.CultureInfo.InvariantCulture);  //it uses "." for decimal part instead of ","
                }

                // -1 marks a missing score, e.g. after a "Timeout", and is saved as-is in the JSON
                // record.
                return -1;
            }
            catch
            {
                return -1;
            }
        }
    }
}
