/*
 * Sets Ball_Spin_Straight.onrack when a rigidbody collider named "Ball 0" enters this trigger.
 */
using UnityEngine;

[System.Serializable]
public class TriangleDetector : MonoBehaviour
{
    public virtual void OnTriggerEnter(Collider other)
    {
        if (other.attachedRigidbody && other.name == "Ball 0"
	    )
        {
            Ball_Spin_Straight.onrack = true;
        }
    }
}
