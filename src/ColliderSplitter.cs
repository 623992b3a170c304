using UnityEngine;

/// <summary>
/// Start and Update are empty; the component does nothing.
/// </summary>
public class ColliderSplitter : MonoBehaviour {

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
