using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the handle at a constant size whatever the scroll content length.
/// </summary>
[RequireComponent(typeof(Scrollbar))]
public class FixedScrollbar : MonoBehaviour
{
    [Tooltip("The fixed fractional size of the handle (0.0 to 1.0)")]
    public float fixedSize = 0.2f;
    
    private Scrollbar scrollbar;

    void Awake()
    {
        scrollbar = GetComponent<Scrollbar>();
    }

    /// <summary>
    /// Runs in LateUpdate so it overrides any size the ScrollRect set earlier this frame.
    /// </summary>
    void LateUpdate()
    {
        // 1. Check if the ScrollView has modified the size
        // 2. If it has, force it back to our fixed size immediately
        if (scrollbar.size != fixedSize)
        {
            scrollbar.size = fixedSize;
        }
    }
    
}
