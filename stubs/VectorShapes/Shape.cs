// Stand-in for the VectorShapes package: a Shape holds its ShapeData (a polyline's points, each
// with a stroke width and a point type) and, from its first rendering on (LateUpdate), a
// ShapeRenderer whose mesh cache holds the shape's mesh: submesh 0 the fill (a fan over the points
// when fill is enabled), submesh 1 the stroke (a band of the point's width along each segment, and
// a disc at each Round point), drawn in the shape's XY plane.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VectorShapes
{
	public enum ShapeType { PolyLine }

	public enum ShapePointType { Corner, Round }

	public class ShapeData
	{
		internal readonly List<Vector3> points = new List<Vector3>();
		internal readonly List<float> widths = new List<float>();
		internal readonly List<ShapePointType> types = new List<ShapePointType>();
		internal int version;
		ShapeType shapeType;
		bool fill = true;

		public ShapeType ShapeType { get { return shapeType; } set { shapeType = value; version++; } }
		public bool IsFillEnabled { get { return fill; } set { fill = value; version++; } }

		public void ClearPolyPoints()
		{
			points.Clear();
			widths.Clear();
			types.Clear();
			version++;
		}

		public int AddPolyPoint(Vector3 position)
		{
			points.Add(position);
			widths.Add(0.1f);
			types.Add(ShapePointType.Corner);
			version++;
			return points.Count - 1;
		}

		public void SetPolyStrokeWidth(int index, float width) { widths[index] = width; version++; }
		public void SetPolyPointType(int index, ShapePointType type) { types[index] = type; version++; }
	}

	public class ShapeMeshCache
	{
		public Mesh mesh;
	}

	public class ShapeRenderer
	{
		public List<ShapeMeshCache> shapeMeshCaches = new List<ShapeMeshCache>();
	}

	public class Shape : MonoBehaviour
	{
		const int DiscSides = 12;
		int renderedVersion = -1;

		public ShapeData ShapeData { get; } = new ShapeData();
		public ShapeRenderer ShapeRenderer { get; private set; }

		void LateUpdate()
		{
			if (ShapeRenderer == null)
			{
				ShapeRenderer = new ShapeRenderer();
				ShapeRenderer.shapeMeshCaches.Add(new ShapeMeshCache { mesh = new Mesh { name = name } });
			}
			if (renderedVersion == ShapeData.version) return;
			renderedVersion = ShapeData.version;
			Build(ShapeRenderer.shapeMeshCaches[0].mesh);
		}

		void Build(Mesh mesh)
		{
			List<Vector3> points = ShapeData.points;
			List<Vector3> v = new List<Vector3>();
			List<int> fill = new List<int>(), stroke = new List<int>();
			if (ShapeData.IsFillEnabled && points.Count >= 3)
			{
				v.AddRange(points);
				for (int i = 1; i + 1 < points.Count; i++) fill.AddRange(new[] { 0, i, i + 1 });
			}
			for (int i = 0; i + 1 < points.Count; i++)
			{
				Vector3 d = points[i + 1] - points[i];
				Vector3 side = Vector3.Cross(d, Vector3.forward);
				if (side.sqrMagnitude < 1e-10f) side = Vector3.Cross(d, Vector3.up);
				side = side.normalized;
				if (side.sqrMagnitude == 0) continue;
				int a = v.Count;
				v.Add(points[i] + side * (ShapeData.widths[i] / 2));
				v.Add(points[i] - side * (ShapeData.widths[i] / 2));
				v.Add(points[i + 1] + side * (ShapeData.widths[i + 1] / 2));
				v.Add(points[i + 1] - side * (ShapeData.widths[i + 1] / 2));
				stroke.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
			}
			for (int i = 0; i < points.Count; i++)
			{
				if (ShapeData.types[i] != ShapePointType.Round) continue;
				int c = v.Count;
				v.Add(points[i]);
				for (int k = 0; k < DiscSides; k++)
				{
					double a = 2 * Math.PI * k / DiscSides;
					v.Add(points[i] + new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0) * (ShapeData.widths[i] / 2));
					stroke.AddRange(new[] { c, c + 1 + k, c + 1 + (k + 1) % DiscSides });
				}
			}
			mesh.vertices = v.ToArray();
			mesh.subMeshCount = 2;
			mesh.SetTriangles(fill.ToArray(), 0);
			mesh.SetTriangles(stroke.ToArray(), 1);
		}
	}
}
