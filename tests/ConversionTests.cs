/*
 * Runs the built program under mono as a separate process with a stubs folder first on PATH. It
 * checks the AVI with ffprobe and ffmpeg, the memory peak with /usr/bin/time, and the dialogs by
 * listing windows with wmctrl and pressing keys with xdotool. Helpers build folders of JPEGs whose
 * top half is a colour and bottom half black, poll conditions against a timeout, and read one
 * pixel from raw RGB output. One test calls AviWriter directly to check its failure path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JPGs_to_AVI_2;
using Xunit;

public class ConversionTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Exe = Path.Combine(Bin, "JPGs_to_AVI_2.exe");
    /// <summary>
    /// Programs here come before any same-named program elsewhere on PATH for every Run.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));

    // Runs a program to its end: exit code, stdout's bytes, stderr's text.
    static (int Code, byte[] Output, string Error) Run(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // The colon separator means a Unix-style PATH.
        info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        using (var process = Process.Start(info))
        {
            // Reading stderr asynchronously while copying stdout keeps either pipe from filling
            // and blocking the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(output);
            // A hang fails the test after 60 seconds instead of blocking it.
            Assert.True(process.WaitForExit(60000));
            return (process.ExitCode, output.ToArray(), error.Result);
        }
    }

    /// <summary>
    /// One line per open window; tests search its titles or count its lines.
    /// </summary>
    static string Windows() => Encoding.UTF8.GetString(Run("wmctrl", "-l").Output);

    static void Until(Func<bool> condition)
    {
        // Polls every 100 ms and fails once 30 seconds pass with the condition still false.
        var end = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(100);
        }
    }

    static DirectoryInfo MakeJpgs(params Color[] colours)
    {
        // A random parent folder lets each test put its AVI beside the jpgs folder without
        // clashing with other runs.
        var source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "jpgs"));
        for (var i = 0; i < colours.Length; ++i)
            using (var image = new Bitmap(42, 30))
            {
                using (var g = Graphics.FromImage(image))
                {
                    g.Clear(colours[i]);
                    // The bottom 15 of 30 rows are black, so a frame stored upside down would show
                    // black at the top.
                    g.FillRectangle(Brushes.Black, 0, 15, 42, 15);
                }
                image.Save(Path.Combine(source.FullName, i + ".jpg"), ImageFormat.Jpeg);
            }
        return source;
    }

    [Fact]
    public void ConvertsEveryNthImageIntoUprightFramesAndOpensTheParentFolder()
    {
        var source = MakeJpgs(Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Magenta);
        var avi = Path.Combine(source.Parent.FullName, "out.avi");

        // Arguments: 3 frames per image, every 2nd image, 10 fps, automated.
        var run = Run("mono", Exe + " " + source.FullName + " " + avi + " 3 2 10 true");

        Assert.Equal(0, run.Code);
        Assert.Contains("explorer: " + source.Parent.FullName, run.Error);
        var probe = Run("ffprobe", "-v error -count_frames -show_entries stream=width,height,r_frame_rate,nb_read_frames -of csv=p=0 " + avi);
        // Taking every second of five images keeps Red, Blue and Magenta, three frames each: 9
        // frames of 42 by 30 at 10/1.
        Assert.Equal("42,30,10/1,9", Encoding.ASCII.GetString(probe.Output).Trim());
        // Decoded as top-down RGB: the top half holds the image's colour, the bottom half black.
        var rgb = Run("ffmpeg", "-v error -i " + avi + " -f rawvideo -pix_fmt rgb24 -").Output;
        // Frame 0 is the first of Red, and frame 3 the first of Blue, the second image kept.
        foreach (var (frame, colour) in new[] { (0, Color.Red), (3, Color.Blue) })
        {
            AssertPixel(rgb, frame, 5, colour);
            AssertPixel(rgb, frame, 25, Color.Black);
        }
    }

    [Fact]
    public void ReleasesEachImageOnceDrawn()
    {
        // The first file sets a small frame; each of the twenty large ones after it would hold
        // 16 MB if it were kept.
        var source = MakeJpgs(Color.Red);
        var large = Path.Combine(source.FullName, "1.jpg");
        using (var image = new Bitmap(2000, 2000))
            image.Save(large, ImageFormat.Jpeg);
        for (var i = 2; i <= 20; ++i)
            File.Copy(large, Path.Combine(source.FullName, i + ".jpg"));

        // With -f %M, /usr/bin/time prints the peak resident size in KB on stderr after the
        // program's own output, so its last line is read.
        var run = Run("/usr/bin/time", "-f %M mono " + Exe + " " + source.FullName + " " + Path.Combine(source.Parent.FullName, "out.avi") + " 1 1 10 true");

        Assert.Equal(0, run.Code);
        var peakKb = int.Parse(run.Error.Trim().Split('\n').Last());
        // Twenty 16 MB images held at once would need about 320 MB, above this bound.
        Assert.True(peakKb < 250000, "peak " + peakKb + " KB");
    }

    [Fact]
    public void EmptyFolderShowsTheErrorAndEndsWithoutOutput()
    {
        var source = MakeJpgs();
        var avi = Path.Combine(source.Parent.FullName, "out.avi");
        using (var app = Process.Start(new ProcessStartInfo("mono", Exe + " " + source.FullName + " " + avi + " 3 2 10 true") { UseShellExecute = false }))
        {
            // The error box has no title: it lists as a second window beside Conversion.
            Until(() => app.HasExited || Windows().Trim().Split('\n').Length == 2);
            // Exiting before the box appears means the program ended without showing the error.
            Assert.False(app.HasExited, "crashed");
            // Return goes to the focused window, expected to be the error box.
            Run("xdotool", "key Return");
            Assert.True(app.WaitForExit(30000));
            Assert.Equal(0, app.ExitCode);
            Assert.False(File.Exists(avi));
        }
    }

    static void AssertPixel(byte[] rgb, int frame, int y, Color expected)
    {
        // Column 21 is the middle of a 42-pixel row; frame 3, row 25 gives ((90 + 25) * 42 + 21) *
        // 3 = 14553.
        var at = ((frame * 30 + y) * 42 + 21) * 3;
        // A summed channel difference under 60 allows for JPEG and colour conversion losses.
        Assert.True(Math.Abs(rgb[at] - expected.R) + Math.Abs(rgb[at + 1] - expected.G) + Math.Abs(rgb[at + 2] - expected.B) < 60,
            $"frame {frame} row {y}: {rgb[at]},{rgb[at + 1]},{rgb[at + 2]} is not {expected}");
    }

    [Fact]
    public void OpenIntoMissingFolderThrowsAviExceptionAndCloseThenDoesNothing()
    {
        var writer = new AviWriter();
        // The random folder does not exist, so creating the file fails inside Open.
        Assert.Throws<AviWriter.AviException>(() => writer.Open(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "x.avi"), 10, 8, 8));
        // Must not throw, since the writer was never set.
        writer.Close();
    }

    [Fact]
    public void ClosingAsksFirstAndCancelKeepsConvertingWhileOkStopsAndDeletesTheOutput()
    {
        var source = MakeJpgs(Color.Red, Color.Blue);
        var avi = Path.Combine(source.Parent.FullName, "out.avi");
        // 100000000 frames per image keeps the conversion running while the window is closed.
        using (var app = Process.Start(new ProcessStartInfo("mono", Exe + " " + source.FullName + " " + avi + " 100000000 1 10 true") { UseShellExecute = false }))
            try
            {
                // Waiting for both the file and the window makes the close request arrive
                // mid-conversion.
                Until(() => File.Exists(avi) && Windows().Contains("Conversion"));
                Run("wmctrl", "-c Conversion");
                Until(() => Windows().Contains("Confirm"));
                // Escape cancels the Confirm box.
                Run("xdotool", "key Escape");
                // wmctrl can list nothing while the box goes, so one listing must show Conversion alone.
                Until(() => Windows() is var windows && windows.Contains("Conversion") && !windows.Contains("Confirm"));
                var length = new FileInfo(avi).Length;
                // Growth after the cancel shows the conversion carried on.
                Until(() => new FileInfo(avi).Length > length);

                Run("wmctrl", "-c Conversion");
                Until(() => Windows().Contains("Confirm"));
                // Return accepts the box, which must stop the conversion, exit with 0 and remove
                // the partial file.
                Run("xdotool", "key Return");
                Assert.True(app.WaitForExit(30000));
                Assert.Equal(0, app.ExitCode);
                Assert.False(File.Exists(avi));
            }
            finally
            {
                // A program still running after a failed assertion is killed so it does not
                // outlive the test.
                if (!app.HasExited)
                    app.Kill();
            }
    }
}
