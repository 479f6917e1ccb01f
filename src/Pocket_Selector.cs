/*
 * Clickable pocket markers for choosing a target pocket. A local click, or a selection received
 * over the network, runs SelectMe, which writes the pocket number into both game managers and
 * blinks the chosen marker over about one second. In online mode only the player whose turn it is
 * can click; the choice is sent over Mirror when a Mirror server or client is active, or otherwise
 * as a chat message over HTTP.
 */
using UnityEngine;
using System.Collections;

[System.Serializable]
public class Pocket_Selector : MonoBehaviour {
	public int mynumber=0;										// Identifier of each pocket
	/// <summary>
	/// Pocket number set from a network message; 0 means nothing is pending.
	/// </summary>
	public static int remoteselection=0;

	public virtual void Update()
	{
		// Handle remote pocket selection from network
		if(GetComponent<Renderer>().enabled && remoteselection==mynumber)
		{
			StartCoroutine(SelectMe());
			// Reset to 0 so the received selection runs only once.
			remoteselection=0;
		}
	}

	public virtual void OnMouseUp() {							// Detects a click on a pocket

		// Online mode send sync
		if (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer)
		{
			if (Mirror.NetworkServer.active || Mirror.NetworkClient.active)
			{
				// Co-located game: local HH sync + shared Mirror server
				if (Billiards.Networking.BilliardsStraightPoseSync.Instance != null)
				    Billiards.Networking.BilliardsStraightPoseSync.SendRemotePocketSelection(mynumber);
				else
				    Billiards.Networking.Billiards8BallPoseSync.SendRemotePocketSelection(mynumber);
			}
			else
			{
				// Remote game: Legacy HTTP polling
				StartCoroutine(this.SendMsg("Pocket selection from "+GUIQuabetix.username+" to "+GUIQuabetix.opponent+" Number "+mynumber.ToString()));
			}
		}

		// Modes 0 and 1 always select locally; mode 2 selects only on the player's own turn, after
		// the choice has been sent.
		if(UISettings.selectionMode <= 1 || (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
		{
			StartCoroutine(SelectMe());
		}
		
	}
	public virtual IEnumerator SelectMe()		
	{
		// Select pocket method
			GetComponent<AudioSource>().volume=UISettings.volumeFX;								// Volume of the click
			GetComponent<AudioSource>().Play();													// Plays the click sound
			// Both managers are written, whichever game is running.
			Ball_Spin_Straight.selectedpocket = mynumber;										// Pocket number in the game manager
			Ball_Spin_8Ball.selectedpocket = mynumber;
			yield return new WaitForSeconds(0.2f);
			// The "Hide" and "Kill" strings are signals read through the Ball_Spin static fields;
			// the steps here are 0.2 seconds apart.
			Ball_Spin_Straight.hidepockets = "Hide";											// Hides all the pockets
			Ball_Spin_8Ball.hidepockets = "Hide";
			yield return new WaitForSeconds(0.2f);
			gameObject.GetComponent<Renderer>().enabled=true;									// Shows the selected pocket
			yield return new WaitForSeconds(0.2f);
			gameObject.GetComponent<Renderer>().enabled=false;									// Hides the selected pocket
			yield return new WaitForSeconds(0.2f);
			gameObject.GetComponent<Renderer>().enabled=true;									// Shows the selected pocket
			yield return new WaitForSeconds(0.2f);	
			Ball_Spin_Straight.hidepockets = "Kill";											// Hides all the pockets
			Ball_Spin_8Ball.hidepockets = "Kill";
	}
	public virtual IEnumerator SendMsg(string msg)
		{
		// Send msg method
		WWWForm form = new WWWForm();
		form.AddField("ajx_user", GUIQuabetix.userid);
		form.AddField("ajx_name", GUIQuabetix.status+GUIQuabetix.username);
		form.AddField("ajx_last", GUIQuabetix.lastID);
		form.AddField("ajx_zone",0);
		form.AddField("rnd",36843314);
		form.AddField("ajx_line",msg);
		form.AddField("ajx_lbiu","000");
		form.AddField("ajx_lclr",0);

		WWW hs_send = new WWW(GUIQuabetix.servername+"aroom.php", form);
		yield return hs_send;
		// A failed send only adds an error line to the chat log; the selection is not sent again.
		if(!string.IsNullOrEmpty(hs_send.error)){UINavigation.chatLog=UINavigation.chatLog+"\n"+LanguageManager.GetText("Message Error")+": "+hs_send.error;}
		hs_send.Dispose();
		}

}
