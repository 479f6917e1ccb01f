/*
 * Trigger on a pocket that catches balls. It snaps each entering ball to the pocket centre, stops
 * it and plays a sound. It records the pocket number in the game manager when the pocketed ball is
 * the 8 ball in the 8-ball scene, or the selected ball in the straight scene. While a ball stays
 * inside, it is pushed downward.
 */
using UnityEngine;

[System.Serializable]
public class Pocket_Detector : MonoBehaviour {
	public int mynumber=0;										// Identifier of each pocket



	public virtual void OnTriggerEnter(Collider other) {		// Detects a ball entering the pocket										
		if(other.attachedRigidbody){
			other.transform.position = this.transform.position;									// Places the ball in the pocket
			other.GetComponent<Rigidbody>().linearVelocity = new Vector3(0.0f, 0.0f, 0.0f);						// Stops the ball
			gameObject.GetComponent<AudioSource>().volume=UISettings.volumeFX;						// Volume of the ball-rolling sound
			gameObject.GetComponent<AudioSource>().Play();											// Plays the ball-rolling sound
		}
		Ball_Control_8Ball scriptball = other.GetComponent<Ball_Control_8Ball>();	// Looks for the ball control script
		if (scriptball == null)											// If it is null...
            {scriptball = other.GetComponentInParent<Ball_Control_8Ball>();}	// ...looks for it in the parent.
		// Without the script, the ball's name from index 5 onward must equal "8".
		bool boolball8 = (scriptball != null && scriptball.mynumber == 8) || (other.name.Length > 5 && other.name.Substring(5) == "8");	// Whether this is the 8 ball
		string currentSceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;			// Name of the current level
		// Either the active scene name or the legacy loaded-level name can match.
		if (boolball8 && (currentSceneName == "Game_8Ball" || Application.loadedLevelName == "Game_8Ball"))
			{
				Ball_Spin_8Ball.pocketedpocket = mynumber;							// Stores the pocket number for the 8 ball
				Debug.Log($"[Pocket] 8-ball holed in pocket {mynumber} (selected={Ball_Spin_8Ball.selectedpocket})");
			}
		// The name from index 5 onward is parsed as the ball number and compared with the ball
		// chosen in the straight game.
		if (int.Parse(other.name.Substring(5)) == Ball_Spin_Straight.selectedball && Application.loadedLevelName == "Game_Straight")
			{Ball_Spin_Straight.pocketedpocket = mynumber;}		// Stores the pocket number for the selected ball
	}
	public virtual void OnTriggerStay(Collider other) {			// Keeps balls from sticking in the pocket

		if(other.attachedRigidbody){						// ...if it has one...
		Vector3 v = other.attachedRigidbody.linearVelocity;     // Gets the ball's velocity
		// Overwritten on every physics step while inside the trigger; horizontal velocity is kept.
		v.y = -10;											// Sets the Y velocity
		other.attachedRigidbody.linearVelocity = v;        // Applies the Y value to the ball	
		}
	}
}
