using UnityEngine;


	/**
	 * This script flashes the material color to a highlight color and fades it back to the original.
	 */
	public class Blinker : MonoBehaviour
	{
	  public Color highlightColor;

	  private Renderer rend;
	  private Color original;

	  void Awake()
	  {
	    rend = GetComponent<Renderer>();
	    original = rend.material.color;
	  }

	  public void Blink()
	  {
	    rend.material.color = highlightColor;
	  }

	  void LateUpdate()
	  {
	    // Each frame closes 5*deltaTime of the gap to the original color, about 8% at 60 fps, so a
	    // blink fades out smoothly.
	    rend.material.color += (original - rend.material.color) * Time.deltaTime * 5;
	  }

	}
