using System;
using UnityEngine;
using System.Collections;
using System.Runtime.InteropServices;
using Obi;
using VectorShapes;
using System.Collections.Generic;

public class mainscript4 : MonoBehaviour {

	private static int thisisatest;
	private int pipeserver;
	public delegate bool EnumThreadDelegate(IntPtr Hwnd, IntPtr lParam);
	[DllImport("pipecomdll2.dll")]
	public static extern int openpipeserver(string name);
	[DllImport("pipecomdll2.dll")]
	public static extern int closepipeserver();
	[DllImport("pipecomdll2.dll")]
	public static extern int writepipeserver(uint len, byte[] data);
	[DllImport("pipecomdll2.dll")]
	public static extern int leninpipeserver();
	[DllImport("pipecomdll2.dll")]
	public static extern int readpipeserver(uint minlen, uint maxlen, byte[] data);
	[DllImport("pipecomdll2.dll")]
	public static extern int openpipeclient(string name);
	[DllImport("pipecomdll2.dll")]
	public static extern int closepipeclient();
	[DllImport("pipecomdll2.dll")]
	public static extern int writepipeclient(uint len, byte[] data);
	[DllImport("pipecomdll2.dll")]
	public static extern int leninpipeclient();
	[DllImport("pipecomdll2.dll")]
	public static extern int readpipeclient(uint minlen, uint maxlen, byte[] data);
	[DllImport("user32.dll")]
	public static extern bool IsWindow(uint hwnd);
	[DllImport("user32.dll")]
	public static extern bool CloseWindow(IntPtr hwnd);
	string pipeservername="vuphelper";
	private uint hwndcaller;
	int starttime=0;
	static private IntPtr GetWindowHandle() {
		IntPtr returnHwnd = IntPtr.Zero;
		
		EnumThreadWindows(GetCurrentThreadId(), (hWnd, lParam) => {
			if (returnHwnd == IntPtr.Zero)
			{
				returnHwnd = hWnd;
				
			}
			
			return true;
		}, IntPtr.Zero);
		return returnHwnd;
	}
	
