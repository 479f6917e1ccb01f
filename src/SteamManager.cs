using UnityEngine;

[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    /// <summary>
    /// Gets a value indicating whether the Steam API has been successfully initialized.
    /// </summary>
    public static bool Initialized
    {
	// Always reports not initialized, so callers never take any Steam path.
	get
	{
		return false;
	}
    }

}
