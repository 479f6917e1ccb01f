/*
 * Slides a panel sideways in whole steps from where it started and animates each move in a
 * coroutine. Awake records the start position, and Start resets the shared step to zero. The Slide
 * methods change the step within the set limits and then start the animation, which clears the
 * title and sets UISettings.updateInterface when it lands.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PanelSlider : MonoBehaviour
{
    [Header("UI Elements")]
    public RectTransform panelRectTransform;
    
    [Header("Settings")]
    public float slideDistance = 1000f; 
    public float duration = 0.5f;     
    
    [Header("Step Limits")]
    [Tooltip("How many steps can it go left from center? (Use positive integers)")]
    public int maxStepsLeft = 1;
    
    [Tooltip("How many steps can it go right from center? Change to 2 for future versions.")]
    public int maxStepsRight = 1;
    
    /// <summary>
    /// Static, so every PanelSlider shares one step count.
    /// </summary>
    public static int currentTargetStep;
    private Vector2 initialPosition; 
    private Coroutine currentSlideCoroutine;
	public Text title;

    void Awake()
    {
        if (panelRectTransform != null)
        {
            initialPosition = panelRectTransform.anchoredPosition;
        }
    }

    void Start()
    {
        currentTargetStep = 0;
    }

    public void SlideRight()
    {
        // Lowers the step, so this direction is bounded by maxStepsLeft.
        TryChangeStep(-1);
    }

    public void SlideLeft()
    {
        TryChangeStep(1);
    }

    private void TryChangeStep(int stepDirection)
    {
        if (panelRectTransform == null) return;

        int newTargetStep = currentTargetStep + stepDirection;

        if (newTargetStep < -maxStepsLeft || newTargetStep > maxStepsRight)
        {

            return; 
        }

        currentTargetStep = newTargetStep;
        
        // With initial x 0 and slideDistance 1000, step -1 targets x -1000; y keeps its current
        // value.
        float xOffset = initialPosition.x + (currentTargetStep * slideDistance);
        Vector2 targetPosition = new Vector2(xOffset, panelRectTransform.anchoredPosition.y);

        // Stops a running slide so that two coroutines do not drive the position; the new one
        // starts from wherever the panel is now.
        if (currentSlideCoroutine != null)
        {
            StopCoroutine(currentSlideCoroutine);
        }

        currentSlideCoroutine = StartCoroutine(SlideAnimation(targetPosition));
    }

    private IEnumerator SlideAnimation(Vector2 targetPos)
    {
        Vector2 startPos = panelRectTransform.anchoredPosition;
        float elapsedTime = 0;
		title.text = "";

        // With duration zero or less the loop is skipped and the panel snaps to the target.
        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            
            float progress = Mathf.Clamp01(elapsedTime / duration);
            progress = Mathf.SmoothStep(0f, 1f, progress);

            panelRectTransform.anchoredPosition = Vector2.Lerp(startPos, targetPos, progress);

            yield return null; 
        }

        panelRectTransform.anchoredPosition = targetPos;
        currentSlideCoroutine = null;
        UISettings.updateInterface = true;
    }
}
