/*
 * Scrolls a content box along one axis in response to touch drags, with coasting after release,
 * rubber-band overshoot past its bounds and optional snapping to a step grid. The finger callbacks
 * only set a target position and a velocity. Update eases the real position toward the target each
 * frame, and FixedUpdate decays the velocity at fixed steps. Each move counter-shifts the box
 * collider, so the touch area stays put while the content slides. A drag is refused while any
 * linked opposite box is dragging, and onSwipe listeners get the visibility flag and the position
 * after every move.
 */
using UnityEngine;
using System;

public class GKSwipeBox : GKBox 
{
    /// <summary>
    /// Chooses the axis for drags; Update moves position only along this axis, and bounds, snapping
    /// and easing apply to it alone.
    /// </summary>
    public enum SwipeSide
    {
        upDown,
        leftRight
    }

    public SwipeSide swipeSide = SwipeSide.leftRight;
    public bool stick = true;
    /// <summary>
    /// Multiplier applied to the coasting velocity at each fixed step after release; 0.7 turns 500
    /// into 350, then 245.
    /// </summary>
    public float inertion = 0.7f;
    /// <summary>
    /// Grid spacing for snapping; 0 or less turns snapping off even when stick is true.
    /// </summary>
    public float stickStep = 0;

    /// <summary>
    /// Boxes that must not drag at the same time as this one; they are checked both on finger down
    /// and when the drag threshold is crossed.
    /// </summary>
    public GKSwipeBox[] oppositeSwipeboxes;

    public event Action<bool, Vector3> onSwipe;

    private bool _visible = true;
    public bool visible
    {
        get { return _visible; }

        set
        {
            // onSwipe is raised only on a real change, so listeners can react to showing or hiding
            // without any move.
            if(_visible == value)
                return;
            
            _visible = value;

            if(onSwipe != null)
                onSwipe(_visible, position);
        }
    }

    /// <summary>
    /// Inclusive bounds for position on the active axis; Update pulls any target outside them back.
    /// </summary>
    public Vector3 minimumPosition;
    public Vector3 maximumPosition;
    
    /// <summary>
    /// Distance the finger must travel on the active axis before a drag begins. A negative value is
    /// replaced in Start by a quarter of GKResolutionManager.dpi, e.g. dpi 160 gives 40.
    /// </summary>
    public float startDraggingDelta = -1;

    private bool dragging = false;
    private bool ready4dragging = false;
    private int fingerId = 0;

    private BoxCollider boxCollider;
    private Vector3 dragStartPosition;
    /// <summary>
    /// Velocity in units per second from the last drag step; after release it is nudged nonzero on
    /// both axes so that FixedUpdate keeps decaying it.
    /// </summary>
    private Vector3 dragInertion;
    /// <summary>
    /// Unrounded current position; transform.localPosition only ever receives it rounded to 0.01.
    /// </summary>
    private Vector3 position;
    /// <summary>
    /// Where position is heading; drags, coasting, snapping and the bound pull-back all act on this
    /// value.
    /// </summary>
    private Vector3 targetPosition;
    /// <summary>
    /// Collider center plus starting position; subtracting the live position from it keeps the
    /// collider at the same spot under the parent while the content moves.
    /// </summary>
    private Vector3 boxColliderCenter;
    
    public void ClearEvents()
    {
        onSwipe = null;
    }

    /// <summary>
    /// Sizes the trigger collider to the current resolution's size times its scale, centered on the
    /// object and nearly flat in depth.
    /// </summary>
    public override void UpdateMesh()
    {
        if(boxCollider == null)
            boxCollider = GetComponent<BoxCollider>() ?? gameObject.AddComponent<BoxCollider>();
        boxCollider.isTrigger = true;
        boxCollider.center = Vector3.zero;
        boxCollider.size = new Vector3(info.currentResolution.size.x*info.currentResolution.scale, info.currentResolution.size.y*info.currentResolution.scale, 0.0001f);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Re-running Start re-reads position and target from the transform and recomputes the
        // collider anchor, so a box moved while disabled resumes from where it now is.
        Start();
    }
    
    private void Start()
    {
        ghost = true;

        position = transform.localPosition;
        targetPosition = position;
        // The cast throws if the object's collider is some other collider type.
        boxCollider = (BoxCollider)collider;
        boxColliderCenter = boxCollider.center+position;

        if(startDraggingDelta < 0)
            startDraggingDelta = GKResolutionManager.dpi/4f;
    }
    
    /// <summary>
    /// Jumps straight to (x, y) without easing. The target is set equal as well, so Update has
    /// nothing left to animate unless there is velocity or an out-of-bounds target.
    /// </summary>
    public void SetPosition(float x, float y)
    {
        position.x = x;
        position.y = y;

        if(boxCollider != null)
            boxCollider.center = boxColliderCenter-position;
        
        if(onSwipe != null)
            onSwipe(_visible, position);

        targetPosition = position;

        transform.localPosition = new Vector3(Mathf.Round(position.x*100)/100, Mathf.Round(position.y*100)/100, position.z);
    }

