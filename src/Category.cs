/*
 * A named, weighted group of collections that lays out their covers in a horizontal swipe box.
 * With an empty box it creates one cover per collection and sets the scroll limit; later calls
 * only restart each collection's cover loading.
 */
using System;
using System.Linq;

public class Category
{
    public Collection[] collections;
    public String name;
    /// <summary>
    /// This is the category's line index in categories_info, or 1000 when the category is not
    /// listed; lower values sort first.
    /// </summary>
    public int weight;

    public void CreateCollectionsSwipebox(GKSwipeBox swipeBox, Action<Collection> onTap = null)
    {
        if (swipeBox.transform.GetChildCount() == 0)
        {
            for (int i = 0; i < collections.Length; ++i)
            {
                collections[i].CreateCover(swipeBox, i, onTap);
            }
            // Uses the same limit as the bundle row. For example, 3 collections with swipeboxWidth
            // 5 give -(5.25 - 5 - 1.75) = 1.5, which clamps to 0.
            swipeBox.minimumPosition.x = UnityEngine.Mathf.Min(-(collections.Length * 1.75f - Main.swipeboxWidth - 1.75f) * Main.scale, 0);
        }
        else
        {
            LoadCovers();
        }
    }
    public void CreateCollectionsSwipebox(GKSwipeBox swipeBox, Collection[] cllections, Action<Collection> onTap = null)
    {
        if (swipeBox.transform.GetChildCount() == 0)
        {
            for (int i = 0; i < collections.Length; ++i)
            {
                collections[i].CreateCover(swipeBox, i, onTap);
            }
            swipeBox.minimumPosition.x = UnityEngine.Mathf.Min(-(collections.Length * 1.75f - Main.swipeboxWidth - 1.75f) * Main.scale, 0);
        }
        else
        {
            LoadCovers();
        }
    }

    public void LoadCovers()
    {
        foreach (var collection in collections)
        {
            collection.LoadCover();
        }
    }
}
