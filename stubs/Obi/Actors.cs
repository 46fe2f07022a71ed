// Stand-in for the Obi physics package's actors and blueprints: ObiActor (a set of particles that
// loads into the ObiSolver it is parented under once its blueprint is generated), ObiRope,
// ObiRopeBlueprint (its path adds one particle group per control point; Generate() places
// particles along the path's Bézier segments), ObiParticleGroup and ObiParticleAttachment (a
// Static attachment pins its group's particles to where they are relative to its target).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Obi
{
	public class ObiParticleGroup : ScriptableObject
	{
		public List<int> particleIndices = new List<int>();
	}

	public class ObiParticleAttachment : MonoBehaviour
	{
		public enum AttachmentType { Static }

		public Transform target;
		public AttachmentType attachmentType;
		public ObiParticleGroup particleGroup;
	}

	public abstract class ObiActorBlueprint : ScriptableObject
	{
		public List<ObiParticleGroup> groups = new List<ObiParticleGroup>();

		// Generated particles, in the actor's own space; edges are pairs of particle indices.
		public Vector3[] positions;
		public float[] invMasses, radii, restLengths;
		public int[] filters, edges;

		public bool empty { get { return positions == null; } }

		public abstract IEnumerator Generate();
	}

	// Control points of a rope's path. Normals, rotational masses and colours are taken but a plain
	// rope has no twist and its mesh no colours, so they are not used.
	public class ObiPath
	{
		internal struct ControlPoint
		{
			public Vector3 position, inTangent, outTangent;
			public float mass, thickness;
			public int filter;
		}

		internal readonly List<ControlPoint> points = new List<ControlPoint>();
		readonly ObiActorBlueprint blueprint;

		internal ObiPath(ObiActorBlueprint blueprint) { this.blueprint = blueprint; }

		public int AddControlPoint(Vector3 position, Vector3 inTangentVector, Vector3 outTangentVector, Vector3 normal, float mass, float rotationalMass, float thickness, int filter, Color color, string name)
		{
			points.Add(new ControlPoint { position = position, inTangent = inTangentVector, outTangent = outTangentVector, mass = mass, thickness = thickness, filter = filter });
			ObiParticleGroup group = ScriptableObject.CreateInstance<ObiParticleGroup>();
			group.name = name;
			blueprint.groups.Add(group);
			return points.Count - 1;
		}
	}

	// The rope's radius is 0.1 times a control point's thickness; particles are spaced two radii
	// divided by the resolution apart, and each control point gets a particle of its own.
	public class ObiRopeBlueprint : ObiActorBlueprint
	{
		public float resolution = 1;
		public ObiPath path;

		public ObiRopeBlueprint() { path = new ObiPath(this); }

		public override IEnumerator Generate()
		{
			List<ObiPath.ControlPoint> cp = path.points;
			List<Vector3> pos = new List<Vector3>();
			List<float> inv = new List<float>(), rad = new List<float>();
			List<int> filt = new List<int>();
			foreach (ObiParticleGroup g in groups) g.particleIndices.Clear();
			for (int c = 0; c < cp.Count; c++)
			{
				if (c > 0)
				{
					ObiPath.ControlPoint a = cp[c - 1], b = cp[c];
					Vector3 p1 = a.position + a.outTangent, p2 = b.position + b.inTangent;
					const int S = 32;
					float[] arc = new float[S + 1];
					Vector3 last = a.position;
					for (int s = 1; s <= S; s++)
					{
						Vector3 q = Bezier(a.position, p1, p2, b.position, (float)s / S);
						arc[s] = arc[s - 1] + (q - last).magnitude;
						last = q;
					}
					float spacing = 2 * 0.1f * (a.thickness + b.thickness) / 2 / resolution;
					int n = Math.Max(1, (int)Math.Ceiling(arc[S] / spacing));
					for (int j = 1; j < n; j++)
					{
						float want = arc[S] * j / n;
						int s = 1;
						while (s < S && arc[s] < want) s++;
						float t = (s - 1 + (want - arc[s - 1]) / Math.Max(arc[s] - arc[s - 1], 1e-9f)) / S, f = (float)j / n;
						pos.Add(Bezier(a.position, p1, p2, b.position, t));
						inv.Add(1 / (a.mass + (b.mass - a.mass) * f));
						rad.Add(0.1f * (a.thickness + (b.thickness - a.thickness) * f));
						filt.Add(a.filter);
					}
				}
				if (c < groups.Count) groups[c].particleIndices.Add(pos.Count);
				pos.Add(cp[c].position);
				inv.Add(1 / cp[c].mass);
				rad.Add(0.1f * cp[c].thickness);
				filt.Add(cp[c].filter);
			}
			yield return null;
			edges = new int[Math.Max(0, pos.Count - 1) * 2];
			restLengths = new float[Math.Max(0, pos.Count - 1)];
			for (int i = 0; i + 1 < pos.Count; i++)
			{
				edges[2 * i] = i;
				edges[2 * i + 1] = i + 1;
				restLengths[i] = (pos[i + 1] - pos[i]).magnitude;
			}
			radii = rad.ToArray();
			invMasses = inv.ToArray();
			filters = filt.ToArray();
			positions = pos.ToArray();
		}

		static Vector3 Bezier(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
		{
			float s = 1 - t;
			return s * s * s * p0 + 3 * s * s * t * p1 + 3 * s * t * t * p2 + t * t * t * p3;
		}
	}

	public abstract class ObiActor : MonoBehaviour
	{
		internal struct PinnedParticle
		{
			public int index;
			public Transform target;
			public Vector3 offset;
		}

		public ObiSolver solver { get; internal set; }
		public bool isLoaded { get { return solver != null; } }
		public int[] solverIndices = new int[0];
		public int activeParticleCount { get { return solverIndices.Length; } }
		public bool selfCollisions;
		public abstract ObiActorBlueprint sourceBlueprint { get; }

		internal readonly List<PinnedParticle> pins = new List<PinnedParticle>();
		internal int[] edges = new int[0];
		internal float[] restLengths = new float[0];

		// Loads into the solver above it once the blueprint is generated.
		void Update()
		{
			if (isLoaded || sourceBlueprint == null || sourceBlueprint.empty) return;
			ObiSolver s = GetComponentInParent<ObiSolver>();
			if (s) s.AddActor(this);
		}

		void OnDisable()
		{
			if (isLoaded) solver.RemoveActor(this);
		}

		// Called by the solver on loading: static attachments pin their groups' particles.
		internal void Pin()
		{
			edges = sourceBlueprint.edges;
			restLengths = sourceBlueprint.restLengths;
			pins.Clear();
			foreach (ObiParticleAttachment a in gameObject.GetComponents<ObiParticleAttachment>())
			{
				if (!a.target || a.particleGroup == null) continue;
				foreach (int i in a.particleGroup.particleIndices)
				{
					pins.Add(new PinnedParticle { index = i, target = a.target, offset = a.target.InverseTransformPoint(GetParticlePosition(solverIndices[i])) });
					solver.invMasses[solverIndices[i]] = 0;
				}
			}
		}

		// The mass of the free particles and their centre of mass, in the solver's space.
		public float GetMass(out Vector3 centerOfMass)
		{
			float mass = 0;
			centerOfMass = Vector3.zero;
			foreach (int k in solverIndices)
			{
				if (solver.invMasses[k] <= 0) continue;
				mass += 1 / solver.invMasses[k];
				centerOfMass += (Vector3)solver.positions[k] / solver.invMasses[k];
			}
			if (mass > 0) centerOfMass /= mass;
			return mass;
		}

		public Vector3 GetParticlePosition(int solverIndex) { return solver.transform.TransformPoint(solver.positions[solverIndex]); }
		public Quaternion GetParticleOrientation(int solverIndex) { return solver.orientations[solverIndex]; }

		public void AddForce(Vector3 force, ForceMode mode)
		{
			foreach (int k in solverIndices)
			{
				float w = solver.invMasses[k];
				Vector3 dv = mode == ForceMode.VelocityChange ? force : mode == ForceMode.Impulse ? force * w : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime : force * w * Time.fixedDeltaTime;
				solver.velocities[k] = (Vector3)solver.velocities[k] + dv;
			}
		}
	}

	// surfaceCollisions is kept but particles always collide as spheres.
	public class ObiRope : ObiActor
	{
		ObiRopeBlueprint blueprint;
		public bool surfaceCollisions;

		public ObiRopeBlueprint ropeBlueprint
		{
			get { return blueprint; }
			set
			{
				if (isLoaded) solver.RemoveActor(this);
				blueprint = value;
			}
		}

		public override ObiActorBlueprint sourceBlueprint { get { return blueprint; } }
	}
}
