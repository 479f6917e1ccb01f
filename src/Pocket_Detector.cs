using UnityEngine;

[System.Serializable]
public class Pocket_Detector : MonoBehaviour {
	public int mynumber=0;										// Identificador de cada buchaca



	public virtual void OnTriggerEnter(Collider other) {		// Deteccion de entrada de bola a la buchaca										
		if(other.attachedRigidbody){
			other.transform.position = this.transform.position;									// Posiciona la bola en la buchaca
			other.GetComponent<Rigidbody>().linearVelocity = new Vector3(0.0f, 0.0f, 0.0f);						// Inmoviliza la bola
			gameObject.GetComponent<AudioSource>().volume=UISettings.volumeFX;						// Volumen del sonido deslizamiento de bola
			gameObject.GetComponent<AudioSource>().Play();											// Reproduce sonido deslizamiento de bola
		}
		Ball_Control_8Ball scriptball = other.GetComponent<Ball_Control_8Ball>();	// Busca el script de control de bolas
		if (scriptball == null)											// Si is nul...
            {scriptball = other.GetComponentInParent<Ball_Control_8Ball>();}	// ...lo busca en el padre.
		bool boolball8 = (scriptball != null && scriptball.mynumber == 8) || (other.name.Length > 5 && other.name.Substring(5) == "8");	// Detector de bola 8
		string currentSceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;			// Busca el nombre del nivel actual
		if (boolball8 && (currentSceneName == "Game_8Ball" || Application.loadedLevelName == "Game_8Ball"))
			{
				Ball_Spin_8Ball.pocketedpocket = mynumber;							// Almacena el numero de buchaca si hay una bola 8
				Debug.Log($"[Pocket] 8-ball holed in pocket {mynumber} (selected={Ball_Spin_8Ball.selectedpocket})");
			}
		if (int.Parse(other.name.Substring(5)) == Ball_Spin_Straight.selectedball && Application.loadedLevelName == "Game_Straight")
			{Ball_Spin_Straight.pocketedpocket = mynumber;}		// Almacena el numero de buchaca si hay una bola seleccionada
	}
	public virtual void OnTriggerStay(Collider other) {			// Para evitar buchacas atascadas

		if(other.attachedRigidbody){						// ...si lo tiene...
		int y = -10;
		Vector3 v = other.attachedRigidbody.linearVelocity;     // Obtiene la velocidad de la bola
		v.y = y;											// Predetermina la velocidad de Y
		other.attachedRigidbody.linearVelocity = v;        // Asigna el valor de Y a la bola	
		}
	}
}
