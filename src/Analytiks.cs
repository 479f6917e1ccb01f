using UnityEngine;
using System.Collections;

// Run and session counters (PlayIntroSound, UINavigation). The analytics service itself is not
// rebuilt: LogEvent only writes the event to the log.
public static class Analytiks
{
	public static int runs;
	public static int session;
	public static int totalsessions;

	public static IEnumerator LogEvent(string eventName)
	{
		Debug.Log("Analytiks event: " + eventName + " (run " + runs + ", session " + session + ", total sessions " + totalsessions + ")");
		yield break;
	}
}
