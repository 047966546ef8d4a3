/*
 * These tests run the benchmark program against real one second test videos inside a temporary
 * WorkFolder, which becomes the current directory for each test. The main test starts the
 * program's entry point and then checks the renamed input, the last printed line and the JSON
 * records for each encoder type. The other tests call TranscodeDefaultFFmpeg directly to check
 * scaling, deletion and how a failed encode is recorded. Tests run one at a time because they
 * share the process's current directory and Console.Out.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // the program works in the current directory

namespace ConsoleBenchmark.Tests
{
    public class FFmpegTests
    {
        [Fact]
        public void MainRenamesInputAndRecordsEverySetting()
        {
            using var folder = new WorkFolder();
            WorkFolder.Video("input/my clip.mp4", "1280x720");
            var stdout = Console.Out;
            var printed = new StringWriter();
            // Console output is captured so that the final printed line can be checked.
            Console.SetOut(printed);
            try
            {
                typeof(FFmpeg).Assembly.EntryPoint.Invoke(null, new object[] { Array.Empty<string>() });
            }
            finally
            {
                // Restoring stdout in finally keeps later tests printing normally, even if the
                // entry point throws.
                Console.SetOut(stdout);
            }

            // The space in the input name must have been replaced by an underscore.
            Assert.Equal(new[] { "input/my_clip.mp4" }, Directory.GetFiles("input"));
            Assert.Equal("100", printed.ToString().Trim().Split('\n').Last().Trim());
            foreach (var (type, encoder) in new[] { ("FFmpegDefault", "h264"), ("FFmpegNvidia", "h264_nvenc"), ("FFmpegDefaultGPU", "h264") })
            {
                var records = Directory.GetFiles(Path.Combine("json", type)).Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
                // Two resolutions times three bitrates gives six records, and an empty resolution
                // shows as nothing before the slash. Ordinal order puts those first because '/'
                // sorts before '5'.
                Assert.Equal(new[] { "/1", "/5", "/70", "500/1", "500/5", "500/70" },
                    records.Select(r => $"{r["resolution"]}/{r["bitrate"]}").OrderBy(s => s, StringComparer.Ordinal));
                Assert.All(records, r =>
                {
                    Assert.Equal("input/my_clip.mp4", (string)r["input"]);
                    Assert.Equal(encoder, (string)r["encoder"]);
                    Assert.True((long)r["fileSize"] > 0);
                    Assert.InRange((double)r["vmaf"], 0, 100);
                });
            }
            var upscaled = Directory.GetFiles(".", "*-upscaled.mp4");
            Assert.Equal(9, upscaled.Length);
            // Each upscaled file must match the 1280x720 source size.
            Assert.All(upscaled, f => Assert.Equal("1280x720", WorkFolder.Size(f)));
        }

        /// <summary>
        /// The shorter side becomes 500 and the other side scales with it. For example, 720→500
        /// gives 1280·500/720≈888.9, which the expected value shows as 888.
        /// </summary>
        [Theory]
        [InlineData("1280x720", "888x500")]
        [InlineData("540x960", "500x888")]
        public void TranscodeScalesShorterSideDownToResolution(string size, string expected)
        {
            using var folder = new WorkFolder();
            WorkFolder.Video("input/clip.mp4", size);

            FFmpeg.TranscodeDefaultFFmpeg("ffmpeg", "input/clip.mp4", "h264", "1", "mp4", "500");

            Assert.Equal(expected, WorkFolder.Size(Directory.GetFiles("FFmpegDefault").Single()));
        }

        [Fact]
        public void DeleteAllResultsRemovesVideosAndKeepsRecords()
        {
            using var folder = new WorkFolder();
            WorkFolder.Video("input/clip.mp4", "320x240");
            FFmpeg.TranscodeDefaultFFmpeg("ffmpeg", "input/clip.mp4", "h264", "1", "mp4", "");

            FFmpeg.DeleteAllResults();

            Assert.Empty(Directory.GetFiles("FFmpegDefault"));
            Assert.Single(Directory.GetFiles("json/FFmpegDefault"));
        }

        [Fact]
        public void FailedEncodeIsRecordedWithNoSizeAndVmafMinusOne()
        {
            using var folder = new WorkFolder();
            WorkFolder.Video("input/clip.mp4", "320x240");

            // The unknown encoder makes the encode fail, but a record must still be written.
            FFmpeg.TranscodeDefaultFFmpeg("ffmpeg", "input/clip.mp4", "no_such_encoder", "1", "mp4", "");

            var record = JObject.Parse(File.ReadAllText(Directory.GetFiles("json/FFmpegDefault").Single()));
            Assert.Equal(0, (long)record["fileSize"]);
            Assert.Equal(-1, (double)record["vmaf"]);
        }
    }
}
