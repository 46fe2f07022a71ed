/*
 * Each Space press applies a velocity change to the attached actor, along one random unit
 * direction scaled by intensity.
 */
using UnityEngine;
using Obi;


	[RequireComponent(typeof(ObiActor))]
	public class AddRandomVelocity : MonoBehaviour
	{
		public float intensity = 5;

		void Update ()
		{

			if (Input.GetKeyDown(KeyCode.Space)){
				// Add random velocities:
				GetComponent<ObiActor>().AddForce(Random.onUnitSphere * intensity,ForceMode.VelocityChange);
			}

		}


	}
