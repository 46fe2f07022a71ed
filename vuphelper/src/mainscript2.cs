/*
 * Works as the same pipe helper as mainscript, but draws the received points as a VectorShapes
 * polyline and sends back that shape's generated meshes instead of spline children. Start adds a
 * Shape component that FixedUpdate later fills and reads, so FixedUpdate depends on Start having
 * run first. Each request clears the polyline, adds every point with the received stroke width and
 * a round point type, and sets pleasesendmeshes. The reply then goes out once the shape's renderer
 * holds non-null meshes in shapeMeshCaches.
 */
using UnityEngine;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VectorShapes;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.IO.Pipes;

public class mainscript2 : MonoBehaviour
{
	[DllImport("pipecomdll2.dll", EntryPoint = "openpipeserver")]
	public static extern int openpipeserver(string name);
	[DllImport("pipecomdll2.dll", EntryPoint = "closepipeserver")]
	public static extern int closepipeserver();
	[DllImport("pipecomdll2.dll", EntryPoint = "writepipeserver")]
	public static extern int writepipeserver(uint len, byte[] data);
	[DllImport("pipecomdll2.dll", EntryPoint = "leninpipeserver")]
	public static extern int leninpipeserver();
	[DllImport("pipecomdll2.dll", EntryPoint = "readpipeserver")]
	public static extern int readpipeserver(uint minlen, uint maxlen, byte[] data);
	[DllImport("pipecomdll2.dll", EntryPoint = "openpipeclient")]
	public static extern int openpipeclient(string name);
	[DllImport("pipecomdll2.dll", EntryPoint = "closepipeclient")]
	public static extern int closepipeclient();
	[DllImport("pipecomdll2.dll", EntryPoint = "writepipeclient")]
	public static extern int writepipeclient(uint len, byte[] data);
	[DllImport("pipecomdll2.dll", EntryPoint = "leninpipeclient")]
	public static extern int leninpipeclient();
	[DllImport("pipecomdll2.dll", EntryPoint = "readpipeclient")]
	public static extern int readpipeclient(uint minlen, uint maxlen, byte[] data);
	[DllImport("user32.dll", EntryPoint = "IsWindow")]
	public static extern bool IsWindow(uint hwnd);
	[DllImport("user32.dll", EntryPoint = "CloseWindow")]
	public static extern bool CloseWindow(System.IntPtr hwnd);


