using UnityEngine;
using UnityEngine.UI;

// Fixes text rendering after a screen-size change. On a size change the
// dynamic fonts' glyph atlas is cleared, but the Text graphics are not
// rebuilt, so the UI text reads back blank (or stale) until the buttons are
// pressed and rebuild themselves.
//
// After the size has been stable for a short while we force a glyph refill and
// rebuild every Text, reproducing what pressing a button does. The settle delay
// + mouse guard make sure this never runs mid-resize-drag or mid-touch.
public class UIFontRefresh : MonoBehaviour
{
    /// <summary>
    /// Seconds the screen size must stay unchanged before Refresh runs; measured in unscaled time,
    /// so a paused game (timeScale 0) still refreshes.
    /// </summary>
    public float settleDelay = 0.25f;

    private Canvas canvas;
    private int lastWidth, lastHeight;
    /// <summary>
    /// Negative means no refresh pending; Update sets it to the time of the last size change and
    /// clears it once Refresh has run.
    /// </summary>
    private float changedAt = -1f;

    void Awake()
    {
        canvas = GetComponent<Canvas>();
        lastWidth = Screen.width;
        lastHeight = Screen.height;
    }

    void Update()
    {
        if (Screen.width != lastWidth || Screen.height != lastHeight)
        {
            lastWidth = Screen.width;
            lastHeight = Screen.height;
            changedAt = Time.unscaledTime;
            // Returning here restarts the settle wait on every frame the size keeps changing, so a
            // drag refreshes once at its end.
            return;
        }

        // Wait until the size has held still, then refresh once -- and only
        // while the mouse button is up, so an in-progress resize (Editor window
        // drag) is never yanked out from under the user.
        if (changedAt >= 0f && Time.unscaledTime - changedAt >= settleDelay && !Input.GetMouseButton(0))
        {
            changedAt = -1f;
            Refresh();
        }
    }

    void Refresh()
    {
        Canvas.ForceUpdateCanvases();

        // Glyphs are requested at the scaled pixel size, e.g. fontSize 14 at scaleFactor 1.5 needs
        // size 21; with no Canvas the scale defaults to 1.
        float scale = canvas != null ? canvas.scaleFactor : 1f;
        // Passing true includes inactive children, so hidden panels also show correct text when
        // opened later.
        Text[] texts = GetComponentsInChildren<Text>(true);
        foreach (Text t in texts)
        {
            if (t == null) continue;

            // Re-request the current text into the (possibly recreated) glyph
            // atlas so every character still on screen gets re-rasterized.
            if (t.font != null && t.font.dynamic && !t.resizeTextForBestFit && !string.IsNullOrEmpty(t.text))
            {
                t.font.RequestCharactersInTexture(t.text, Mathf.CeilToInt(t.fontSize * scale), t.fontStyle);
            }

            // Rebuild the graphic, the same as a button press does.
            t.SetAllDirty();
        }
    }
}
