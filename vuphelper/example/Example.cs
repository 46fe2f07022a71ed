// The example: the host's part that the Unity player plays for vuphelper. It builds the scene a
// script expects, with the fields a Unity scene would set, and runs the player loop until
// Application.Quit.
//   vuphelper <caller pid in hex> mainscript|mainscript2|mainscript4|mainscript5|obi
// The scripts read the caller's pid as their first argument (GetCommandLineArgs()[1]); the scene
// is the last argument.
using System;
using System.Collections;
using Obi;
using SplineMesh;
using UnityEngine;

public static class Example
{
	public static int Main(string[] args)
	{
		string scene = args.Length > 0 ? args[args.Length - 1] : "";
		switch (scene)
		{
			case "mainscript":
				GameObject s = new GameObject("spline", typeof(Spline), typeof(SplineMeshTiling));
				mainscript m = new GameObject("vuphelper").AddComponent<mainscript>();
				m.spline = s.GetComponent<Spline>();
				m.meshparent = s.transform.GetChild(0).gameObject;
				break;
			case "mainscript2":
				new GameObject("vuphelper", typeof(mainscript2));
				break;
			case "mainscript4":
				new GameObject("vuphelper").AddComponent<mainscript4>().obisolver = new GameObject("solver", typeof(ObiSolver));
				break;
			case "mainscript5":
				new GameObject("vuphelper").AddComponent<mainscript5>().obisolver = new GameObject("solver", typeof(ObiSolver));
				break;
			case "obi":
				new ObiScene();
				break;
			default:
				Console.Error.WriteLine("usage: vuphelper <caller pid in hex> mainscript|mainscript2|mainscript4|mainscript5|obi");
				return 2;
		}
		PlayerLoop.Run();
		return 0;
	}
}

// Two ropes dropping onto a box that blinks where they touch it; the solver highlights touched
// colliders and keeps its particle contacts; rope A is kicked on Space, draws its particles' frames
// and is followed by a marker at its centre of mass.
public class ObiScene
{
	public GameObject solver, box, follower;
	public ObiRope[] ropes;

	public ObiScene()
	{
		solver = new GameObject("solver", typeof(ColliderHighlighter), typeof(CollisionEventHandler));
		box = GameObject.CreatePrimitive(PrimitiveType.Cube);
		box.transform.position = new Vector3(0, -0.5f, 0);
		box.GetComponent<BoxCollider>().size = new Vector3(4, 0.2f, 4);
		box.AddComponent<ObiCollider>();
		box.AddComponent<Blinker>().highlightColor = Color.red;
		ropes = new[] { Rope("rope A", new Vector3(-1.5f, 0.5f, 0), new Vector3(1.5f, 0.5f, 0)), Rope("rope B", new Vector3(0, 1, -1.5f), new Vector3(0, 1, 1.5f)) };
		ropes[0].gameObject.AddComponent<AddRandomVelocity>();
		ropes[0].gameObject.AddComponent<DebugParticleFrames>().size = 0.1f;
		follower = new GameObject("centre of mass");
		ActorCOMTransform com = follower.AddComponent<ActorCOMTransform>();
		com.actor = ropes[0];
		com.offset = new Vector3(0, 0.2f, 0);
		new GameObject("view").AddComponent<ObiSceneView>().scene = this;
	}

	// A straight rope of radius 0.1, its blueprint generated beforehand as a scene's asset is.
	ObiRope Rope(string name, Vector3 from, Vector3 to)
	{
		ObiRopeBlueprint bp = ScriptableObject.CreateInstance<ObiRopeBlueprint>();
		int filter = ObiUtils.MakeFilter(ObiUtils.CollideWithEverything, 0);
		bp.path.AddControlPoint(from, Vector3.zero, Vector3.zero, Vector3.up, 0.1f, 0.1f, 1, filter, Color.white, "start");
		bp.path.AddControlPoint(to, Vector3.zero, Vector3.zero, Vector3.up, 0.1f, 0.1f, 1, filter, Color.white, "end");
		IEnumerator generate = bp.Generate();
		while (generate.MoveNext()) { }
		GameObject o = new GameObject(name, typeof(ObiRope), typeof(ObiRopeExtrudedRenderer));
		o.transform.parent = solver.transform;
		o.GetComponent<ObiRopeExtrudedRenderer>().section = Resources.Load<ObiRopeSection>("DefaultRopeSection");
		ObiRope rope = o.GetComponent<ObiRope>();
		rope.ropeBlueprint = bp;
		return rope;
	}
}

// What a Unity window would show of the obi scene, printed once a second: the centre-of-mass marker,
// the box's colour, the solver's particle contacts, rope A's speed and the gizmos drawn.
public class ObiSceneView : MonoBehaviour
{
	public ObiScene scene;
	float next;

	void LateUpdate()
	{
		if (Time.time < next) return;
		next = Time.time + 1;
		ObiRope a = scene.ropes[0];
		float speed = 0;
		foreach (int k in a.solverIndices) speed = Math.Max(speed, ((Vector3)a.solver.velocities[k]).magnitude);
		Console.WriteLine("t=" + Time.time.ToString("0.0") + " marker " + scene.follower.transform.position + " box " + scene.box.GetComponent<Renderer>().material.color
			+ " particle contacts " + scene.solver.GetComponent<CollisionEventHandler>().contactCount + " rope A top speed " + speed.ToString("0.00") + " gizmos " + Gizmos.drawn.Count);
	}
}
