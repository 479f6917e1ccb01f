/*
 * Each frame, shows the end-of-game dialog while the static message flag is set and the selection
 * mode is 1 or 2. It builds a winner message and shows either Cancel or Yes/No from whose turn it
 * is. The click handlers clear the flag. In a logged-in mode-2 game they send stop, close or
 * restart messages over the network; offline, Yes reloads the current scene.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIGameDialog : MonoBehaviour
{
    public GameObject panelDialog;
    public Text textMessage;
    public GameObject buttonYes;
    public GameObject buttonNo;
    public GameObject buttonCancel;

    public UINavigation uiNavigation;

    void Start()
    {
        if (uiNavigation == null) uiNavigation = GetComponent<UINavigation>();
        Refresh();
    }

    void Update()
    {
        Refresh();
    }

    // messagenabler is the master gate; inside it, "mywin" waits for the other
    // player's confirmation and "mylose" asks whether to continue. When neither
    // branch applies nothing is drawn.
    private void Refresh()
    {
        bool messageEnabled = UINavigation.messagenabler;

        // In mode 2 the two flags are exclusive: myturn 1 with current player 2 gives mywin, and
        // equal values give mylose. Mode 1 always gives mylose, and any other mode gives neither,
        // which hides the panel.
        bool mywin = (UISettings.selectionMode == 2 && UISettings.myturn != UINavigation.currentplayer);
        bool mylose = ((UISettings.selectionMode == 1) ||
                       (UISettings.selectionMode == 2 && (UISettings.myturn == UINavigation.currentplayer)));
        if (!mywin && !mylose) messageEnabled = false;

        SetActive(panelDialog, messageEnabled);
        if (!messageEnabled) return;

        // Match-target suffix ("New Target Score" + count) for game types 2 and 3.
        string targetSuffix = "";
        if (UISettings.selectionGame == 2 || UISettings.selectionGame == 3)
        {
            targetSuffix = LanguageManager.GetText("NewTargetScore") + " " +
                       UISettings.targetcount.ToString() + ".";
        }

        string message = "";
        if (mywin)  message = UINavigation.winner + " " + LanguageManager.GetText("IsTheWinner") + targetSuffix + LanguageManager.GetText("WaitingConfirmation");
        if (mylose) message = UINavigation.winner + " " + LanguageManager.GetText("IsTheWinner") + targetSuffix + LanguageManager.GetText("WantToContinue");

        SetText(textMessage, message);

        SetActive(buttonCancel, mywin);
        SetActive(buttonYes, mylose);
        SetActive(buttonNo, mylose);

        // Labels are written even while their button is hidden, but SetText only changes them when
        // the localized string differs.
        SetButtonText(buttonCancel, LanguageManager.GetText("Cancel"));
        SetButtonText(buttonYes, LanguageManager.GetText("Yes"));
        SetButtonText(buttonNo, LanguageManager.GetText("No"));
    }

    public void OnClickButtonCancel()
    {
        UINavigation.messagenabler = false;
        if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
            Billiards.Networking.BilliardsNet.SendStopGame();
            StopGame();
        }
    }

    public void OnClickButtonYes()
    {
        UINavigation.messagenabler = false;
        if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
            Billiards.Networking.BilliardsNet.SendCloseBox();

            // For game types 2 and 3, Yes only closes the box and sends no restart.
            if (UISettings.selectionGame != 2 && UISettings.selectionGame != 3)
            {
                Billiards.Networking.BilliardsNet.SendRestartGame();
            }
        }
        else
        {
            // Offline, Yes logs an analytics event and reloads the active level for game types
            // other than 2 and 3. For those two, only the flag is cleared.
            if (UISettings.selectionGame != 2 && UISettings.selectionGame != 3)
            {
                StartCoroutine(Analytiks.LogEvent("Load Scene"));
                Application.LoadLevel(Application.loadedLevelName);
            }
        }
    }

    public void OnClickButtonNo()
    {
        UINavigation.messagenabler = false;
        if (UISettings.selectionMode == 2 && GUIQuabetix.loggedin)
        {
            Billiards.Networking.BilliardsNet.SendStopGame();
            StopGame();
        }
        // Declining in mode 1 drops the selection mode back to 0, which also keeps Refresh from
        // showing the dialog again.
        if (UISettings.selectionMode == 1) UISettings.selectionMode = 0;
    }

    private void StopGame()
    {
        // Repeats Start's lookup, so a stop still reaches UINavigation if the field was left
        // unset.
        if (uiNavigation == null) uiNavigation = GetComponent<UINavigation>();
        if (uiNavigation != null) uiNavigation.StopGame();
    }

    private void SetActive(GameObject go, bool active)
    {
        if (go != null && go.activeSelf != active) go.SetActive(active);
    }

    // Writes the text only when it changes, so the Text graphic (and its atlas)
    // is rebuilt on demand instead of every frame.
    private void SetText(Text t, string s)
    {
        if (s == null) s = "";
        if (t != null && t.text != s) t.text = s;
    }

    // The label lives on a child Text of the button prefab.
    private void SetButtonText(GameObject button, string s)
    {
        if (button == null) return;
        SetText(button.GetComponentInChildren<Text>(true), s);
    }
}
