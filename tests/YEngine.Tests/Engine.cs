/*
 * Starts the built engine as a child process and talks to it over an abstract Unix domain socket,
 * or connects to a pipe the test process serves itself. Every message is a frame: a uint id, then
 * a uint total length that includes the 8-byte header, then the fields. Build and Iterate each
 * send one request and then block on its reply, so calls must alternate with the engine's answers.
 * The engine's stdout lines are collected into output, and Dispose closes the socket and kills
 * whichever processes were started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace YEngine.Tests
{
    /// <summary>A part of a connectiondata message.</summary>
    public class Part
    {
        public uint unic, type, userparam;
        public int[] cons;
        public double[] parameters;

        public Part(uint unic, uint type, uint userparam, int[] cons, params double[] parameters)
        {
            this.unic = unic; this.type = type; this.userparam = userparam;
            this.cons = cons; this.parameters = parameters;
        }
    }

    /// <summary>The built YEngine_E, started with a process of its own as caller, and a client on its pipe.</summary>
    public sealed class Engine : IDisposable
    {
        /// <summary>
        /// Message ids for Send; Answer and Iterate check that the reply carries the matching
        /// answer id.
        /// </summary>
        public const uint AMsg = 1, AMsgAnswer = 2, connectiondata = 3, connectiondataanswer = 4, iteration = 5,
            iterationanswer = 6, changeval = 7, changerecordstat = 8, simdoastep = 9, closesim = 10;

        public readonly Process caller, engine;
        public readonly string pipe;
        public readonly List<string> output = new List<string>();
        /// <summary>When set, Send writes that many bytes of a message, waits, then writes the rest.</summary>
        public int pauseafter;
        Socket socket;

        public static string Folder()
        {
            // From bin/<config>/<framework>/ of the test project, it climbs five levels to the
            // repository root and points at the same config and framework folder under
            // YEngine_E/bin.
            var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            string config = dir.Parent.Name;
            return Path.Combine(dir.Parent.Parent.Parent.Parent.Parent.FullName, "YEngine_E", "bin", config, dir.Name);
        }

        public Engine(bool withcaller = true)
        {
            // A sleep process stands in as the caller for 120 s; its id is passed to the engine
            // and also names the pipe below.
            if (withcaller) caller = Process.Start(new ProcessStartInfo("sleep", "120"));
            var info = new ProcessStartInfo(Path.Combine(Folder(), "YEngine_E")) { RedirectStandardOutput = true, WorkingDirectory = Folder() };
            if (withcaller) info.ArgumentList.Add(caller.Id.ToString());
            engine = Process.Start(info);
            // The handler runs on another thread, so anyone reading output must also lock it.
            engine.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            engine.BeginOutputReadLine();
            pipe = withcaller ? "yengine_e_" + caller.Id : "yengine_e";
            Connect();
        }

        /// <summary>A client on a pipe that the test process serves itself.</summary>
        public Engine(string pipe)
        {
            this.pipe = pipe;
            Connect();
        }

        public void Connect()
        {
            // Connect retries while the engine is still starting: up to 100 refused attempts 50 ms
            // apart, about 5 s, before the exception filter lets a failure escape.
            for (int tries = 0; ; tries++)
            {
                socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 5000 };
                // The leading NUL selects the Linux abstract socket namespace. The 5000 ms
                // ReceiveTimeout makes a missing reply throw instead of hanging the test.
                try { socket.Connect(new UnixDomainSocketEndPoint("\0" + pipe)); return; }
                catch (SocketException) when (tries < 100) { socket.Dispose(); Thread.Sleep(50); }
            }
        }

        public void Send(uint id, params object[] fields)
        {
            var body = new List<byte>();
            foreach (object f in fields)
                body.AddRange(f is uint u ? BitConverter.GetBytes(u) : f is int i ? BitConverter.GetBytes(i) : BitConverter.GetBytes((double)f));
            var message = new List<byte>(BitConverter.GetBytes(id));
            // The length counts the header, so two uint fields make a 16-byte frame.
            message.AddRange(BitConverter.GetBytes((uint)(body.Count + 8)));
            message.AddRange(body);
            byte[] m = message.ToArray();
            // This sends a partial frame to test how the engine handles split reads. pauseafter
            // must not exceed the frame length; at 0 the whole frame goes out in one call.
            if (pauseafter > 0) { socket.Send(m, 0, pauseafter, SocketFlags.None); Thread.Sleep(300); }
            socket.Send(m, pauseafter, m.Length - pauseafter, SocketFlags.None);
        }

        /// <summary>Reads one reply frame: its id and what follows the 8-byte header.</summary>
        public (uint id, byte[] data) Read()
        {
            byte[] header = Receive(8);
            // The header length minus 8 gives the size of the body to read.
            return (BitConverter.ToUInt32(header, 0), Receive((int)BitConverter.ToUInt32(header, 4) - 8));
        }

        byte[] Receive(int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = socket.Receive(b, got, n - got, SocketFlags.None);
                // A zero-byte receive means the engine closed the connection.
                if (r == 0) throw new IOException("pipe closed");
                got += r;
            }
            return b;
        }

        /// <summary>The int that answer() sends.</summary>
        public int Answer(uint id)
        {
            var (rid, data) = Read();
            Assert.Equal(id, rid);
            // The reply's int is the second 4-byte word of the body.
            return BitConverter.ToInt32(data, 4);
        }

        public int Build(uint reason, params Part[] parts)
        {
            var fields = new List<object> { 0u, reason, (uint)parts.Length };
            foreach (Part p in parts)
            {
                // For each part this writes its head with the parameter count and cons.Length / 2
                // connection pairs, then every cons entry, then the parameter count again before
                // the doubles.
                fields.AddRange(new object[] { p.unic, p.type, p.userparam, (uint)p.parameters.Length, (uint)(p.cons.Length / 2) });
                foreach (int c in p.cons) fields.Add(c);
                fields.Add((uint)p.parameters.Length);
                foreach (double v in p.parameters) fields.Add(v);
            }
            Send(connectiondata, fields.ToArray());
            return Answer(connectiondataanswer);
        }

        /// <summary>Sends iteration with a mode; answers each part's values by userparam, or null with the error code.</summary>
        public Dictionary<uint, double[]> Iterate(int mode = 0)
        {
            Send(iteration, 0u, mode);
            var (id, d) = Read();
            Assert.Equal(iterationanswer, id);
            // A first body word of 1 marks an error reply.
            if (BitConverter.ToUInt32(d, 0) == 1) return null;
            var values = new Dictionary<uint, double[]>();
            // The part count is at offset 20 and entries start at 24. Each entry has a 12-byte
            // head (skipped word, userparam, value count) followed by its doubles, so two values
            // make a 28-byte entry. A repeated userparam overwrites the earlier entry.
            int n = BitConverter.ToInt32(d, 20), p = 24;
            for (int k = 0; k < n; k++)
            {
                uint userparam = BitConverter.ToUInt32(d, p + 4);
                var v = new double[BitConverter.ToUInt32(d, p + 8)];
                p += 12;
                for (int j = 0; j < v.Length; j++, p += 8) v[j] = BitConverter.ToDouble(d, p);
                values[userparam] = v;
            }
            return values;
        }

        public void Dispose()
        {
            // With the pipe-only constructor, engine and caller are null, so only the socket is
            // closed.
            socket.Dispose();
            if (engine != null && !engine.HasExited) engine.Kill();
            if (caller != null && !caller.HasExited) caller.Kill();
        }
    }
}
