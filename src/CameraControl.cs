using UnityEngine;

// The table camera's shared state. Only these flags are read and written by the scripts:
// the Ball_Control_*, Ball_Spin_*, Big_Ball_Spin, *PoseSync and BilliardsOnlineMode.
public class CameraControl : MonoBehaviour
{
	// The cue ball is in hand (being placed) rather than being aimed.
	public static bool whitegrabbed;
	// The player may rotate the camera around the table.
	public static bool cameraRotable;
	// The player may zoom the camera.
	public static bool cameraZoom;
}
