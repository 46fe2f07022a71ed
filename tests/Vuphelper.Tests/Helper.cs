/*
 * Starts vuphelper under dotnet for one scene, with a sleeping process standing in as its caller.
 * It then retries connecting to the program's Unix socket until the socket appears, and exchanges
 * raw bytes with it. Msg builds the messages the tests send and parses the meshes out of an answer
 * frame. The program's standard error is collected into Log, so a timeout or a closed pipe can
 * report what the program printed. Dispose closes the socket first, then kills the program and
 * then the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Vuphelper.Tests
{
	// vuphelper started on a scene as the README starts it, with a stand-in caller process (a sleep)
	// whose hex pid is its first argument, and the client end of its pipe "vuphelper<hex pid>".
	sealed class Helper : IDisposable
	{
		public readonly Process caller, program;
		readonly Socket pipe;
		/// <summary>
		/// Appended to on the thread that raises ErrorDataReceived, so every read and write goes
		/// through lock(log).
		/// </summary>
		readonly StringBuilder log = new StringBuilder();

		public Helper(string scene)
		{
			caller = Process.Start("sleep", "600");
			string hex = caller.Id.ToString("x");
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardInput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "vuphelper.dll"));
			start.ArgumentList.Add(hex);
			start.ArgumentList.Add(scene);
			program = Process.Start(start);
			program.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			program.BeginErrorReadLine();
			// Each attempt uses a new socket and waits 50 ms after a failure; after 401 failures,
			// about 20 seconds, the constructor gives up and puts the program's stderr in the
			// message.
			for (int i = 0; pipe == null; i++)
			{
				Socket s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
				try
				{
					// The leading NUL puts the name in Linux's abstract socket namespace, so no
					// socket file is involved.
					s.Connect(new UnixDomainSocketEndPoint("\0vuphelper" + hex));
					pipe = s;
				}
				catch (SocketException)
				{
					s.Dispose();
					if (i > 400) throw new TimeoutException("vuphelper did not open its pipe: " + Log);
					Thread.Sleep(50);
				}
			}
		}

		public string Log { get { lock (log) return log.ToString(); } }

		/// <summary>
		/// All messages go out in one Send, so several of them can reach the program in a single
		/// write.
		/// </summary>
		public void Send(params byte[][] messages) { pipe.Send(messages.SelectMany(m => m).ToArray()); }

		// The next reply frame (u32 id, u32 total length, rest), or null when none comes in time.
		public byte[] Reply(int timeoutMs = 5000)
		{
			// Poll takes microseconds, hence the factor 1000. It also reports readable when the
			// peer has closed, and Read then throws.
			if (!pipe.Poll(timeoutMs * 1000, SelectMode.SelectRead)) return null;
			byte[] head = Read(8);
			// The length field counts the whole frame, header included: a length of 20 leaves 12
			// bytes to read after the 8-byte header.
			byte[] all = new byte[BitConverter.ToUInt32(head, 4)];
			head.CopyTo(all, 0);
			Read(all.Length - 8).CopyTo(all, 8);
			return all;
		}

		byte[] Read(int n)
		{
			byte[] b = new byte[n];
			// Receive may return fewer bytes than asked, so the loop runs until n bytes have come;
			// a result of zero means the program closed its end.
			for (int got = 0; got < n;)
			{
				int r = pipe.Receive(b, got, n - got, SocketFlags.None);
				if (r <= 0) throw new EndOfStreamException("pipe closed: " + Log);
				got += r;
			}
			return b;
		}

		public void Dispose()
		{
			pipe.Dispose();
			if (!program.HasExited) program.Kill();
			if (!caller.HasExited) caller.Kill();
		}
	}

	static class Msg
	{
		public const uint PointList = 0x10111213, Boxes = 0x10111214, MeshColliders = 0x10111215, Answer = 0x13121110;

		// Little-endian fields: uint, int, float, Vector3.
		public static byte[] Of(params object[] fields)
		{
			List<byte> b = new List<byte>();
			foreach (object f in fields)
			{
				if (f is uint u) b.AddRange(BitConverter.GetBytes(u));
				else if (f is int i) b.AddRange(BitConverter.GetBytes(i));
				else if (f is float x) b.AddRange(BitConverter.GetBytes(x));
				else if (f is Vector3 v) b.AddRange(BitConverter.GetBytes(v.x).Concat(BitConverter.GetBytes(v.y)).Concat(BitConverter.GetBytes(v.z)));
				else throw new ArgumentException(f.ToString());
			}
			return b.ToArray();
		}

		public static byte[] Points(float width, params Vector3[] points)
		{
			// Id, width as f32, u32 point count, then 12 bytes per point, with no length field.
			// Two points make 4 + 4 + 4 + 24 = 36 bytes.
			return Of(new object[] { PointList, width, (uint)points.Length }.Concat(points.Cast<object>()).ToArray());
		}

		// The meshes of an answer: u32 count, then per mesh u32 vertex count, the vertices, u32 index
		// count and that many indices times copies.
		public static List<(Vector3[] v, int[] i)> Meshes(byte[] reply, int copies = 1)
		{
			Assert.Equal(Answer, BitConverter.ToUInt32(reply, 0));
			List<(Vector3[], int[])> meshes = new List<(Vector3[], int[])>();
			// Offset 8 skips the id and the frame's total length.
			int p = 8, n = BitConverter.ToInt32(reply, p);
			p += 4;
			for (int m = 0; m < n; m++)
			{
				Vector3[] v = new Vector3[BitConverter.ToInt32(reply, p)];
				p += 4;
				for (int j = 0; j < v.Length; j++, p += 12) v[j] = new Vector3(BitConverter.ToSingle(reply, p), BitConverter.ToSingle(reply, p + 4), BitConverter.ToSingle(reply, p + 8));
				// The stated index count is multiplied by copies, so copies = 2 with a stated 18
				// reads 36 indices.
				int[] idx = new int[BitConverter.ToInt32(reply, p) * copies];
				p += 4;
				for (int j = 0; j < idx.Length; j++, p += 4) idx[j] = BitConverter.ToInt32(reply, p);
				meshes.Add((v, idx));
			}
			return meshes;
		}

		/// <summary>
		/// Gives the distance from p to the closest vertex; on an empty sequence Min throws.
		/// </summary>
		public static float Nearest(IEnumerable<Vector3> vertices, Vector3 p) { return vertices.Min(v => (v - p).magnitude); }
	}
}
