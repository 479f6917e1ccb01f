/*
 * Sets the cushion's friction from the shared spinspeed value every frame and plays a hit sound,
 * scaled by impact speed, when a ball strikes it.
 */
using System;
using UnityEngine;

[System.Serializable]
public class Cushion_hit : MonoBehaviour
{
    public static float spinspeed;

    public virtual void LateUpdate()
    {
        GetComponent<Collider>().material.staticFriction = spinspeed;
        GetComponent<Collider>().material.dynamicFriction = spinspeed;
    }

    public virtual void OnCollisionEnter(Collision collision)
    {
        float f = collision.relativeVelocity.magnitude;
        // Any object whose name contains "Ball" (case-sensitive) counts.
        if (collision.gameObject.name.IndexOf("Ball") > -1)
        {
            // A relative speed of 50 gives half of volumeFX; AudioSource keeps volume within 0–1.
            GetComponent<AudioSource>().volume = UISettings.volumeFX * (f / 100);
            GetComponent<AudioSource>().Play();
        }

    }
}