    /// <summary>
    /// Only the target moves; Update eases position toward it over the following frames.
    /// </summary>
    public void SetTargetPosition(float x, float y)
    {
        targetPosition.x = x;
        targetPosition.y = y;
    }

    public Vector3 GetPosition()
    {
        return position;
    }

    /// <summary>
    /// Re-reads the transform and jumps there clamped into bounds, e.g. x 130 with a maximum of 100
    /// lands at 100.
    /// </summary>
    public void AdjustPosition()
    {
        position = transform.localPosition;
        
        SetPosition(
            Mathf.Clamp(position.x, minimumPosition.x, maximumPosition.x),
            Mathf.Clamp(position.y, minimumPosition.y, maximumPosition.y));
    }

    public void StopDragging()
    {
        dragging = false;
        ready4dragging = false;
        
        // Zero components become 0.0001 because FixedUpdate decays only when both are nonzero, and
        // a drag only ever fills one axis.
        if(dragInertion.x == 0)
            dragInertion.x = 0.0001f;

        if(dragInertion.y == 0)
            dragInertion.y = 0.0001f;
    }

    /// <summary>
    /// Records the finger and the current target as the drag origin; the drag itself waits until
    /// OnDrag passes the threshold. The touch is ignored if an opposite box is already dragging.
    /// </summary>
    public override void OnFingerDown(int fingerId, Vector3 position)
    {
        base.OnFingerDown(fingerId, position);

        if(oppositeSwipeboxes != null)
        {
            foreach(GKSwipeBox sb in oppositeSwipeboxes)
                if(sb != null && sb.dragging)
                    return;
        }

        this.fingerId = fingerId;
        
        dragStartPosition = targetPosition;
        ready4dragging = true;
    }

    public override void OnFingerOut(int fingerId)
    {        
        base.OnFingerOut(fingerId);
        // Leaving the box counts as a release.
        OnFingerUp(fingerId);
    }

    public override void OnFingerUp(int fingerId)
    {
        base.OnFingerUp(fingerId);
        
        // Only the finger that armed this box can end its drag.
        if(fingerId != this.fingerId)
            return;

        dragging = false;
        ready4dragging = false;

        // Same nudge as in StopDragging, so the release velocity starts decaying.
        if(dragInertion.x == 0)
            dragInertion.x = 0.0001f;
        
        if(dragInertion.y == 0)
            dragInertion.y = 0.0001f;
    }

    public override void OnFingerStationary(int fingerId)
    {
        base.OnFingerStationary(fingerId);
        
        if(fingerId != this.fingerId)
            return;
    }

    /// <summary>
    /// deltaPosition is taken as the total offset since finger down: the new target is the drag
    /// origin plus that offset's component on the active axis.
    /// </summary>
    public override void OnDrag(int fingerId, Vector3 deltaPosition)
    {
        base.OnDrag(fingerId, deltaPosition);

        if(fingerId != this.fingerId || (!dragging && !ready4dragging))
            return;

        // On the first move the finger must have travelled startDraggingDelta on the active axis,
        // e.g. 40. If an opposite box started dragging in the meantime, arming is dropped.
        if(!dragging && ready4dragging)
        {
            if(swipeSide == SwipeSide.leftRight && Mathf.Abs(deltaPosition.x) < startDraggingDelta)
                return;
            
            if(swipeSide == SwipeSide.upDown && Mathf.Abs(deltaPosition.y) < startDraggingDelta)
                return;

            if(oppositeSwipeboxes != null)
                foreach(GKSwipeBox sb in oppositeSwipeboxes)
                {
                    if(sb != null && sb.dragging)
                    {
                        ready4dragging = false;
                        return;
                    }
                }
            
            dragging = true;
            ready4dragging = false;
        }

        Vector3 result = dragStartPosition;
        
        if(swipeSide == SwipeSide.leftRight)
            result.x += deltaPosition.x;
        else if(swipeSide == SwipeSide.upDown)
            result.y += deltaPosition.y;
       
        // Velocity is the target change over the frame time, e.g. 90 to 100 in 0.02 s gives 500
        // per second; it becomes the launch speed for coasting after release.
        dragInertion = (result-targetPosition)/Time.deltaTime;
        targetPosition = result;
    }
    
    private void FixedUpdate()
    {
        // Decay runs per fixed step rather than per frame.
        if(!dragging)
        {
            if(dragInertion.x != 0 && dragInertion.y != 0)
                dragInertion *= inertion;
        }
    }

