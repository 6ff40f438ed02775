/*
 * Turns touch or mouse input into events on GKBase objects hit by camera rays. Update calls
 * Process, which runs ProcessTouches only when processCounter has changed since the last run;
 * Update advances the counter after each call, so further Process calls from child managers before
 * the next Update reuse the stored hitFound. ProcessTouches feeds each finger to ProcessTouch,
 * with the mouse acting as finger 1. ProcessTouch raycasts, orders hits nearest first and raises
 * down, tap, drag, over and out events. Each finger's TouchInfo keeps lists of the objects grabbed
 * and the objects under that finger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


[RequireComponent (typeof(Camera))]
public class GKTouchManager : MonoBehaviour {
  public LayerMask layerMask;
  public bool disableCameraEvents = true;
  public GKTouchManager parentManager;
  public bool precessKeyboard;

  protected int mouseTapCount = 1;
  protected Camera rayCamera;
  protected Vector2 mousePrevPosition;
  protected float mouseTapTime;
  /// <summary>
  /// Starting at -1 while processCounterSaved starts at 0 makes the first Process call run
  /// ProcessTouches.
  /// </summary>
  protected int processCounter = -1;
  protected int processCounterSaved;

  [NonSerialized]
  public TouchInfo[] touches = new TouchInfo[10];

  public class TouchInfo {
    public float downTime;
    public Vector2 screenPosition;
    public Vector3 position;
    public bool isOver;
    public bool isOld;
    /// <summary>
    /// Plane through the grab point, where dot(planeABC, p) + planeD = 0 for points p on it.
    /// </summary>
    public Vector3 planeABC;
    public float planeD;

    /// <summary>
    /// The objects grabbed at Began, which receive drag, stationary and cancel events; gkbasesOver
    /// holds the objects now under the finger, and gkbasesOverNew is a scratch list rebuilt on each
    /// call.
    /// </summary>
    public List<GKBase> gkbases = new List<GKBase>(4);
    public List<GKBase> gkbasesOver = new List<GKBase>(4);
    public List<GKBase> gkbasesOverNew = new List<GKBase>(4);
  }

  public static List<GKTouchManager> touchManagers = new List<GKTouchManager>(4);

  public static void DisableAllTouches() {
    touchManagers.ForEach(tm => tm.enabled = false);
  }

  public static void EnableAllTouches() {
    touchManagers.ForEach(tm => tm.enabled = true);
  }

  protected virtual void Awake() {
    touchManagers.Add(this);
    rayCamera = camera;
    // Squared tap tolerance in units of 100 pixels: at dpi 200, (0.5 * 2)^2 = 1, so up to 100 px
    // of movement still counts as a tap; with dpi 0, a 1550 px-wide screen gives the same value.
    tapDistance = Mathf.Pow(0.5f * (Screen.dpi == 0 ? Screen.width / 7.75f : Screen.dpi) / 100, 2);
    for (int a = 0; a < touches.Length; a++) touches[a] = new TouchInfo();
    if (disableCameraEvents) camera.eventMask = 0;
  }

  private void Update() {
    Process();
    processCounter = (processCounter + 1) % 10;
  }

  public bool Process() {
    if (precessKeyboard && onProcessKeyboard != null) onProcessKeyboard();
    if (processCounterSaved != processCounter) {
      processCounterSaved = processCounter;
      hitFound = false;
      ProcessTouches();
    }
    return hitFound || (parentManager != null && parentManager.Process());
  }

  protected virtual void ProcessTouches() {
    if (Input.multiTouchEnabled) {
      int count = Input.touchCount;
      for (int a = 0; a < count; a++) {
        Touch touch = Input.GetTouch(a);
        if (touch.fingerId < touches.Length)
          ProcessTouch(touch.fingerId, touch.position, touch.tapCount, touch.phase);
      }
    } else {
      Vector2 position = Input.mousePosition;
      if (Input.GetMouseButtonDown(0)) {
        // Counts as a repeat click within 0.3 s if the squared pixel distance is under width/16;
        // on a 1024 px screen that is 64, so within 8 px.
        if (Time.realtimeSinceStartup - mouseTapTime < 0.3f && Vector2.SqrMagnitude(position - mousePrevPosition) < Screen.width / 16)
          mouseTapCount++;
        else mouseTapCount = 1;
        mouseTapTime = Time.realtimeSinceStartup;
        ProcessTouch(1, position, mouseTapCount, TouchPhase.Began);
      } else if (Input.GetMouseButtonUp(0))
        ProcessTouch(1, position, mouseTapCount, TouchPhase.Ended);
      else if (Input.GetMouseButton(0))
        ProcessTouch(1, position, mouseTapCount, position == mousePrevPosition ? TouchPhase.Stationary : TouchPhase.Moved);
      mousePrevPosition = position;
    }
  }

  protected virtual void ProcessTouch(int fingerId, Vector2 position, int tapCount, TouchPhase phase) {
    TouchInfo touch = touches[fingerId];
    Ray ray = rayCamera.ScreenPointToRay(position);
    if (phase == TouchPhase.Began) {
      touch.gkbases.Clear();
      touch.gkbasesOver.Clear();
    } else if (touch.gkbases.Count > 0) {
      if (phase == TouchPhase.Canceled) {
        touch.gkbases.ForEach(gk => gk.OnFingerUp(fingerId));
        return;
      } else if (phase == TouchPhase.Moved) {
        // Intersects the new ray with the grab plane, t = (-D - N·o)/(N·d), so the drag delta is
        // measured from the original hit point on that plane.
        float distance = (-touch.planeD - Vector3.Dot(touch.planeABC, ray.origin)) / Vector3.Dot(touch.planeABC, ray.direction);
        Vector3 p = ray.origin + distance * ray.direction;
        for (int a = touches[fingerId].gkbases.Count - 1; a >= 0; a--)
          touch.gkbases[a].OnDrag(fingerId, p - touch.position);
      } else if (phase == TouchPhase.Ended )
        touch.gkbasesOver.ForEach(gk => gk.OnFingerUp(fingerId));
      else if (phase == TouchPhase.Stationary)
        touch.gkbases.ForEach(gk => gk.OnFingerStationary(fingerId));
    }
    RaycastHit[] hits = Physics.RaycastAll(ray, 2000, layerMask);
    // Nearest hits come first so the front object is handled first.
    Array.Sort(hits, (l, r) => l.distance.CompareTo(r.distance));
    foreach (RaycastHit hit in hits) {
      BoxCollider bx = hit.collider as BoxCollider;
      if (bx == null) continue;
      GKBase gkbase = bx.GetComponent<GKBase>();
      if (gkbase == null || !gkbase.PointOpaque(hit)) continue;
      switch (phase) {
        case TouchPhase.Began:
          // Ghost objects do not mark the input as consumed.
          hitFound = !gkbase.ghost;
          // If the parent manager reports a hit, nothing is grabbed, and setting gkbase to null
          // ends the loop.
          if (parentManager == null || !parentManager.Process()) {
            touch.gkbases.Add(gkbase);
            touch.downTime = Time.realtimeSinceStartup;
            touch.screenPosition = position;
            touch.position = hit.point;
            // The drag plane normal is the object's own perpendicular when given, else the
            // camera's view direction through the screen centre.
            touch.planeABC = gkbase.DragAndDropPlanePerpendicular ?? camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0)).direction;
            touch.planeD = -Vector3.Dot(touch.planeABC, hit.point);
          } else gkbase = null;
          break;
        case TouchPhase.Ended:
          // A tap needs the same object grabbed at Began, release within 2.2 s and movement within
          // tapDistance.
          if (touch.gkbases.Contains(gkbase) && Time.realtimeSinceStartup - touch.downTime < 2.2f) {
            Vector2 side = (position - touch.screenPosition) / 100;
            if (side.sqrMagnitude <= tapDistance)
              gkbase.OnTap(fingerId, tapCount);
          }
          break;
        case TouchPhase.Moved:
          if (!touch.gkbasesOver.Contains(gkbase)) {
            touch.gkbases.ForEach(gk => gk.OnDragOver(fingerId, gkbase));
            gkbase.OnFingerOver(fingerId);
          }
          break;
      }
      if (gkbase == null) break;
      if (phase == TouchPhase.Began && !touch.gkbasesOver.Contains(gkbase))
        gkbase.OnFingerDown(fingerId, touch.position);
      touch.gkbasesOverNew.Add(gkbase);
      // A ghost object lets hits continue to objects behind it, and the first non-ghost stops the
      // search.
      if (!gkbase.ghost) break;
    }
    // Objects under the finger before but not now get OnFingerOut and OnDragOut; objects still
    // there are nulled in the new list so that only newcomers are appended below.
    for (int a = touch.gkbasesOver.Count - 1; a >= 0; a--) {
      GKBase gk = touch.gkbasesOver[a];
      int index = touch.gkbasesOverNew.IndexOf(gk);
      if (index >= 0) touch.gkbasesOverNew[index] = null;
      else {
        gk.OnFingerOut(fingerId);
        touch.gkbases.ForEach(g => { if (gk != g) g.OnDragOut(fingerId, gk); });
        touch.gkbasesOver.RemoveAt(a);
      }
    }
    int count = touch.gkbasesOverNew.Count;
    if (count > 0) {
      for (int a = 0; a < count; a++) if (touch.gkbasesOverNew[a] != null) touch.gkbasesOver.Add(touch.gkbasesOverNew[a]);
      touch.gkbasesOverNew.Clear();
    }
  }

  public static Action onProcessKeyboard;
  private float tapDistance;
  private bool hitFound;
}
