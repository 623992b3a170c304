using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Locks the camera's right limit and zoom once the gate is near the view.
/// </summary>
public class FinishGate : MonoBehaviour
{
    private MainCameraScript CameraScript;
    private Transform MyTransform;

    private bool IsInitialized;

    /// <summary>
    /// Only R_ZId starts at 5; L_ZId starts at 0.
    /// </summary>
    public int L_ZId, R_ZId =  5;

    //-------------------------------------------------------------------------
    // limit the camera once the gate is in view
    public void Update ()
    {
		// Fires once the gate is at least 15 units inside the camera's right edge and is called
		// again every frame after.
		if (MyTransform.position.x < (CameraScript.MaxX - 15)) {
			CameraScript.SetMaxXLimit();
			CameraScript.FreezeZoom();
		}
	}
	
    //-------------------------------------------------------------------------
    // initializers

    // enable data
    private void OnEnable()
	{
		Initialize();
	}
	
    // initialize
    private void Initialize () {
		// initialize only when required
		if (!IsInitialized) {
			CameraScript = MainCameraScript.Instance;
			MyTransform = transform;

			IsInitialized = true;
		}
	}
}
