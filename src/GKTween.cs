/*
 * Tweens: timed changes of a value, a position, rotation, scale or opacity, set up by chained calls
 * that return the tween. A started tween waits its delay, then runs for its time; all running
 * tweens advance once per engine frame by Time.deltaTime, driven by the Update of a hidden object
 * made on first use. A tween whose target was destroyed stops. Tags name groups that Stop ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GKTween {
  // easeOutQuad is the default.
  public enum Ease { easeOutQuad, linear, easeOutElastic }

  static List<Base> tweens = new List<Base>(), handed = new List<Base>();
  static Runner runner;
  static System.Threading.Thread main;

  class Runner : MonoBehaviour {
    void Update() {
      // Tweens started on another thread (a socket or worker callback) join here.
      main = System.Threading.Thread.CurrentThread;
      lock (handed) { tweens.AddRange(handed); handed.Clear(); }
      // Tweens started during this pass wait for the next frame; stopped ones leave the list after it.
      for (int i = 0, n = tweens.Count; i < n; i++) {
        var t = tweens[i];
        if (!t.running) continue;
        if ((object)t.target != null && t.target == null) t.Stop();
        else t.Update();
      }
      tweens.RemoveAll(t => !(t.listed = t.running));
    }
  }

  public static TweenValue Value(float time, float delay) {
    return new TweenValue() { time = time, delay = delay };
  }

  public static Base Delay(float time, Action callback) {
    return new Base() { time = time }.OnComplete(callback);
  }

  public static void Stop(params string[] tags) {
    StopAll(t => t.tags != null && Array.Exists(t.tags, s => Array.IndexOf(tags, s) >= 0));
  }

  /// <summary>
  /// Stops the tweens of this very target, only those with the tag when one is given.
  /// </summary>
  public static void Stop(UnityEngine.Object target, string tag = null) {
    StopAll(t => (object)target != null && ReferenceEquals(t.target, target) && (tag == null || t.tags != null && Array.IndexOf(t.tags, tag) >= 0));
  }

  static void StopAll(Predicate<Base> match) {
    for (int i = 0, n = tweens.Count; i < n; i++) {
      if (tweens[i].running && match(tweens[i])) tweens[i].Stop();
    }
  }

  /// <summary>
  /// A plain tween waits delay plus time and then completes; subclasses change something on the way.
  /// </summary>
  public class Base {
    public UnityEngine.Object target;
    public float time, delay;
    protected float runningTime;
    protected Action onComplete;
    protected Base[] onCompleteTweens;
    protected int onCompleteTweensCount;
    internal string[] tags;
    internal bool running, listed;
    Action onStart, onFinal;
    Action<float> onUpdate;
    GKTween.Ease ease;
    AnimationCurve curve;
    bool loop;

    public Base Tags(params string[] tags) { this.tags = tags; return this; }
    public Base Target(UnityEngine.Object target) { this.target = target; return this; }
    public Base Ease(GKTween.Ease ease) { this.ease = ease; return this; }
    public Base Ease(AnimationCurve curve) { this.curve = curve; return this; }
    public Base OnStart(Action action) { onStart += action; return this; }
    // The value given is the tweened value of a value or opacity tween, else the eased progress.
    public Base OnUpdate(Action<float> action) { onUpdate += action; return this; }
    public Base OnUpdate(Action action) { onUpdate += f => action(); return this; }
    public Base OnComplete(Action action) { onComplete += action; return this; }

    /// <summary>
    /// The tween is started when this one completes.
    /// </summary>
    public Base OnComplete(Base tween) {
      if (onCompleteTweens == null || onCompleteTweensCount == onCompleteTweens.Length) Array.Resize(ref onCompleteTweens, onCompleteTweensCount + 4);
      onCompleteTweens[onCompleteTweensCount++] = tween;
      return this;
    }

    /// <summary>
    /// Runs when the tween ends, completed or stopped.
    /// </summary>
    public Base OnFinal(Action action) { onFinal += action; return this; }

    /// <summary>
    /// Starts again each time it completes.
    /// </summary>
    public Base Loop { get { loop = true; return this; } }

    public void Start() {
      runningTime = -delay;
      Updateable();
      if (runningTime >= 0) Started();
    }

    public void Stop() {
      if (!running) return;
      running = false;
      if (onFinal != null) onFinal();
    }

    public virtual void Update() {
      // A negative runningTime is the delay still to wait.
      if (runningTime < 0) {
        if ((runningTime += Time.deltaTime) >= 0) {
          runningTime = 0;
          Started();
        }
        return;
      }
      runningTime = Mathf.Min(runningTime + Time.deltaTime, time);
      float k = runningTime >= time ? 1 : runningTime / time;
      float v = Step(curve != null ? curve.Evaluate(k) : ease == GKTween.Ease.linear ? k : ease == GKTween.Ease.easeOutElastic ? (k >= 1 ? 1 : Mathf.Pow(2, -10 * k) * Mathf.Sin((k - 0.075f) * 2 * Mathf.PI / 0.3f) + 1) : k * (2 - k));
      if (onUpdate != null) onUpdate(v);
      if (k < 1) return;
      if (onComplete != null) onComplete();
      if (onCompleteTweens != null) Callback(onCompleteTweens, onCompleteTweensCount);
      if (loop && running) Start();
      else Stop();
    }

    protected virtual void Updateable() {
      running = true;
      if (listed) return;
      listed = true;
      if (main != null && System.Threading.Thread.CurrentThread != main) { lock (handed) handed.Add(this); return; }
      tweens.Add(this);
      if (!runner) {
        var go = new GameObject("GKTween");
        UnityEngine.Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<Runner>();
      }
    }

    protected void Started() {
      Init();
      if (onStart != null) onStart();
    }

    protected virtual void Init() {}

    /// <summary>
    /// Applies the eased progress e (0 to 1) and returns the value that OnUpdate gets.
    /// </summary>
    protected virtual float Step(float e) { return e; }

    protected static void Callback(Base[] list, int count) {
      for (int i = 0; i < count; i++) list[i].Start();
    }
  }

  public class TweenValue : Base {
    float from, to;
    public TweenValue From(float value) { from = value; return this; }
    public TweenValue To(float value) { to = value; return this; }
    protected override float Step(float e) { return from + (to - from) * e; }
  }

  /// <summary>
  /// Tweens a vector of the target's transform; an axis with no From or To keeps its value at start.
  /// </summary>
  public abstract class TweenVector : Base {
    float?[] from = new float?[3], to = new float?[3];
    Vector3 a, b;
    public TweenVector From(float x, float y) { from[0] = x; from[1] = y; return this; }
    public TweenVector FromY(float y) { from[1] = y; return this; }
    public TweenVector To(float x, float y) { to[0] = x; to[1] = y; return this; }
    public TweenVector To(Vector3 v) { to[0] = v.x; to[1] = v.y; to[2] = v.z; return this; }
    public TweenVector ToX(float x) { to[0] = x; return this; }
    public TweenVector ToY(float y) { to[1] = y; return this; }
    public TweenVector ToZ(float z) { to[2] = z; return this; }
    protected Transform transform { get { return target is GameObject ? ((GameObject)target).transform : ((Component)target).transform; } }
    protected abstract Vector3 value { get; set; }

    protected override void Init() {
      var v = value;
      a = new Vector3(from[0] ?? v.x, from[1] ?? v.y, from[2] ?? v.z);
      b = new Vector3(to[0] ?? v.x, to[1] ?? v.y, to[2] ?? v.z);
    }

    protected override float Step(float e) {
      value = a + (b - a) * e;
      return e;
    }
  }

  public class TweenMove : TweenVector {
    protected override Vector3 value { get { return transform.localPosition; } set { transform.localPosition = value; } }
  }

  public class TweenRotate : TweenVector {
    protected override Vector3 value { get { return transform.localEulerAngles; } set { transform.localEulerAngles = value; } }
  }

  public class TweenScale : TweenVector {
    protected override Vector3 value { get { return transform.localScale; } set { transform.localScale = value; } }
  }

  /// <summary>
  /// Tweens a GKBase's opacity, or its alpha with UseAlpha, and with IncludeChildren that of the
  /// GKBase objects below it too. Activate shows the object when the tween starts and hides it at
  /// the end if it faded to 0.
  /// </summary>
  public class TweenOpacity : Base {
    float from, to;
    bool activate, children, alpha;
    GKBase[] list;
    public TweenOpacity From(float value) { from = value; return this; }
    public TweenOpacity To(float value) { to = value; return this; }
    public TweenOpacity Activate { get { activate = true; return this; } }
    public TweenOpacity IncludeChildren { get { children = true; return this; } }
    public TweenOpacity UseAlpha { get { alpha = true; return this; } }

    protected override void Init() {
      var gk = (GKBase)target;
      if (activate) gk.gameObject.SetActive(true);
      list = children ? gk.GetComponentsInChildren<GKBase>() : new GKBase[0];
    }

    protected override float Step(float e) {
      var gk = (GKBase)target;
      float v = from + (to - from) * e;
      if (alpha) gk.UpdateAlphaRecursively(v, list);
      else gk.UpdateOpacityRecursively(v, list);
      if (activate && runningTime >= time) gk.gameObject.SetActive(v > 0);
      return v;
    }
  }
}
