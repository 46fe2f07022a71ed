/*
 * Steps the Obi sample components of the obi scene through PlayerLoop frames of 0.02 s. Each test
 * then checks what a component left behind: the follower's position, particle velocities, renderer
 * colours or the gizmos recorded per drawing behaviour. xUnit builds a new instance for each test,
 * so each test gets a fresh ObiScene. Dispose destroys every object before the next test starts.
 */
using System;
using System.Linq;
using Obi;
using UnityEngine;
using Xunit;

namespace Vuphelper.Tests
{
	// The Obi sample components in the example's "obi" scene, frame by frame in this process's player
	// loop (one scene at a time: the tests of this class run one after another).
	public class ObiSampleTests : IDisposable
	{
		readonly ObiScene scene = new ObiScene();
		ObiRope A { get { return scene.ropes[0]; } }

		public void Dispose() { PlayerLoop.DestroyAll(); }

		static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Frame(0.02f); }

		[Fact]
		public void ActorCOMTransform_follows_the_actors_centre_of_mass_and_waits_for_an_actor()
		{
			ActorCOMTransform com = scene.follower.GetComponent<ActorCOMTransform>();
			// With no actor, the follower must still be exactly at the origin after ten frames.
			com.actor = null;
			Frames(10);
			Assert.Equal(0f, scene.follower.transform.position.magnitude);

			com.actor = A;
			Frames(20);
			// The centre of mass is taken as the plain mean of the rope's particle positions:
			// summed over its solver indices, divided by the active count.
			Vector3 mean = A.solverIndices.Select(A.GetParticlePosition).Aggregate(Vector3.zero, (s, p) => s + p) / A.activeParticleCount;
			Assert.InRange((scene.follower.transform.position - (mean + com.offset)).magnitude, 0, 1e-4f);
		}

		[Fact]
		public void AddRandomVelocity_gives_every_particle_the_same_random_kick_on_space()
		{
			Frames(5);
			Vector3[] before = A.solverIndices.Select(k => (Vector3)A.solver.velocities[k]).ToArray();
			Input.Press(KeyCode.Space);
			// A frame of zero time is all that runs between the two velocity readings.
			PlayerLoop.Frame(0);
			Vector3[] kick = A.solverIndices.Select((k, j) => (Vector3)A.solver.velocities[k] - before[j]).ToArray();
			Assert.InRange(kick[0].magnitude, 4.999f, 5.001f);
			// Every particle's change must match the first one's within 1e-4, so the kick is one
			// vector shared by all.
			Assert.All(kick, d => Assert.InRange((d - kick[0]).magnitude, 0, 1e-4f));
		}

		[Fact]
		public void Blinker_flashes_on_blink_and_fades_back()
		{
			GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
			Blinker blinker = cube.AddComponent<Blinker>();
			blinker.highlightColor = Color.blue;
			Frames(1);
			blinker.Blink();
			Material m = cube.GetComponent<Renderer>().material;
			Assert.Equal(Color.blue, m.color);
			float red = 0;
			// Blue has no red. Red rising strictly in each of 60 frames, and ending in 0.99..1,
			// therefore shows a steady fade back to white.
			for (int i = 0; i < 60; i++)
			{
				Frames(1);
				Assert.True(m.color.r > red, "not fading back");
				red = m.color.r;
			}
			Assert.InRange(red, 0.99f, 1);
		}

		[Fact]
		public void ColliderHighlighter_blinks_the_collider_that_particles_touch_and_no_other()
		{
			GameObject far = GameObject.CreatePrimitive(PrimitiveType.Cube);
			// Placed ten units away along x; the test expects it to keep the white that a fresh
			// material has.
			far.transform.position = new Vector3(10, -0.5f, 0);
			far.AddComponent<ObiCollider>();
			far.AddComponent<Blinker>().highlightColor = Color.blue;
			Frames(60);
			// White has green 1 and blue has green 0, so green under 0.5 means the box's colour
			// moved toward the highlight.
			Assert.True(scene.box.GetComponent<Renderer>().material.color.g < 0.5f, "the touched box did not blink");
			Assert.Equal(Color.white, far.GetComponent<Renderer>().material.color);
		}

		[Fact]
		public void CollisionEventHandler_counts_the_last_steps_particle_contacts_and_draws_each()
		{
			CollisionEventHandler handler = scene.solver.GetComponent<CollisionEventHandler>();
			Frames(80);
			Assert.True(handler.contactCount > 0, "rope B never touched rope A");
			Gizmos.Drawn[] drawn = Gizmos.drawn.Where(d => d.by == handler).ToArray();
			// Only gizmos drawn by this handler count: one sphere and one ray per contact.
			Assert.Equal(handler.contactCount, drawn.Count(d => d.kind == "sphere"));
			Assert.Equal(handler.contactCount, drawn.Count(d => d.kind == "ray"));
			ObiSolver solver = scene.solver.GetComponent<ObiSolver>();
			// each sphere sits on a particle's surface
			Assert.All(drawn.Where(d => d.kind == "sphere"), d => Assert.Contains(Enumerable.Range(0, solver.positions.Count), k => Math.Abs(((Vector3)solver.positions[k] - d.from).magnitude - 0.1f) < 1e-3f));
		}

		[Fact]
		public void DebugParticleFrames_draws_three_axes_at_each_active_particle()
		{
			Frames(10);
			DebugParticleFrames frames = A.GetComponent<DebugParticleFrames>();
			Gizmos.Drawn[] rays = Gizmos.drawn.Where(d => d.by == frames).ToArray();
			Assert.Equal(3 * A.activeParticleCount, rays.Length);
			for (int i = 0; i < A.activeParticleCount; i++)
			{
				Vector3 p = A.GetParticlePosition(A.solverIndices[i]);
				Gizmos.Drawn[] axes = rays.Skip(3 * i).Take(3).ToArray();
				Assert.All(axes, d => Assert.Equal(p, d.from));
				// Rays come three per particle, in particle order, so axes i holds particle i's
				// red, green and blue axes.
				Assert.Equal(new[] { Color.red, Color.green, Color.blue }, axes.Select(d => d.color));
				Assert.All(axes, d => Assert.InRange(d.direction.magnitude, 0.0999f, 0.1001f));
				// Checks the first axis against the second and the second against the third; the
				// first and third are not compared.
				Assert.InRange(Math.Abs(Vector3.Dot(axes[0].direction, axes[1].direction)) + Math.Abs(Vector3.Dot(axes[1].direction, axes[2].direction)), 0, 1e-5f);
			}
		}
	}
}
