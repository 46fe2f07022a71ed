// Stand-in for the Obi physics package's rope rendering: ObiRopeSection (the cross-section, a
// circle of 8 points by default, which is what Resources.Load gives for "DefaultRopeSection"),
// ObiPathSmoother (drops points that lie within decimation × radius of the line past them, then
// cuts corners `smoothing` times) and ObiRopeExtrudedRenderer, which every LateUpdate extrudes the
// section along the rope's smoothed particles, scaled by their radii, into the MeshFilter's mesh.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obi
{
	public class ObiRopeSection : ScriptableObject
	{
		public List<Vector3> vertices = new List<Vector3>();

		public ObiRopeSection()
		{
			for (int i = 0; i < 8; i++) vertices.Add(new Vector3((float)Math.Cos(i * Math.PI / 4), (float)Math.Sin(i * Math.PI / 4), 0));
		}
	}

	public class ObiPathSmoother : MonoBehaviour
	{
		public float decimation;
		public int smoothing;

		internal void Smooth(List<Vector3> p, List<float> r)
		{
			for (int i = 1; i + 1 < p.Count;)
			{
				Vector3 d = (p[i + 1] - p[i - 1]).normalized;
				Vector3 off = p[i] - p[i - 1];
				if ((off - d * Vector3.Dot(off, d)).magnitude < decimation * r[i])
				{
					p.RemoveAt(i);
					r.RemoveAt(i);
				}
				else i++;
			}
			for (int s = 0; s < smoothing && p.Count > 2; s++)
			{
				List<Vector3> q = new List<Vector3> { p[0] };
				List<float> qr = new List<float> { r[0] };
				for (int i = 0; i + 1 < p.Count; i++)
				{
					if (i > 0) { q.Add(p[i] * 0.75f + p[i + 1] * 0.25f); qr.Add(r[i] * 0.75f + r[i + 1] * 0.25f); }
					if (i + 2 < p.Count) { q.Add(p[i] * 0.25f + p[i + 1] * 0.75f); qr.Add(r[i] * 0.25f + r[i + 1] * 0.75f); }
				}
				q.Add(p[p.Count - 1]);
				qr.Add(r[r.Count - 1]);
				p.Clear(); p.AddRange(q);
				r.Clear(); r.AddRange(qr);
			}
		}
	}

	[RequireComponent(typeof(MeshFilter))]
	public class ObiRopeExtrudedRenderer : MonoBehaviour
	{
		public ObiRopeSection section;

		void LateUpdate()
		{
			ObiRope rope = GetComponent<ObiRope>();
			if (rope == null || !rope.isLoaded || section == null || rope.activeParticleCount < 2) return;
			List<Vector3> p = new List<Vector3>();
			List<float> r = new List<float>();
			foreach (int k in rope.solverIndices)
			{
				p.Add(transform.InverseTransformPoint(rope.GetParticlePosition(k)));
				r.Add(rope.solver.principalRadii[k].x);
			}
			ObiPathSmoother smoother = GetComponent<ObiPathSmoother>();
			if (smoother) smoother.Smooth(p, r);

			int m = section.vertices.Count;
			Vector3[] v = new Vector3[p.Count * m];
			Vector3 normal = Vector3.zero;
			for (int i = 0; i < p.Count; i++)
			{
				Vector3 t = (p[Math.Min(i + 1, p.Count - 1)] - p[Math.Max(i - 1, 0)]).normalized;
				// The normal is carried along the rope, kept at right angles to its direction.
				normal = normal - t * Vector3.Dot(normal, t);
				if (normal.sqrMagnitude < 1e-6f) normal = Vector3.Cross(t, Math.Abs(t.y) < 0.9f ? Vector3.up : Vector3.right);
				normal = normal.normalized;
				Vector3 binormal = Vector3.Cross(t, normal);
				for (int k = 0; k < m; k++) v[i * m + k] = p[i] + (normal * section.vertices[k].x + binormal * section.vertices[k].y) * r[i];
			}
			int[] tri = new int[(p.Count - 1) * m * 6];
			int n = 0;
			for (int i = 0; i + 1 < p.Count; i++)
			{
				for (int k = 0; k < m; k++)
				{
					int a = i * m + k, b = i * m + (k + 1) % m;
					tri[n++] = a; tri[n++] = b; tri[n++] = a + m;
					tri[n++] = b; tri[n++] = b + m; tri[n++] = a + m;
				}
			}
			Mesh mesh = GetComponent<MeshFilter>().mesh;
			mesh.vertices = v;
			mesh.SetTriangles(tri, 0);
		}
	}
}
