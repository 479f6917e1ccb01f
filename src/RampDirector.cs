/*
 * Sets the world x velocity of a ball in this trigger to -8 or +8, keeping y and z, so that balls
 * are sent one way or the other. The side is chosen from the loaded scene's name and shared game
 * state. In 9-ball and straight pool it depends on UINavigation.currentplayer. In 8-ball it
 * depends on the ball number compared with Ball_Spin_8Ball.groupballs1. In snooker it depends on
 * whether the number is odd. The ball number is everything after the first five characters of the
 * GameObject name, read with int.Parse. In any other scene nothing changes.
 */
using System;
using UnityEngine;
[Serializable]
public class RampDirector : MonoBehaviour
{
    /// <summary>
    /// Magnitude of the x speed; only the sign changes between branches.
    /// </summary>
    private float pushvel = 8f;

    public virtual void  OnTriggerEnter ( Collider other  ){
        if (other.attachedRigidbody)
        {
            // Scene names are compared exactly, so a renamed scene falls through every branch and
            // leaves the ball unchanged.
            if (Application.loadedLevelName == "Game_9Ball" || Application.loadedLevelName == "Game_Straight")
            {
                // Player 1 sends the ball to -x; any other value of currentplayer sends it to +x.
                if (UINavigation.currentplayer == 1)
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
                else
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
            }
            if (Application.loadedLevelName == "Game_8Ball")
            {
                // int.Parse throws FormatException if the rest of the name is empty or not an
                // integer, and Substring throws ArgumentOutOfRangeException for names shorter than
                // five characters. Balls of the group held in groupballs1 go to -x. For example,
                // ball 3 with "Solid" matches here and gets -8.
                if (((int.Parse(other.gameObject.name.Substring(5)) < 8) && (Ball_Spin_8Ball.groupballs1 == "Solid")) || ((int.Parse(other.gameObject.name.Substring(5)) > 8) && (Ball_Spin_8Ball.groupballs1 == "Stripe")))
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
                // The opposite group goes to +x. For example, ball 12 with "Solid" gets +8. At
                // most one of these three conditions can hold for a given ball, so the assignments
                // never overwrite each other.
                if (((int.Parse(other.gameObject.name.Substring(5)) > 8) && (Ball_Spin_8Ball.groupballs1 == "Solid")) || ((int.Parse(other.gameObject.name.Substring(5)) < 8) && (Ball_Spin_8Ball.groupballs1 == "Stripe")))
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
                // Ball 8, or any ball while groupballs1 is "None", falls back to the current
                // player. A ball other than 8 with some other groupballs1 string matches no branch
                // and keeps its velocity.
                if (((int.Parse(other.gameObject.name.Substring(5)) == 8) || (Ball_Spin_8Ball.groupballs1 == "None")))
                {
                    if (UINavigation.currentplayer == 1)
                    {
                        other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                    }
                    else
                    {
                        other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                    }
                }
            }
            if (Application.loadedLevelName == "Game_Snooker")
            {
                // Odd numbers go to -x and even numbers to +x. For example, 7 % 2 is 1, giving -8,
                // and 4 % 2 is 0, giving +8. A negative number gives a remainder of 0 or -1, so it
                // always goes to +x.
                if (int.Parse(other.gameObject.name.Substring(5)) % 2 > 0)
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
                else
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors OnTriggerEnter on every physics step, so the x speed is held at 8 while the ball is
    /// inside; both copies must be kept the same.
    /// </summary>
    public virtual void  OnTriggerStay ( Collider other  ){
        if (other.attachedRigidbody)
        {
            if (Application.loadedLevelName == "Game_9Ball" || Application.loadedLevelName == "Game_Straight")
            {
                if (UINavigation.currentplayer == 1)
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
                else
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
            }
            if (Application.loadedLevelName == "Game_8Ball")
            {
                if (((int.Parse(other.gameObject.name.Substring(5)) < 8) && (Ball_Spin_8Ball.groupballs1 == "Solid")) || ((int.Parse(other.gameObject.name.Substring(5)) > 8) && (Ball_Spin_8Ball.groupballs1 == "Stripe")))
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
                if (((int.Parse(other.gameObject.name.Substring(5)) > 8) && (Ball_Spin_8Ball.groupballs1 == "Solid")) || ((int.Parse(other.gameObject.name.Substring(5)) < 8) && (Ball_Spin_8Ball.groupballs1 == "Stripe")))
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
                if (((int.Parse(other.gameObject.name.Substring(5)) == 8) || (Ball_Spin_8Ball.groupballs1 == "None")))
                {
                    if (UINavigation.currentplayer == 1)
                    {
                        other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                    }
                    else
                    {
                        other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                    }
                }
            }
            if (Application.loadedLevelName == "Game_Snooker")
            {
                if (int.Parse(other.gameObject.name.Substring(5)) % 2 > 0)
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(-pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
                else
                {
                    other.attachedRigidbody.linearVelocity = new Vector3(pushvel, other.attachedRigidbody.linearVelocity.y, other.attachedRigidbody.linearVelocity.z);
                }
            }
        }
    }
}
