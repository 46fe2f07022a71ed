// Stand-in for the calling program: connects to a pipe through the pipe library, sends each line of
// a message file as one message and prints each reply frame (u32 id, u32 total length, rest) in hex.
// A line holds u32:N i32:N f32:X f64:X tokens (N may be 0x hex); "len" writes the message's total
// byte length as u32; lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

static class Caller
{
    [DllImport("pipecomdll3.dll")] static extern int openpipeclient(string name);
    [DllImport("pipecomdll3.dll")] static extern int closepipeclient();
    [DllImport("pipecomdll3.dll")] static extern int writepipeclient(uint len, byte[] data);
    [DllImport("pipecomdll3.dll")] static extern int leninpipeclient();
    [DllImport("pipecomdll3.dll")] static extern int readpipeclient(uint minlen, uint maxlen, byte[] data);

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: caller <pipe name> <message file>");
            return 2;
        }
        if (openpipeclient(args[0]) < 0)
        {
            Console.Error.WriteLine("cannot connect to pipe " + args[0]);
            return 1;
        }
        foreach (string line in File.ReadAllLines(args[1]))
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            byte[] message = Encode(line);
            Console.WriteLine("sent " + Convert.ToHexString(message));
            writepipeclient((uint)message.Length, message);
            PrintReplies();
        }
        closepipeclient();
        return 0;
    }

    static byte[] Encode(string line)
    {
        var bytes = new List<byte>();
        var lens = new List<int>();
        foreach (string token in line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (token == "len") { lens.Add(bytes.Count); bytes.AddRange(new byte[4]); continue; }
            string[] kv = token.Split(':', 2);
            string v = kv.Length == 2 ? kv[1] : throw new FormatException("bad token " + token);
            switch (kv[0])
            {
                case "u32": bytes.AddRange(BitConverter.GetBytes((uint)Integer(v))); break;
                case "i32": bytes.AddRange(BitConverter.GetBytes((int)Integer(v))); break;
                case "f32": bytes.AddRange(BitConverter.GetBytes(float.Parse(v, CultureInfo.InvariantCulture))); break;
                case "f64": bytes.AddRange(BitConverter.GetBytes(double.Parse(v, CultureInfo.InvariantCulture))); break;
                default: throw new FormatException("bad token " + token);
            }
        }
        byte[] message = bytes.ToArray();
        foreach (int at in lens) BitConverter.GetBytes((uint)message.Length).CopyTo(message, at);
        return message;
    }

    static long Integer(string v)
    {
        return v.StartsWith("0x") ? long.Parse(v.Substring(2), NumberStyles.HexNumber) : long.Parse(v, CultureInfo.InvariantCulture);
    }

    /// <summary>Prints the frames that come within five seconds, until none comes for half a second after one.</summary>
    static void PrintReplies()
    {
        for (int waited = 0, limit = 5000; waited < limit; waited += 10)
        {
            if (leninpipeclient() < 8) { Thread.Sleep(10); continue; }
            byte[] header = new byte[8];
            readpipeclient(8, 8, header);
            uint id = BitConverter.ToUInt32(header, 0), length = BitConverter.ToUInt32(header, 4);
            byte[] rest = new byte[Math.Max(length, 8) - 8];
            if (rest.Length > 0) readpipeclient((uint)rest.Length, (uint)rest.Length, rest);
            Console.WriteLine("reply id=0x" + id.ToString("x8") + " length=" + length + " " + Convert.ToHexString(rest));
            waited = 0;
            limit = 500;
        }
    }
}
