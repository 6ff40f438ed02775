/*
 * Turns raw touches, or the left mouse button, into per-finger JigsawTouchInfo records and uses
 * them every frame to pick, drag, rotate and drop pieces, and to drive the two Kinematics values
 * that smooth board zoom and pan. ProcessTouches is the per-frame entry: it feeds each finger
 * through ProcessJigsawTouch, pairs fingers for pinch zoom or two-finger rotation, then writes
 * zoom and scroll into the Jigsaw transform and board. A grab runs Pick, then Drag each frame,
 * then Drop, which either animates a snap through TryConnections and DropPieceTo and confirms it
 * in Dropped, or clamps the piece into the bounds. Init must run once the puzzle's mask exists,
 * because it reads its width.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class JigsawTouchManager : GKTouchManager
{
    /// <summary>
    /// Per-finger state, indexed by finger id. Mouse input always uses slot 1. Positions are in
    /// screen pixels unless named board or piece.
    /// </summary>
    public class JigsawTouchInfo
    {
        public bool active = false;
        public Piece piece = null;
        /// <summary>
        /// Links two fingers in both directions. The pair is either a pinch (neither finger holds a
        /// piece) or a rotation (one finger holds a piece). Both links are cleared together when
        /// either finger lifts.
        /// </summary>
        public JigsawTouchInfo pairTouch = null;
        /// <summary>
        /// Never set or read.
        /// </summary>
        public float downTime;
        /// <summary>
        /// The piece's angle in degrees at touch-down, the base that Drag adds rotation to.
        /// </summary>
        public float pieceRotation;
        /// <summary>
        /// Angle in radians between the two paired fingers when the pair formed; Drag measures
        /// rotation against it.
        /// </summary>
        public float pairAngle;
        /// <summary>
        /// Rotation in radians already committed from earlier two-finger gestures during this grab.
        /// </summary>
        public float pieceAngle;
        /// <summary>
        /// Rotation in radians of the current two-finger gesture. It is added into pieceAngle when
        /// the partner finger lifts, so the piece keeps its turned angle.
        /// </summary>
        public float savedPieceAngle;
        public Vector2 position;
        public Vector2 deltaPosition;
        /// <summary>
        /// The board's local position at touch-down, so Drag can compensate for scrolling that
        /// happens while the piece is held.
        /// </summary>
        public Vector2 boardPosition;
        public Vector2 piecePosition;

        /// <summary>
        /// Scratch fields for the pairing pass in ProcessTouches, valid only during that pass.
        /// </summary>
        public float foundPairDist;
        public JigsawTouchInfo foundPair;
    }

    /// <summary>
    /// A smoothed 2D value. SetTarget sets the velocity to the whole gap to the target, and Update
    /// then moves current by that velocity and lets the velocity decay. used holds the last value
    /// applied to the scene, so small changes can be skipped.
    /// </summary>
    public struct Kinematics
    {
        public Vector2 current;
        public Vector2 used;
        public Vector2 target;
        public Vector2 velocity;
        public float f;
        public bool clamp;

        public void SetTarget(Vector2 t)
        {
            target = t;
            velocity = t - current;
        }
        public void Update()
        {
            // Moves ten velocity-units per second. Because SetTarget runs every frame during a
            // pinch or drag, current keeps chasing the latest target.
            current += velocity * Time.deltaTime * 10f;
            if(clamp)
            {
                // For zoom only x is clamped, to [0.19, 3]. Callers read only x as the uniform
                // scale.
                current.x = Mathf.Clamp(current.x, 0.19f, 3f);
            }
            // Exponential-style decay at rate f per second. With f = 5 and a 1/60 s frame,
            // velocity shrinks by about 8% each frame.
            velocity -= velocity * Time.deltaTime * f;
        }
    }

    /// <summary>
    /// Lowest zoom the board eases back to when no pinch is active. Init and the pinch code rewrite
    /// it.
    /// </summary>
    [NonSerialized] public float zoomLowLimit = 0.3f;

    /// <summary>
    /// Replaced in Awake with one entry per base-class touch slot, so finger ids below
    /// touches.Length index it directly.
    /// </summary>
    [NonSerialized] public JigsawTouchInfo[] jigsawTouches = new JigsawTouchInfo[10];
    [NonSerialized] public bool zoomPanEnabled = true;
    [NonSerialized] public bool zoomPanLocked = false;
    [NonSerialized] public bool magnetEnabled = false;
    [NonSerialized] public bool locked = false;
    [NonSerialized] public Kinematics zoom;
    [NonSerialized] public Kinematics scrollBoard;

    /// <summary>
    /// The z value a lifted piece tweens to. Negative values sit nearer the camera than resting
    /// pieces, which sit at -0.00001 times the piece count.
    /// </summary>
    [NonSerialized] public float pickHeight = -0.5f;

    /// <summary>
    /// The first finger of the active pinch pair, or null when no pinch is running. Its pairTouch
    /// is the second finger.
    /// </summary>
    JigsawTouchInfo zoomTouch = null;
    JigsawTouchInfo scrollTouch = null;
    /// <summary>
    /// Finger distance divided by 100 at the start of the pinch, and the scale at that moment. Both
    /// are baselines for the zoom ratio.
    /// </summary>
    float zoomDist = 0f;
    float zoomScale = 0f;
    Vector2 scrollPosition;
    Vector2 scrollTouchPosition;

    /// <summary>
    /// Toggles between 0 and 1 on each triple tap, choosing the far or near preset zoom.
    /// </summary>
    int doubleTapZoomState = 0;

    /// <summary>
    /// Set once the edges-only phase has started, so it is not started again until Init resets it.
    /// </summary>
    bool edgesDisabled = false;

    protected override void Awake()
    {
        base.Awake();

        // Makes transparent pieces sort by depth along the camera axis, which matches the z values
        // used for lifting and stacking.
        rayCamera.transparencySortMode = TransparencySortMode.Orthographic;

        jigsawTouches = new JigsawTouchInfo[touches.Length];
        for(int i = 0; i < jigsawTouches.Length; ++i)
        {
            jigsawTouches[i] = new JigsawTouchInfo();
        }

        scrollBoard.f = 5f;
        scrollBoard.clamp = false;

        zoom.f = 5f;
        zoom.clamp = true;
        zoom.current = new Vector2(zoomLowLimit, zoomLowLimit);
        zoom.SetTarget(new Vector2(zoomLowLimit, zoomLowLimit));
    }

    /// <summary>
    /// Resets zoom, pan and the edges phase for a freshly loaded puzzle. Jigsaw.instance.mask must
    /// be non-null because its width is read.
    /// </summary>
    public void Init()
    {
        zoomPanEnabled = true;
        zoomPanLocked = false;

        // The starting zoom comes from mask width: 2048 or wider gives 0.25, 1500 to 2047 gives
        // 0.3333, narrower gives 0.5.
        zoomLowLimit = Jigsaw.instance.mask.width >= 2048 ? 0.25f : Jigsaw.instance.mask.width >= 1500 ? 0.3333f : 0.5f;
        zoom.used = Vector3.zero;
        zoom.current = new Vector2(zoomLowLimit, zoomLowLimit);
        zoom.SetTarget(new Vector2(zoomLowLimit, zoomLowLimit));

        // After the start zoom is set, the lower limit is lowered again (0.2, 0.3 or 0.4), so the
        // player can pinch out a little beyond the starting view.
        zoomLowLimit = Jigsaw.instance.mask.width >= 2048 ? 0.2f : Jigsaw.instance.mask.width >= 1500 ? 0.3f : 0.4f;

        scrollBoard.current = Vector3.zero;
        scrollBoard.used = Vector3.zero;
        scrollBoard.SetTarget(Vector3.zero);

        Jigsaw.instance.board.localPosition = Vector3.zero;
        Jigsaw.instance.transform.localPosition = Vector3.zero;
        Jigsaw.instance.transform.localScale = new Vector3(zoom.current.x, zoom.current.x, 1f);

        if(Jigsaw.instance.pieces != null)
        {
            // The lift height shrinks with piece count: 100 pieces gives -0.5, 400 gives -0.125,
            // 2000 gives -0.025, which is clamped to -0.05. Under 100 pieces, or none, the result
            // clamps to -0.5.
            pickHeight = Mathf.Clamp(-0.5f / (Jigsaw.instance.pieces.Length / 100f), -0.5f, -0.05f);
        }

        GameWindow.instance.gameUI.UpdateZoomControl();
        edgesDisabled = false;
    }

    public void UpdatePickHeight()
    {
        pickHeight = Mathf.Clamp(-0.5f / (Jigsaw.instance.pieces.Length / 100f), -0.5f, -0.05f);
    }

    /// <summary>
    /// A newZoom of 0 means "keep the current target". The value is clamped to [zoomLowLimit + 0.1,
    /// 1.4], so with a limit of 0.3 a request of 0.2 becomes 0.4.
    /// </summary>
    public void UpdateKinematics(float newZoom = 0)
    {
        float value = Mathf.Min(Mathf.Max(newZoom == 0 ? zoom.target.x : newZoom, zoomLowLimit + 0.1f), 1.4f);

        Vector3 localScale = Jigsaw.instance.transform.localScale;
        // Resyncs the smoother with the real scale before tweening, so the tween starts from what
        // is on screen rather than from a stale target.
        zoom.current = new Vector2(localScale.x, localScale.x);
        zoom.SetTarget(zoom.current);

        GameWindow.instance.gameUI.UpdateZoomControl();

        // Animates the zoom target rather than the scale itself, so zoom.Update still applies it
        // and keeps the board offset consistent.
        GKTween.Value(0.5f, 0f)
            .From(Jigsaw.instance.transform.localScale.x).To(value)
            .OnUpdate((f) =>
                {
                    zoom.SetTarget(new Vector2(f, f));
                    GameWindow.instance.gameUI.UpdateZoomControl();
                })
            .Tags("jigsaw-game", "jigsaw-game-zoom")
            .Start();

        // The pan is reset to the origin along with the new zoom.
        scrollBoard.current = Vector3.zero;
        scrollBoard.target = Vector3.zero;
        scrollBoard.SetTarget(scrollBoard.target);
    }

    /// <summary>
    /// Runs every frame. Input handling and pairing come first, then zoom, then the choice of
    /// scroll finger, edge autoscroll, drag panning and spring-back, and last the board position is
    /// written.
    /// </summary>
    protected override void ProcessTouches()
    {
        if (Jigsaw.instance == null || !Jigsaw.instance.gameObject.activeSelf || Jigsaw.instance.paused || Jigsaw.instance.mask == null || Jigsaw.instance.finished || locked)
        {
            return;
        }

        int active = 0;
        int downs = 0;

        if(Input.multiTouchEnabled)
        {
            foreach(Touch t in Input.touches)
            {
                // Finger ids beyond the slot array are ignored, so jigsawTouches is never indexed
                // out of range.
                if(t.fingerId >= touches.Length)
                {
                    continue;
                }

                if(t.phase == TouchPhase.Began)
                {
                    downs++;
                }
                // A triple tap only counts as a board zoom when it is the sole finger and holds no
                // piece. It is checked before ProcessJigsawTouch, which clears the piece on
                // release.
                if(t.phase == TouchPhase.Ended && t.tapCount == 3 && Input.touches.Length == 1 && jigsawTouches[t.fingerId].piece == null)
                {
                    TrippleTapOnBoard();
                }
                if (ProcessJigsawTouch(t.fingerId, t.position, t.tapCount, t.phase))
                {
                    active++;
                }
            }
        }
        else
        {
            Vector2 currMousePos = Input.mousePosition;

            // Checked before the button-up branch below clears slot 1's piece, so a triple click
            // on a piece does not zoom.
            if (Input.GetMouseButtonUp(0) && mouseTapCount == 3 && jigsawTouches[1].piece == null)
            {
                TrippleTapOnBoard();
            }

            if (Input.GetMouseButtonDown(0))
            {
                // A click counts toward a multi-tap when it comes within 0.3 s of the last press
                // and its squared pixel distance from the previous frame's mouse position is under
                // Screen.width / 16.
                if (Time.realtimeSinceStartup - mouseTapTime < 0.3f && Vector2.SqrMagnitude(currMousePos - mousePrevPosition) < Screen.width / 16)
                {
                    mouseTapCount++;
                }
                else
                {
                    mouseTapCount = 1;
                }
                mouseTapTime = Time.realtimeSinceStartup;

                // Only a press sets active and downs. A release returns nothing, and dragging
                // reports active = 1.
                ProcessJigsawTouch(1, currMousePos, mouseTapCount, TouchPhase.Began);

                active = 1;
                downs = 1;
            }
            else if(Input.GetMouseButtonUp(0))
            {
                ProcessJigsawTouch(1, currMousePos, mouseTapCount, TouchPhase.Ended);
            }
            else if(Input.GetMouseButton(0))
            {
                ProcessJigsawTouch(1, currMousePos, mouseTapCount, currMousePos == mousePrevPosition ? TouchPhase.Stationary : TouchPhase.Moved);
                active = 1;
            }

            mousePrevPosition = currMousePos;
        }
        
        // Pairing runs only on frames where a finger went down and at least two are active. An
        // existing pinch or rotation is therefore never re-paired mid-gesture.
        if(downs > 0 && active > 1)
        {
            List<JigsawTouchInfo> checkPairs = new List<JigsawTouchInfo>(active / 2);
            foreach(JigsawTouchInfo t in jigsawTouches)
            {
                if(t.active && t.pairTouch == null)
                {
                    float minDist = 99999f;
                    JigsawTouchInfo foundTouch = null;
                    foreach(JigsawTouchInfo tp in jigsawTouches)
                    {
                        // A partner must be free and must not hold a piece, so a piece-holding
                        // finger can pair with an empty finger, but two piece-holding fingers
                        // never pair.
                        if(tp.active && tp != t && !tp.piece && tp.pairTouch == null)
                        {
                            // Squared distance of the pixel gap divided by 100. It is only used
                            // for ordering.
                            float tmpDist = Vector2.SqrMagnitude((t.position - tp.position) * 0.01f);
                            if(tmpDist < minDist)
                            {
                                minDist = tmpDist;
                                foundTouch = tp;
                            }
                        }
                    }
                    if(foundTouch != null)
                    {
                        t.foundPair = foundTouch;
                        t.foundPairDist = minDist;
                        checkPairs.Add(t);
                    }
                }
            }
            // Closest candidates pair first. A finger already taken by an earlier, closer pair is
            // skipped below.
            checkPairs.Sort((x, y) => x.foundPairDist.CompareTo(y.foundPairDist));
            foreach(JigsawTouchInfo t in checkPairs)
            {
                if(t.pairTouch != null || t.foundPair.pairTouch != null)
                {
                    continue;
                }
                // When the finger holds a piece, the pair becomes a rotation pair, and the
                // starting angle between the fingers is recorded for Drag.
                if(t.piece != null)
                {
                    t.pairAngle = GetAngle(t.position + t.deltaPosition, t.foundPair.position + t.foundPair.deltaPosition);
                    t.foundPair.pairTouch = t;
                    t.pairTouch = t.foundPair;
                }
                else if(zoomTouch == null || zoomTouch.pairTouch == null)
                {
                    t.foundPair.pairTouch = t;
                    t.pairTouch = t.foundPair;

                    // Moves the Jigsaw origin to the world point under the pinch midpoint. The
                    // next line offsets the board by the same amount, so nothing jumps and later
                    // scaling happens about that midpoint.
                    Vector2 scrollPos = rayCamera.ScreenToWorldPoint((Vector3)((t.position + t.pairTouch.position) / 2f) - camera.transform.localPosition);
                    Jigsaw.instance.transform.localPosition = scrollPos;
                    Jigsaw.instance.board.localPosition = -(Jigsaw.instance.transform.localPosition / Jigsaw.instance.transform.localScale.x) + (Vector3)scrollBoard.current;

                    // A pinch overrides any triple-tap or UpdateKinematics zoom tween that is
                    // still running.
                    GKTween.Stop("board-dbl-tap-zoom", "jigsaw-game-zoom");
                    
                    zoomTouch = t;
                    // For example, fingers 300 px apart give a zoomDist of 3.
                    zoomDist = Vector2.Distance(zoomTouch.position + zoomTouch.deltaPosition, zoomTouch.pairTouch.position + zoomTouch.pairTouch.deltaPosition) / 100f;
                    zoomScale = Jigsaw.instance.transform.localScale.x;

                    // Starting a pinch ends one-finger panning.
                    scrollTouch = null;
                }
                t.foundPair = null;
            }
        }
        
        if(!zoomPanLocked)
        {
            if(zoomTouch != null && zoomTouch.pairTouch != null)
            {
                float dist = Vector2.Distance(zoomTouch.position + zoomTouch.deltaPosition, zoomTouch.pairTouch.position + zoomTouch.pairTouch.deltaPosition) / 100f;
                // Only 75% of the finger-distance change is applied. With zoomScale 0.5 and
                // fingers going from 3 to 4.5 apart, the ratio is 1.5, giving 0.5 × 1.375 =
                // 0.6875. The result is clamped to [0.2, 2].
                float zs = Mathf.Clamp(zoomScale * ((dist / zoomDist - 1f) * 0.75f + 1f), 0.2f, 2f);
                zoom.SetTarget(new Vector2(zs, zs));
                if(zoomPanEnabled)
                {
                    zoomLowLimit = Jigsaw.instance.mask.width >= 1500 ? 0.2f : 0.2f;
                }
                GameWindow.instance.gameUI.UpdateZoomControl();
            }
            else
            {
                // Without a pinch, zoom eases back into [zoomLowLimit, 1.5] at four times the gap
                // per second, so over-pinching springs back.
                if(zoom.current.x < zoomLowLimit)
                {
                    zoom.current.x += (zoomLowLimit - zoom.current.x) * Time.deltaTime * 4f;
                }
                if(zoom.current.x > 1.5f)
                {
                    zoom.current.x += (1.5f - zoom.current.x) * Time.deltaTime * 4f;
                }
            }

            zoom.Update();
            // The transform is written only when zoom moved more than 0.0005, which avoids
            // touching it every frame at rest.
            if(Mathf.Abs(zoom.current.x - zoom.used.x) > 0.0005f)
            {
                zoom.used = zoom.current;
                Jigsaw.instance.transform.localScale = new Vector3(zoom.current.x, zoom.current.x, 1f);
                // Inverse of the board formula used later. After rescaling, scrollBoard.current is
                // recomputed so that the later write leaves board.localPosition unchanged, and the
                // view zooms about the Jigsaw origin.
                scrollBoard.current = Jigsaw.instance.board.localPosition + Jigsaw.instance.transform.localPosition / Jigsaw.instance.transform.localScale.x;
            }

            // A scroll finger is chosen only on a frame with one new touch, one active finger and
            // no pinch. It must hold no piece, and its start offset and the board position are
            // recorded.
            if(downs == 1 && active == 1 && zoomTouch == null)
            {
                if(scrollTouch == null || scrollTouch.pairTouch != null)
                {
                    scrollTouch = null;
                    foreach(JigsawTouchInfo t in jigsawTouches)
                    {
                        if(t.active && t.pairTouch == null && t.piece == null)
                        {
                            scrollTouch = t;
                            scrollTouchPosition = scrollTouch.deltaPosition;
                            scrollPosition = scrollBoard.current;
                            break;
                        }
                    }
                }
            }

            // Pan limits shrink with zoom: each side of the bounds moves in by 5.12/scale − 2.5
            // horizontally and 3.84/scale − 2.5 vertically. At scale 1 that is 2.62 and 1.34. At
            // scale 0.5 it is 7.74 and 5.18.
            Rect rectb = new Rect(Jigsaw.instance.bounds.xMin, Jigsaw.instance.bounds.yMin, Jigsaw.instance.bounds.width, Jigsaw.instance.bounds.height);
            rectb.xMin += 5.12f / Jigsaw.instance.transform.localScale.x - 2.5f;
            rectb.xMax -= 5.12f / Jigsaw.instance.transform.localScale.x - 2.5f;
            rectb.yMin += 3.84f / Jigsaw.instance.transform.localScale.x - 2.5f;
            rectb.yMax -= 3.84f / Jigsaw.instance.transform.localScale.x - 2.5f;
            // Auto-scroll while dragging a board piece: only the first active finger holding an
            // off-panel piece is considered.
            if(active == 1 && scrollTouch == null)
            {
                foreach(JigsawTouchInfo t in jigsawTouches)
                {
                    if(t.active && t.piece != null && !t.piece.onPanel)
                    {
                        // Viewport coordinates are remapped to [-1, 1], and the outer 10% on each
                        // side triggers scrolling.
                        Vector3 p = rayCamera.ScreenToViewportPoint(t.position + t.deltaPosition);
                        float x = (p.x * 2f - 1f);
                        float y = (p.y * 2f - 1f);
                        
                        if(x > 0.9f || x < -0.9f || y > 0.9f || y < -0.9f)
                        {
                            Vector2 boardPos = scrollBoard.current;
                            
                            if(x > 0.9f || x < -0.9f)
                            {
                                // Speed grows toward the screen edge. At x = 0.95 the lerp factor
                                // is 0.5, giving 1, so a = 0.5 per frame. At x = 1 it is 0.75. The
                                // board moves opposite the sign, toward the dragged piece.
                                float a = 0.5f * Mathf.Lerp(0.5f, 1.5f, (Mathf.Abs(x) - 0.9f) / 0.1f) * Mathf.Sign(x);
                                boardPos.x = Mathf.Clamp(boardPos.x - a, rectb.xMin * 1.25f, rectb.xMax * 1.25f);
                            }

                            if(y > 0.9f || y < -0.9f)
                            {
                                float a = 0.5f * Mathf.Lerp(0.5f, 1.5f, (Mathf.Abs(y) - 0.9f) / 0.1f) * Mathf.Sign(y);
                                boardPos.y = Mathf.Clamp(boardPos.y - a, rectb.yMin * 1.25f, rectb.yMax * 1.25f);
                            }

                            scrollBoard.SetTarget(boardPos);
                        }
                        break;
                    }
                }
            }
            if(scrollTouch != null && scrollTouch.pairTouch == null)
            {
                // The finger's movement since it was chosen as scroll finger, divided by 100 ×
                // zoom × Main.scale, is added to the starting pan. Deeper zoom therefore pans less
                // per pixel.
                Vector2 boardPos = scrollPosition + (scrollTouch.deltaPosition - scrollTouchPosition) / (100f * Jigsaw.instance.transform.localScale.x * Main.scale);
                
                boardPos.x = Mathf.Clamp(boardPos.x, rectb.xMin * 1.25f, rectb.xMax * 1.25f);
                boardPos.y = Mathf.Clamp(boardPos.y, rectb.yMin * 1.25f, rectb.yMax * 1.25f);

                scrollBoard.SetTarget(boardPos);
            }

            // With no pan or pinch active, a board scrolled past the limits drifts back at five
            // times the overshoot per second.
            if(scrollTouch == null && zoomTouch == null)
            {
                if(Mathf.Abs(scrollBoard.current.x) > rectb.xMax)
                {
                    float a = Mathf.Sign(scrollBoard.current.x) * rectb.xMax - scrollBoard.current.x;
                    if(Mathf.Abs(a) >= rectb.width)
                    {
                        a = -Mathf.Sign(a) * rectb.width / 40f;
                    }
                    scrollBoard.current.x += a * Time.deltaTime * 5f;
                }
                if(Mathf.Abs(scrollBoard.current.y) > rectb.yMax)
                {
                    float a = Mathf.Sign(scrollBoard.current.y) * rectb.yMax - scrollBoard.current.y;
                    if(Mathf.Abs(a) >= rectb.height)
                    {
                        a = -Mathf.Sign(a) * rectb.height / 40f;
                    }
                    scrollBoard.current.y += a * Time.deltaTime * 5f;
                }
            }
            
            // The 0.00005 threshold skips writing board.localPosition when the pan has settled.
            scrollBoard.Update();
            if(Mathf.Abs(scrollBoard.current.x - scrollBoard.used.x) > 0.00005f || Mathf.Abs(scrollBoard.current.y - scrollBoard.used.y) > 0.00005f)
            {
                scrollBoard.used = scrollBoard.current;
                Jigsaw.instance.board.localPosition = -(Jigsaw.instance.transform.localPosition / Jigsaw.instance.transform.localScale.x) + (Vector3)scrollBoard.current;
            }
        }
    }

    /// <summary>
    /// Returns true while the finger stays active, meaning it was accepted on press or is moving or
    /// resting. ProcessTouches counts these as active fingers.
    /// </summary>
    bool ProcessJigsawTouch(int fingerId, Vector2 position, int tapCount, TouchPhase phase)
    {
        JigsawTouchInfo t = jigsawTouches[fingerId];
        
        // Release: optional double-tap rotation, drop or return of the held piece, then clearing
        // of pair, pinch and scroll links before the slot is freed.
        if(phase == TouchPhase.Ended || phase == TouchPhase.Canceled)
        {
            // A double tap on a panel piece turns it: with autorotate it goes to 0 or 360,
            // otherwise to the next quarter turn. At 100° it rounds to 90 and goes to 180.
            if(tapCount == 2 && t.piece != null && t.piece.onPanel)
            {
                GKTween.Stop("rotate-" + t.piece.mainPiece.index);
                GKTween
                    .Value(0.2f, 0f)
                    .From(t.piece.angle)
                    .To(Jigsaw.instance.autorotate ? (t.piece.angle >= 180f ? 360 : 0) : Mathf.Round(t.piece.angle / 90f) * 90f + 90f)
                    .Tags("jigsaw-game", "rotate-" + t.piece.mainPiece.index)
                    .OnUpdate(t.piece.SetAngle)
                    .Start();
            }

            // Board pieces go through Drop, and a multi-tap release asks Drop to rotate. Panel
            // pieces shrink back from their 110% pick size.
            if(t.active && t.piece)
            {
                if(!t.piece.onPanel)
                {
                    Drop(t.piece, tapCount > 1);
                }
                else
                {
                    t
                        .piece
                        .Scale(0.5f, 0f)
                        .To(t.piece.panelScale.x, t.piece.panelScale.y)
                        .Tags("jigsaw-game")
                        .OnComplete(() =>
                        {
                            GKSounds.PlayClip(Jigsaw.instance.fallSounds, 0f, 1f);
                        })
                        .Start();
                }
            }

            if(t.pairTouch != null)
            {
                // A rotation gesture ends when its empty finger lifts. The turn is then committed
                // into pieceAngle, so further one-finger dragging keeps it.
                if(t.piece == null && t.pairTouch.piece != null)
                {
                    t.pairTouch.pieceAngle += t.pairTouch.savedPieceAngle;
                    t.pairTouch.savedPieceAngle = 0f;
                }
                t.pairTouch.pairTouch = null;
                t.pairTouch = null;
            }

            if(zoomTouch != null)
            {
                if(t == zoomTouch || t == zoomTouch.pairTouch)
                {
                    zoomTouch = null;
                }
            }
            if(scrollTouch != null)
            {
                if(t == scrollTouch || t.pairTouch == t)
                {
                    scrollTouch = null;
                }
            }

            // The slot is reset last, because the steps above still read piece and pairTouch.
            t.piece = null;
            t.active = false;
            return false;
        }
        if(t.active)
        {
            if(phase == TouchPhase.Moved || phase == TouchPhase.Stationary)
            {
                // deltaPosition is measured from the press position, which is never updated, so it
                // is the total movement since touch-down and not the per-frame change.
                t.deltaPosition = position - t.position;
                
                if(t.piece)
                {
                    Drag(t);
                }

                return true;
            }
        }
        if(phase == TouchPhase.Began)
        {
            // A new touch is ignored when the parent manager's Process call returns true.
            if(parentManager == null || !parentManager.Process())
            {
                t.active = true;
                t.piece = null;
                t.position = position;
                t.boardPosition = Jigsaw.instance.board.localPosition;
                t.deltaPosition = Vector2.zero;
                
                if(Jigsaw.instance.finished)
                {
                    return true;
                }

                // Every hit along the ray is sorted nearest first, so the topmost piece is
                // considered before the ones beneath it.
                Ray ray = rayCamera.ScreenPointToRay(position);
                RaycastHit[] hits = Physics.RaycastAll(ray, 2000f, layerMask);
                Array.Sort(hits, (l, r) => l.distance.CompareTo(r.distance));
                foreach(RaycastHit hit in hits)
                {
                    // A collider named "blocker" rejects the whole touch.
                    if(hit.collider.name == "blocker")
                    {
                        t.active = false;
                        return false;
                    }

                    // The first non-piece hit ends the search. The finger stays active with no
                    // piece and can pan or pinch.
                    Piece p = hit.collider.GetComponent<Piece>();
                    if(p == null)
                    {
                        break;
                    }
                    // Transparent parts of a piece let the touch fall through to whatever lies
                    // beneath.
                    if(!p.PointOpaque(hit))
                    {
                        continue;
                    }

                    // A piece whose group is already held by another finger is not grabbed again.
                    // The finger stays active without a piece.
                    bool connected = false;
                    foreach(JigsawTouchInfo jti in jigsawTouches)
                    {
                        if(jti.active && jti.piece && jti.piece.connectedPieces.Contains(p))
                        {
                            connected = true;
                            break;
                        }
                    }

                    if(!connected)
                    {
                        t.piece = p;
                        t.piecePosition = p.position;
                        t.pieceRotation = p.angle;
                        t.pieceAngle = 0f;
                        t.savedPieceAngle = 0f;
                        Pick(p);
                    }
                    break;
                }
                return true;
            }
        }
        
        return false;
    }
    /// <summary>
    /// Tween tags use the group's main piece index, so stopping them here halts any rotation or
    /// lift still running on the same group.
    /// </summary>
    void Pick(Piece piece)
    {
        GKTween.Stop("rotate-" + piece.mainPiece.index, "move-z-" + piece.mainPiece.index);

        GKSounds.PlayClip(Jigsaw.instance.touchSounds, 0f, 1f);
        
        // Panel pieces only swell to 110%. The tween carries the rotate tag, so a later rotate
        // stop cancels it.
        if(piece.onPanel)
        {
            piece
                .Scale(0.1f, 0f)
                .To(piece.panelScale.x * 1.1f, piece.panelScale.y * 1.1f)
                .Tags("jigsaw-game", "rotate-" + piece.mainPiece.index)
                .Start();
        }
        else
        {
            // Lifting a board group removes its pieces from sortedPieces and un-places them,
            // subtracting each previously placed piece from the daily and total counts. Dropped
            // adds them back when they are placed again.
            piece.connectedPieces.ForEach((p) => Jigsaw.instance.sortedPieces.Remove(p));
            
            GKTween
                .Value(0.05f, 0f)
                .From(piece.position.z)
                .To(pickHeight)
                .Tags("jigsaw-game", "move-z-" + piece.mainPiece.index)
                .OnUpdate(piece.SetZ)
                .Start();
            
            foreach(Piece p in piece.connectedPieces)
            {
                if(p.placed)
                {
                    GamePrefs.todayPieces--;
                    GamePrefs.totalPieces--;
                }
                p.placed = false;
            }
            
            Jigsaw.instance.UpdatePiecesLeft();
        }
    }

    /// <summary>
    /// Panel and board pieces follow separate rules: a panel piece waits for a clear gesture, and a
    /// board piece follows the finger and any rotation pair.
    /// </summary>
    void Drag(JigsawTouchInfo touch)
    {
        if(touch.piece.onPanel)
        {
            // Movement along the panel's axis beyond 80 × dpi pixels (|d|/400 > dpi/5) releases
            // the piece. It shrinks back, and the finger continues with no piece.
            if(Jigsaw.instance.panelType == Jigsaw.PanelType.Horizontal && Mathf.Abs(touch.deltaPosition.x) / 400f > GKResolutionManager.dpi / 5f ||
                Jigsaw.instance.panelType == Jigsaw.PanelType.Vertical && Mathf.Abs(touch.deltaPosition.y) / 400f > GKResolutionManager.dpi / 5f)
            {
                GKTween.Stop(touch.piece, "jigsaw-game");
                GKTween.Stop("rotate-" + touch.piece.mainPiece.index);
                touch
                    .piece
                    .Scale(0.5f, 0f)
                    .To(touch.piece.panelScale.x, touch.piece.panelScale.y)
                    .Tags("jigsaw-game")
                    .Start();
                touch.piece = null;
                return;
            }
            // Movement across the panel axis beyond 20 × dpi pixels pulls the piece out through
            // the panel. Its position is re-recorded as the new drag origin, and it is lifted
            // toward pickHeight.
            if(Jigsaw.instance.panelType == Jigsaw.PanelType.Horizontal && Mathf.Abs(touch.deltaPosition.y) / 100f > GKResolutionManager.dpi / 5f ||
                Jigsaw.instance.panelType == Jigsaw.PanelType.Vertical && Mathf.Abs(touch.deltaPosition.x) / 100f > GKResolutionManager.dpi / 5f)
            {
                touch.piece.isAbovePanel = Jigsaw.instance.panel.isAbovePanel;
                Jigsaw.instance.panel.PickPiece(touch.piece);
                touch.piecePosition = touch.piece.position;
                touch.piece.SetZ(touch.piece.position.z + 0.1f);

                GKTween.Value(1f, 0f)
                    .From(touch.piece.position.z)
                    .To(pickHeight)
                    .Tags("jigsaw-game", "move-z-" + touch.piece.mainPiece.index)
                    .OnUpdate(touch.piece.SetZ)
                    .Start();
            }
            return;
        }

        Vector2 oldMousePos;
        Vector2 newMousePos;

        // Converts world points into the board's local frame: this undoes the Jigsaw origin offset
        // divided by zoom, and the board's own offset.
        Vector2 pos = -(Jigsaw.instance.transform.localPosition / Jigsaw.instance.transform.localScale.x) - Jigsaw.instance.board.localPosition;
        // Screen points are projected at the piece's own depth relative to the camera.
        float zz = touch.piece.transform.position.z - camera.transform.localPosition.z;
        oldMousePos = pos + (Vector2)rayCamera.ScreenToWorldPoint(new Vector3(touch.position.x, touch.position.y, zz)) / Jigsaw.instance.transform.localScale.x;
        newMousePos = pos + (Vector2)rayCamera.ScreenToWorldPoint(new Vector3(touch.position.x + touch.deltaPosition.x, touch.position.y + touch.deltaPosition.y, zz)) / Jigsaw.instance.transform.localScale.x;
        
        float rotationDelta = 0f;
        
        // Only a rotation pair turns the piece. The pinch finger is excluded, and its partner
        // never holds a piece.
        if(touch.pairTouch != null && touch != zoomTouch)
        {
            float ang1 = touch.pairAngle;
            float ang2 = GetAngle(touch.position + touch.deltaPosition, touch.pairTouch.position + touch.pairTouch.deltaPosition);
            rotationDelta = ang2 - ang1;
            touch.savedPieceAngle = rotationDelta;
        }

        // scroll the field while dragging
        newMousePos -= (Vector2)Jigsaw.instance.board.localPosition - touch.boardPosition;
        
        // calculate new polar coordinates of the touch point related to initial position of the piece
        float oldAngle = GetAngle(oldMousePos, touch.piecePosition) + touch.pieceAngle;
        
        // The piece keeps its distance from the grab point and is placed along the grab-to-piece
        // direction, turned by the committed and current rotation. So the piece pivots around the
        // finger instead of around its own origin.
        float rad = Vector2.Distance(oldMousePos, touch.piecePosition);
        float newX = newMousePos.x + Mathf.Cos(oldAngle + rotationDelta) * rad;
        float newY = newMousePos.y + Mathf.Sin(oldAngle + rotationDelta) * rad;
        
        // Radians are converted to degrees and added to the angle the piece had at touch-down.
        touch.piece.SetXYandAngle(newX, newY, touch.pieceRotation + (touch.pieceAngle + rotationDelta) * Mathf.Rad2Deg);
    }
    /// <summary>
    /// A piece released over the panel goes back to it. Otherwise the first loose snap wins;
    /// failing that, the piece is clamped into bounds, laid down and its angle tidied.
    /// </summary>
    void Drop(Piece piece, bool rotate)
    {
        
        if(piece.isAbovePanel && !piece.onPanel && Jigsaw.instance.panel != null)
        {
            Jigsaw.instance.panel.PutToPanel(piece);
            return;
        }

        // A loose match animates the group into place. DropPieceTo then calls Dropped, which
        // confirms the connection with exact tolerances.
        if(TryConnections(piece, rotate, false, (Piece connectPiece, Piece toPiece, Vector3 pos, float ang) => DropPieceTo(connectPiece, pos, ang)))
        {
            return;
        }

        // With no snap, the piece is clamped into the board bounds per axis.
        Vector3 oldPos = piece.position;
        Vector3 newPos = piece.position;

        if(piece.position.x < Jigsaw.instance.bounds.xMin) newPos.x = Jigsaw.instance.bounds.xMin;
        if(piece.position.x > Jigsaw.instance.bounds.xMax) newPos.x = Jigsaw.instance.bounds.xMax;

        if(piece.position.y < Jigsaw.instance.bounds.yMin) newPos.y = Jigsaw.instance.bounds.yMin;
        if(piece.position.y > Jigsaw.instance.bounds.yMax) newPos.y = Jigsaw.instance.bounds.yMax;

        CheckEdgesHelper();
        // The resting depth sits just in front of zero and scales with piece count, matching the
        // connect depth in TryConnections.
        newPos.z = -Jigsaw.PIECES_SORT_STEP * Jigsaw.instance.pieces.Length;

        GKTween.Stop("move-z-" + piece.mainPiece.index);
        // Position is lerped while the angle comes from piece.angle on each update, so a rotation
        // tween started below runs alongside it.
        GKTween.Value(0.201f, 0f)
            .From(0f)
            .To(1f)
            .Tags("jigsaw-game", "move-z-" + piece.mainPiece.index)
            .OnUpdate((f) => piece.SetPosition(Vector3.Lerp(oldPos, newPos, f), piece.angle))
            .OnComplete(() =>
            {
                GKSounds.PlayClip(Jigsaw.instance.fallSounds, 0f, 1f);
                piece.Bring2Front();
            })
            .Start();

        // With autorotate, a rotate drop snaps to 0 or 360, whichever is nearer.
        if(rotate && Jigsaw.instance.autorotate)
        {
            if(piece.angle != 0f)
            {
                AudioSource audio = GKSounds.PlayClip(Jigsaw.instance.rotateSound, 0f, 1f);
                if(audio != null)
                {
                    // The sound fades over a time scaled by how far the piece must turn: the full
                    // clip length at 180°, half of it at 90° or 270°, plus 0.1.
                    GKTween
                        .Value(0.1f + audio.clip.length * (1f - Mathf.Abs(piece.angle - 180f) / 180f), 0.1f)
                        .From(1f)
                        .To(0f)
                        .OnUpdate((obj) =>
                        {
                            if(audio != null) audio.volume = obj;
                        })
                        .Tags("jigsaw-game")
                        .Start();
                }
            }
            float angle = piece.angle >= 180f ? 360 : 0;
            GKTween.Stop("rotate-" + piece.mainPiece.index);
            GKTween
                .Value(0.2f, 0.1f)
                .From(piece.angle)
                .To(angle)
                .Tags("jigsaw-game", "rotate-" + piece.mainPiece.index)
                .OnUpdate(piece.SetAngle)
                .Start();
        }
        else
        {
            // Without autorotate, a rotate drop advances to the next quarter turn. A plain drop
            // snaps only when within 5°: 87° snaps to 90°, while 80° stays.
            float angle = Mathf.Round(piece.angle / 90f) * 90f;
            if(rotate)
            {
                GKTween.Stop("rotate-" + piece.mainPiece.index);
                GKTween
                    .Value(0.2f, 0.1f)
                    .From(piece.angle)
                    .To(angle + 90f)
                    .Tags("jigsaw-game", "rotate-" + piece.mainPiece.index)
                    .OnUpdate(piece.SetAngle)
                    .Start();
            }
            else
            {
                float diff = GetAnglesDifference(piece.angle, angle);
                if(diff <= 5f && diff != 0f)
                {
                    GKTween.Stop("rotate-" + piece.mainPiece.index);
                    GKTween
                        .Value(0.2f, 0.1f)
                        .From(piece.angle)
                        .To(angle)
                        .Tags("jigsaw-game", "rotate-" + piece.mainPiece.index)
                        .OnUpdate(piece.SetAngle)
                        .Start();
                }
            }
        }
    }

    /// <summary>
    /// Animates a group into the position and angle found by TryConnections, then hands it to
    /// Dropped.
    /// </summary>
    void DropPieceTo(Piece piece, Vector3 pos, float angle)
    {
        Vector3 fromPos = piece.position;
        Vector3 toPos = pos;
        
        float fromAngle = piece.angle;
        float toAngle = angle;
        
        // Keeps the turn within 180° so the piece spins the short way. From 350 to 0 the target
        // becomes 360.
        if(toAngle - fromAngle < -180f)
        {
            toAngle = 360f + toAngle;
        }
        else if(toAngle - fromAngle > 180f)
        {
            toAngle -= 360f;
        }

        // The rotate sound plays only when the piece must turn, and fades over 0.1 s plus the clip
        // length scaled by turn / 180.
        if(fromAngle - toAngle != 0f)
        {
            AudioSource audio = GKSounds.PlayClip(Jigsaw.instance.rotateSound, 0f, 1f);
            if(audio != null)
            {
                GKTween
                    .Value(0.1f + audio.clip.length * (Mathf.Abs(fromAngle - toAngle) / 180f), 0f)
                    .From(1f)
                    .To(0f)
                    .OnUpdate((obj) =>
                    {
                        if(audio != null) audio.volume = obj;
                    })
                    .Tags("jigsaw-game")
                    .Start();
            }
        }

        GKTween.Stop("move-z-" + piece.mainPiece.index);
        GKTween
            .Value(0.25f, 0f)
            .From(0f)
            .To(1f)
            .Tags("jigsaw-game", "move-z-" + piece.mainPiece.index)
            .OnUpdate((f) => 
            {
                piece.SetPosition((toPos - fromPos) * f + fromPos, (toAngle - fromAngle) * f + fromAngle);
            })
            .OnComplete(() => Dropped(piece))
            .Start();
    }

    /// <summary>
    /// Looks for a neighbour to join, or the piece's home position when the magnet helper is on. In
    /// loose mode it returns after the first match. In exact mode it calls the callback for every
    /// match.
    /// </summary>
    bool TryConnections(Piece piece, bool rotate, bool exact, Action<Piece, Piece, Vector3, float> callback)
    {
        // Exact mode confirms a snap that has already animated: 0.1° and a squared gap of 0.01.
        // Loose mode uses the game's connect angle and clamp01((width + height) / 10 + 0.1). For a
        // 1 × 1 collider that is 0.3, about 0.55 units.
        float angle = exact ? 0.1f : Jigsaw.instance.connectAngle;
        float distance = exact ? 0.01f : Mathf.Clamp01((piece.colliderSize.x + piece.colliderSize.y) / 10f + 0.1f);
        
        bool connected = false;

        // Walks every piece of the held group, from the last to the first, testing each against
        // its own neighbours.
        for(int i = piece.connectedPieces.Count - 1; i >= 0; i--)
        {
            Piece piece1 = piece.connectedPieces[i];
            foreach(Piece piece2 in piece1.neighbors)
            {
                // Skips neighbours already joined to this group, those still on the panel, and
                // those that are inactive.
                if(piece1.connectedPiecesField[piece2.index] || piece2.onPanel || !piece2.gameObject.activeSelf)
                {
                    continue;
                }
                // A cheap Manhattan-distance reject before computing the exact connect position.
                if(Mathf.Abs(piece1.position.x - piece2.position.x) + Mathf.Abs(piece1.position.y - piece2.position.y) > Mathf.Max(piece2.colliderSize.x, piece2.colliderSize.y) + Mathf.Max(piece1.colliderSize.x, piece1.colliderSize.y))
                {
                    continue;
                }
                
                Vector3 connectPos = piece2.GetPieceConnectPosition(piece1, -Jigsaw.PIECES_SORT_STEP * Jigsaw.instance.pieces.Length);
                
                // A rotate drop ignores the angle test, so a double-tap release can snap a
                // misaligned piece. Its angle is then tweened to the neighbour's.
                if(rotate || GetAnglesDifference(piece1.angle, piece2.angle) <= angle)
                {
                    if(Vector2.SqrMagnitude((Vector2)connectPos - (Vector2)piece1.position) <= distance)
                    {
                        callback(piece1, piece2, connectPos, piece2.angle);
                        if(!exact)
                        {
                            return true;
                        }
                        connected = true;
                    }
                }
            }
        }

        // The magnet target is (cx, cy) / 100 at angle 0, the piece's solved spot.
        if(GamePrefs.magnetHelper)
        {
            Vector2 s = new Vector2(piece.cx, piece.cy) / 100f;
            if(rotate || GetAnglesDifference(0f, piece.angle) <= angle)
            {
                if(Vector2.SqrMagnitude(s - (Vector2)piece.position) <= distance)
                {
                    callback(piece, null, s, 0f);
                    if(!exact)
                    {
                        return true;
                    }
                    connected = true;
                }
            }
        }

        return connected;
    }

    /// <summary>
    /// Runs after the snap animation. It re-tests with exact tolerances and only then joins groups,
    /// counts placed pieces and records helpers.
    /// </summary>
    void Dropped(Piece piece)
    {
        bool placed = false;
        if(TryConnections(piece, false, true, (ps, p, pos, angle) =>
        {
            if(p != null)
            {
                // The group is copied before ConnectTo, so only the pieces that moved shine and
                // only its prior size is counted.
                Piece[] pcs = piece.connectedPieces.ToArray();
                
                bool wasPlaced = piece.placed;
                int groupSize = piece.connectedPieces.Count;
                
                piece.ConnectTo(p);
                
                // Joining a placed group makes the moved group placed too, so its pre-join size is
                // added to the daily and total counts.
                if(!wasPlaced && piece.placed)
                {
                    GamePrefs.todayPieces += groupSize;
                    GamePrefs.totalPieces += groupSize;
                }
                
                foreach(Piece p2 in pcs)
                {
                    p2.Shine();
                }
            }
            else
            {
                // A null neighbour means a magnet snap to the home spot. Every not-yet-placed
                // piece in the group is counted once.
                placed = true;
                piece.connectedPieces.ForEach((pc) => 
                {
                    if(!pc.placed)
                    {
                        GamePrefs.todayPieces++;
                        GamePrefs.totalPieces++;
                    }
                    pc.placed = true;
                    pc.Shine();
                });
            }

            // usedHelpers is a bit set: each helper that is on during a successful snap sets its
            // own bit.
            if(GamePrefs.autorotateHelper)
            {
                Jigsaw.instance.usedHelpers |= (int)GamePrefs.Helpers.AutoRotate;
            }
            if(GamePrefs.edgesHelper)
            {
                Jigsaw.instance.usedHelpers |= (int)GamePrefs.Helpers.Edges;
            }
            if(GamePrefs.magnetHelper)
            {
                Jigsaw.instance.usedHelpers |= (int)GamePrefs.Helpers.Magnet;
            }
            if(GamePrefs.maskHelper)
            {
                Jigsaw.instance.usedHelpers |= (int)GamePrefs.Helpers.Mask;
            }
            if(GamePrefs.previewHelper)
            {
                Jigsaw.instance.usedHelpers |= (int)GamePrefs.Helpers.Preview;
            }
        }))
        {
            // Placed groups are sent back and loose groups brought forward.
            if (placed || piece.placed)
            {
                piece.Send2Back();
            }
            else
            {
                piece.Bring2Front();
            }

            // The edges check is skipped once the puzzle is complete.
            if (!CheckWin(piece))
            {
                CheckEdgesHelper();
            }

            GKSounds.PlayClip(Jigsaw.instance.fallSounds, 0f, 1f);
            GKSounds.PlayClip(Jigsaw.instance.matchSounds, 0.5f, 1f);

            Jigsaw.instance.UpdatePiecesLeft();
            
            Jigsaw.instance.timer.isVisible = true;
            
            GameWindow.instance.gameUI.HideHelpers(3f, true);
        }
        else
        {
            GKSounds.PlayClip(Jigsaw.instance.fallSounds, 0f, 1f);
            CheckEdgesHelper();
        }
    }

    /// <summary>
    /// Starts the edges-only phase once every edge piece is placed and off the panel. With no edge
    /// pieces the test passes at once.
    /// </summary>
    void CheckEdgesHelper()
    {
        if(edgesDisabled || !GamePrefs.edgesHelper) return;

        bool allEdgesPlaced = true;
        foreach(Piece p in Jigsaw.instance.pieces)
        {
            if(p.isEdge)
            {
                if(p.onPanel || !p.placed)
                {
                    allEdgesPlaced = false;
                    break;
                }
            }
        }
        if(allEdgesPlaced)
        {
            // Input stays off while the panel switches and non-edge board pieces show one by one.
            DisableAllTouches();
            if(Jigsaw.instance.panel != null && Jigsaw.instance.panel.isActive)
            {
                Jigsaw.instance.panel.ToggleEdges(true);
            }
            // Each show is delayed by one more 1/N step, so with N pieces the whole sequence takes
            // at most about one second. Touches come back after the last step.
            float delay = 0f;
            foreach(Piece p in Jigsaw.instance.pieces)
            {
                if(!p.isEdge && !p.onPanel)
                {
                    GameWindow.instance.gameUI.HidePiece(delay += 1f / Jigsaw.instance.pieces.Length, p, 0);
                }
            }
            GKTweenExtension.Delay(this, delay, EnableAllTouches).Start();
            edgesDisabled = true;
        }
    }

    /// <summary>
    /// Completion is reached when every piece shares the dropped piece's group or every piece is
    /// placed. An empty piece list also counts as complete.
    /// </summary>
    bool CheckWin(Piece piece)
    {
        bool connected = true;
        bool placed = true;
        foreach(Piece p in Jigsaw.instance.pieces)
        {
            connected &= p.connectedPieces.Contains(piece);
            placed &= p.placed;
        }
        if(connected || placed)
        {
            Jigsaw.instance.Completed();
        }
        return connected || placed;
    }

    /// <summary>
    /// Alternates between a far and a near preset zoom, scaled down for larger masks, and tweens
    /// the zoom target rather than the scale.
    /// </summary>
    void TrippleTapOnBoard()
    {
        if(!zoomPanEnabled || zoomPanLocked) return;

        GKTween.Stop("board-dbl-tap-zoom");
        // For example, a mask wider than 2000 gives 0.8 × 0.5 = 0.4 and 0.4 × 0.5 = 0.2, which
        // becomes 0.22. A width of 1600 gives 0.6 and 0.3, which also becomes 0.22.
        float a = doubleTapZoomState == 0 ? 0.8f : 0.4f;

        if(Jigsaw.instance.mask.width > 2000)
        {
            a *= 0.5f;
        }
        else if(Jigsaw.instance.mask.width > 1500)
        {
            a *= 0.75f;
        }

        if (a <= 0.3f)
        {
            a = 0.22f;
        }

        doubleTapZoomState = (doubleTapZoomState + 1) % 2;
        GKTween.Value(0.4f, 0f).From(zoom.current.x).To(a).Tags("jigsaw-game", "board-dbl-tap-zoom").OnUpdate((f) =>
            {
                zoom.SetTarget(new Vector2(f, f));
                GameWindow.instance.gameUI.UpdateZoomControl();
            }).Start();
    }

    /// <summary>
    /// Shortest distance in degrees between two angles: 350 and 10 give 340, folded to 20.
    /// </summary>
    float GetAnglesDifference(float a1, float a2)
    {
        float ret = Mathf.Abs(a1 - a2);
        if(ret > 180f)
        {
            ret = 360f - ret;
        }
        return ret;
    }

    /// <summary>
    /// Returns radians in (0, 2π]. Adding π makes it the direction from v1 toward v2, as Drag uses
    /// it from the grab point to the piece.
    /// </summary>
    float GetAngle(Vector2 v1, Vector2 v2)
    {
        return Mathf.Atan2(v1.y - v2.y, v1.x - v2.x) + Mathf.PI;
    }
}
