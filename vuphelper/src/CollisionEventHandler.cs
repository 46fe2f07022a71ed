/*
 * Keeps the most recent particle-against-particle contact batch from the solver and draws it as
 * gizmos. Each contact gets a small sphere on the surface of its second body and a ray along the
 * normal, red when touching or overlapping (distance ≤ 0) and green otherwise. contactCount is
 * updated only while gizmos are drawn.
 */
using UnityEngine;
using Obi;


	[RequireComponent (typeof(ObiSolver))]
	public class CollisionEventHandler : MonoBehaviour
	{
		private ObiSolver solver;
		public int contactCount;

		private ObiSolver.ObiCollisionEventArgs frame = null;

		void Awake()
		{
		    solver = GetComponent<ObiSolver>();
		}

		void OnEnable()
		{
		   solver.OnParticleCollision += Solver_OnCollision;
		}

		void OnDisable()
		{
		   solver.OnParticleCollision -= Solver_OnCollision;
		}

		private void Solver_OnCollision(object sender, ObiSolver.ObiCollisionEventArgs e)
		{
			frame = e;
		}

		void OnDrawGizmos()
		{
			if (solver == null || frame == null || frame.contacts == null) return;


			// Particle positions are in solver space, so gizmos are drawn through the solver's
			// transform.
			Gizmos.matrix = solver.transform.localToWorldMatrix;				
			contactCount = frame.contacts.Count;
			for (int i = 0; i < frame.contacts.Count; i++){

				Oni.Contact contact = frame.contacts.Data[i];
				Gizmos.color = contact.distance <= 0 ? Color.red : Color.green;

				// find positions of colliding particles, and move them based on their radius.
				Vector3 pointB = Vector3.zero;
				// bodyB is a simplex. Its point is the blend of its particles' positions weighted
				// by contact.pointB, and its radius blends their principal x radii the same way.
				// For example, two particles with weights 0.5 and 0.5 give their midpoint and
				// their mean radius.
				int simplexStart = solver.simplexCounts.GetSimplexStartAndSize(contact.bodyB,out int simplexSize);
				float radB = 0;
				for(int j = 0; j < simplexSize; ++j){

					int k = solver.simplices[simplexStart + j];

					pointB += (Vector3)solver.positions[k] * contact.pointB[j];
					radB += solver.principalRadii[k].x * contact.pointB[j];
				}

				Vector3 normal = contact.normal;

				Gizmos.DrawSphere(pointB + normal * radB,0.01f);
				Gizmos.DrawRay(pointB + normal * radB,normal.normalized * (contact.distance));
			}
		}
	}
