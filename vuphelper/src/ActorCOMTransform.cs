using UnityEngine;
using Obi;

	
	/**
	 * This script makes its object follow the center of mass of an actor.
	 */
	public class ActorCOMTransform : MonoBehaviour
	{
		public Vector3 offset;
		public ObiActor actor;

		public void Update()
		{
			if (actor != null && actor.isLoaded){

				Vector3 com;
				actor.GetMass(out com);
				transform.position = actor.solver.transform.TransformPoint(com) + offset;
			}
		}

	}
