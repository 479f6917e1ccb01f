/*
 * Draws one ray segment from start along dir, then destroys itself a frame later, so callers must
 * redraw it every frame they want it shown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Trajectory : MonoBehaviour
{

    public GameObject end1;
    public GameObject end2;
    public GameObject line;

    public virtual void DrawTRay(Vector3 start, Vector3 dir, Color tcolor)
    {
        {
            transform.position = start;
            // For dir (3, 0, 4) the length is 5, so line's x scale and end2's local z both become
            // 5.
            float size = dir.magnitude;
            Vector3 oscale = line.transform.localScale;
            oscale.x = size;
            line.transform.localScale = oscale;

            float size2 = dir.magnitude;
            Vector3 endpos = end2.transform.localPosition;
            endpos.z = size2;
            end2.transform.localPosition = endpos;

            transform.LookAt(start + dir);
            StartCoroutine(DelayedKill());
        }
    }

    public virtual IEnumerator DelayedKill()
    {
        yield return null;
        Destroy(this.gameObject);
    }
}
