/*
 * Runs vuphelper on its mainscript scenes through Helper, one program per test, and drives it over
 * the pipe as the calling program does. Point lists, boxes and mesh colliders go in, and each
 * answer's meshes come back through Msg.Meshes. The checks are geometric: each vertex is compared
 * with the sent points by nearest distance or by distance to the polyline. They therefore hold
 * whatever the exact triangulation is.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using static Vuphelper.Tests.Msg;

namespace Vuphelper.Tests
{
	// The mainscripts in the player loop, driven over their pipe as the calling program drives them.
	public class ScriptTests
	{
		static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

		/// <summary>
		/// Point k is (k, k mod 3, k/2). For k = 4 that gives (4, 1, 2), so neighbouring segments
		/// keep changing direction.
		/// </summary>
		static Vector3[] Zigzag(int n) { return Enumerable.Range(0, n).Select(k => V(k, k % 3, 0.5f * k)).ToArray(); }

		static float ToPolyline(Vector3 p, Vector3[] line)
		{
			float best = float.MaxValue;
			for (int i = 0; i + 1 < line.Length; i++)
			{
				Vector3 d = line[i + 1] - line[i];
				// Clamping the projection parameter keeps the foot on the segment. For p = (2,1,0)
				// against (0,0,0)-(1,0,0), t = 2 becomes 1, so the distance is to the end point,
				// about 1.41. A one-point line returns float.MaxValue.
				float t = Mathf01(Vector3.Dot(p - line[i], d) / d.sqrMagnitude);
				best = System.Math.Min(best, (line[i] + d * t - p).magnitude);
			}
			return best;
		}

		static float Mathf01(float t) { return System.Math.Clamp(t, 0, 1); }

		[Fact]
		public void Mainscript_answers_one_tube_per_curve_between_the_sent_positions_and_a_new_list_replaces_the_old()
		{
			using Helper h = new Helper("mainscript");
			Vector3[] six = Zigzag(6), twelve = Zigzag(12).Select(p => p + V(0, 5, 0)).ToArray(), two = { V(-1, 0, 0), V(-1, 4, 0) };
			// pairs are position, direction; an even count adds its last point as a node of its own
			foreach ((Vector3[] sent, Vector3[] nodes) in new[] { (six, new[] { six[0], six[2], six[4], six[5] }), (twelve, new[] { 0, 2, 4, 6, 8, 10, 11 }.Select(k => twelve[k]).ToArray()), (two, two) })
			{
				h.Send(Points(0.2f, sent));
				var meshes = Meshes(h.Reply());
				// Exactly one mesh per pair of neighbouring nodes, so meshes left over from the
				// previous list would break the count. Six points give four nodes and three tubes.
				Assert.Equal(nodes.Length - 1, meshes.Count);
				for (int i = 0; i < meshes.Count; i++)
				{
					// 0.1 is half the sent width of 0.2, plus 1e-3 of slack. Each tube needs a
					// vertex that close to both of its end nodes.
					Assert.InRange(Nearest(meshes[i].v, nodes[i]), 0, 0.1f + 1e-3f);
					Assert.InRange(Nearest(meshes[i].v, nodes[i + 1]), 0, 0.1f + 1e-3f);
				}
			}
		}

		[Fact]
		public void Mainscript_odd_last_point_is_a_node_of_its_own()
		{
			using Helper h = new Helper("mainscript");
			Vector3[] five = Zigzag(5);
			h.Send(Points(0.2f, five));
			var meshes = Meshes(h.Reply());
			// Five points give nodes at indices 0, 2 and 4, so there are two tubes, the second
			// ending at the fifth point.
			Assert.Equal(2, meshes.Count);
			Assert.InRange(Nearest(meshes[1].v, five[4]), 0, 0.1f + 1e-3f);
		}

		[Fact]
		public void Mainscript2_answers_a_round_jointed_polyline_of_the_sent_width_and_a_new_list_replaces_the_old()
		{
			using Helper h = new Helper("mainscript2");
			Vector3[] a = { V(0, 0, 0), V(1, 0, 0), V(1, 1, 0), V(2, 1, 0.5f) }, b = { V(5, 5, 0), V(6, 5, 0) };
			h.Send(Points(0.2f, a));
			// copies = 2 reads twice the index count the answer states. Single demands exactly one
			// mesh, so the list in force is the only one answered.
			var m = Meshes(h.Reply(), 2).Single();
			Assert.All(m.v, v => Assert.InRange(ToPolyline(v, a), 0, 0.1f + 1e-4f));
			// A disc rim: at least eight vertices lie exactly half a width, 0.1, from each sent
			// point, at the corners and the ends alike.
			foreach (Vector3 p in a) Assert.True(m.v.Count(v => System.Math.Abs((v - p).magnitude - 0.1f) < 1e-4f) >= 8, "no round joint at " + p);
			// Taken six at a time, the second triangle repeats the first with its last two indices
			// swapped, so each triangle is present in both windings.
			for (int j = 0; j < m.i.Length; j += 6) Assert.Equal(new[] { m.i[j], m.i[j + 2], m.i[j + 1] }, m.i.Skip(j + 3).Take(3));

			h.Send(Points(0.2f, b));
			m = Meshes(h.Reply(), 2).Single();
			Assert.All(m.v, v => Assert.InRange(ToPolyline(v, b), 0, 0.1f + 1e-4f));
		}

		[Fact]
		public void Mainscript2_answers_two_lists_sent_in_one_write_each_in_turn()
		{
			using Helper h = new Helper("mainscript2");
			Vector3[] a = { V(0, 0, 0), V(1, 0, 0) }, b = { V(0, 3, 0), V(0, 4, 0), V(1, 4, 0) };
			// Both lists reach the program in one write. The two replies must come in order, each
			// within half the 0.1 width of its own list.
			h.Send(Points(0.1f, a), Points(0.1f, b));
			Assert.All(Meshes(h.Reply(), 2).Single().v, v => Assert.InRange(ToPolyline(v, a), 0, 0.05f + 1e-4f));
			Assert.All(Meshes(h.Reply(), 2).Single().v, v => Assert.InRange(ToPolyline(v, b), 0, 0.05f + 1e-4f));
		}

		[Theory]
		[InlineData("mainscript")]
		[InlineData("mainscript2")]
		[InlineData("mainscript4")]
		[InlineData("mainscript5")]
		public void An_empty_list_does_no_harm_and_the_helper_quits_once_its_caller_is_gone(string scene)
		{
			using Helper h = new Helper(scene);
			// A header with a point count of zero. Whether anything answers within 1.5 s is not
			// checked, only that the next list is still served.
			h.Send(Points(0.01f));
			h.Reply(1500);
			h.Send(Points(0.01f, V(0, 0, 0), V(0, 2, 0)));
			// Exactly one of the meshes may have vertices, and one of them must lie within 0.06 of
			// the far point.
			Assert.InRange(Nearest(Meshes(h.Reply()).Single(m => m.v.Length > 0).v, V(0, 2, 0)), 0, 0.06f);
			h.caller.Kill();
			h.caller.WaitForExit();
			Assert.True(h.program.WaitForExit(15000), "still running after its caller ended");
		}

		[Fact]
		public void Mainscript4_answers_a_rope_along_the_sent_points_and_a_new_list_replaces_it()
		{
			using Helper h = new Helper("mainscript4");
			Vector3[] a = { V(0, 0, 0), V(1, 0, 0), V(1, 1, 0), V(2, 1, 0) }, b = { V(0, 3, 0), V(2, 3, 0) };
			h.Send(Points(0.01f, a));
			Vector3[] v = Meshes(h.Reply()).Single().v;
			// The nearest vertex is about 0.05 from each end point, neither closer nor further,
			// even though the sent width is 0.01.
			Assert.InRange(Nearest(v, a[0]), 0.049f, 0.051f);
			Assert.InRange(Nearest(v, a[3]), 0.049f, 0.051f);
			Assert.All(a, p => Assert.InRange(Nearest(v, p), 0, 0.3f));

			h.Send(Points(0.01f, b));
			v = Meshes(h.Reply()).Single().v;
			Assert.All(b, p => Assert.InRange(Nearest(v, p), 0.049f, 0.051f));
			// No vertex within 2 of the first rope's start shows that the first rope is gone.
			Assert.True(Nearest(v, a[0]) > 2, "the first rope is still there");
		}

		[Fact]
		public void Mainscript5_answers_the_rope_after_its_one_second_wait()
		{
			using Helper h = new Helper("mainscript5");
			Vector3[] a = { V(0, 0, 0), V(1, 0, 0), V(2, 0, 0) };
			Stopwatch clock = Stopwatch.StartNew();
			h.Send(Points(0.01f, a));
			Vector3[] v = Meshes(h.Reply()).Single().v;
			// At least 950 ms must pass before the answer: the one-second wait less some slack.
			Assert.InRange(clock.ElapsedMilliseconds, 950, 4000);
			Assert.InRange(Nearest(v, a[0]), 0.049f, 0.051f);
			Assert.InRange(Nearest(v, a[2]), 0.049f, 0.051f);
			Assert.InRange(Nearest(v, a[1]), 0, 0.3f);

			// Each point's handles lie along the way to the next point, as in mainscript4: the path swings
			// out past (1,0,0) before it turns to (1,0,1), 2.55 long; with no handles it runs straight, 2 long.
			h.Send(Points(0.01f, V(0, 0, 0), V(1, 0, 0), V(1, 0, 1)));
			v = Meshes(h.Reply()).Single().v;
			// Each run of eight vertices is averaged into one centre, taking every eight as a ring
			// around the rope. The distances between neighbouring centres add up to the path's
			// length.
			Vector3[] centre = Enumerable.Range(0, v.Length / 8).Select(r => v.Skip(8 * r).Take(8).Aggregate((p, q) => p + q) / 8).ToArray();
			Assert.InRange(Enumerable.Range(1, centre.Length - 1).Sum(i => (centre[i] - centre[i - 1]).magnitude), 2.3f, 2.6f);
		}

		// mainscript4 grows each box by 0.2, mainscript5 gives its ObiCollider a thickness of 0.1:
		// either way the rope is kept 0.1 outside the sent box.
		[Theory]
		[InlineData("mainscript4")]
		[InlineData("mainscript5")]
		public void Sent_boxes_become_colliders_that_the_rope_rests_on(string scene)
		{
			using Helper h = new Helper(scene);
			// Id, u32 box count, then a centre and a size per box. Both box tops lie at y = 0.5 (0
			// + 1/2 and 0.2 + 0.6/2), just under the rope sent at y = 0.55.
			h.Send(Of(Boxes, 2u, V(1, 0, 0), V(1, 1, 1), V(3.5f, 0.2f, 0.3f), V(1, 0.6f, 1.2f)));
			h.Send(Points(0.01f, V(-1, 0.55f, 0), V(5, 0.55f, 0)));
			Vector3[] v = Meshes(h.Reply()).Single().v;
			// Only vertices within 0.25 in x of a box's centre are tested, and each must lie above
			// 0.58.
			Assert.All(v.Where(p => System.Math.Abs(p.x - 1) < 0.25f), p => Assert.True(p.y > 0.58f, "inside box 1: " + p));
			Assert.All(v.Where(p => System.Math.Abs(p.x - 3.5f) < 0.25f), p => Assert.True(p.y > 0.58f, "inside box 2: " + p));
		}

		// The boxes above as closed meshes, the second in two submeshes, wound clockwise from outside.
		[Fact]
		public void Mainscript5_reads_a_whole_mesh_collider_message_and_the_closed_meshes_hold_the_rope()
		{
			using Helper h = new Helper("mainscript5");
			int[] cube = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
			// Corner i takes x from bit 0, y from bit 1 and z from bit 2 of i; cube's index list
			// is written for this order.
			object[] Corners(Vector3 c, Vector3 size) => Enumerable.Range(0, 8).Select(i => (object)V(c.x + ((i & 1) - 0.5f) * size.x, c.y + (((i >> 1) & 1) - 0.5f) * size.y, c.z + (((i >> 2) & 1) - 0.5f) * size.z)).ToArray();
			// MeshColliders, then a mesh count of 2. The first mesh has 1 submesh, 8 vertices and
			// 36 indices. The second has 2 submeshes and 8 vertices, then 18 and 18 indices:
			// cube's list split in half.
			h.Send(Of(new object[] { MeshColliders, 2u, 1u, 8u }.Concat(Corners(V(1, 0, 0), V(1, 1, 1))).Append(36u).Concat(cube.Cast<object>())
				.Concat(new object[] { 2u, 8u }).Concat(Corners(V(3.5f, 0.2f, 0.3f), V(1, 0.6f, 1.2f)))
				.Append(18u).Concat(cube.Take(18).Cast<object>()).Append(18u).Concat(cube.Skip(18).Cast<object>()).ToArray()));
			h.Send(Points(0.01f, V(-1, 0.55f, 0), V(5, 0.55f, 0)));
			Vector3[] v = Meshes(h.Reply()).Single().v;
			Assert.All(v.Where(p => System.Math.Abs(p.x - 1) < 0.25f), p => Assert.True(p.y > 0.58f, "inside mesh 1: " + p));
			Assert.All(v.Where(p => System.Math.Abs(p.x - 3.5f) < 0.25f), p => Assert.True(p.y > 0.58f, "inside mesh 2: " + p));
		}

		// The list reaches the pipe in three writes: part of its header, the rest of it with one point, the
		// other points. It is answered whole, and the next list gets its own answer.
		[Theory]
		[InlineData("mainscript")]
		[InlineData("mainscript2")]
		[InlineData("mainscript4")]
		[InlineData("mainscript5")]
		public void A_list_that_arrives_in_parts_is_answered_and_so_is_the_next(string scene)
		{
			using Helper h = new Helper(scene);
			Vector3[] a = Zigzag(6), b = { V(0, 3, 0), V(2, 3, 0) };
			void AnswerEndsAt(Vector3[] sent)
			{
				byte[] reply = h.Reply();
				Assert.NotNull(reply);
				// mainscript2's answers are read with copies = 2, as in its own tests. The
				// vertices of all meshes are pooled.
				Vector3[] v = Meshes(reply, scene == "mainscript2" ? 2 : 1).SelectMany(x => x.v).ToArray();
				// 0.11 leaves room for every scene, including the roughly 0.05 gap the rope scenes
				// keep around the end points.
				Assert.InRange(Nearest(v, sent[0]), 0, 0.11f);
				Assert.InRange(Nearest(v, sent[sent.Length - 1]), 0, 0.11f);
			}
			// Bytes 0..8 are the id and width, 8..24 the point count and the first point, and the
			// rest the other five points. The sleeps keep the three writes apart.
			byte[] m = Points(0.02f, a);
			h.Send(m[..8]);
			Thread.Sleep(300);
			h.Send(m[8..24]);
			Thread.Sleep(300);
			h.Send(m[24..]);
			AnswerEndsAt(a);
			h.Send(Points(0.02f, b));
			AnswerEndsAt(b);
		}

		[Theory]
		[InlineData("mainscript4")]
		[InlineData("mainscript5")]
		public void A_one_point_list_gets_no_answer_and_does_no_harm(string scene)
		{
			using Helper h = new Helper(scene);
			h.Send(Points(0.01f, V(0, 0, 0)));
			// A single point gets no reply within 1.8 s, yet the two-point list that follows must
			// still get one.
			Assert.Null(h.Reply(1800));
			h.Send(Points(0.01f, V(0, 0, 0), V(1, 0, 0)));
			Assert.NotNull(h.Reply());
		}
	}
}
