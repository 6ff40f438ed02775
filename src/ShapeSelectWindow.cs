/*
 * Lists each shape collection as a horizontal row inside a vertical swipe box. The rows are built
 * on Enter, rebuilt shortly after every Main.onUpdate while the window is active, and destroyed on
 * Exit together with the collections-previews resources.
 */
using UnityEngine;
using System;

public partial class ShapeSelectWindow : GKWindow
{
    public CollectionWindow collectionWindow;
    public GKBase backButton;
    public GKSwipeBox verticalSwipeBox;
    public GKText categoryLabel;

	void Awake()
	{
        backButton.onTap += (sender_, x, y) =>
		{
	        SwitchBack(Switch.Fade);
		};

        // The rebuild waits 0.01 seconds after the old rows are destroyed.
        Main.onUpdate += () =>
        {
            if (gameObject.activeSelf)
            {
                GameKit.DestroyChildren(verticalSwipeBox);
                this.Delay(0.01F, CreateCovers).Start();
            }
        };
	}

    public override void Enter()
    {
        base.Enter();
        transform.localPosition = new Vector3(0, Main.statusBarVisible ? -0.2F * Main.scale : 0, 0);
        CreateCovers();
    }

    public override void Exit()
    {
        base.Exit();
        GameKit.DestroyChildren(verticalSwipeBox);
        GKResources.Unload("collections-previews");
    }

	protected override void ProcessKeys()
	{
		base.ProcessKeys();
		
		if (Input.GetKeyUp(KeyCode.Escape))
		{
		    SwitchBack(Switch.Fade);
		}
	}

    /// <summary>
    /// One row per shape collection: its cover, which opens CollectionWindow, then once it is
    /// downloaded each of its shapes cut from the default image, which OnPreviewTap takes.
    /// </summary>
    void CreateCovers()
    {
        int row = 0;
        foreach (Collection c in Main.collections.Values)
        {
            // Collections with an id below 1, and non-shape collections, are skipped; row counts
            // only the rows actually built.
            if (c.id < 1 || !c.isShapesCollection) continue;
            GKSwipeBox swipeBox = Bundle.CreateRow(verticalSwipeBox, categoryLabel, c.title, row++);
            c.CreateCover(swipeBox, 0, OnCollectionTap);
            // A collection that is not yet downloaded gets just its cover and a minimum position
            // of 0.
            int count = c.isDownloaded ? c.imagesCount : 0;
            for (int i = 0; i < count; i++)
            {
                GKBase shape = c.CreateOverlay(swipeBox, 169, 128, i + 1, c, i + 1, new object[] { c, i }, OnPreviewTap, true);
                // Shapes sit 1.75 apart, starting one step right of -swipeboxWidth / 2. For
                // example, 4 shapes give a minimum position of -(7 - swipeboxWidth) * Main.scale.
                shape.transform.localPosition = new Vector3(((i + 1) * 1.75F - Main.swipeboxWidth / 2) * Main.scale, 0);
                ((Action<bool>)shape.userData)(true);
            }
            swipeBox.minimumPosition.x = Mathf.Min(-(count * 1.75F - Main.swipeboxWidth) * Main.scale, 0);
        }
    }

	void OnCollectionTap(Collection collection)
	{
        SwitchTo(collectionWindow, Switch.Fade, argumentCopy.Set(0, collection));
	}

    void OnPreviewTap(object o)
    {
        // The tag holds the collection and the zero-based shape index, while the overlay was built
        // with i + 1.
        GameMisc.OnPreviewTap(this, ((object[])o)[0] as Collection, (Int32)((object[])o)[1]);
    }
}