    private void Update()
    {
        // Skips frames in edit mode and frames without a collider. It also skips boxes at rest: no
        // velocity on the active axis, position equal to target, and inside bounds.
        if(Application.isEditor && !Application.isPlaying || (swipeSide == SwipeSide.leftRight && dragInertion.x == 0 && position.x == targetPosition.x && position.x >= minimumPosition.x && position.x <= maximumPosition.x) || 
            (swipeSide == SwipeSide.upDown && dragInertion.y == 0 && position.y == targetPosition.y && position.y >= minimumPosition.y && position.y <= maximumPosition.y) || boxCollider == null)
            return;
        
        if(!dragging)
        {
            // Coasting moves the target by the velocity while its total magnitude is over 1; below
            // that the velocity is zeroed, which lets snapping begin.
            if(Mathf.Abs(dragInertion.x) + Mathf.Abs(dragInertion.y) > 1)
                targetPosition += dragInertion*Time.deltaTime;
            else dragInertion = Vector3.zero;
            
            // Snapping starts only after coasting has nearly stopped, and snaps from the target, so
            // a target set one step away stays. With stickStep 100 and target 149 the target
            // becomes 100; at 151 it becomes 200, then clamped to bounds.
            if(stick && stickStep > 0 && Mathf.Abs(dragInertion.x) + Mathf.Abs(dragInertion.y) <= 0.5f)
            {
                if(swipeSide == SwipeSide.leftRight)
                {
                    if(targetPosition.x <= minimumPosition.x)
                        targetPosition.x = minimumPosition.x;
                    else if(targetPosition.x >= maximumPosition.x)
                        targetPosition.x = maximumPosition.x;
                    else
                        targetPosition.x = Mathf.Clamp(Mathf.Round(targetPosition.x/stickStep)*stickStep, minimumPosition.x, maximumPosition.x);
                }
                else if(swipeSide == SwipeSide.upDown)
                {
                    if(targetPosition.y <= minimumPosition.y)
                        targetPosition.y = minimumPosition.y;
                    else if(targetPosition.y >= maximumPosition.y)
                        targetPosition.y = maximumPosition.y;
                    else 
                        targetPosition.y = Mathf.Clamp(Mathf.Round(targetPosition.y/stickStep)*stickStep, minimumPosition.y, maximumPosition.y);
                }
            }
        }
        
        // checkPosition is where position eases to. Past a bound only half the overshoot shows,
        // e.g. minimum 0 and target -40 give -20, and the velocity there loses 10% per frame.
        Vector3 checkPosition = targetPosition;
        
        if(swipeSide == SwipeSide.leftRight)
        {
            if(checkPosition.x < minimumPosition.x)
            {
                checkPosition.x = minimumPosition.x+(checkPosition.x-minimumPosition.x)/2;
                dragInertion.x *= 0.9f;
            }

            if(checkPosition.x > maximumPosition.x)
            {
                checkPosition.x = maximumPosition.x+(checkPosition.x-maximumPosition.x)/2;
                dragInertion.x *= 0.9f;
            }
            
            // Tiny leftovers are dropped so the rest test in the early return can pass.
            if(Mathf.Abs(dragInertion.x) < 0.02f)
                dragInertion.x = 0;

            // After release, a target beyond a bound is pulled back by 4×deltaTime of the gap per
            // frame, e.g. 8% at 0.02 s.
            if(!dragging && targetPosition.x > maximumPosition.x)
                targetPosition.x += (maximumPosition.x - targetPosition.x)*Time.deltaTime*4;
            
            if(!dragging && targetPosition.x < minimumPosition.x)
                targetPosition.x += (minimumPosition.x - targetPosition.x)*Time.deltaTime*4;
            
            // Position closes 10×deltaTime of the gap per frame, e.g. 20% at 0.02 s, and snaps
            // once within 0.02 so it can reach exact rest.
            position.x += (checkPosition.x-position.x)*Time.deltaTime*10;

            if(Mathf.Abs(position.x - checkPosition.x) < 0.02f)
                position.x = checkPosition.x;
        }

        if(swipeSide == SwipeSide.upDown)
        {
            if(checkPosition.y < minimumPosition.y)
            {
                checkPosition.y = minimumPosition.y+(checkPosition.y-minimumPosition.y)/2;
                dragInertion.y *= 0.9f;
            }
            
            if(checkPosition.y > maximumPosition.y)
            {
                checkPosition.y = maximumPosition.y+(checkPosition.y-maximumPosition.y)/2;
                dragInertion.y *= 0.9f;
            }
            
            if(Mathf.Abs(dragInertion.y) < 0.02f)
                dragInertion.y = 0;

            if(!dragging && targetPosition.y > maximumPosition.y)
                targetPosition.y += (maximumPosition.y - targetPosition.y)*Time.deltaTime*4;
            
            if(!dragging && targetPosition.y < minimumPosition.y)
                targetPosition.y += (minimumPosition.y - targetPosition.y)*Time.deltaTime*4;

            position.y += (checkPosition.y-position.y)*Time.deltaTime*10;

            if(Mathf.Abs(position.y - checkPosition.y) < 0.02f)
                position.y = checkPosition.y;
        }

        // Counter-shifts the collider by the movement so the touch area stays where it started.
        boxCollider.center = boxColliderCenter-position;
        
        if(onSwipe != null)
            onSwipe(_visible, position);
        
        transform.localPosition = new Vector3(Mathf.Round(position.x*100)/100, Mathf.Round(position.y*100)/100, position.z);
    }
}
