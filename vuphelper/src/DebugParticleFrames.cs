/*
 * Draws each active particle's orientation as red, green and blue rays of length size along its
 * local x, y and z axes. It also runs in edit mode. The actor is cached in Awake, and particles
 * are reached through solverIndices.
 */
using UnityEngine;
using Obi;


	[ExecuteInEditMode]
	[RequireComponent (typeof(ObiActor))]
	public class DebugParticleFrames : MonoBehaviour {

		public float size = 1;
		private ObiActor actor;

		public void Awake () {
			actor = GetComponent<ObiActor>();
		}
			
		void OnDrawGizmos() {

			Vector4 x = new Vector4(1,0,0,0);
			Vector4 y = new Vector4(0,1,0,0);
			Vector4 z = new Vector4(0,0,1,0);

			for (int i = 0; i < actor.activeParticleCount; ++i){

				Vector3 p = actor.GetParticlePosition(actor.solverIndices[i]); 
				Quaternion q = actor.GetParticleOrientation(actor.solverIndices[i]); 

				Gizmos.color = Color.red;
				Gizmos.DrawRay(p,q * (Vector3)x * size);
				Gizmos.color = Color.green;
				Gizmos.DrawRay(p,q * (Vector3)y * size);
				Gizmos.color = Color.blue;
				Gizmos.DrawRay(p,q * (Vector3)z * size);
			}
		}
	}
