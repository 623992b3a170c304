using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// On a control point: once activated, sends a vehicle toward the target every few seconds and
/// steps its vehicles each fixed step.
/// </summary>
public class TrafficGenerator : MonoBehaviour
{
    public bool IsLeft;
    public Transform TargetT;
    public string VehicleSpriteName = "vehicle";
    public float Interval = 3f;

    private List<DecoratorVehicle> VehicleList = new List<DecoratorVehicle>();

    public void Activate()
    {
        if (TargetT != null)
            StartCoroutine(SendVehicles());
    }

    private IEnumerator SendVehicles()
    {
        while (true)
        {
            GameObject vehicleG = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.Decor_Vehicle);
            // under the edge, where TerrainEdge.Clean looks for vehicles
            vehicleG.transform.parent = transform.parent.parent;

            DecoratorVehicle vehicle = vehicleG.GetComponent<DecoratorVehicle>();
            vehicle.Deploy(transform.position, IsLeft, VehicleSpriteName, TargetT);
            VehicleList.Add(vehicle);

            yield return new WaitForSeconds(Interval);
        }
    }

    private void FixedUpdate()
    {
        // a vehicle that returns false has gone back to its pool
        for (int i = VehicleList.Count - 1; i >= 0; i--)
        {
            if (!VehicleList[i]._FixedUpdate())
                VehicleList.RemoveAt(i);
        }
    }
}
