/*
 * Stores a minimum and maximum angle limit as public fields, editable in the Unity inspector.
 */
using UnityEngine;

public class FixedPivotLimits : MonoBehaviour
{
    public float MinAngleLimit;
    public float MaxAngleLimit;
}
