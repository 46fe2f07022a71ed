// Stand-in for the Obi physics package's solver and colliders: ObiSolver steps its particles
// (gravity, pinned particles, rope edges kept at their rest length, particles pushed out of box
// and mesh colliders and out of each other) once every FixedUpdate, and raises OnCollision with the
// particle–collider contacts and OnParticleCollision with the particle–particle contacts of that
// step. ObiCollider makes the BoxCollider or MeshCollider on its object an Obi collider, listed in
// ObiColliderWorld. Every particle is a point simplex: simplex i is particle i.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obi
{
	public class ObiNativeList<T>
	{
		/// <summary>
		/// Elements live in a managed array that doubles when full, while Obi's list holds native
		/// memory that has to be disposed.
		/// </summary>
		T[] data = new T[16];
		public int Count { get; private set; }
		public T[] Data { get { return data; } }

		public T this[int index]
		{
			get { return data[index]; }
			set { data[index] = value; }
		}

		public void Add(T value)
		{
			if (Count == data.Length) Array.Resize(ref data, data.Length * 2);
			data[Count++] = value;
		}

		public void Clear() { Count = 0; }

		public void RemoveRange(int index, int count)
		{
			Array.Copy(data, index + count, data, index, Count - index - count);
			Count -= count;
		}
	}

	public static class Oni
	{
		// bodyA is the particle's simplex; bodyB the other particle's simplex (pointB its
		// barycentric weights) or the collider's handle index (pointB the closest point on the
		// collider). normal points from B towards A; distance is the gap between the surfaces,
		// negative when they overlap.
		public struct Contact
		{
			/// <summary>
			/// These contacts carry no impulses or tangent frame, whereas Obi's also report the
			/// normal, tangent and bitangent impulses the solver applied.
			/// </summary>
			public int bodyA, bodyB;
			public float distance;
			public Vector4 normal, pointA, pointB;
		}
	}

	public static class ObiUtils
	{
		public const int CollideWithEverything = 0x0000ffff;

		// The upper 16 bits are the categories the particle collides with, the lower its own.
		public static int MakeFilter(int mask, int category) { return (mask << 16) | (1 << category); }

		internal static bool Collide(int a, int b)
		{
			return ((a >> 16) & b & 0xffff) != 0 && ((b >> 16) & a & 0xffff) != 0;
		}
	}

	public class ObiColliderHandle
	{
		public ObiColliderBase owner;
	}

	public class ObiColliderWorld
	{
		static ObiColliderWorld instance;
		public List<ObiColliderHandle> colliderHandles = new List<ObiColliderHandle>();

		public static ObiColliderWorld GetInstance() { return instance ?? (instance = new ObiColliderWorld()); }
	}

	public abstract class ObiColliderBase : MonoBehaviour
	{
		public float Thickness;

		void OnEnable() { ObiColliderWorld.GetInstance().colliderHandles.Add(new ObiColliderHandle { owner = this }); }
		void OnDisable() { ObiColliderWorld.GetInstance().colliderHandles.RemoveAll(h => h.owner == this); }

		// Signed distance from a world point to the collider's surface (without Thickness), the
		// outward normal and the closest surface point.
		internal abstract float Distance(Vector3 point, out Vector3 normal, out Vector3 surface);
	}

	public class ObiCollider : ObiColliderBase
	{
		internal override float Distance(Vector3 point, out Vector3 normal, out Vector3 surface)
		{
			BoxCollider box = GetComponent<BoxCollider>();
			MeshCollider meshCollider = GetComponent<MeshCollider>();
			normal = Vector3.up;
			surface = point;
			// A sphere, capsule or any other collider shape gives float.MaxValue here and so never
			// a contact, unlike Obi, which handles those shapes too.
			if (box == null) return meshCollider != null && meshCollider.sharedMesh != null ? MeshDistance(meshCollider.sharedMesh, point, out normal, out surface) : float.MaxValue;
			// The box is taken unrotated and unscaled, centred at the object's position plus
			// center, while Obi follows the BoxCollider's full transform.
			Vector3 c = transform.position + box.center, h = box.size / 2, q = point - c;
			Vector3 d = new Vector3(Math.Abs(q.x) - h.x, Math.Abs(q.y) - h.y, Math.Abs(q.z) - h.z);
			if (d.x < 0 && d.y < 0 && d.z < 0)
			{
				float m = Math.Max(d.x, Math.Max(d.y, d.z));
				normal = m == d.x ? new Vector3(Math.Sign(q.x) | 1, 0, 0) : m == d.y ? new Vector3(0, Math.Sign(q.y) | 1, 0) : new Vector3(0, 0, Math.Sign(q.z) | 1);
				surface = point - normal * m;
				return m;
			}
			surface = c + new Vector3(Math.Clamp(q.x, -h.x, h.x), Math.Clamp(q.y, -h.y, h.y), Math.Clamp(q.z, -h.z, h.z));
			normal = (point - surface).normalized;
			return (point - surface).magnitude;
		}

		// Distance to the nearest triangle in world space, negative behind it (its front side winds
		// clockwise, as in the engine); the normal points out of the front.
		float MeshDistance(Mesh mesh, Vector3 point, out Vector3 normal, out Vector3 surface)
		{
			Vector3[] v = mesh.vertices;
			float best = float.MaxValue, bestSide = 0;
			normal = Vector3.up;
			surface = point;
			for (int s = 0; s < mesh.subMeshCount; s++)
			{
				int[] t = mesh.GetTriangles(s);
				for (int i = 0; i + 2 < t.Length; i += 3)
				{
					Vector3 a = transform.TransformPoint(v[t[i]]), b = transform.TransformPoint(v[t[i + 1]]), c = transform.TransformPoint(v[t[i + 2]]);
					Vector3 n = Vector3.Cross(b - a, c - a);
					if (n.sqrMagnitude < 1e-12f) continue;
					n = n.normalized;
					Vector3 q = Closest(point, a, b, c);
					float d = (point - q).magnitude, side = Vector3.Dot(point - q, n);
					// Where triangles meet at the nearest point, the one the point lies most in front of or behind decides.
					if (d < best - 1e-6f || (d <= best + 1e-6f && Math.Abs(side) > Math.Abs(bestSide)))
					{
						best = d;
						bestSide = side;
						surface = q;
						normal = side < 0 || d < 1e-6f ? n : (point - q) / d;
					}
				}
			}
			return bestSide < 0 ? -best : best;
		}

		static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
		{
			Vector3 n = Vector3.Cross(b - a, c - a);
			Vector3 q = p - n * (Vector3.Dot(p - a, n) / n.sqrMagnitude);
			if (Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0 && Vector3.Dot(Vector3.Cross(c - b, q - b), n) >= 0 && Vector3.Dot(Vector3.Cross(a - c, q - c), n) >= 0) return q;
			Vector3 best = OnSegment(p, a, b), e = OnSegment(p, b, c), f = OnSegment(p, c, a);
			if ((p - e).sqrMagnitude < (p - best).sqrMagnitude) best = e;
			if ((p - f).sqrMagnitude < (p - best).sqrMagnitude) best = f;
			return best;
		}

		static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
		{
			Vector3 ab = b - a;
			return a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / ab.sqrMagnitude, 0f, 1f);
		}
	}

	public class ObiSolver : MonoBehaviour
	{
		public delegate void CollisionCallback(object sender, ObiCollisionEventArgs e);

		public class ObiCollisionEventArgs : EventArgs
		{
			public ObiNativeList<Oni.Contact> contacts = new ObiNativeList<Oni.Contact>();
		}

		public class ObiSimplexCounts
		{
			public int pointCount;

			public int GetSimplexStartAndSize(int index, out int size)
			{
				size = index < pointCount ? 1 : 0;
				return index;
			}
		}

		public event CollisionCallback OnCollision;
		public event CollisionCallback OnParticleCollision;

		public Vector3 gravity = new Vector3(0, -9.81f, 0);
		// Contacts are reported when the surfaces are closer than this.
		public float collisionMargin = 0.02f;
		public int iterations = 10;

		// Particle data in the solver's space, indexed by solver index.
		public ObiNativeList<Vector4> positions = new ObiNativeList<Vector4>();
		public ObiNativeList<Vector4> velocities = new ObiNativeList<Vector4>();
		public ObiNativeList<Vector4> principalRadii = new ObiNativeList<Vector4>();
		public ObiNativeList<Quaternion> orientations = new ObiNativeList<Quaternion>();
		public ObiNativeList<float> invMasses = new ObiNativeList<float>();
		public ObiNativeList<int> filters = new ObiNativeList<int>();
		public ObiNativeList<int> simplices = new ObiNativeList<int>();
		public ObiSimplexCounts simplexCounts = new ObiSimplexCounts();

		readonly List<ObiActor> actors = new List<ObiActor>();
		readonly List<ObiActor> owners = new List<ObiActor>();
		readonly List<Vector3> restPositions = new List<Vector3>();
		readonly ObiCollisionEventArgs colliderContacts = new ObiCollisionEventArgs();
		readonly ObiCollisionEventArgs particleContacts = new ObiCollisionEventArgs();

		internal void AddActor(ObiActor actor)
		{
			ObiActorBlueprint bp = actor.sourceBlueprint;
			int start = positions.Count;
			actor.solverIndices = new int[bp.positions.Length];
			for (int j = 0; j < bp.positions.Length; j++)
			{
				float r = bp.radii[j];
				actor.solverIndices[j] = start + j;
				positions.Add(transform.InverseTransformPoint(actor.transform.TransformPoint(bp.positions[j])));
				velocities.Add(Vector3.zero);
				principalRadii.Add(new Vector4(r, r, r, 0));
				orientations.Add(Quaternion.identity);
				invMasses.Add(bp.invMasses[j]);
				filters.Add(bp.filters[j]);
				owners.Add(actor);
				restPositions.Add(bp.positions[j]);
			}
			actor.solver = this;
			actor.Pin();
			actors.Add(actor);
			Renumber();
		}

		internal void RemoveActor(ObiActor actor)
		{
			if (!actors.Remove(actor)) return;
			int start = actor.solverIndices.Length > 0 ? actor.solverIndices[0] : 0, n = actor.solverIndices.Length;
			positions.RemoveRange(start, n);
			velocities.RemoveRange(start, n);
			principalRadii.RemoveRange(start, n);
			orientations.RemoveRange(start, n);
			invMasses.RemoveRange(start, n);
			filters.RemoveRange(start, n);
			owners.RemoveRange(start, n);
			restPositions.RemoveRange(start, n);
			foreach (ObiActor a in actors)
			{
				for (int j = 0; j < a.solverIndices.Length; j++)
				{
					if (a.solverIndices[j] > start) a.solverIndices[j] -= n;
				}
			}
			actor.solver = null;
			actor.solverIndices = new int[0];
			Renumber();
		}

		void Renumber()
		{
			simplices.Clear();
			for (int i = 0; i < positions.Count; i++) simplices.Add(i);
			simplexCounts.pointCount = positions.Count;
		}

		void OnDisable()
		{
			foreach (ObiActor a in actors.ToArray()) RemoveActor(a);
		}

		void FixedUpdate()
		{
			Step(Time.deltaTime);
		}

		void Step(float dt)
		{
			int n = positions.Count;
			if (dt <= 0) return;
			Vector3[] p = new Vector3[n];
			for (int i = 0; i < n; i++)
			{
				if (invMasses[i] > 0) velocities[i] = (Vector3)velocities[i] + gravity * dt;
				p[i] = (Vector3)positions[i] + (Vector3)velocities[i] * dt;
			}
			foreach (ObiActor a in actors)
			{
				foreach (ObiActor.PinnedParticle pin in a.pins)
				{
					if (pin.target) p[a.solverIndices[pin.index]] = transform.InverseTransformPoint(pin.target.TransformPoint(pin.offset));
				}
			}
			FindContacts(p);
			for (int it = 0; it < iterations; it++)
			{
				foreach (ObiActor a in actors)
				{
					for (int e = 0; e < a.edges.Length; e += 2)
					{
						Separate(p, a.solverIndices[a.edges[e]], a.solverIndices[a.edges[e + 1]], a.restLengths[e / 2], false);
					}
				}
				for (int c = 0; c < particleContacts.contacts.Count; c++)
				{
					Oni.Contact k = particleContacts.contacts[c];
					Separate(p, k.bodyA, k.bodyB, principalRadii[k.bodyA].x + principalRadii[k.bodyB].x, true);
				}
				for (int c = 0; c < colliderContacts.contacts.Count; c++)
				{
					Oni.Contact k = colliderContacts.contacts[c];
					if (invMasses[k.bodyA] == 0) continue;
					ObiColliderBase col = ObiColliderWorld.GetInstance().colliderHandles[k.bodyB].owner;
					Vector3 world = transform.TransformPoint(p[k.bodyA]);
					float d = col.Distance(world, out Vector3 normal, out Vector3 surface) - principalRadii[k.bodyA].x - col.Thickness;
					// A collider contact only pushes the particle out along the normal, with no
					// friction or stickiness such as Obi's collision materials give.
					if (d < 0) p[k.bodyA] = p[k.bodyA] - normal * d;
				}
			}
			for (int i = 0; i < n; i++)
			{
				velocities[i] = (p[i] - (Vector3)positions[i]) / dt;
				positions[i] = p[i];
			}
			foreach (ObiActor a in actors)
			{
				for (int j = 0; j < a.solverIndices.Length; j++)
				{
					int k = a.solverIndices[j], next = j + 1 < a.solverIndices.Length ? a.solverIndices[j + 1] : k, prev = j > 0 ? a.solverIndices[j - 1] : k;
					Vector3 dir = p[next] - p[next == k ? prev : k];
					if (dir.sqrMagnitude > 1e-12f) orientations[k] = Quaternion.FromToRotation(Vector3.forward, dir);
				}
			}
			OnCollision?.Invoke(this, colliderContacts);
			OnParticleCollision?.Invoke(this, particleContacts);
		}

		// Moves two particles along their join, by their inverse masses, to the given distance
		// (only apart, when onlyApart is set).
		void Separate(Vector3[] p, int a, int b, float length, bool onlyApart)
		{
			float wa = invMasses[a], wb = invMasses[b];
			Vector3 d = p[a] - p[b];
			float m = d.magnitude;
			if (wa + wb == 0 || m < 1e-9f || (onlyApart && m >= length)) return;
			Vector3 corr = d * ((m - length) / (m * (wa + wb)));
			p[a] = p[a] - corr * wa;
			p[b] = p[b] + corr * wb;
		}

		void FindContacts(Vector3[] p)
		{
			colliderContacts.contacts.Clear();
			particleContacts.contacts.Clear();
			List<ObiColliderHandle> handles = ObiColliderWorld.GetInstance().colliderHandles;
			for (int i = 0; i < p.Length; i++)
			{
				float ri = principalRadii[i].x;
				for (int h = 0; h < handles.Count; h++)
				{
					ObiColliderBase col = handles[h].owner;
					if (!col || !col.enabled) continue;
					float d = col.Distance(transform.TransformPoint(p[i]), out Vector3 normal, out Vector3 surface) - ri - col.Thickness;
					if (d < collisionMargin)
					{
						colliderContacts.contacts.Add(new Oni.Contact { bodyA = i, bodyB = h, distance = d, normal = normal, pointA = new Vector4(1, 0, 0, 0), pointB = transform.InverseTransformPoint(surface) });
					}
				}
				for (int j = i + 1; j < p.Length; j++)
				{
					float rj = principalRadii[j].x;
					if (!ObiUtils.Collide(filters[i], filters[j])) continue;
					if (owners[i] == owners[j] && (!owners[i].selfCollisions || (restPositions[i] - restPositions[j]).magnitude < ri + rj + collisionMargin)) continue;
					Vector3 ab = p[i] - p[j];
					float d = ab.magnitude - ri - rj;
					if (d < collisionMargin)
					{
						particleContacts.contacts.Add(new Oni.Contact { bodyA = i, bodyB = j, distance = d, normal = ab.normalized, pointA = new Vector4(1, 0, 0, 0), pointB = new Vector4(1, 0, 0, 0) });
					}
				}
			}
		}
	}
}
