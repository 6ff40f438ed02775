/*
 * Sets static layout values from the screen width and height on each Awake. These are the hide
 * positions of the jigsaw timer and the helpers panel, the swipe-box limit, and the bounds
 * rectangles of the vertical and horizontal panels. The y limits are shared by all sizes, and each
 * width case sets its own x limits and hide positions, sometimes refined by height. Being static,
 * the values keep whatever the last Awake wrote. A width outside the switch therefore keeps the
 * initializer values or those from an earlier Awake.
 */
using UnityEngine;

public class ResolutionSpecificParams : MonoBehaviour
{
    /// <summary>
    /// Defaults used until Awake runs, or when a case leaves a value unset.
    /// </summary>
    public static float jigsawTimerHidePosition = 0.43f;
    public static float helpersPanelHidePosition = -0.94f;
    public static float horizontalPanelSwipeboxMaxPos = 0f;
    /// <summary>
    /// Both rects start empty, so their x limits stay 0 for a width the switch does not list,
    /// unless an earlier Awake set them.
    /// </summary>
    public static Rect verticalPanelBounds = new Rect(0f, 0f, 0f, 0f);
    public static Rect horizontalPanelBounds = new Rect(0f, 0f, 0f, 0f);

    private void Awake()
    {
        // In the editor the manager is always re-initialized; elsewhere only when no resolution is
        // known yet.
        if (GKResolutionManager.currentResolution == null || Application.isEditor)
            GKResolutionManager.Init();

        // These y limits apply to every width; only the 1136 case changes verticalPanelBounds.yMin
        // afterwards.
        horizontalPanelBounds.yMin = -3.04f;
        horizontalPanelBounds.yMax = 3.02f;

        verticalPanelBounds.yMin = -3.43f;
        verticalPanelBounds.yMax = 3.46f;

        int width = GKResolutionManager.currentResolution.width;
        int height = GKResolutionManager.currentResolution.height;

        // Cases are keyed on width alone; height only refines values inside a case.
        switch (width)
        {
            // One fixed set of values for every height.
            case 960:
                jigsawTimerHidePosition = 0.38f;
                helpersPanelHidePosition = -0.84f;

                horizontalPanelBounds.xMin = -5.29f;
                horizontalPanelBounds.xMax = 5.18f;

                verticalPanelBounds.xMin = -4.85f;
                verticalPanelBounds.xMax = 4.83f;

                horizontalPanelSwipeboxMaxPos = 1.1f;

                break;
            case 1024:
                // Heights up to 600 get wider bounds and a 2.6 swipe limit; taller screens get
                // bounds nearly equal to the 2048 case and a swipe limit of 0.
                jigsawTimerHidePosition = height <= 600 ? 0.36f : 0.43f;
                helpersPanelHidePosition = height <= 600 ? -0.91f : -0.94f;

                horizontalPanelBounds.xMin = height <= 600 ? -6.04f : -4.68f;
                horizontalPanelBounds.xMax = height <= 600 ? 5.94f : 4.58f;

                verticalPanelBounds.xMin = height <= 600 ? -5.6f : -4.25f;
                verticalPanelBounds.xMax = height <= 600 ? 5.58f : 4.23f;

                horizontalPanelSwipeboxMaxPos = height <= 600 ? 2.6f : 0f;

                // Exactly 580 high overrides the short-screen values again with slightly wider
                // bounds; the timer position and swipe limit stay as set above.
                if (height == 580)
                {
                    helpersPanelHidePosition = -0.89f;

                    horizontalPanelBounds.xMin = -6.25f;
                    horizontalPanelBounds.xMax = 6.14f;

                    verticalPanelBounds.xMin = -5.81f;
                    verticalPanelBounds.xMax = 5.8f;
                }

                break;
            case 1136:
                jigsawTimerHidePosition = 0.38f;
                helpersPanelHidePosition = -0.84f;

                horizontalPanelBounds.xMin = -6.28f;
                horizontalPanelBounds.xMax = 6.18f;

                // The only case that also changes a y limit.
                verticalPanelBounds.yMin = -3.45f;
                verticalPanelBounds.xMin = -5.85f;
                verticalPanelBounds.xMax = 5.83f;

                horizontalPanelSwipeboxMaxPos = 3.1f;

                break;
            case 2048:
                // Hide positions here are about double those of the narrower widths, while the
                // bounds match the taller 1024 case.
                jigsawTimerHidePosition = 0.86f;
                helpersPanelHidePosition = -1.88f;

                horizontalPanelBounds.xMin = -4.68f;
                horizontalPanelBounds.xMax = 4.58f;

                verticalPanelBounds.xMin = -4.24f;
                verticalPanelBounds.xMax = 4.23f;

                horizontalPanelSwipeboxMaxPos = 0f;

                break;
            case 1280:
                // Heights other than 720 and 768 share the last timer branch.
                if (height == 720)
                {
                    jigsawTimerHidePosition = 0.4f;
                }
                else if (height == 768)
                {
                    jigsawTimerHidePosition = 0.42f;
                }
                else
                {
                    jigsawTimerHidePosition = 0.44f;
                }

                // Unlike the timer chain, heights other than 720, 768 and 800 leave
                // helpersPanelHidePosition as it was before this Awake.
                if (height == 720)
                {
                    helpersPanelHidePosition = -0.88f;
                }
                else if (height == 768)
                {
                    helpersPanelHidePosition = -0.93f;
                }
                else if (height == 800)
                {
                    helpersPanelHidePosition = -0.94f;
                }

                if (height == 720)
                {
                    horizontalPanelBounds.xMin = -6.29f;
                    horizontalPanelBounds.xMax = 6.18f;

                    verticalPanelBounds.xMin = -5.86f;
                    verticalPanelBounds.xMax = 5.84f;

                    horizontalPanelSwipeboxMaxPos = 3f;
                }
                else if (height == 768)
                {
                    horizontalPanelBounds.xMin = -5.9f;
                    horizontalPanelBounds.xMax = 5.8f;

                    verticalPanelBounds.xMin = -5.46f;
                    verticalPanelBounds.xMax = 5.44f;

                    horizontalPanelSwipeboxMaxPos = 2.2f;
                }
                else
                {
                    // The fallback bounds and swipe limit equal those of the 1440 case.
                    horizontalPanelBounds.xMin = -5.65f;
                    horizontalPanelBounds.xMax = 5.5f;

                    verticalPanelBounds.xMin = -5.21f;
                    verticalPanelBounds.xMax = 5.2f;

                    horizontalPanelSwipeboxMaxPos = 2f;
                }

                break;
            case 1440:
                // One fixed set of values for every height.
                jigsawTimerHidePosition = 0.44f;
                helpersPanelHidePosition = -0.94F;

                horizontalPanelBounds.xMin = -5.65f;
                horizontalPanelBounds.xMax = 5.5f;

                verticalPanelBounds.xMin = -5.21f;
                verticalPanelBounds.xMax = 5.2f;

                horizontalPanelSwipeboxMaxPos = 2f;

                break;
            case 1920:
                // Heights 1080 and 1200 each have a branch; any other height takes the last branch
                // in each of the three chains below.
                if (height == 1080)
                {
                    jigsawTimerHidePosition = 0.69f;
                }
                else if (height == 1200)
                {
                    jigsawTimerHidePosition = 0.71f;
                }
                else
                {
                    jigsawTimerHidePosition = 0.74f;
                }

                if (height == 1080)
                {
                    helpersPanelHidePosition = -1.75F;
                }
                else if (height == 1200)
                {
                    helpersPanelHidePosition = -1.73F;
                }
                else
                {
                    helpersPanelHidePosition = -1.79F;
                }

                if (height == 1080)
                {
                    horizontalPanelBounds.xMin = -6.30f;
                    horizontalPanelBounds.xMax = 6.14f;

                    verticalPanelBounds.xMin = -5.85f;
                    verticalPanelBounds.xMax = 5.84f;

                    horizontalPanelSwipeboxMaxPos = 3f;
                }
                else if (height == 1200)
                {
                    // A 1200 height reuses the 1440 bounds, with a swipe limit of 1.8 instead of
                    // 2.
                    horizontalPanelBounds.xMin = -5.65f;
                    horizontalPanelBounds.xMax = 5.5f;

                    verticalPanelBounds.xMin = -5.21f;
                    verticalPanelBounds.xMax = 5.2f;

                    horizontalPanelSwipeboxMaxPos = 1.8f;
                }
                else
                {
                    // Close to the 960 case, with xMax values of 5.2 and 4.84 instead of 5.18 and
                    // 4.83.
                    horizontalPanelBounds.xMin = -5.29f;
                    horizontalPanelBounds.xMax = 5.2f;

                    verticalPanelBounds.xMin = -4.85f;
                    verticalPanelBounds.xMax = 4.84f;

                    horizontalPanelSwipeboxMaxPos = 1f;
                }

                break;
            case 2560:
                // The timer hides as on 2048 and the vertical bounds are those of 1440.
                jigsawTimerHidePosition = 0.86f;
                helpersPanelHidePosition = -1.94F;

                // Slightly wider than 1440's horizontal bounds: -5.66 to 5.56 against -5.65 to
                // 5.5.
                horizontalPanelBounds.xMin = -5.66f;
                horizontalPanelBounds.xMax = 5.56f;

                verticalPanelBounds.xMin = -5.21f;
                verticalPanelBounds.xMax = 5.2f;

                horizontalPanelSwipeboxMaxPos = 1.8f;

                break;
        }
    }
}
