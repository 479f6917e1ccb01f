using UnityEngine;

[System.Serializable]
public class Big_Ball_Spin : MonoBehaviour {
	public GameObject bigSpinDot;
	public static bool ballRotable;

	// Use this for initialization
	public virtual void Start () {
		ballRotable = false;	
	}
	
	// Update is called once per frame
	public virtual void Update () {
		if (ballRotable && Input.touchCount < 2){
			// Offset in pixels from the ball's on-screen centre to the pointer; e.g. pointer at
			// 700 with ball centre at 640 gives 60.
			float x = Input.mousePosition.x-Screen.width*Camera.main.WorldToViewportPoint(transform.position).x;
			float y = Input.mousePosition.y-Screen.height*Camera.main.WorldToViewportPoint(transform.position).y;

			// Halving means a 120-pixel drag reaches the 60 cap below.
			x *= 0.5f;
			y *= 0.5f;

			Vector2 spinPower = new Vector2(x,y);//direction is the amount of angles in pixel rotated 
			// Clamps length but keeps direction: (90,0) becomes (60,0), so tilt never exceeds 60
			// degrees.
			if(spinPower.magnitude > 60){//limit the rotation max 60 pixels
				spinPower = new Vector2(x,y);
				spinPower = spinPower.normalized * 60;
				
				x = spinPower.x;
				y = spinPower.y;
			}

			float newY = -x;//flip the x since is a Vector2 based
            transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, newY, transform.localEulerAngles.z);
            float newX = y;//y direction is already fine based on Vector2. don't need flip
            transform.localEulerAngles = new Vector3 (newX, transform.localEulerAngles.y, transform.localEulerAngles.z);
        }

        // Release ends spin setting, hands camera rotation back and hides both the dot and this
        // ball.
        if(Input.GetMouseButtonUp(0) && ballRotable){
			ballRotable = false;
			if(!CameraControl.cameraRotable){
				CameraControl.cameraRotable = true;//rotate the camera for the next player
			}
			bigSpinDot.SetActive(false);
			gameObject.SetActive(false);
		}
		// Press only arms dragging near the ball in modes below 2; in mode 2 it arms anywhere on
		// the player's own turn.
		if (Input.GetMouseButtonDown(0)) {
			if((touchDistance(Input.mousePosition, transform.position) < 0.08f && UISettings.selectionMode < 2) || 
				(UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer))
					ballRotable = true;
		}
	}

	public virtual Vector3 touchPosition(Vector3 touchPos, Vector3 objectPos){
		Ray ray = Camera.main.ScreenPointToRay(touchPos);
		// Plane faces the camera's direction from the world origin and passes through the ball; a
		// missed raycast yields the zero vector.
		Plane plane = new Plane(Camera.main.gameObject.transform.position/ Camera.main.gameObject.transform.position.magnitude, objectPos);
		float distance = 0;
		Vector3 point = Vector3.zero;
		if (plane.Raycast(ray, out distance))
		{
			point = ray.GetPoint(distance);
		}
		return point;
	}

	public virtual float touchDistance(Vector3 touchPos, Vector3 objectPos){
		Vector3 point = touchPosition (touchPos, objectPos);
		return (objectPos - point).magnitude;
	}
}
