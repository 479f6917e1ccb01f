using System;
using UnityEngine;

[System.Serializable]
public class BounceLight : MonoBehaviour
{
    public GameObject smoke;

    private float vel = 0.5f;
    private float ran = 40f;

    private Vector3 initrot;
    float deltax;
    float deltay;
    float deltaz;
    public virtual void Start()
    {

        initrot = transform.localEulerAngles;

    }

 

    public virtual void Update()
    {

        if (UISettings.effects == true)

        {

            // Resetting to the start angles first makes Rotate apply an offset from the start
            // rather than adding up frame after frame.
            transform.localEulerAngles = initrot;

            // X swings ±40 degrees and Y ±20, one cycle every 2π/0.5 ≈ 12.6 seconds.
            deltax = ran * Mathf.Sin(Time.time * vel);

            deltay = 0.5f * ran * Mathf.Cos(Time.time * vel);

            deltaz = 0f;

            transform.Rotate(deltax, deltay, deltaz);

        }

    }
}
