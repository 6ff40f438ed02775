/*
 * Runs a delegate on a thread-pool worker, and once the worker sets a flag, Update fires the
 * completion callbacks on the game loop instead of on the worker.
 */
using System;
using System.Threading;
using UnityEngine;

public class GKThread : GKTween.Base {
  private volatile bool done;
  private Action<object> action;
  private object state;

  public GKThread(Action<object> action, object state) {
    this.action = action;
    this.state = state;
  }

  /// <summary>
  /// Wraps the typed action in an object-taking lambda that casts the boxed state back to T.
  /// </summary>
  public static GKThread Run<T>(Action<T> action, T state) {
    return new GKThread(s => action((T)s), state);
  }

  public static GKThread Run(Action action) {
    return new GKThread(s => action(), null);
  }

  public override void Update() {
    // A negative runningTime is a start delay that counts up by frame time, and Started is called
    // when it reaches zero.
    if (runningTime < 0) {
      if ((runningTime += Time.deltaTime) >= 0) {
        runningTime = 0;
        Started();
      }
      return;
    }
    if (done) {
      if (onComplete != null) onComplete();
      if (onCompleteTweens != null) Callback(onCompleteTweens, onCompleteTweensCount);
      Stop();
    }
  }

  protected override void Updateable() {
    if (onComplete != null) base.Updateable();
  }
  
  protected override void Init() {
    done = false;
    ThreadPool.QueueUserWorkItem(state => {
      action(state);
      done = true;
    }, this.state);
  }
}
