/*
 * Static helpers that let a ball show its number while the table is still: holding the "n" key
 * places a copy of the ball's mesh over it, turned to a fixed rotation, and removes the copy when
 * the key is released or anything moves. The caller keeps all state in its own fields and passes
 * it by ref each frame. Tick drives the reveal, SpawnDuplicate builds or reuses the copy, and
 * SampleMotion separately scores how much the ball is moving.
 */
using UnityEngine;

/// <summary>
/// Temporary presentation-only duplicate of the ball mesh for number reveal.
/// The original ball collider/logic is left untouched.
/// </summary>
public static class BallNumberRevealVisual {
    /// <summary>
    /// Applied as a world rotation, so the copy shows the same orientation however the ball has
    /// rolled.
    /// </summary>
    public static readonly Quaternion RevealRotation = Quaternion.Euler(340f, 90f, 90f);
    public const string ChildName = "BallVisualReveal";
    /// <summary>
    /// Scales the copy slightly beyond the original so its surface sits just outside the original
    /// mesh.
    /// </summary>
    public const float VisualScale = 1.01f;

    /// <summary>How long reveal keeps showing after the last detected movement stops.</summary>
    public const float PoseMotionHoldSeconds = 0.25f;

    /// <summary>
    /// Sample movement. Prefer rigidbody motion; fall back to transform delta when the
    /// body is missing or kinematic.
    /// </summary>
    public static float SampleMotion(Rigidbody rb, Transform t, ref Vector3 prevPos, ref Quaternion prevRot, ref bool hasPrev, ref float holdMotionUntil) {
        float speed = 0f;
        bool movedThisFrame = false;

        // A simulated body reports its own speed, for example linear 3 plus angular 1.5 gives 4.5
        // × 0.666 ≈ 3.0. The pose is still recorded, so a later kinematic sample compares against
        // a current position.
        if (rb != null && !rb.isKinematic) {
            movedThisFrame = true;
            speed = rb.linearVelocity.magnitude + rb.angularVelocity.magnitude;
            prevPos = t.position;
            prevRot = t.rotation;
            hasPrev = true;
            holdMotionUntil = 0f;
            return speed * 0.666f;
        } else {
            Vector3 pos = t.position;
            Quaternion rot = t.rotation;

            if (hasPrev) {
                float dist = Vector3.Distance(pos, prevPos);
                float ang = Quaternion.Angle(prevRot, rot);

                // Movement above 0.0008 units or 0.35 degrees in one sample counts as motion and
                // extends the hold by 0.25 s.
                if (dist > 0.0008f || ang > 0.35f) {
                    movedThisFrame = true;
                    holdMotionUntil = Time.time + PoseMotionHoldSeconds;
                }
            }

            prevPos = pos;
            prevRot = rot;
            hasPrev = true;
        }

        // The pose path gives only a fixed 2 or 0. The very first sample has no earlier pose, so
        // it reads as still unless a hold is running.
        if (movedThisFrame)
            return 2f;

        // Keep reveal alive briefly after motion stops.
        if (Time.time < holdMotionUntil)
            return 2f;

        return 0f;
    }

    public static Transform SpawnDuplicate(Transform ballRoot) {
        if (ballRoot == null) return null;

        // Reuses the child found by name so repeated calls never stack copies.
        Transform existing = ballRoot.Find(ChildName);
        if (existing != null) return existing;

        MeshFilter srcFilter = ballRoot.GetComponent<MeshFilter>();
        MeshRenderer srcRenderer = ballRoot.GetComponent<MeshRenderer>();
        // Returns null when the ball has no mesh to copy; Tick then leaves revealing false.
        if (srcFilter == null || srcRenderer == null || srcFilter.sharedMesh == null)
            return null;

        GameObject go = new GameObject(ChildName);
        Transform child = go.transform;
        child.SetParent(ballRoot, false);
        child.localPosition = Vector3.zero;
        child.localRotation = Quaternion.identity;
        child.localScale = Vector3.one * VisualScale;

        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = srcFilter.sharedMesh;

        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = srcRenderer.sharedMaterials;
        mr.shadowCastingMode = srcRenderer.shadowCastingMode;
        mr.receiveShadows = srcRenderer.receiveShadows;
        mr.lightProbeUsage = srcRenderer.lightProbeUsage;
        mr.reflectionProbeUsage = srcRenderer.reflectionProbeUsage;

        return child;
    }

    public static void Tick(Transform ballRoot, int mynumber, bool tableAllStopped,
        ref Transform visual, ref Quaternion unusedSavedLocalRot, ref bool revealing) {

        if (mynumber <= 0 || UINavigation.showchat) {
            if (revealing)
                DestroyReveal(ref visual, ref revealing);
            return;
        }

        bool keyDown = Input.GetKeyDown("n");
        bool keyHeld = Input.GetKey("n");
        bool keyUp = Input.GetKeyUp("n");

        // The reveal starts only on the frame the key goes down while all balls are stopped;
        // holding the key from before they stop never starts it.
        if (keyDown && tableAllStopped) {
            if (visual == null)
                visual = SpawnDuplicate(ballRoot);

            if (visual == null)
                return;

            // Reapplied on every held frame because the parent's own rotation would otherwise turn
            // the child.
            visual.rotation = RevealRotation;
            revealing = true;
            return;
        }

        if (revealing && keyHeld && tableAllStopped) {
            if (visual == null)
                visual = SpawnDuplicate(ballRoot);
            if (visual != null)
                visual.rotation = RevealRotation;
            return;
        }

        if (revealing) {
            // Any of key release, key not held or table motion ends the reveal.
            if (keyUp || !keyHeld || !tableAllStopped)
                DestroyReveal(ref visual, ref revealing);
        }
    }

    static void DestroyReveal(ref Transform visual, ref bool revealing) {
        if (visual != null) {
            UnityEngine.Object.Destroy(visual.gameObject);
            visual = null;
        }
        revealing = false;
    }
}
