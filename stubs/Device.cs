// Stand-in for the AVR device and its serial boot loader; it is not the device. It answers at the
// far end of a pseudo-terminal pair made by socat, so that the program can flash against it here.
// Usage: mono Device.exe PORT wordclock|atxmega|layer4|plain FLASHFILE [FLASHSIZE]
using System;
using System.IO;
using System.Linq;

/// <summary>
/// Reads the port; a space on an empty line (once ready, which with wordclock needs a PROG UC line)
/// or, with layer4, an empty line enters loader mode. There, P erases flash to 0xFF, V turns on
/// comparing, each ':' line is answered by HexLine, and S saves flash through its top written byte.
/// </summary>
class Device
{
    static FileStream output;
    static byte[] flash;
    static int top;
    static bool verify;

    static void Answer(string text)
    {
        output.Write(text.Select(c => (byte)c).ToArray(), 0, text.Length);
        output.Flush();
    }

    static string HexLine(string line)
    {
        byte[] b;
        try
        {
            b = Enumerable.Range(0, line.Length / 2).Select(i => Convert.ToByte(line.Substring(1 + 2 * i, 2), 16)).ToArray();
        }
        catch (Exception)
        {
            return "Line error\r\n";
        }
        if (b.Length != b[0] + 5 || (b.Sum(x => x) & 0xFF) != 0)
            return "Checksum error\r\n";
        if (b[3] == 1)
            return "+";
        int addr = (b[1] << 8) + b[2];
        if (b[3] != 0 || addr + b[0] > flash.Length)
            return "Address error\r\n";
        for (int j = 0; j < b[0]; j++)
        {
            if (verify && flash[addr + j] != b[4 + j])
                return "Verify error\r\n";
            flash[addr + j] = b[4 + j];
        }
        top = Math.Max(top, addr + b[0]);
        return "+";
    }

    static void Main(string[] args)
    {
        var input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        string banner = args[1], line = "";
        flash = new byte[args.Length > 3 ? int.Parse(args[3]) : 65536];
        bool loader = false, ready = banner != "wordclock";
        int c;
        while ((c = input.ReadByte()) >= 0)
        {
            if (!loader)
            {
                if (c == ' ' && line == "" && ready)
                {
                    loader = true;
                    Answer(banner == "plain" ? "\r\nSend hex-file\r\n" : "Boot loader ready +");
                }
                else if (c == '\r')
                {
                    ready |= line == "PROG UC";
                    loader = line == "" && banner == "layer4";
                    if (line == "")
                        Answer(banner == "wordclock" ? "WordClock 2 Command Interface\r\n" : banner == "atxmega" ? "\r\nATxmega boot loader\r\n" : banner == "layer4" ? "\r\nSend hex-file\r\n" : "");
                    line = "";
                }
                else
                    line += (char)c;
            }
            else if (line != "")
            {
                if (c != '\r')
                    line += (char)c;
                else
                {
                    Answer(HexLine(line));
                    line = "";
                }
            }
            else if (c == ':')
                line = ":";
            else if (c == 'P' || c == 'V')
            {
                verify = c == 'V';
                if (!verify)
                {
                    flash = Enumerable.Repeat((byte)0xFF, flash.Length).ToArray();
                    top = 0;
                }
            }
            else if (c == 'S')
            {
                File.WriteAllBytes(args[2], flash.Take(top).ToArray());
                Console.WriteLine("Firmware started: " + top + " bytes of flash written to " + args[2]);
                loader = false;
                ready = banner != "wordclock";
            }
        }
    }
}
