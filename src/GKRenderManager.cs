/*
 * Collects GKBase objects queued through Add2CommitList and rebuilds each pending mesh in
 * OnPreRender, just before the camera holding this component renders, then empties the queue.
 * instance returns a manager already in the scene, or else adds one to the first orthographic
 * camera, falling back to the main camera.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gamekit Render Manager
/// </summary>

public class GKRenderManager : MonoBehaviour
{
    private List<GKBase> objs = new List<GKBase>(16);

    private static GKRenderManager _instance;

    public static GKRenderManager instance
    {
        get
        {
            if (_instance == null)
            {
                GKRenderManager[] managers = FindSceneObjectsOfType(typeof(GKRenderManager)) as GKRenderManager[];
                if (managers.Length > 0)
                {
                    _instance = managers[0];
                }
                else
                {
                    GameObject obj = null;
                    foreach (Camera c in Camera.allCameras)
                    {
                        if (c.isOrthoGraphic)
                        {
                            obj = c.gameObject;
                            break;
                        }
                    }
                    if (obj == null)
                        obj = Camera.mainCamera.gameObject;
                    _instance = obj.GetComponent<GKRenderManager>() ?? obj.AddComponent<GKRenderManager>();
                }
            }
            return _instance;
        }
    }

    void OnPreRender()
    {
        int count = objs.Count;
        if (count == 0) return;
        for (int i = 0; i < count; i++)
        {
            GKBase obj = objs[i];
            // An object queued several times is rebuilt once, because meshUpdated is set after the
            // first call; null entries are skipped.
            if (obj != null && !obj.meshUpdated)
            {                
                obj.UpdateMesh();
                obj.meshUpdated = true;
            }
        }
        objs.Clear();
    }

    public void Add2CommitList(GKBase obj)
    {
        // Clearing the flag makes the next pre-render pass rebuild this object.
        obj.meshUpdated = false;
        objs.Add(obj);
    }
}
