using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class UIGameHud : MonoBehaviour
{
    public GameObject panelHud;
    public GameObject panelPlayer2;

    public Text textName1;
    public Text textName2;

    // Thin line under a player's name (Stripe / Solid), 8-ball only --
    // sized to the text it follows by Underline().
    public Image underlineName1;
    public Image underlineName2;

    public Text textTurnsTitle1;
    public Text textRoundsTitle1;
    public Text textScoreTitle1;
    public Text textTurnsTitle2;
    public Text textRoundsTitle2;
    public Text textScoreTitle2;

    public Text textTurns1;
    public Text textRounds1;
    public Text textScore1;
    public Text textTurns2;
    public Text textRounds2;
    public Text textScore2;

    /// <summary>
    /// Starts at -1 so the first visible Refresh writes all titles, whatever language index is
    /// loaded.
    /// </summary>
    private int currentLanguage = -1;
    /// <summary>
    /// Cached values for the six numeric fields in the slots SetNumber uses: 0-2 player 1 turns,
    /// rounds and score; 3 score2, 4 rounds2, 5 turns2.
    /// </summary>
    private int[] lastValues = new int[6];

    // Driven once from the scene, so the 3-ball and straight games get
    // "Sequence" while the others keep "Rounds".
    private bool sequenceLabel;
    private bool is8Ball;

    void Start()
    {
        string sceneName = SceneManager.GetActiveScene().name;
        sequenceLabel = (sceneName == "Game_3Balls" || sceneName == "Game_Straight");
        is8Ball = (sceneName == "Game_8Ball");

        // Force the first Refresh() after wake-up to actually write every number.
        for (int i = 0; i < lastValues.Length; i++) lastValues[i] = int.MinValue;

        Refresh();
    }

    void Update()
    {
        Refresh();
    }

    // Hidden outright when the direct-camera view is on; otherwise player 1 is
    // always shown and player 2 from selection mode 1 on, with the active
    // player's name white and the other gray.
    private void Refresh()
    {
        bool visible = true;
        if (UINavigation.directcamera) visible = false;

        SetActive(panelHud, visible);
        if (!visible) return;

        // Language switching is rare; only rewrite the six fixed titles then.
        if (currentLanguage != LanguageManager.loadedLang)
        {
            currentLanguage = LanguageManager.loadedLang;
            string titleRounds = sequenceLabel ? LanguageManager.GetText("Sequence") : LanguageManager.GetText("Rounds");
            string titleTurns = LanguageManager.GetText("Turns");
            string titleScore = LanguageManager.GetText("Score");
            SetText(textTurnsTitle1, titleTurns);
            SetText(textRoundsTitle1, titleRounds);
            SetText(textScoreTitle1, titleScore);
            SetText(textTurnsTitle2, titleTurns);
            SetText(textRoundsTitle2, titleRounds);
            SetText(textScoreTitle2, titleScore);
        }

        bool active1 = (UINavigation.currentplayer == 1);

        SetText(textName1, UISettings.player1);
        SetColor(textName1, active1 ? Color.white : Color.gray);
        SetNumber(textTurns1, UINavigation.turns1, 0);
        SetNumber(textRounds1, UINavigation.rounds1, 1);
        SetNumber(textScore1, UINavigation.score1, 2);

        // Player 2's numbers are not written while the panel is hidden; their cache slots keep old
        // values, so changes are drawn when the panel reappears.
        bool showPlayer2 = (UISettings.selectionMode >= 1);
        SetActive(panelPlayer2, showPlayer2);
        if (showPlayer2)
        {
            SetText(textName2, UISettings.player2);
            SetColor(textName2, active1 ? Color.gray : Color.white);
            SetNumber(textScore2, UINavigation.score2, 3);
            SetNumber(textRounds2, UINavigation.rounds2, 4);
            SetNumber(textTurns2, UINavigation.turns2, 5);
        }

        // 8-ball group under each name -- underline only.
        string group = is8Ball ? Ball_Spin_8Ball.groupballs1 : "None";
        Underline(underlineName1, textName1, group == "Stripe");
        Underline(underlineName2, textName2, group == "Solid" && showPlayer2);
    }

    // Pins the underline to the first rendered character of the text.
    private void Underline(Image line, Text t, bool on)
    {
        if (line == null) return;

        if (t == null || string.IsNullOrEmpty(t.text)) on = false;

        if (on)
        {
            TextGenerator gen = t.cachedTextGenerator;
            // cachedTextGenerator is empty until the canvas has rebuilt the text, e.g. on the
            // frame a name is first set.
            if (gen.characterCount < 1 || gen.lineCount < 1)
            {
                // Layout not rebuilt yet; Update's next pass sizes it.
                on = false;
            }
            else
            {
                float ppu = t.pixelsPerUnit;

                UICharInfo ch0 = gen.characters[0];
                UILineInfo ln0 = gen.lines[0];

                RectTransform rt = line.rectTransform;
                // Anchoring at the text's pivot makes the generator's pivot-relative coordinates
                // usable directly as the anchored position.
                rt.anchorMin = rt.anchorMax = t.rectTransform.pivot;
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(
                    ch0.cursorPos.x / ppu,
                    (ln0.topY - ln0.height) / ppu - 1f);

                // Width follows the first glyph's advance but is never below 2 units, so a narrow
                // character still gets a visible mark; height is fixed at 2.
                rt.sizeDelta = new Vector2(Mathf.Max(2f, ch0.charWidth / ppu), 2f);

                if (line.color != t.color) line.color = t.color;
            }
        }

        if (line.gameObject.activeSelf != on) line.gameObject.SetActive(on);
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

    private void SetColor(Text t, Color c)
    {
        if (t != null && t.color != c) t.color = c;
    }

    // Guarded integer write: the text is only rewritten when the value changes.
    private void SetNumber(Text t, int value, int slot)
    {
        if (t == null) return;
        if (lastValues[slot] == value) return;
        lastValues[slot] = value;
        t.text = value.ToString();
    }
}
