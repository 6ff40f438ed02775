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

        // On data updates an open window rebuilds its covers; the short delay lets the destroyed
        // children go before new ones are created.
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
        // Shifted down by 0.2 * scale when the status bar is visible so content is not hidden
        // under it.
        transform.localPosition = new Vector3(0, Main.statusBarVisible ? -0.2F * Main.scale : 0, 0);
        CreateCovers();
    }

    public override void Exit()
    {
        base.Exit();
        GameKit.DestroyChildren(verticalSwipeBox);
        // Frees preview textures loaded for this window once it closes.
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

	void OnCollectionTap(Collection collection)
	{
        SwitchTo(collectionWindow, Switch.Fade, argumentCopy.Set(0, collection));
	}

    void OnPreviewTap(object o)
    {
        // The tap argument is an object array holding the collection and the preview index.
        GameMisc.OnPreviewTap(this, ((object[])o)[0] as Collection, (Int32)((object[])o)[1]);
    }
}
