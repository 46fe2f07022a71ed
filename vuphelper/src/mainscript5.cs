/*
 * Runs as a helper that serves a pipe whose name is "vuphelper" plus the first command-line
 * argument. Each frame poll handles at most one command from the pipe: build mesh colliders, build
 * box colliders, or build an Obi rope from a vertex path. After a rope's blueprint has been
 * generated, the setup coroutine raises a flag, and about a second later poll sends the rope's
 * rendered mesh back through the same pipe. The read buffer b, the rope and the collider container
 * are kept between frames and replaced by later commands. Update also quits when the caller's
 * window, given as the hex argument, no longer exists.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.Diagnostics.Contracts;


using System.Runtime.InteropServices;

using Obi;

public class mainscript5 : MonoBehaviour
{
  /// <summary>
  /// Test switch. When it is 1, Start also opens the client end of the same pipe, so this process
  /// talks to itself, and Update sends a sample rope on the D key and times the reply.
  /// </summary>
  static int thisisatest;
  /// <summary>
  /// Callback for EnumThreadWindows; returning true continues the enumeration.
  /// </summary>
  public delegate bool EnumThreadDelegate(IntPtr Hwnd, IntPtr lParam);

  /// <summary>
  /// Pipe functions from the native library. The read calls take a minimum and a maximum byte
  /// count, and this code treats their return value as the number of bytes read.
  /// </summary>
  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int openpipeserver(String name);

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int closepipeserver();

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int writepipeserver(uint len, byte[] data);

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int leninpipeserver();

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int readpipeserver(uint minlen, uint maxlen, byte[] data);

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int openpipeclient(String name);

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int closepipeclient();

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int writepipeclient(uint len, byte[] data);

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int leninpipeclient();

  [DllImport("pipecomdll2.dll", CallingConvention = CallingConvention.Cdecl)]
  public static extern int readpipeclient(uint minlen, uint maxlen, byte[] data);

  [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
  public static extern bool IsWindow(uint hwnd);

  /// <summary>
  /// The Win32 CloseWindow minimizes the window; it does not destroy it.
  /// </summary>
  [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
  public static extern bool CloseWindow(IntPtr hwnd);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

  [DllImport("Kernel32.dll", CallingConvention = CallingConvention.StdCall)]
  private static extern int GetCurrentThreadId();

 /// <summary>
 /// Enumerates the top-level windows of the calling thread and keeps only the first handle seen. It
 /// returns IntPtr.Zero when the thread has none.
 /// </summary>
 static IntPtr GetWindowHandle() {
      IntPtr returnHwnd = IntPtr.Zero;

      EnumThreadWindows(GetCurrentThreadId(), (hWnd, lParam) => {
        if (returnHwnd == IntPtr.Zero) {
          returnHwnd = hWnd;
        }

        return true;
      }, IntPtr.Zero);

      return returnHwnd;
    }
  int pipeserver;
  /// <summary>
  /// Start appends the first argument, so argument "1A2B" gives the pipe name "vuphelper1A2B".
  /// </summary>
  string pipeservername = "vuphelper";
  /// <summary>
  /// A box command rebuilds its colliders only when its count differs from this value.
  /// </summary>
  uint lastnbox = 0xFFFFFFFF;
  List<GameObject> ropes = new List<GameObject>();
  List<int> vlinkid = new List<int>();
  /// <summary>
  /// Shared read buffer of 100000 bytes. Box and rope commands replace it with a larger array when
  /// their payload would not fit; it never shrinks.
  /// </summary>
  byte[] b;
  /// <summary>
  /// Parsed as hex from the first argument, for example "1A2B" gives 6699. It stays 0 when parsing
  /// fails, and 0 turns off the window-alive check.
  /// </summary>
  UInt32 hwndcaller;
  int starttime;
  void Start () {
     // Minimizes the helper's own window at startup.
     CloseWindow(GetWindowHandle());

      String[] args = System.Environment.GetCommandLineArgs();
      if(args.Length >= 2)
      {
        pipeservername += args[1] ;
        // A non-hex argument only leaves hwndcaller at 0; the pipe name still carries the
        // argument.
        try {
          hwndcaller = Convert.ToUInt32(args[1],16);
          } catch (Exception e) {
          }
      }

      b = new byte[100000];
      pipeserver = openpipeserver(pipeservername);
      if(thisisatest==1)
      {
        openpipeclient(pipeservername);
      }
  }
  int notsooften;
  void Update () {
      // Checks the caller's window on every 500th frame instead of every frame.
      if(++notsooften >= 500)
      {
          notsooften = 0;
          if(hwndcaller!=0 && IsWindow(hwndcaller)==false)
          {
              Application.Quit();
          }
      }
      poll();

      if(thisisatest==1)
      {
      if(Input.GetKeyDown(KeyCode.D))
      {
        // Sample rope command: the code, width 0.1, a vertex count and 12 vertices. That is
        // 4+4+4+12·12 = 156 bytes, and only those 156 bytes of the 1024-byte buffer are written.
        byte[] sendmesh=new byte[1024];
        byte [] x = BitConverter.GetBytes(0x10111213);
        int destpos=0;
        Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
        x = BitConverter.GetBytes(0.1f);
        Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;

        List<Vector3> vertices = new List<Vector3>();
        vertices.Add(new Vector3( 1,1,1));
        vertices.Add(new Vector3( 2,1,1));
        vertices.Add(new Vector3( 2,2,1));
        vertices.Add(new Vector3( 2,2,2));
        vertices.Add(new Vector3( 2,3,2));
        vertices.Add(new Vector3( 2,3,3));
        vertices.Add(new Vector3( 3,3,3));
        vertices.Add(new Vector3( 3,3,4));
        vertices.Add(new Vector3( 3,4,4));
        vertices.Add(new Vector3( 4,4,4));
        vertices.Add(new Vector3( 4,4,14));
        vertices.Add(new Vector3( 4,24,14));
        x = BitConverter.GetBytes((uint)vertices.Count);
        Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
        for(var ij = 0; ij < vertices.Count; ij++)
        {
          x = BitConverter.GetBytes(vertices[ij].x);
          Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
          x = BitConverter.GetBytes(vertices[ij].y);
          Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
          x = BitConverter.GetBytes(vertices[ij].z);
          Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
        }
    writepipeclient((uint) destpos, sendmesh);
        starttime = System.Environment.TickCount;
      }
      // Reads the test reply. len was measured before the 4-byte header was consumed, so len-4
      // bytes remain to drain. The header value matches the one poll writes at the start of a mesh
      // reply, and the elapsed milliseconds are logged.
      int len = leninpipeclient();
      if(len>=4)
      {
        byte[] longbuffer = new byte[4];
        readpipeclient(4, 4, longbuffer);
        if(BitConverter.ToInt32(longbuffer,0) == 0x13121110)
        {
          Debug.LogError(System.Environment.TickCount - starttime);
          longbuffer = new byte[len-4];
          readpipeclient((uint)(len-4), (uint) (len-4), longbuffer);
        }
      }

     }
  }
  void OnDestroy () {
      closepipeserver();
      closepipeclient();
  }
  void FixedUpdate() {
  }
  /// <summary>
  /// Each of these reinterprets the bytes at startIndex in machine byte order; fixed pins the array
  /// while the pointer is read.
  /// </summary>
  public static unsafe int toint32(byte[] bytes, int startIndex)
  {
    fixed (byte* ptr = &bytes[startIndex])
      return *(int*) ptr;
  }
  public static unsafe uint touint32(byte[] bytes, int startIndex)
  {
    fixed (byte* ptr = &bytes[startIndex])
      return *(uint*) ptr;
  }
  public static unsafe short toint16(byte[] bytes, int startIndex)
  {
    fixed (byte* ptr = &bytes[startIndex])
      return *(short*) ptr;
  }
  public static unsafe ushort touint16(byte[] bytes, int startIndex)
  {
    fixed (byte* ptr = &bytes[startIndex])
      return *(ushort*) ptr;
  }
  public static unsafe float tosingle(byte[] bytes, int startIndex)
  {
    fixed (byte* ptr = &bytes[startIndex])
      return *(float*) ptr;
  }

  /// <summary>
  /// Set by setup once the rope blueprint is generated. poll sends the mesh once TickCount passes
  /// pleasesendmeshestime, then clears the flag.
  /// </summary>
  int pleasesendmeshes;
  int pleasesendmeshestime;


  public Mesh testmesh;

  /// <summary>
  /// The current rope. Each rope command destroys it and builds a new one.
  /// </summary>
  GameObject rope;
  /// <summary>
  /// Set in the inspector; new ropes are parented under it.
  /// </summary>
  public GameObject obisolver;
  /// <summary>
  /// Invisible cube whose children hold the received colliders. Destroying it removes all of them
  /// at once.
  /// </summary>
  GameObject colliders;

  /// <summary>
  /// Works in two phases each frame: first send a pending rope mesh, then read and handle at most
  /// one command.
  /// </summary>
  void poll() {
    int len;
    if(pleasesendmeshes!=0 && System.Environment.TickCount >= pleasesendmeshestime)
    {
      pleasesendmeshes=0;
      MeshFilter f = rope.GetComponent<MeshFilter>();
      // Nothing is sent when the rope has no MeshFilter or an empty mesh, and the flag is still
      // cleared.
      if(f!=null && f.sharedMesh!=null && f.sharedMesh.vertexCount > 0)
      {
        // The reply starts with a code, the total length and the value 1, followed by the vertex
        // count, xyz floats, the index count and the indices of submesh 0. sendlen = 20 + 12 per
        // vertex + 8 per index, so 10 vertices and 30 indices give 380 bytes.
        uint sendlen=4 + 8; {
          int start = System.Environment.TickCount;
          sendlen += 2*4;
          int nverts = f.sharedMesh.vertexCount;
          int nindices = (int)f.sharedMesh.GetIndexCount(0);
          sendlen += (uint)(nverts*4*3);
          sendlen += (uint)(nindices*4*2);
          byte[] sendmesh=new byte[sendlen];
          byte [] x = BitConverter.GetBytes(0x13121110);
          int destpos=0;
          Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
          // Leaves room for the total length, which is only patched in after the whole array is
          // filled.
          destpos += 4;
          x = BitConverter.GetBytes(1);
          Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
          x = BitConverter.GetBytes(nverts);
          Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;

          List<Vector3> vertices = new List<Vector3>();
          f.sharedMesh.GetVertices(vertices);
          List<int> triangles = new List<int>();
          f.sharedMesh.GetIndices(triangles, 0);

          for(var ij = 0; ij < nverts; ij++)
          {
            x = BitConverter.GetBytes(vertices[ij].x);
            Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
            x = BitConverter.GetBytes(vertices[ij].y);
            Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
            x = BitConverter.GetBytes(vertices[ij].z);
            Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
          }

          x = BitConverter.GetBytes(nindices);
          Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
          for(var ij = 0; ij < nindices; ij++)
          {
            x = BitConverter.GetBytes(triangles[ij]);
            Array.Copy(x, 0, sendmesh, destpos, 4);destpos+= x.Length;
          }
          // Logs how many milliseconds building the reply took.
          UnityEngine.Debug.LogWarning(System.Environment.TickCount-start);

          // Writes sendlen into the reserved slot at offset 4.
          x = BitConverter.GetBytes(sendlen);
          Array.Copy(x, 0, sendmesh, 4, 4);
          writepipeserver(sendlen, sendmesh);
        }
      }
    }
    len = leninpipeserver();
    { if(len>= 8)
    {
      readpipeserver(4, 4, b);
      int cmd = BitConverter.ToInt32(b,0);

      switch(cmd) {
        // Mesh colliders. The payload is a collider count; for each collider, a submesh count and
        // a vertex count, then xyz floats, then for each submesh an index count and its indices.
        case 0x10111215:
       if(colliders)Destroy(colliders);
        colliders = GameObject.CreatePrimitive(PrimitiveType.Cube);
        colliders.GetComponent<Renderer>().enabled = false;
        if(len>= (4+4))
        {
          readpipeserver(4, 4, b);
          uint ncolliders = BitConverter.ToUInt32(b,0);
          for(uint icollider=0;icollider<ncolliders;++icollider)
          {
          // A short header read skips that collider, and the next iteration reads on from wherever
          // the stream is.
          if( readpipeserver(8, 8, b) == 8)
          {
            uint index = touint32(b, 0);
            uint length = touint32(b, 4);
            int j;
            // Twelve bytes per vertex: 100 vertices need 1200 bytes.
            byte[] points = new byte[length * 4 * 3];
            if (readpipeserver(length * 4 * 3, length * 4 * 3, points) == length * 4 * 3)
            {
              var mesh = new Mesh();
              Vector3[] vertices = new Vector3[length * 3];
              for (j = 0; j < length; j++)
              {
                vertices[j].x = tosingle(points, (j * 4 * 3) + 0);
                vertices[j].y = tosingle(points, (j * 4 * 3) + 4);
                vertices[j].z = tosingle(points, (j * 4 * 3) + 8);
              }
              mesh.vertices = vertices;

              // The submesh count is set before SetTriangles so that every isub index is valid.
              // Here index holds that count.
              mesh.subMeshCount = (int)index;
              for (uint isub = 0; isub < index; ++isub)
              {
                if( readpipeserver(4, 4, b) == 4)
                {
                  uint length2 = touint32(b, 0);
                  points = new byte[length2 * 4];
                  if (readpipeserver(length2 * 4, length2 * 4, points) == length2 * 4)
                  {
                    int[] pts = new int[length2];
                    for (int k = 0; k < length2; k++)
                    {
                      pts[k] = toint32(points, (k * 4) + 0);
                    }
                    mesh.SetTriangles(pts, (int)isub);
                  }
                }
              }
              // Each collider is a child of the container, with a MeshCollider for the received
              // mesh and an ObiCollider of thickness 0.1.
              GameObject collider = new GameObject();
              collider.transform.parent = colliders.transform;
              MeshCollider thiscollider = collider.AddComponent<MeshCollider>();
              thiscollider.sharedMesh = mesh;
              var ci = collider.AddComponent<ObiCollider>();
              ci.Thickness = 0.1f;
      }
      }
      }
      }
       
      break;
      // Box colliders. The payload is a count, then 24 bytes per box: center xyz and size xyz.
      case 0x10111214:
      {
      if(len>= (4+4))
      {
        readpipeserver(4, 4, b);
        uint ncoll = BitConverter.ToUInt32(b,0);
        // Integer division: 5000 boxes need 120000 bytes, which is more than the 4166 boxes the
        // 100000-byte buffer holds, so the buffer is replaced.
        if(ncoll > b.Length/(3*4*2)) b = new byte[ncoll*3*4*2];
        if(readpipeserver(ncoll*3*4*2, ncoll*3*4*2, b) == ncoll*3*4*2)
        {

          if(lastnbox!=ncoll)
        {
       if(colliders)Destroy(colliders);
        
        colliders = GameObject.CreatePrimitive(PrimitiveType.Cube);
        colliders.GetComponent<Renderer>().enabled = false;
        for(var ic=0;ic<ncoll;++ic)
        {
        // A cube primitive already carries a BoxCollider, which GetComponent then retrieves and
        // fills in. The renderer is turned off so only the collider acts.
        GameObject collider = GameObject.CreatePrimitive(PrimitiveType.Cube);
        collider.GetComponent<Renderer>().enabled = false;
        collider.transform.parent = colliders.transform;

          float ox=0,oy=0,oz=0;
          // Box ic starts at byte ic·24: floats 0–2 are the center and floats 3–5 are the size.
          ox = BitConverter.ToSingle(b,ic*4*3*2+0*4);
          oy = BitConverter.ToSingle(b,ic*4*3*2+1*4);
          oz = BitConverter.ToSingle(b,ic*4*3*2+2*4);
          float dx=0,dy=0,dz=0;
          dx = BitConverter.ToSingle(b,ic*4*3*2+3*4);
          dy = BitConverter.ToSingle(b,ic*4*3*2+4*4);
          dz = BitConverter.ToSingle(b,ic*4*3*2+5*4);


        BoxCollider thiscollider;
        thiscollider = collider.GetComponent<BoxCollider>();
        thiscollider.center = new Vector3(ox,oy,oz);
        thiscollider.size = new Vector3(dx,dy,dz);
        var ci = collider.AddComponent<ObiCollider>();
        ci.Thickness = 0.1f;
        }

        }
        }
      }
      }
      break;
      // Rope. The payload is a width float, a vertex count, then xyz floats for each vertex.
      case 0x10111213:
    {
      if(len>=(4+4))
      {
        readpipeserver(4, 4, b);
        float size = BitConverter.ToSingle(b,0);
        Debug.LogWarning("width:" + size);
        readpipeserver(4, 4, b);
        UInt32 nverts = BitConverter.ToUInt32(b,0);
        if(nverts > b.Length/(3*4)) b = new byte[nverts*3*4];
        if(readpipeserver(nverts*3*4, nverts*3*4, b) == nverts*3*4)
        {

          // The blueprint is reached through the old rope, so it is destroyed before the rope
          // itself.
          if(rope)Destroy(rope.GetComponent<ObiRope>().ropeBlueprint);
          if(rope)Destroy(rope);
          // Parenting under obisolver places the rope inside that solver's hierarchy. The extruded
          // renderer uses the section loaded from Resources, and the path smoother decimates and
          // smooths the path.
          rope = new GameObject("rope", typeof(ObiRope),typeof(ObiRopeExtrudedRenderer),typeof(ObiPathSmoother));
          rope.transform.parent = obisolver.transform;
          ObiRope r = rope.GetComponent<ObiRope>();
          r.selfCollisions = true;
          r.surfaceCollisions = true;
          var section = Resources.Load<ObiRopeSection>("DefaultRopeSection");
          rope.GetComponent<ObiRopeExtrudedRenderer>().section = section;
          ObiPathSmoother p = rope.GetComponent<ObiPathSmoother>();
          p.decimation = 0.464f;
          p.smoothing = 3;

          // With fewer than 2 vertices the new rope keeps no blueprint and no mesh is sent.
          if(nverts>=2)
          {
          // Collides with every category and puts the rope in category 0.
          int filter = ObiUtils.MakeFilter(ObiUtils.CollideWithEverything, 0);
        var blueprint = ScriptableObject.CreateInstance<ObiRopeBlueprint>();
        // Resolution of the generated particles along the path.
        blueprint.resolution = 0.5f; //for vuphelper to generate a bigger mesh
        Vector3 lastvertex = Vector3.zero;
        Vector3 vertex;
      Vector3 newvertex;
      Vector3 tangent = Vector3.zero;
      ObiParticleGroup particleGroup = ScriptableObject.CreateInstance<ObiParticleGroup>();
      int i;
        // Adds a control point at every vertex except the last. Each point uses the direction to
        // the next vertex as its tangent, and its thickness is size·50, so width 0.1 gives 5.
        for(i=0;i<nverts-1;++i)
        {
          float x = BitConverter.ToSingle(b,i*4*3+0);
          float y = BitConverter.ToSingle(b,i*4*3+4);
          float z = BitConverter.ToSingle(b,i*4*3+8);
          float nx = BitConverter.ToSingle(b,(i+1)*4*3+0);
          float ny = BitConverter.ToSingle(b,(i+1)*4*3+4);
          float nz = BitConverter.ToSingle(b,(i+1)*4*3+8);
          newvertex = new Vector3(nx, ny, nz);
          vertex = new Vector3(x,y,z);
          // After the loop this holds the final vertex.
          lastvertex = new Vector3(nx, ny, nz);
          tangent = (newvertex-vertex).normalized;
        blueprint.path.AddControlPoint(vertex, -tangent, tangent, new Vector3(0,0,0), 0.1f, 0.1f, size*50, filter, Color.white, ""+i);  // Adding control points automatically refreshes the path.

          // Pins the first control point's group to the rope transform.
          if(i==0)
          {
            ObiParticleAttachment attach = rope.AddComponent<ObiParticleAttachment>();
            attach.target = rope.transform;
            attach.attachmentType = ObiParticleAttachment.AttachmentType.Static;
            attach.particleGroup = blueprint.groups[i];
          }
        }
        // The last point reuses the final tangent. i now equals nverts-1, so groups[i] is this
        // point's group.
        blueprint.path.AddControlPoint(lastvertex, -tangent, tangent, Vector3.up, 0.1f, 0.1f, size*50, filter, Color.white, ""+i);
            // Pins the end as well, so the rope is fixed at both ends.
            ObiParticleAttachment lastattach = rope.AddComponent<ObiParticleAttachment>();
            lastattach.target = rope.transform;
            lastattach.attachmentType = ObiParticleAttachment.AttachmentType.Static;
            lastattach.particleGroup = blueprint.groups[i];

        // The blueprint is assigned first and then generated by the coroutine.
        r.ropeBlueprint = blueprint;
        StartCoroutine(setup());
        }
      }
      }
      break; }
    }}
  }
  }
  void ongenerated(ObiActorBlueprint blueprint) {
  }
  /// <summary>
  /// Waits for the blueprint's Generate coroutine to finish, then schedules the mesh reply 1000 ms
  /// later. The delay gives the rope time to settle and render before poll reads its mesh.
  /// </summary>
  IEnumerator setup () {

    var r = rope.GetComponent<ObiRope>();

    // Generate the rope blueprint:
    yield return StartCoroutine(r.ropeBlueprint.Generate());

    pleasesendmeshes=1;
    pleasesendmeshestime=System.Environment.TickCount + 1000;
  }
}
