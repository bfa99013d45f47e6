using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Boot_Loader;
using Boot_Loader.Properties;
using Xunit;

public class Tests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own directory.
    /// </summary>
    string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    List<Process> processes = new List<Process>();
    /// <summary>
    /// This timer ticks only while messages are pumped, as inside a modal MessageBox or
    /// Application.DoEvents, which is when a box can be open.
    /// </summary>
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
    int boxes;

    public Tests()
    {
        Directory.CreateDirectory(dir);
        timer.Tick += (s, e) =>
        {
            // ToList takes a copy first, because closing a form changes OpenForms during
            // enumeration.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
            {
                boxes++;
                box.Close();
            }
        };
    }

    public void Dispose()
    {
        timer.Dispose();
        // Only live processes are killed, since Kill throws on a process that has exited.
        processes.Where(p => !p.HasExited).ToList().ForEach(p => p.Kill());
        Directory.Delete(dir, true);
    }

    Process Run(string file, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
        processes.Add(process);
        return process;
    }

    // A pty pair, with the device stand-in on one end when a banner is given; PortName is the other end.
    Process Device(string banner, int flashSize = 65536)
    {
        string link = Path.Combine(dir, "link" + processes.Count);
        Run("socat", "pty,raw,echo=0,link=" + link + "d pty,raw,echo=0,link=" + link + "p");
        while (!File.Exists(link + "p")) Thread.Sleep(50);
        Settings.Default["PortName"] = link + "p";
        return banner == null ? null : Run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device.exe ") + link + "d " + banner + " " + dir + "/flash " + flashSize);
    }

    static string Record(int address, int type, params byte[] data)
    {
        var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data);
        // The checksum is the two's complement of the byte sum, so Record(0, 1) sums 00+00+00+01 =
        // 1 and ends in FF, giving ":00000001FF".
        return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + (-bytes.Sum(b => b) & 0xFF).ToString("X2");
    }

    void HexFile(params string[] lines)
    {
        Settings.Default.LastHexFilename = Path.Combine(dir, "test.hex");
        File.WriteAllLines(Settings.Default.LastHexFilename, lines);
    }

    static int Program(AVR avr)
    {
        var work = new DoWorkEventArgs(null);
        // Passing WorkerReportsProgress true keeps ReportProgress from throwing; nothing calls
        // RunWorkerAsync, so the work runs synchronously on the test thread.
        avr.ProgramAndVerify(new BackgroundWorker { WorkerReportsProgress = true }, work);
        return (int)work.Result;
    }

    [Fact]
    public void FlashThroughMainWindow()
    {
        Device("wordclock");
        // The type 2 record sets segment 0x0100, a base of 0x1000, so the next data lands at
        // 0x1010.
        HexFile(Record(0, 0, 1, 2, 3), Record(0x20, 0, 4), Record(0, 2, 0x01, 0x00), Record(0x10, 0, 5, 6), Record(0, 1));
        var form = new Form1();
        form.Show();
        var program = (Button)form.Controls["buttonProgram"];
        program.PerformClick();
        // Messages are pumped until Program is re-enabled by the completion handler, for at most
        // 30 seconds.
        for (var end = DateTime.Now.AddSeconds(30); !program.Enabled && DateTime.Now < end; )
            Application.DoEvents();
        Assert.Equal(100, ((ProgressBar)form.Controls["progressBar1"]).Value);
        // The one box is the success message.
        Assert.Equal(1, boxes);
        // The segment record moves the last data to 0x1010; what no record wrote stays 0xFF.
        var flash = Enumerable.Repeat((byte)0xFF, 0x1020).ToArray();
        new byte[] { 1, 2, 3 }.CopyTo(flash, 0);
        flash[0x20] = 4;
        new byte[] { 5, 6 }.CopyTo(flash, 0x1010);
        Assert.Equal(flash, File.ReadAllBytes(Path.Combine(dir, "flash")));
    }

    [Fact]
    public void StartBootLoaderForEachBannerAndNone()
    {
        foreach (var banner in new[] { "wordclock", "atxmega", "layer4", "plain" })
        {
            Device(banner);
            Assert.True(new AVR().StartBootLoader(), banner);
        }
        // A far end that shows a banner, or none, and then answers nothing.
        foreach (var banner in new[] { "WordClock 2 Command Interface\r\n", "\r\nATxmega boot loader\r\n", "" })
        {
            Device(null);
            using (var device = new StreamWriter(Settings.Default.PortName.TrimEnd('p') + "d") { AutoFlush = true })
            {
                device.Write(banner);
                Assert.False(new AVR().StartBootLoader(), banner);
            }
        }
        // Each of the three silent ends leads to exactly one box.
        Assert.Equal(3, boxes);
    }

    [Fact]
    public void ReadHexFileRefusesBadLinesAndMissingFile()
    {
        // The first record lacks the colon; the second sums to 01+01+FF = 0x101, not 0 modulo 256;
        // the third has a valid checksum (06+FA = 0x100) but record type 6.
        foreach (var line in new[] { ";0100000001FE", ":0100000001FF", ":00000006FA" })
        {
            HexFile(line);
            Assert.False(new AVR().ReadHexFile(), line);
        }
        Settings.Default.LastHexFilename = Path.Combine(dir, "missing.hex");
        Assert.False(new AVR().ReadHexFile());
        // Three refused lines and the missing file make one box each.
        Assert.Equal(4, boxes);
    }

    [Fact]
    public void ProgramDeviceRefusesOrFallsSilent()
    {
        Device("plain", 256);
        HexFile(Record(0x1000, 0, 1, 2), Record(0, 1));
        var avr = new AVR();
        Assert.True(avr.StartBootLoader() && avr.ReadHexFile());
        Assert.Equal(1, Program(avr));
        Assert.Equal("Address error\r\n", avr.ErrorAnswer);

        var device = Device("plain");
        avr = new AVR();
        Assert.True(avr.StartBootLoader() && avr.ReadHexFile());
        device.Kill();
        Assert.Equal(1, Program(avr));
        Assert.StartsWith("Timeout", avr.ErrorAnswer);
    }
}
