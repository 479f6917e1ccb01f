/*
 * Each frame, shows the snooker foul panel only while the static foul flag is set and the linked
 * cue ball is active and enabled. It picks the message and whether the Play and Pass buttons
 * appear from the selection mode, the computer flag and whose turn it is. The click handlers pass
 * the choice to the cue ball.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIFoulDialog : MonoBehaviour
{
    public GameObject panelFoul;
    public Text textFoul;
    public GameObject buttonPlay;
    public GameObject buttonPass;

    public Ball_Control_Snooker cueBall;

    void Start()
    {
        Refresh();
    }

    void Update()
    {
        Refresh();
    }

    // "FoulNextShot" / "FoulOpponentDecides" shown when faultquestion is set on
    // a live snooker game; Play/Pass shown only when this player decides.
    // The Pass label follows the active language.
    private void Refresh()
    {
        bool foul = Ball_Control_Snooker.faultquestion && cueBall != null && cueBall.isActiveAndEnabled;
        SetActive(panelFoul, foul);
        if (!foul) return;

        bool showDecision, showOpponent;
        // Example: in mode 2 with myturn 1 and current player 2, showDecision is true and
        // showOpponent false, so the next-shot message and both buttons show. With equal values
        // only the opponent message shows.
        if (UISettings.selectionMode == 1 && !UISettings.computer)
        {
            showDecision = true;
        }
        else if (UISettings.selectionMode == 1 && UISettings.computer && UISettings.myturn != UINavigation.currentplayer)
        {
            showDecision = true;
        }
        else
        {
            showDecision = (UISettings.selectionMode == 2 && UISettings.myturn != UINavigation.currentplayer);
        }
        showOpponent = (UISettings.selectionMode == 2 && UISettings.myturn == UINavigation.currentplayer);

        // If neither flag is set, as in mode 1 against the computer on the current player's own
        // turn, the panel stays up with an empty message.
        string message = "";
        if (showDecision) message = LanguageManager.GetText("FoulNextShot");
        if (showOpponent) message = LanguageManager.GetText("FoulOpponentDecides");

        SetText(textFoul, message);
        SetActive(buttonPlay, showDecision);
        SetActive(buttonPass, showDecision);
        // Labels are written even while their buttons are hidden. SetText only changes them when
        // the localized string differs, so this costs nothing once settled.
        SetButtonText(buttonPlay, LanguageManager.GetText("Play"));
        SetButtonText(buttonPass, LanguageManager.GetText("Pass"));
    }

    public void OnClickButtonPlay()
    {
        if (cueBall != null) cueBall.FoulPlay();
    }

    public void OnClickButtonPass()
    {
        if (cueBall != null) cueBall.FoulPass();
    }

    private void SetActive(GameObject go, bool active)
    {
        if (go != null && go.activeSelf != active) go.SetActive(active);
    }

    private void SetText(Text t, string s)
    {
        if (s == null) s = "";
        if (t != null && t.text != s) t.text = s;
    }

    private void SetButtonText(GameObject button, string s)
    {
        if (button == null) return;
        SetText(button.GetComponentInChildren<Text>(true), s);
    }
}
