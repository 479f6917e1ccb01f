/*
 * Flies the camera along a four-point iTween path while looking at _target, sliding the path
 * window forward with fresh random points until time2. At time2 it turns off kinematic mode on the
 * rigidbodies of the children of cubes and games, and gives each a random spin, one time only.
 * After that it eases _target toward gameLogo and the camera toward a fixed pose every frame. One
 * empty GameObject per path point is created in Start and moved with the points.
 */
using System;
using UnityEngine;
[Serializable]
public class RandomCamera : MonoBehaviour
{
    public float speed = 2f;
    public Transform _target;
    public Transform quabetixLogo;
    public Transform gameLogo;


    /// <summary>
    /// Seconds of Time.time after which RandomPoint stops picking random points.
    /// </summary>
    private float time1= 2f;
    /// <summary>
    /// Seconds of Time.time at which the path flight ends and the pieces are released.
    /// </summary>
    private float time2 = 4f;

    private Transform[] markers = new Transform[4];
    private Vector3[] path = new Vector3[4];
    private float fraction;
    private float _speed;

    /// <summary>
    /// When fraction passes two thirds the path window shifts forward.
    /// </summary>
    private float boundary = 0.6666667f;
    /// <summary>
    /// Set once the pieces are released, so the release runs only once and the easing phase runs
    /// from then on.
    /// </summary>
    private bool godown;
    
    public Transform quabetix;
    public Transform cubes;
    public Transform games;
    public Transform wall;

    public virtual void  Start (){
        // Time.time and deltaTime are scaled, so multiplying the thresholds and dividing the speed
        // by timeScale keeps real-time durations. For example, at timeScale 0.5, time2 becomes 2,
        // which Time.time reaches after 4 real seconds.
        speed = speed / Time.timeScale;
        time1 = time1 * Time.timeScale;
        time2 = time2 * Time.timeScale;
        for (int j = 0; j < path.Length; j++)
        {
            if (j < 10)
            {
                // path has four entries, so this branch is taken for every j and all four start
                // points are (0, 1.48, -1).
                path[j] = new Vector3(0, 1.48f, -1f);
            }
            else
            {
                path[j] = RandomPoint();
            }
            GameObject s = new GameObject();
            s.transform.localScale = new Vector3(0.2f, 0.2f, 0.2f);
            s.transform.position = path[j];
            markers[j] = s.transform;
        }
        GetPathLength();
        // fraction advances by speed divided by path length per second. For example, speed 2 over
        // a length of 4 gives 0.5 per second.
        _speed = speed / GetPathLength();
        _target.position = quabetixLogo.position;
    }



    public virtual void  Update (){
        if (Time.time < time2)
        {
            transform.position = iTween.PointOnPath(path, fraction);
            transform.LookAt(_target);
            fraction += Time.deltaTime * _speed;
            if (fraction > boundary)
            {
                // Shifts the window: the old point 1 becomes point 0, the current position becomes
                // point 1, point 3 becomes point 2, and a new random point is added at the end.
                path[0] = path[1];
                path[1] = transform.position;
                path[2] = path[3];
                path[3] = RandomPoint();
                // Resetting fraction to one third and recomputing _speed for the new length keeps
                // the motion going from the stored position at a steady rate.
                fraction = 0.33333334f;
                _speed = speed / GetPathLength();
                SetMarkers();
            }
        }else if(!godown)
        {
         // Iterating a Transform visits its direct children; each child needs a Rigidbody, or
         // GetComponent returns null and the next line throws.
         foreach(Transform cub in cubes)
         {
             cub.GetComponent<Rigidbody>().isKinematic = false;
             cub.GetComponent<Rigidbody>().WakeUp();
             // Random spin axis with a speed of 1 radian per second.
             cub.GetComponent<Rigidbody>().angularVelocity = UnityEngine.Random.onUnitSphere * 1f;
         }
         foreach(Transform game in games)
         {
             game.GetComponent<Rigidbody>().isKinematic = false;
             game.GetComponent<Rigidbody>().WakeUp();
             game.GetComponent<Rigidbody>().angularVelocity = UnityEngine.Random.onUnitSphere * 1f;
         }
         godown = true;
        }

        // Also runs in the same frame godown is set. A lerp factor of deltaTime * 2 closes a fixed
        // share of the remaining gap each frame, about 3.3 percent at 60 fps, so both the target
        // and the camera slow down as they approach.
        if (godown)
        {
            _target.position = Vector3.Lerp(_target.position, gameLogo.position, Time.deltaTime * 2);
            this.transform.position = Vector3.Lerp(this.transform.position, new Vector3(0,0.48f,-1.5f) , Time.deltaTime*2);
            transform.LookAt(_target);
        }
    }

    public virtual void  SetMarkers (){
        for (int i = 0; i < markers.Length; i++)
        {
            // Keeps each marker object at its current path point after a shift.
            markers[i].position = path[i];
        }
    }

    /// <summary>
    /// Sums the straight-line distances between consecutive points, a chord estimate of the curve
    /// length. For example, three gaps of 1 give 3.
    /// </summary>
    public virtual float GetPathLength (){
        float pathLength = 0;
        for (int i = 1; i < path.Length; i++)
        {
            pathLength += Vector3.Distance(path[i - 1], path[i]);
        }
        return pathLength;
    }

    public virtual Vector3 RandomPoint (){
        Vector3 point = Vector3.zero;
        if (Time.time < time1)
        {
             
            // Before time1 the point is drawn from a box: x from -0.5 to 0.5, y from 1.18 to 1.78,
            // z from -1 to -0.3.
            float x = UnityEngine.Random.Range( -0.5f,0.5f);
            float y = UnityEngine.Random.Range(1.18f, 1.78f);
            float z = UnityEngine.Random.Range( -0.3f,-1f);
            point = new Vector3(x, y, z);
        }
        else
        {
            // After time1 every new point is (0, 0, -1), so the path converges there.
            point = new Vector3(0,0,-1);
        }
        return point;
    }
}
