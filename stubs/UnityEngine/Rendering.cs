// Stand-in for UnityEngine's mesh and rendering side: Mesh, MeshFilter, Renderer, Material,
// BoxCollider, MeshCollider, PrimitiveType, Resources and Gizmos (which records what is drawn instead of drawing).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Eight shared corners, where Unity's cube primitive has 24 vertices, four per face.
	/// </summary>
	public class Mesh : Object
	{
		Vector3[] verts = new Vector3[0];
		List<int[]> submeshes = new List<int[]> { new int[0] };

		public Vector3[] vertices
		{
			get { return (Vector3[])verts.Clone(); }
			set { verts = (Vector3[])value.Clone(); }
		}
		public int vertexCount { get { return verts.Length; } }

		public int subMeshCount
		{
			get { return submeshes.Count; }
			set
			{
				while (submeshes.Count < value) submeshes.Add(new int[0]);
				if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
			}
		}

		public void SetTriangles(int[] triangles, int submesh) { submeshes[submesh] = (int[])triangles.Clone(); }
		public int[] GetTriangles(int submesh) { return (int[])submeshes[submesh].Clone(); }
		public uint GetIndexCount(int submesh) { return (uint)submeshes[submesh].Length; }
		public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(verts); }
		public void GetIndices(List<int> list, int submesh) { list.Clear(); list.AddRange(submeshes[submesh]); }

		// The unit cube of CreatePrimitive(Cube): 8 corners, 12 triangles.
		internal static Mesh Cube()
		{
			Mesh m = new Mesh { name = "Cube" };
			Vector3[] v = new Vector3[8];
			for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
			m.vertices = v;
			m.SetTriangles(new int[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
			return m;
		}
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh;
		public Mesh mesh
		{
			// Returns the shared mesh itself, made on first use, where Unity's MeshFilter.mesh
			// returns a duplicate of an assigned mesh.
			get { return sharedMesh ?? (sharedMesh = new Mesh()); }
			set { sharedMesh = value; }
		}
	}

	public class Material : Object
	{
		public Color color = Color.white;
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		public Material material = new Material();
	}

	public class BoxCollider : Component
	{
		public Vector3 center;
		public Vector3 size = new Vector3(1, 1, 1);
	}

	public class MeshCollider : Component
	{
		public Mesh sharedMesh;
	}

	public enum PrimitiveType { Cube }

	// Loads a named asset: the asset type's own defaults, one instance per path.
	public static class Resources
	{
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

		public static T Load<T>(string path) where T : Object
		{
			// Every path yields a new default asset here, where Unity's Resources.Load returns
			// null when no asset lies at the path.
			if (!loaded.TryGetValue(path, out Object o) || !(o is T))
			{
				o = (T)Activator.CreateInstance(typeof(T), true);
				o.name = path;
				loaded[path] = o;
			}
			return (T)o;
		}
	}

	// Records each sphere and ray drawn in the current frame, in world space, with the colour and
	// the behaviour that drew it.
	public static class Gizmos
	{
		public struct Drawn
		{
			public string kind;
			public Vector3 from, direction;
			public float radius;
			public Color color;
			public Behaviour by;
		}

		public static readonly List<Drawn> drawn = new List<Drawn>();
		public static Matrix4x4 matrix = Matrix4x4.identity;
		public static Color color = Color.white;
		internal static Behaviour drawing;

		public static void DrawSphere(Vector3 center, float radius)
		{
			drawn.Add(new Drawn { kind = "sphere", from = matrix.MultiplyPoint3x4(center), radius = radius, color = color, by = drawing });
		}

		public static void DrawRay(Vector3 from, Vector3 direction)
		{
			drawn.Add(new Drawn { kind = "ray", from = matrix.MultiplyPoint3x4(from), direction = matrix.MultiplyVector(direction), color = color, by = drawing });
		}
	}
}
