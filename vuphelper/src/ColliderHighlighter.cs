/*
 * While enabled, listens to the solver's collider contacts and makes touched colliders flash. For
 * each contact closer than 0.01 it looks up the collider that owns bodyB in the shared collider
 * world and calls Blink on that collider's Blinker, if it has one.
 */
using UnityEngine;
using Obi;


	[RequireComponent (typeof(ObiSolver))]
	public class ColliderHighlighter : MonoBehaviour
	{
	  private ObiSolver solver;

	  void Awake()
	  {
	    solver = GetComponent<ObiSolver>();
	  }

	  void OnEnable()
	  {
	    solver.OnCollision += Solver_OnCollision;
	  }

	  void OnDisable()
	  {
	    solver.OnCollision -= Solver_OnCollision;
	  }

	  private void Solver_OnCollision(object sender, ObiSolver.ObiCollisionEventArgs e)
	  {
	    ObiColliderWorld world = ObiColliderWorld.GetInstance();

	    var contacts = e.contacts.Data;
	    for (int j = 0; j < e.contacts.Count; j++)
	    {
	      Oni.Contact contact = contacts[j];

	      // Includes penetrating contacts, whose distance is negative.
	      if (contact.distance < 0.01f)
	      {
	        ObiColliderBase col = world.colliderHandles[contact.bodyB].owner;
	        if (col != null)
	        {
	          Blinker blink = col.GetComponent<Blinker>();
	          if (blink)
	          {
	            blink.Blink();
	          }
	        }
	      }
	    }
	  }
	}
