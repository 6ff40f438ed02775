/*
 * Keeps up to a fixed number of reusable items on a stack. pull returns the last pushed item, or a
 * new one from creationCallback when empty. push runs cleanup, then either stores the item or
 * passes it to destroyCallback when full.
 */
using System;

public class GKPool<T>
{
    private T[] array;
    private int count;
    private Func<T> creationCallback;
    private Action<T> destroyCallback;
    private Action<T> cleanup;

    /// <summary>
    /// count sets capacity only; the pool starts empty.
    /// </summary>
    public GKPool(int count, Func<T> creationCallback, Action<T> destroyCallback, Action<T> cleanup)
    {
        array = new T[count];
        this.creationCallback = creationCallback;
        this.destroyCallback = destroyCallback;
        this.cleanup = cleanup;
    }

    public T pull()
    {
        if (this.count > 0)
            return array[--this.count];
        else
            return this.creationCallback();
    }

    public void push(T t)
    {
        if (this.cleanup != null)
            this.cleanup(t);
        if (this.count >= array.Length)
            this.destroyCallback(t);
        else
            this.array[this.count++] = t;
    }
}