	[DllImport("user32.dll")] private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);
	public delegate bool EnumThreadDelegate(IntPtr Hwnd, IntPtr lParam);
	[DllImport("Kernel32.dll")] private static extern int GetCurrentThreadId();
	/// <summary>
	/// Returns the first window owned by the calling thread, or IntPtr.Zero if it has none; Start
	/// minimizes that window.
	/// </summary>
	private static IntPtr GetWindowHandle()
	{
		IntPtr returnHwnd = IntPtr.Zero;
		EnumThreadWindows(GetCurrentThreadId(), (hWnd, lParam) =>
		{
			if (returnHwnd == System.IntPtr.Zero)
			{
				returnHwnd = hWnd;
			}
			return true;
		}, System.IntPtr.Zero);
		return returnHwnd;
	}

	private string pipeservername = "vuphelper";

	int pipeserver;
	byte[] b;
	/// <summary>
	/// Caller window handle parsed from the first argument as hex; zero turns off the periodic
	/// IsWindow check.
	/// </summary>
	uint hwndcaller;
	int starttime;
	int notsooften = 0;
	int pleasesendmeshes;
	/// <summary>
	/// When 1, Start opens a client end on the same pipe and Update runs a self-test; nothing shown
	/// here sets it.
	/// </summary>
	static int thisisatest = 0;

	/// <summary>
	/// Created in Start and used by both halves of FixedUpdate: the request half writes its points,
	/// and the reply half reads its meshes.
	/// </summary>
	Shape shape;
	public Mesh testmesh;

	// Use this for initialization
	void Start()
	{
		CloseWindow(GetWindowHandle());

		string[] args = System.Environment.GetCommandLineArgs();
		if (args.Length >= 2)
		{
			// An argument such as 1A2B yields pipe vuphelper1A2B and hwndcaller 0x1A2B; a non-hex
			// argument leaves hwndcaller at 0.
			pipeservername = pipeservername + args[1];

			try
			{
				hwndcaller = System.Convert.ToUInt32(args[1], 16);
			}
			catch (Exception) { }
		}
		// Receive buffer shared with FixedUpdate, replaced only by a larger one when a request
		// needs more room.
		b = new byte[8192];
		pipeserver = openpipeserver(pipeservername);

		if (thisisatest == 1)
		{
			openpipeclient(pipeservername);
		}


		// Added at runtime, so the polyline and its renderer live on this same GameObject.
		shape = gameObject.AddComponent<Shape>();
	}
	// Update is called once per frame
	void Update()
	{
		//check if the caller still exists
		if (++notsooften >= 500)
		{
			notsooften = 0;
			if (hwndcaller != 0)
			{
				// Quits once the caller's window no longer exists.
				if (!IsWindow(hwndcaller))
				{
					UnityEngine.Application.Quit();
				}
			}
		}

		if (thisisatest == 1)
		{
			//this is a test
			if (Input.GetKeyDown(KeyCode.D))
			{
				//this is a test
				byte[] b = new byte[1024];
				// Test request in the incoming layout: tag, width 0.1, count 12, then 12 points of
				// 12 bytes, 156 bytes in all.
				byte[] bb = BitConverter.GetBytes(269554195);
				int p = 0;
				Array.Copy(bb, 0, b, p, 4); p += bb.Length;
				bb = BitConverter.GetBytes(0.1f);
				Array.Copy(bb, 0, b, p, 4); p += bb.Length;

				System.Collections.Generic.List<Vector3> testpoints = new System.Collections.Generic.List<Vector3>();
				testpoints.Add(new Vector3(1f, 1f, 1f));
				testpoints.Add(new Vector3(2f, 1f, 1f));

				testpoints.Add(new Vector3(2f, 2f, 1f));
				testpoints.Add(new Vector3(2f, 2f, 2f));

				testpoints.Add(new Vector3(2f, 3f, 2f));
				testpoints.Add(new Vector3(2f, 3f, 3f));

				testpoints.Add(new Vector3(3f, 3f, 3f));
				testpoints.Add(new Vector3(3f, 3f, 4f));

				testpoints.Add(new Vector3(3f, 4f, 4f));
				testpoints.Add(new Vector3(4f, 4f, 4f));

				testpoints.Add(new Vector3(4f, 4f, 14f));
				testpoints.Add(new Vector3(4f, 24f, 14f));

				bb = BitConverter.GetBytes((uint)testpoints.Count);
				Array.Copy(bb, 0, b, p, 4); p += bb.Length;

				for (int i = 0; i < testpoints.Count; i++)
				{
					bb = BitConverter.GetBytes(testpoints[i].x);
					Array.Copy(bb, 0, b, p, 4); p += bb.Length;
					bb = BitConverter.GetBytes(testpoints[i].y);
					Array.Copy(bb, 0, b, p, 4); p += bb.Length;
					bb = BitConverter.GetBytes(testpoints[i].z);
					Array.Copy(bb, 0, b, p, 4); p += bb.Length;
				}

				writepipeclient((uint)p, b);
				starttime = Environment.TickCount;
			}
			// Only the tag is checked; when it matches, whatever else is available is drained as
			// the reply body.
			int avail = leninpipeclient();
			if (avail >= 4)
			{
				byte[] b = new byte[4];
				readpipeclient(4, 4, b);
				uint magic = BitConverter.ToUInt32(b, 0);
				if (magic == 0x13121110)
				{
					UnityEngine.Debug.LogError(Environment.TickCount - starttime);
					b = new byte[avail - 4];
					readpipeclient((uint)avail - 4, (uint)avail - 4, b);
					//the mesh for testpurposes
				}
			}
		}
	}

	// Use this for cleanup
	void OnDestroy()
	{
		closepipeserver();
		closepipeclient();
	}

	// Update is called once per fixed framerate frame
	void FixedUpdate()
	{
		int len;
		// Until the renderer and its cache list exist, the flag stays set and the send waits.
		if (pleasesendmeshes == 1 && shape.ShapeRenderer != null && shape.ShapeRenderer.shapeMeshCaches != null)
		{
			int n=0;
			// n counts the non-null meshes, and the loops below write each of them, skipping nulls.
			for (int i = 0; i < shape.ShapeRenderer.shapeMeshCaches.Count; i++)
			{
				if (shape.ShapeRenderer.shapeMeshCaches[i].mesh != null)
				{
					n++;
				}
			}
			// The flag stays set while no mesh exists yet, so the send is tried again on the next
			// fixed step.
			if (n > 0)
			{
				pleasesendmeshes = 0;
				// The size is 12 header bytes plus, per mesh, two counts, 12 bytes per vertex and
				// 8 bytes per index of submesh 1, because every triangle is written twice below. A
				// mesh with 4 vertices and 6 indices gives 12+8+48+48 = 116.
				uint msglen = 12;
				int debugstarttime = Environment.TickCount;
				for (int i = 0; i < shape.ShapeRenderer.shapeMeshCaches.Count; i++)
				{
					var m = shape.ShapeRenderer.shapeMeshCaches[i].mesh;

					if (m)
					{
						msglen += 4 * 2;
						int vcount = m.vertexCount;
						// GetTriangles(1) reads submesh 1, so each cached mesh must have at least
						// two submeshes.
						int[] trilist = m.GetTriangles(1);
						msglen += (uint)(vcount * 4 * 3);
						msglen += (uint)(trilist.Length * 4 * 2);
					}
				}




				byte[] b = new byte[msglen];
				byte[] bb = BitConverter.GetBytes(0x13121110);
				int p = 0;
				Array.Copy(bb, 0, b, p, 4); p += bb.Length;
				// Space for the total length, which is written at offset 4 after the body is
				// complete.
				p += 4;

				bb = BitConverter.GetBytes((uint)n);
				Array.Copy(bb, 0, b, p, 4); p += bb.Length;

				for (int i = 0; i < shape.ShapeRenderer.shapeMeshCaches.Count; i++)
				{
					var m = shape.ShapeRenderer.shapeMeshCaches[i].mesh;
					if (m)
					{
						int vcount = m.vertices.Length;
						
						int[] trilist = m.GetTriangles(1);
						int indexcount = trilist.Length;

						bb = BitConverter.GetBytes((uint)vcount);
						Array.Copy(bb, 0, b, p, 4); p += bb.Length;

						Vector3[] vertlist = m.vertices;

						for (int j = 0; j < vcount; j++)
						{
							bb = BitConverter.GetBytes(vertlist[j].x);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
							bb = BitConverter.GetBytes(vertlist[j].y);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
							bb = BitConverter.GetBytes(vertlist[j].z);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
						}

						bb = BitConverter.GetBytes((uint)indexcount);
						Array.Copy(bb, 0, b, p, 4); p += bb.Length;
						// Each triangle goes out twice, the second time with its last two corners
						// swapped, which reverses its winding; triangle (0,1,2) is sent as
						// 0,1,2,0,2,1.
						for (int j = 0; j < indexcount; j+=3)
						{
							bb = BitConverter.GetBytes(trilist[j]);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
							bb = BitConverter.GetBytes(trilist[j+1]);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
							bb = BitConverter.GetBytes(trilist[j+2]);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;


							bb = BitConverter.GetBytes(trilist[j]);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
							bb = BitConverter.GetBytes(trilist[j+2]);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
							bb = BitConverter.GetBytes(trilist[j+1]);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
						}
					}
				}
				UnityEngine.Debug.LogWarning(Environment.TickCount - debugstarttime);
				bb = BitConverter.GetBytes(msglen);
				// The final length is known only now, so it is patched into the reserved header
				// slot just before the single write.
				Array.Copy(bb, 0, b, 4, 4);
				writepipeserver(msglen, b);
			}
		}

		len = leninpipeserver();
		if (len >= 12)
		{
			// The tag is consumed before the check, so a mismatching tag discards these 4 bytes.
			readpipeserver(4, 4, b);
			uint magic = BitConverter.ToUInt32(b, 0);
			if (magic == 0x10111213)
			{
				// Every request turns the shape into an unfilled polyline, whatever its earlier
				// settings.
				shape.ShapeData.ShapeType = ShapeType.PolyLine;
				shape.ShapeData.IsFillEnabled = false;
				// Points from the previous request are cleared as soon as the magic is read; the
				// rest of the message is then read as it comes.
				shape.ShapeData.ClearPolyPoints();

				if (len >= 12)
				{
					readpipeserver(4, 4, b);
					float width = BitConverter.ToSingle(b, 0);

					UnityEngine.Debug.LogWarning("width:" + width);

					readpipeserver(4, 4, b);
					uint pointcount = BitConverter.ToUInt32(b, 0);
					// As in mainscript, the points are read even if they have not all reached the
					// pipe yet.
					{
						// b grows to fit the point data but never shrinks; 1000 points need 12000
						// bytes.
						if ((long)pointcount * 4 * 3 > b.Length)
						{
							b = new byte[pointcount * 4 * 3];
						}
						readpipeserver(pointcount * 4 * 3, pointcount * 4 * 3, b);

						UnityEngine.Debug.LogWarning("*1*");
						// Each point becomes one polyline point; the index returned by
						// AddPolyPoint is used to give that point the received width and a round
						// point type.
						for (int k = 0; k < pointcount; k++)
						{
							float px = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 0);
							float py = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 4);
							float pz = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 8);
							
							int n = shape.ShapeData.AddPolyPoint(new Vector3(px, py, pz));
							shape.ShapeData.SetPolyStrokeWidth(n, width);
							shape.ShapeData.SetPolyPointType(n, ShapePointType.Round);					
						}
						// Set even for zero points; the send then waits until the caches hold a
						// non-null mesh.
						pleasesendmeshes = 1;
					}
				}
			}
		}
	}
}
