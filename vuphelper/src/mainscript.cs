/*
 * Runs as a helper process that takes a list of points over a named pipe, reshapes a spline from
 * them, and sends the meshes found under meshparent back over the same pipe. Start minimizes this
 * process's own window. It then builds the pipe name and the caller's window handle from the first
 * command-line argument and opens the pipe server. Update quits once that caller window is gone.
 * FixedUpdate first sends meshes if an earlier request set pleasesendmeshes, then parses any new
 * request, reshapes the spline and sets the flag again, so the reply goes out on a later fixed
 * step. With thisisatest at 1, the same process also acts as pipe client and sends a fixed request
 * when D is pressed.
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

public class mainscript : MonoBehaviour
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
	/// Enumerates the top-level windows owned by the calling thread and returns the first one
	/// reported, or IntPtr.Zero when the thread has none; the callback keeps returning true, so
	/// later windows are visited but ignored.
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

	/// <summary>
	/// Base pipe name; Start appends the first command-line argument, so whoever connects must use
	/// the same argument.
	/// </summary>
	private string pipeservername = "vuphelper";

	int pipeserver;
	byte[] b;
	/// <summary>
	/// Window handle of the launching process, parsed from the first argument; zero turns off the
	/// liveness check in Update.
	/// </summary>
	uint hwndcaller;
	int starttime;
	/// <summary>
	/// Frame counter for Update, so the caller window is checked once every 500 frames rather than
	/// every frame.
	/// </summary>
	int notsooften = 0;
	/// <summary>
	/// Set to 1 after a request has been applied; FixedUpdate clears it only when a reply has
	/// actually been built and written.
	/// </summary>
	int pleasesendmeshes;
	/// <summary>
	/// When 1, Start also opens the client end of the same pipe and Update runs a self-test; it
	/// starts at 0 and nothing shown here changes it.
	/// </summary>
	static int thisisatest = 0;
	/// <summary>
	/// SplineNodes added for the last request, kept so they can be removed before the next one; the
	/// spline's first two nodes are never in this list and are reused instead.
	/// </summary>
	System.Collections.Generic.List<SplineMesh.SplineNode> nodes = new System.Collections.Generic.List<SplineMesh.SplineNode>();

	public SplineMesh.Spline spline;
	public GameObject meshparent;

	// Use this for initialization
	void Start ()
	{
		// CloseWindow minimizes the window rather than destroying it, so the process keeps running
		// with its window minimized.
		CloseWindow(GetWindowHandle());

		string[] args = System.Environment.GetCommandLineArgs();
		if (args.Length >= 2)
		{
			// For an argument such as 1A2B the pipe becomes vuphelper1A2B and hwndcaller becomes
			// 0x1A2B; an argument that is not valid hex leaves hwndcaller at 0.
			pipeservername = pipeservername + args[1];

			try
			{ 
				hwndcaller = System.Convert.ToUInt32(args[1], 16);
			}
			catch (Exception) { }
		}
		// Shared receive buffer for FixedUpdate; 8192 bytes holds 682 points of 12 bytes, and it
		// is only ever replaced by a larger one.
		b = new byte[8192];
		pipeserver = openpipeserver(pipeservername);

		if (thisisatest==1)
		{
			openpipeclient(pipeservername);
		}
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
				// IsWindow returns false once the caller's window is destroyed, which ends this
				// helper along with it.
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
				// Builds a request in the layout FixedUpdate parses: a 4-byte tag, width 0.1,
				// count 12, then 12 points, 156 bytes in all.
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
				// Send time, used to log the round trip when the reply comes back.
				starttime = Environment.TickCount;
			}
			// Only the 4-byte tag is checked; when it matches, everything available at that moment
			// is drained as the reply body.
			int avail=leninpipeclient();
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
		// Both pipe ends are closed regardless of thisisatest.
		closepipeserver();
		closepipeclient();
	}
	// Update is called once per fixed framerate frame
	void FixedUpdate()
	{
		int len;
		if (pleasesendmeshes == 1)
		{
			// The reply size is counted before anything is written. It is 12 header bytes (tag,
			// total length, mesh count) plus, per MeshFilter child, two counts, 12 bytes per
			// vertex and 4 per index of submesh 0. One child with 4 vertices and 6 indices gives
			// 12+8+48+24 = 92.
			uint msglen = 12;
			int n = meshparent.transform.childCount;
			// With no children yet, the flag stays set and the send is tried again on the next
			// fixed step.
			if (n > 0)
			{
				int debugstarttime = Environment.TickCount;
				pleasesendmeshes = 0;
				for (int i = 0; i < n; i++)
				{
					var mf = meshparent.transform.GetChild(i).GetComponent<MeshFilter>();
					if (mf)
					{
						msglen += 4 * 2;
						int vcount = mf.sharedMesh.vertexCount;
						int indexcount = (int)mf.sharedMesh.GetIndexCount(0);
						msglen += (uint)(vcount * 4 * 3);
						msglen += (uint)(indexcount * 4);
					}
				}

				byte[] b = new byte[msglen];
				byte[] bb = BitConverter.GetBytes(0x13121110);
				int p = 0;
				Array.Copy(bb, 0, b, p, 4); p += bb.Length;
				// Leaves room for the total length, which is written at offset 4 once the body is
				// complete.
				p += 4;

				bb = BitConverter.GetBytes((uint)n);
				Array.Copy(bb, 0, b, p, 4); p += bb.Length;

				for (int i = 0; i < n; i++)
				{
					var mf = meshparent.transform.GetChild(i).GetComponent<MeshFilter>();
					if (mf)
					{
						int vcount = mf.sharedMesh.vertexCount;
						int indexcount = (int)mf.sharedMesh.GetIndexCount(0);
						bb = BitConverter.GetBytes((uint)vcount);
						Array.Copy(bb, 0, b, p, 4); p += bb.Length;

						System.Collections.Generic.List<Vector3> vertlist = new System.Collections.Generic.List<Vector3>();
						// The lists are filled from sharedMesh; the indices come from submesh 0
						// and are sent as 32-bit ints.
						mf.sharedMesh.GetVertices(vertlist);

						System.Collections.Generic.List<int> trilist = new System.Collections.Generic.List<int>();
						mf.sharedMesh.GetIndices(trilist, 0);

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
						for (int j = 0; j < indexcount; j++)
						{
							bb = BitConverter.GetBytes(trilist[j]);
							Array.Copy(bb, 0, b, p, 4); p += bb.Length;
						}
					}
				}
				// Logs how many milliseconds building the reply took.
				UnityEngine.Debug.LogWarning(Environment.TickCount - debugstarttime);
				bb = BitConverter.GetBytes(msglen);
				Array.Copy(bb, 0, b, 4, 4);
				writepipeserver(msglen, b);
			}
		}

		// Incoming layout: uint magic, float width, uint point count, then 12 bytes per point. The
		// 12-byte header must already be in the pipe before it is read; the points are then read
		// as they come.
		len = leninpipeserver();
		if (len >= 12)
		{
			// The tag is read before it is checked, so a mismatching tag drops these 4 bytes and
			// the rest of the data is left for later steps.
			readpipeserver(4, 4, b);
			uint magic = BitConverter.ToUInt32(b, 0);
			if (magic == 0x10111213)
            {
				// Removes only the nodes this script added earlier; spline.nodes[0] and [1] stay
				// and are repositioned below, so the spline must start with at least two nodes.
				for (int n = 0; n < nodes.Count; n++)
				{
					spline.RemoveNode(nodes[n]);
				}
				nodes = new System.Collections.Generic.List<SplineMesh.SplineNode>();

				if (len >= 12)
                { 
					readpipeserver(4, 4, b);
					float width = BitConverter.ToSingle(b, 0);
					// The width becomes a uniform scale on the spline's SplineMeshTiling
					// component.
					spline.GetComponent<SplineMesh.SplineMeshTiling>().scale = new Vector3(width, width, width);
					UnityEngine.Debug.LogWarning("width:" + width);


					readpipeserver(4, 4, b);
					uint pointcount = BitConverter.ToUInt32(b, 0);
					// The header is consumed, so the points are read here even if they have not
					// all reached the pipe yet; the long cast stops a large count from overflowing.
					{ 
						// b grows to fit but never shrinks; 1000 points need 12000 bytes and so
						// replace the 8192-byte buffer.
						if ((long)pointcount * 4 * 3 > b.Length)
						{
							b = new byte[pointcount * 4 * 3];
						}
						readpipeserver(pointcount* 4 * 3, pointcount * 4 * 3, b);
						// More than two points are read in pairs: each even-indexed point is a
						// node position, and the point after it is that node's direction. A list
						// with an odd count ends on a lone point whose direction is its own
						// position, so five points give three nodes from indices 0, 2 and 4.
						if (pointcount > 2)
						{
							UnityEngine.Debug.LogWarning("*1*");
							int k = 0;
							int cnt = 0;
							for (k = 0; k < pointcount; k += 2)
							{
								float px = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 0);
								float py = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 4);
								float pz = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 8);
								float dx;
								float dy;
								float dz;
								if (k == pointcount - 1)
								{
									dx = px;
									dy = py;
									dz = pz;
								}
								else
								{
									dx = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 12);
									dy = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 16);
									dz = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 20);
								}
								cnt++;
								// The first two nodes overwrite the spline's existing ones; every
								// later node is added and recorded in nodes so it can be removed
								// on the next request.
								if (cnt == 1)
								{ 
									spline.nodes[0].Position = new Vector3(px, py, pz);
									spline.nodes[0].Direction = new Vector3(dx, dy, dz);
								}
								else if (cnt == 2)
								{
									spline.nodes[1].Position = new Vector3(px, py, pz);
									spline.nodes[1].Direction = new Vector3(dx, dy, dz);
								}
								else
								{
									var v = new SplineMesh.SplineNode(new Vector3(px, py, pz), new Vector3(dx, dy, dz));
									spline.AddNode(v);
									nodes.Add(v);
								}
							}
							// With an even count the pair loop ends at index pointcount-2, so the
							// last point becomes an extra node whose direction is its own
							// position; the 12-point test request gives six paired nodes plus this
							// one.
							if ((pointcount & 1) == 0)
							{
								//in very rare cases we get an even numer of points and the last one would be missing:
								//   when the two last points have the same position but different direction.
								//   we simply add this missing one.
								UnityEngine.Debug.LogWarning("*3*");
								float px = BitConverter.ToSingle(b, (((int)pointcount) - 1) * 4 * 3 + 0);
								float py = BitConverter.ToSingle(b, (((int)pointcount) - 1) * 4 * 3 + 4);
								float pz = BitConverter.ToSingle(b, (((int)pointcount) - 1) * 4 * 3 + 8);
								var v = new SplineMesh.SplineNode(new Vector3(px, py, pz), new Vector3(px, py, pz));
								spline.AddNode(v);
								nodes.Add(v);
							}
						}
						else
						{
							// With at most two points, each point only moves nodes[0] or nodes[1]
							// and keeps its direction; zero points leave the spline unchanged
							// apart from the width and the removed nodes.
							UnityEngine.Debug.LogWarning("*2*");
							int cnt = 0;
							for (int k = 0; k < pointcount; k++)
							{
								cnt++;
								float px = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 0);
								float py = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 4);
								float pz = BitConverter.ToSingle(b, (k + 0) * 4 * 3 + 8);
								if (cnt == 1)
								{
									spline.nodes[0].Position = new Vector3(px, py, pz);
								}
								else if (cnt==2)
								{
									spline.nodes[1].Position = new Vector3(px, py, pz);
								}
								else
                                {
									var v = new SplineMesh.SplineNode(new Vector3(px, py, pz), new Vector3(px, py, pz));
									spline.AddNode(v);
									nodes.Add(v);
								}
							}
						}
						// Logs every node's position and direction after the update.
						for (int q=0;q<spline.nodes.Count;q++)
                        {
							UnityEngine.Debug.LogWarning("node" + q + " : x=" + spline.nodes[q].Position.x + " : y=" + spline.nodes[q].Position.y + " : z=" + spline.nodes[q].Position.z+ " : dx=" + spline.nodes[q].Direction.x + " : dy=" + spline.nodes[q].Direction.y + " : dz=" + spline.nodes[q].Direction.z);
						}
						// Requests a reply; it is sent at the start of a later FixedUpdate once
						// meshparent has children.
						pleasesendmeshes = 1;
					}
				}
			}
		}
	}
}
