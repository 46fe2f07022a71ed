// Stand-in for the Unity player's loop: each frame it calls the behaviours' private messages by
// reflection (Start, FixedUpdate, Update, LateUpdate, OnDrawGizmos; Awake and OnEnable come when a
// behaviour is added, OnDisable and OnDestroy when it is destroyed), runs the coroutines after
// Update and destroys what Object.Destroy queued at the end of the frame. Run() loops at about
// 100 frames a second until Application.Quit; FixedUpdate comes every Time.fixedDeltaTime, at
// most once a frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class PlayerLoop
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<Object> destroyQueue = new List<Object>();
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		static float sinceFixed;
		public static int frameCount { get; private set; }
		public const float frameInterval = 0.01f;

		// Runs frames in real time until Application.Quit, then destroys the scene.
		public static void Run()
		{
			Application.quitting = false;
			Stopwatch clock = Stopwatch.StartNew();
			double last = 0;
			while (!Application.quitting)
			{
				Input.ReadConsole();
				double now = clock.Elapsed.TotalSeconds;
				Frame((float)(now - last));
				last = now;
				int wait = (int)((last + frameInterval - clock.Elapsed.TotalSeconds) * 1000);
				if (wait > 0) Thread.Sleep(wait);
			}
			DestroyAll();
		}

		// One frame that advances the time by dt.
		public static void Frame(float dt)
		{
			Input.NewFrame();
			Time.time += dt;
			foreach (Behaviour b in behaviours.ToArray())
			{
				if (b is MonoBehaviour m && m && m.enabled && !m.started)
				{
					m.started = true;
					Send(m, "Start");
				}
			}
			sinceFixed += dt;
			if (sinceFixed >= Time.fixedDeltaTime)
			{
				sinceFixed = Math.Min(sinceFixed - Time.fixedDeltaTime, Time.fixedDeltaTime);
				Time.deltaTime = Time.fixedDeltaTime;
				Each("FixedUpdate");
			}
			Time.deltaTime = dt;
			Each("Update");
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (c.startFrame != frameCount) c.Step();
			}
			coroutines.RemoveAll(c => c.done);
			Each("LateUpdate");
			Gizmos.drawn.Clear();
			foreach (Behaviour b in behaviours.ToArray())
			{
				if (!b || !b.enabled) continue;
				Gizmos.matrix = Matrix4x4.identity;
				Gizmos.color = Color.white;
				Gizmos.drawing = b;
				Send(b, "OnDrawGizmos");
			}
			Gizmos.drawing = null;
			while (destroyQueue.Count > 0)
			{
				Object o = destroyQueue[0];
				destroyQueue.RemoveAt(0);
				DestroyNow(o);
			}
			frameCount++;
		}

		// Destroys every object of the scene (what quitting does).
		public static void DestroyAll()
		{
			foreach (GameObject g in objects.ToArray())
			{
				if (g.transform.parent == null) DestroyNow(g);
			}
			destroyQueue.Clear();
			coroutines.Clear();
			sinceFixed = 0;
		}

		internal static void Attach(Behaviour b)
		{
			behaviours.Add(b);
			Send(b, "Awake");
			if (b.enabled) Send(b, "OnEnable");
		}

		static void Each(string message)
		{
			foreach (Behaviour b in behaviours.ToArray())
			{
				if (b && b.enabled) Send(b, message);
			}
		}

		// Calls a parameterless message declared anywhere in the behaviour's class chain; an
		// exception in it is logged and the loop goes on, as in the engine.
		internal static void Send(Behaviour b, string message)
		{
			Type type = b.GetType();
			if (!messages.TryGetValue((type, message), out MethodInfo m))
			{
				for (Type t = type; t != null && m == null; t = t.BaseType)
				{
					m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				}
				messages[(type, message)] = m;
			}
			if (m == null) return;
			try
			{
				m.Invoke(b, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogError(e.InnerException);
			}
		}

		static void DestroyNow(Object o)
		{
			if (o.destroyed) return;
			if (o is GameObject g)
			{
				for (int i = g.transform.childCount - 1; i >= 0; i--) DestroyNow(g.transform.GetChild(i).gameObject);
				foreach (Component c in g.components.ToArray())
				{
					if (!(c is Transform)) DestroyNow(c);
				}
				g.transform.parent = null;
				g.transform.destroyed = true;
				objects.Remove(g);
			}
			else if (o is Component c)
			{
				if (c is Behaviour b)
				{
					if (b.enabled) Send(b, "OnDisable");
					Send(b, "OnDestroy");
					behaviours.Remove(b);
				}
				c.gameObject.components.Remove(c);
			}
			o.destroyed = true;
		}
	}
}
