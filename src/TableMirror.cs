/*
 * Each frame places and turns this object as the mirror image of original through the plane y = 0.
 */
using UnityEngine;

public class TableMirror : MonoBehaviour
{

    public Transform original;
    private void Update()
    {
        transform.position = new Vector3(original.position.x, -original.position.y, original.position.z);
        transform.rotation = new Quaternion(original.rotation.x, original.rotation.y * -1f, original.rotation.z, original.rotation.w * -1f);
    }
}
