/*
 * Hides and shows this object and its two optional line objects by switching their Renderers.
 * Local code raises the static flags, each instance polls them in Update, and each handler clears
 * its flag. In selection mode 2 while logged in, the handlers also notify BilliardsNet. The static
 * Apply methods act on one instance found with FindObjectOfType and never call BilliardsNet.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using Billiards.Networking;

[System.Serializable]
public class Stick_Control : MonoBehaviour
{
    public GameObject shootingline = null;
    public GameObject shootinglineEnd = null;
    /// <summary>
    /// These flags can be set by any code and are read by every instance. Each handler clears its
    /// flag before its first yield, so only the first instance to poll in a frame acts on it.
    /// </summary>
    public static bool hideme = false;
    public static bool hidemenow = false;
    public static bool showme = false;

    public virtual void Update()
    {
    if(hideme)
        {
        StartCoroutine(HideMe());
        }
        if(hidemenow)
        {
        HideMeNow();
        }
        if(showme)
        {
        ShowMe();
        }
    }

    public virtual IEnumerator HideMe()
    {
        hideme = false;
        // The message goes out before the half-second wait, while the renderers go off after it.
        if(UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
            BilliardsNet.SendHideYou();
        }
        yield return new WaitForSeconds(0.5f);
        gameObject.GetComponent<Renderer>().enabled = false;
        if(shootingline != null)
        {
            shootingline.gameObject.GetComponent<Renderer>().enabled = false;
        }
        if(shootinglineEnd != null)
        {
            shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
        }
    }

    public virtual void HideMeNow()
    {
        hidemenow = false;
        gameObject.GetComponent<Renderer>().enabled = false;
        if(shootingline != null)
        {
            shootingline.gameObject.GetComponent<Renderer>().enabled = false;
        }
        if(shootinglineEnd != null)
        {
            shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
        }
        // Unlike HideMe, this sends its message after the renderers are already off.
        if(UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
        BilliardsNet.SendHideYouNow();
        }
    }

    public virtual void ShowMe()
    {
        showme = false;
        // Only the object's own renderer is turned back on here; ApplyShowYou also re-enables both
        // line renderers.
        gameObject.GetComponent<Renderer>().enabled = true;
        if(UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
            BilliardsNet.SendShowYou();
        }
    }

    public static void ApplyHideYou()
    {
        // Acts on whichever single Stick_Control FindObjectOfType returns, and does nothing if
        // none exists.
        Stick_Control stickControl = FindObjectOfType<Stick_Control>();
        if (stickControl == null) return;
        
        stickControl.StartCoroutine(stickControl.HideYouRoutine());
    }

    public virtual IEnumerator HideYouRoutine()
    {
        // Clearing the flag keeps Update from also starting HideMe if a local hide was pending.
        hideme = false;
        if (transform.parent != null)
        {
            // Plays the parent's AudioSource, if there is one, at the current UISettings.volumeFX
            // before the lines vanish.
            AudioSource aud = transform.parent.GetComponent<AudioSource>();
            if (aud != null)
            {
                aud.volume = UISettings.volumeFX;
                aud.Play();
            }
        }
        if (shootingline != null)
        {
            shootingline.gameObject.GetComponent<Renderer>().enabled = false;
        }
        if (shootinglineEnd != null)
        {
            shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
        }
        
        // The lines go off at once; the object's own renderer follows after half a second.
        yield return new WaitForSeconds(0.5f);
        
        gameObject.GetComponent<Renderer>().enabled = false;
    }

    public static void ApplyHideYouNow()
    {
        Stick_Control stickControl = FindObjectOfType<Stick_Control>();
        
        if (stickControl == null) return;

        hidemenow = false;
        stickControl.gameObject.GetComponent<Renderer>().enabled = false;

        if (stickControl.shootingline != null)
        {
            stickControl.shootingline.gameObject.GetComponent<Renderer>().enabled = false;
        }
        
        if (stickControl.shootinglineEnd != null)
        {
            stickControl.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = false;
        }
    }

    public static void ApplyShowYou()
    {
        Stick_Control stickControl = FindObjectOfType<Stick_Control>();
        
        if (stickControl == null) return;

        showme = false;
        stickControl.gameObject.GetComponent<Renderer>().enabled = true;

        if (stickControl.shootingline != null)
        {
            stickControl.shootingline.gameObject.GetComponent<Renderer>().enabled = true;
        }
        
        if (stickControl.shootinglineEnd != null)
        {
            stickControl.shootinglineEnd.gameObject.GetComponent<Renderer>().enabled = true;
        }
    }

}
