/*
 * Spawns one trajectory prefab per call, parents it under this object and hands the ray to its
 * Trajectory component, which the prefab must carry.
 */
using UnityEngine;

[System.Serializable]
public class TrajectoriesControl : MonoBehaviour
{
    public GameObject trajPrefab;

    public virtual void DrawTsRay(Vector3 start, Vector3 dir, Color tcolor)
    {
        GameObject trajectory = Instantiate(trajPrefab, start, Quaternion.identity);
        trajectory.transform.parent = transform;
        Trajectory trajScript = (Trajectory)trajectory.GetComponent("Trajectory");
        trajScript.DrawTRay(start, dir, tcolor);
    }

}