	[DllImport("user32.dll")]
	private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);
	
	[DllImport("Kernel32.dll")]
	private static extern int GetCurrentThreadId();
	
	// Use this for initialization
	void Start () {
		CloseWindow(GetWindowHandle());
		string[] args = System.Environment.GetCommandLineArgs();
		if(args.Length >= 2) {
			pipeservername += args[1];
			try {
				hwndcaller= System.Convert.ToUInt32(args[1],16);

			} catch (System.Exception) {

			}
		}
		b = new byte[100000];
		pipeserver=openpipeserver( pipeservername);
		if (thisisatest == 1) {
			openpipeclient (pipeservername);
		}
	}

	int notsooften=0;
	// Update is called once per frame
	int pleasesendmeshes=0;
	void Update () {
		if( ++notsooften >= 500) {
			notsooften = 0;
			if( hwndcaller != 0 && !IsWindow(hwndcaller)) {
				
				#if UNITY_STANDALONE
				Application.Quit();
				#endif
			}
		}
		poll();
		if ( thisisatest == 1) {
			if (Input.GetKeyDown (KeyCode.D)) {
				byte[] data1 = new byte[1024];
				byte[] val1 = System.BitConverter.GetBytes (0x10111213);
				int i = 0;
				System.Array.Copy (val1, 0, data1, i, 4);
				i = i + val1.Length;
				val1 = System.BitConverter.GetBytes (0.1f);
				System.Array.Copy (val1, 0, data1, i, 4);
				i = i + val1.Length;
				List<Vector3> testvectors = new List<Vector3> ();
				testvectors.Add (new Vector3 (1f, 1f, 1f));
				testvectors.Add (new Vector3 (2f, 1f, 1f));
				testvectors.Add (new Vector3 (2f, 2f, 1f));
				testvectors.Add (new Vector3 (2f, 2f, 2f));
				testvectors.Add (new Vector3 (2f, 3f, 2f));
				testvectors.Add (new Vector3 (2f, 3f, 3f));
				testvectors.Add (new Vector3 (3f, 3f, 3f));
				testvectors.Add (new Vector3 (3f, 3f, 4f));
				testvectors.Add (new Vector3 (3f, 4f, 4f));
				testvectors.Add (new Vector3 (4f, 4f, 4f));
				testvectors.Add (new Vector3 (4f, 4f, 14f));
				testvectors.Add (new Vector3 (4f, 24f, 14f));
				val1 = System.BitConverter.GetBytes ((UInt32)(testvectors.Count));
				System.Array.Copy (val1, 0, data1, i, 4);
				i = i + val1.Length;

				for (int k = 0; k < testvectors.Count; k++) {
					val1 = System.BitConverter.GetBytes (testvectors [k].x);
					System.Array.Copy (val1, 0, data1, i, 4);
					i = i + val1.Length;
					val1 = System.BitConverter.GetBytes (testvectors [k].y);
					System.Array.Copy (val1, 0, data1, i, 4);
					i = i + val1.Length;
					val1 = System.BitConverter.GetBytes (testvectors [k].z);
					System.Array.Copy (val1, 0, data1, i, 4);
					i = i + val1.Length;
				}
				writepipeclient ((uint)i, data1);
				starttime = Environment.TickCount;
			}
			int avail2 = leninpipeclient ();

			if (avail2 >= 4) {
				byte[] data = new byte[4];
				readpipeclient (4, 4, data);
				Int32 magic = BitConverter.ToInt32 (data, 0);
				if (magic == 0x13121110) {
					Debug.LogError(Environment.TickCount-starttime);
					data = new byte[(avail2 - 4)];
					readpipeclient ((uint)(avail2 - 4), (uint)(avail2 - 4), data);

				}
			}
		}
	}

	void OnDestroy() {
		closepipeserver ();
		closepipeclient();
	}
	private uint lastnbox=0xffffffff;
	 byte[] b;

	void FixedUpdate() {
	}
	GameObject rope;
	public GameObject obisolver;
	public Mesh testmesh;
	GameObject colliders;
	void poll() {
		if (pleasesendmeshes != 0 && --pleasesendmeshes ==0) {
			MeshFilter meshfilter;
			meshfilter = rope.GetComponent<MeshFilter> ();
			if(meshfilter != null && meshfilter.sharedMesh!=null && meshfilter.sharedMesh.vertexCount > 0) {
				uint len=12;
				pleasesendmeshes=0;
				int start=Environment.TickCount;
				len+=8;
				int vertices=meshfilter.sharedMesh.vertexCount;
				int indices=(int)meshfilter.sharedMesh.GetIndexCount(0);
				len += (uint)(vertices  * 4 * 3);
	     		len += (uint)(indices * 4 * 2);
		     	byte[] data = new byte[len];

		     	byte[] val = System.BitConverter.GetBytes ((UInt32)0x13121110);
				int i = 0;
				System.Array.Copy (val, 0, data, i, 4);
				i = i + val.Length;
				i=i+4;
				val = System.BitConverter.GetBytes ((UInt32)1);
				System.Array.Copy (val, 0, data, i, 4);
				i = i + val.Length;
		        val = System.BitConverter.GetBytes ((UInt32)vertices);
		        System.Array.Copy (val, 0, data, i, 4);
		        i = i + val.Length;
				List<Vector3> vert = new List<Vector3>();
				meshfilter.sharedMesh.GetVertices(vert);
				List<int> tri = new List<int>();
				meshfilter.sharedMesh.GetIndices(tri,0);
		     	for(int j=0;j<vertices;j++) {
				val = System.BitConverter.GetBytes(vert[j].x);
				System.Array.Copy (val, 0, data, i, 4);
				i = i + val.Length;
				val = System.BitConverter.GetBytes(vert[j].y);
				System.Array.Copy (val, 0, data, i, 4);
				i = i + val.Length;
				val = System.BitConverter.GetBytes(vert[j].z);
				System.Array.Copy (val, 0, data, i, 4);
				i = i + val.Length;

		     	}
				val = System.BitConverter.GetBytes ((UInt32)(indices));
				System.Array.Copy (val, 0, data, i, 4);
				i = i + val.Length;
		     	for(int j=0;j<indices;j++) {
				val = System.BitConverter.GetBytes(tri[j]);
				System.Array.Copy (val, 0, data, i, 4);
				i = i + val.Length;
		     	}
				Debug.LogWarning(Environment.TickCount-start);
		     	val = System.BitConverter.GetBytes (len);
				System.Array.Copy (val, 0, data, 4, 4);
				writepipeserver(len,data);
		     }
		}
		int avail=leninpipeserver ();
		if (avail >= 8) {
			readpipeserver (4, 4, b);
			Int32 magic = BitConverter.ToInt32 (b, 0);
			if (magic == 0x10111213 && avail >= 8) {
				readpipeserver (4, 4, b);
				float width=BitConverter.ToSingle(b,0);
		        Debug.LogWarning("width:"+width.ToString());
				readpipeserver (4, 4, b);
				UInt32 pointcount=BitConverter.ToUInt32(b,0);
				if(pointcount > b.Length/(4*3)) b = new byte[pointcount*4*3];
				if(readpipeserver(pointcount*4*3,pointcount*4*3,b) == pointcount*4*3) {
					if (rope) {
						Destroy(rope.GetComponent<ObiRope>().ropeBlueprint);
						Destroy(rope);
					}
					rope = new GameObject("rope", typeof(ObiRope), typeof(ObiRopeExtrudedRenderer),typeof(ObiPathSmoother));
					rope.transform.parent = obisolver.transform;
					ObiRope ropecomp = rope.GetComponent <ObiRope> ();
					ropecomp.selfCollisions=true;
					ropecomp.surfaceCollisions=true;
					ObiRopeExtrudedRenderer rend = rope.GetComponent <ObiRopeExtrudedRenderer> ();
					rend.section = Resources.Load <ObiRopeSection> ("DefaultRopeSection");
					ObiPathSmoother smoother = rope.GetComponent <ObiPathSmoother> ();
					smoother.decimation = 0.464f;
					smoother.smoothing=3;
					if (pointcount >= 2) {
					int chainfilter = ObiUtils.MakeFilter (ObiUtils.CollideWithEverything, 0);
					ObiRopeBlueprint blueprint = ScriptableObject.CreateInstance<ObiRopeBlueprint> ();

					blueprint.resolution = 0.5f;

					int k;
					Vector3 pos = new Vector3 (0, 0, 0), next=new Vector3 (0, 0, 0), dir=new Vector3 (0, 0, 0);
					for (k = 0; k < pointcount-1; k++) {
						float currx=BitConverter.ToSingle(b,k*4*3);
						float curry=BitConverter.ToSingle(b,k*4*3+4);
						float currz=BitConverter.ToSingle(b,k*4*3+8);
						float nextx=BitConverter.ToSingle(b,(k+1)*4*3);
						float nexty=BitConverter.ToSingle(b,(k+1)*4*3+4);
						float nextz=BitConverter.ToSingle(b,(k+1)*4*3+8);
						next.x = nextx;
						next.y = nexty;
						next.z = nextz;
						pos.x=currx;
						pos.y=curry;
						pos.z=currz;
						dir = (next - pos).normalized;
						blueprint.path.AddControlPoint(pos,-dir,dir,new Vector3(0,0,0),0.10f,0.10f, width*50f, chainfilter,Color.white, k.ToString());
						if(k==0) {
							ObiParticleAttachment attachment=rope.AddComponent<ObiParticleAttachment>();
							attachment.target=rope.transform;
							attachment.attachmentType=ObiParticleAttachment.AttachmentType.Static;
							attachment.particleGroup=blueprint.groups[k];
						}
					}
					blueprint.path.AddControlPoint(next,-dir,dir,Vector3.up,0.10f, 0.10f, width*50f, chainfilter, Color.white, k.ToString());

					ObiParticleAttachment attachment2=rope.AddComponent<ObiParticleAttachment>();
					attachment2.target=rope.transform;
						attachment2.attachmentType=ObiParticleAttachment.AttachmentType.Static;
						attachment2.particleGroup=blueprint.groups[k];

					ropecomp.ropeBlueprint = blueprint;
					StartCoroutine(setup());
					}

				}
			} else if (magic == 0x10111214 && avail>=8) {
				readpipeserver (4, 4, b);
				UInt32 nbox = BitConverter.ToUInt32 (b, 0);
				if(nbox > b.Length/(4*3*2)) b = new byte[nbox*4*3*2];
				if(readpipeserver(nbox*4*3*2,nbox*4*3*2,b) == nbox*4*3*2) {
					if(lastnbox!=nbox) {
						if(colliders) {
							Destroy(colliders);
						}
						colliders=GameObject.CreatePrimitive(PrimitiveType.Cube);
						
						colliders.GetComponent<Renderer>().enabled=false;			
					for(int k=0;k<nbox;k++ ) {
						GameObject x = GameObject.CreatePrimitive (PrimitiveType.Cube);
					
						x.GetComponent<Renderer> ().enabled = false;
					
						x.transform.parent=colliders.transform;

						float cx=0.0f,cy=0.0f,cz=0.0f;
						cx=BitConverter.ToSingle(b,k*4*3*2);
						cy=BitConverter.ToSingle(b,k*4*3*2+4);
						cz=BitConverter.ToSingle(b,k*4*3*2+8);
						float sx=0.0f,sy=0.0f,sz=0.0f;
						sx=BitConverter.ToSingle(b,k*4*3*2+12);
						sy=BitConverter.ToSingle(b,k*4*3*2+16);
						sz=BitConverter.ToSingle(b,k*4*3*2+20);
						BoxCollider collider=x.GetComponent<BoxCollider>();
						collider.center=new Vector3(cx,cy,cz);
						sx+=0.2f;
						sy+=0.2f;
						sz+=0.2f;
						collider.size=new Vector3(sx,sy,sz);
							x.AddComponent<ObiCollider>();

					}
					}
				}
			}

		}

	}
	IEnumerator setup() {

			ObiRope ropecomp = rope.GetComponent <ObiRope> ();

			yield return StartCoroutine (ropecomp.ropeBlueprint.Generate ());

			pleasesendmeshes=5;
	}
	void ongenerated(ObiActorBlueprint blueprint) {
	}
}
