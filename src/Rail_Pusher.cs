/*
 * Overrides one world-axis component of the velocity of any rigidbody touching this trigger,
 * setting it to plus or minus 12 while keeping the other two components. The string pushaxis picks
 * the axis and sign. OnTriggerEnter sets the velocity on first contact, and OnTriggerStay sets it
 * again on every physics step the body stays inside, so collisions and friction cannot slow it
 * along that axis.
 */
using System;
using UnityEngine;
[Serializable]
public class Rail_Pusher : MonoBehaviour
{
    /// <summary>
    /// Only the exact, case-sensitive strings "x", "y", "z", "-x", "-y" and "-z" do anything; any
    /// other value, including null, leaves the body untouched.
    /// </summary>
    public string pushaxis;
    /// <summary>
    /// Private and not marked for serialization, so this 12 cannot be changed from the Inspector.
    /// </summary>
    private float pushvel = 12f;

    /// <summary>
    /// Runs once on first contact so the push starts right away, before any stay callback.
    /// </summary>
    public virtual void  OnTriggerEnter ( Collider other  ){
        // Colliders with no attached rigidbody are skipped, because there is no velocity to set.
        if (other.attachedRigidbody)
        {
            if (pushaxis == "x")
            {
                // The component is replaced, not added to. For example, with pushaxis "x" a
                // velocity of (3, -1, 2) becomes (12, -1, 2).
                other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
            }
            if (pushaxis == "y")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(other.attachedRigidbody.linearVelocity.x, pushvel, other.attachedRigidbody.linearVelocity.z);
            }
            if (pushaxis == "z")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(other.attachedRigidbody.linearVelocity.x, other.attachedRigidbody.linearVelocity.y, pushvel);
            }
            if (pushaxis == "-x")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
            }
            if (pushaxis == "-y")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(other.attachedRigidbody.linearVelocity.x, -pushvel, other.attachedRigidbody.linearVelocity.z);
            }
            if (pushaxis == "-z")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(other.attachedRigidbody.linearVelocity.x, other.attachedRigidbody.linearVelocity.y, -pushvel);
            }
        }
    }

    /// <summary>
    /// Same body as OnTriggerEnter, repeated for every physics step inside the trigger; any change
    /// to the axis handling has to be made in both methods.
    /// </summary>
    public virtual void  OnTriggerStay ( Collider other  ){
        if (other.attachedRigidbody)
        {
            if (pushaxis == "x")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
            }
            if (pushaxis == "y")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(other.attachedRigidbody.linearVelocity.x, pushvel, other.attachedRigidbody.linearVelocity.z);
            }
            if (pushaxis == "z")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(other.attachedRigidbody.linearVelocity.x, other.attachedRigidbody.linearVelocity.y, pushvel);
            }
            if (pushaxis == "-x")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
            }
            if (pushaxis == "-y")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(other.attachedRigidbody.linearVelocity.x, -pushvel, other.attachedRigidbody.linearVelocity.z);
            }
            if (pushaxis == "-z")
            {
                other.attachedRigidbody.linearVelocity = new Vector3(other.attachedRigidbody.linearVelocity.x, other.attachedRigidbody.linearVelocity.y, -pushvel);
            }
        }
    }
}
