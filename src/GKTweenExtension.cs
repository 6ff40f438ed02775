/*
 * Extension methods that build preset GKTween objects for a target, defaulting to one second with
 * no delay, and return them so further settings can be chained.
 */
using UnityEngine;
using System;


public static class GKTweenExtension {
  public static GKTween.TweenMove Move(this UnityEngine.Object target, float time = 1, float delay = 0) {
    return new GKTween.TweenMove() { target = target, time = time, delay = delay };
  }

  public static GKTween.TweenRotate Rotate(this UnityEngine.Object target, float time = 1, float delay = 0) {
    return new GKTween.TweenRotate() { target = target, time = time, delay = delay };
  }

  public static GKTween.TweenScale Scale(this UnityEngine.Object target, float time = 1, float delay = 0) {
    return new GKTween.TweenScale() { target = target, time = time, delay = delay };
  }

  public static GKTween.TweenOpacity AlphaTo(this GKBase gk, float opacity, float time = 1, float delay = 0) {
    return new GKTween.TweenOpacity() { target = gk, time = time, delay = delay }.From(gk.alpha).To(opacity).UseAlpha;
  }

  public static GKTween.TweenOpacity OpacityTo(this GKBase gk, float opacity, float time = 1, float delay = 0) {
    // An inactive object fades from 0 instead of its stored opacity.
    return new GKTween.TweenOpacity() { target = gk, time = time, delay = delay }.From(gk.gameObject.activeSelf ? gk.opacity : 0).To(opacity);
  }

  public static void StopTween(this UnityEngine.Object target, string tag = null) {
    GKTween.Stop(target, tag);
  }

  public static GKTween.Base Delay(this MonoBehaviour target, float time, Action callback) {
    return new GKTween.Base() { time = time }.OnComplete(callback);
  }

  public static GKTween.Base VolumeTo(this AudioSource target, float volume, float time = 0.5f) {
    // Tweens from the current volume and writes each step's value back into the source's volume.
    return GKTween.Value(time, 0).From(target.volume).To(volume).Target(target).OnUpdate(f => target.volume = f);
  }
}
