using Mirror;
using UnityEngine;

/// <summary>
/// Tints the spin dot material red or blue once per request; set changecolor to trigger a single
/// recolor.
/// </summary>
[System.Serializable]
public class Spin_Dot_Snooker : MonoBehaviour
{
    public static bool changecolor = false;
    public Material BallColor = null;

    // Start is called before the first frame update
    public virtual void Start()
    {
        changecolor = false;
    }

    // Update is called once per frame
    public virtual void Update()
    {
    if (changecolor)
    {
    if (Ball_Spin_Snooker.redballs)
    {
	BallColor.SetColor("_Color", new Color(0.7f,0.1f,0.1f,1f));
        
    }else
    {
	BallColor.SetColor("_Color", new Color(0.1f,0.1f,0.7f,1f));
    }
changecolor=false;

    }

    }
}
