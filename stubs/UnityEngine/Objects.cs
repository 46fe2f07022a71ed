// Stand-in for UnityEngine's object model: Object (bool test, Destroy), GameObject with its
// components, Component, Behaviour, MonoBehaviour with coroutines, Transform (translation only),
// ScriptableObject and the RequireComponent / ExecuteInEditMode attributes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		public string name;
		internal bool destroyed;

		// A destroyed object compares equal to null, as in the engine.
		static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
		public static implicit operator bool(Object o) { return Alive(o); }
		public static bool operator ==(Object a, Object b)
		{
			if (!Alive(a) || !Alive(b)) return Alive(a) == Alive(b);
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object o) { return o is Object u && this == u; }
		public override int GetHashCode() { return base.GetHashCode(); }

		// The object goes at the end of the current frame.
		public static void Destroy(Object o)
		{
			if (o) PlayerLoop.destroyQueue.Add(o);
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject
		{
			return (T)Activator.CreateInstance(typeof(T), true);
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		public Type m_Type0;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ExecuteInEditMode : Attribute { }

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; }
		public GameObject gameObject { get { return this; } }

		public GameObject() : this("New Game Object") { }

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			transform = new Transform();
			transform.gameObject = this;
			this.components.Add(transform);
			PlayerLoop.objects.Add(this);
			foreach (Type t in components) AddComponent(t);
		}

		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			GameObject o = new GameObject(type.ToString());
			o.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
			o.AddComponent<Renderer>();
			o.AddComponent<BoxCollider>();
			return o;
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		// Adds what [RequireComponent] asks for first, then the component; a behaviour gets Awake
		// and OnEnable at once, as in the engine.
		public Component AddComponent(Type type)
		{
			foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				if (GetComponent(r.m_Type0) == null && !r.m_Type0.IsAbstract) AddComponent(r.m_Type0);
			}
			Component c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			c.name = name;
			components.Add(c);
			if (c is Behaviour b) PlayerLoop.Attach(b);
			return c;
		}

		public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (Component c in components)
			{
				if (!c.destroyed && type.IsInstanceOfType(c)) return c;
			}
			return null;
		}

		public T[] GetComponents<T>() where T : Component
		{
			List<T> l = new List<T>();
			foreach (Component c in components)
			{
				if (!c.destroyed && c is T t) l.Add(t);
			}
			return l.ToArray();
		}

		public T GetComponentInParent<T>() where T : Component
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				T c = t.gameObject.GetComponent<T>();
				if (c != null) return c;
			}
			return null;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
		public T GetComponentInParent<T>() where T : Component { return gameObject.GetComponentInParent<T>(); }
	}

	public class Behaviour : Component
	{
		bool isEnabled = true;
		public bool enabled
		{
			get { return isEnabled; }
			set
			{
				if (isEnabled == value) return;
				isEnabled = value;
				PlayerLoop.Send(this, value ? "OnEnable" : "OnDisable");
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			Coroutine c = new Coroutine(this, routine);
			PlayerLoop.coroutines.Add(c);
			c.Step();
			return c;
		}
	}

	// A running coroutine. It moves on once a frame, or, while it waits for another coroutine
	// (yield return of a Coroutine), once that one is done.
	public sealed class Coroutine
	{
		internal readonly MonoBehaviour owner;
		readonly IEnumerator routine;
		internal readonly int startFrame = PlayerLoop.frameCount;
		internal bool done;
		Coroutine waitingFor;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

		internal void Step()
		{
			if (waitingFor != null && !waitingFor.done) return;
			waitingFor = null;
			while (true)
			{
				if (!owner || !routine.MoveNext())
				{
					done = true;
					return;
				}
				if (routine.Current is Coroutine c)
				{
					if (c.done) continue;
					waitingFor = c;
				}
				return;
			}
		}
	}

	// Position and parent only: the scripts place and parent objects but never rotate or scale them.
	public class Transform : Component
	{
		Transform parentTransform;
		readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition;

		public Vector3 position
		{
			get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
			set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
		}

		// Setting the parent keeps the world position, as the engine does.
		public Transform parent
		{
			get { return parentTransform; }
			set
			{
				Vector3 p = position;
				if (parentTransform != null) parentTransform.children.Remove(this);
				parentTransform = value;
				if (value != null) value.children.Add(this);
				position = p;
			}
		}

		public int childCount { get { return children.Count; } }
		public Transform GetChild(int index) { return children[index]; }

		public Vector3 TransformPoint(Vector3 p) { return position + p; }
		public Vector3 InverseTransformPoint(Vector3 p) { return p - position; }
		public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.Translate(position); } }
	}
}
