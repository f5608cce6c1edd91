/*
 * Items are kept in push order, and the oldest are trimmed from the front.
 */
using System.Collections.Generic;

// A stack keeping only the newest Capacity items; Get(Count - 1) is the newest.
public class LimitedStack<T>
{
    public int Capacity;
    private readonly List<T> _items = new List<T>();

    public LimitedStack(int capacity)
    {
        Capacity = capacity;
    }

    public int Count
    {
        get { return _items.Count; }
    }

    public T Get(int index)
    {
        return _items[index];
    }

    public void Push(T item, bool removeDuplicates = false)
    {
        if (removeDuplicates)
        {
            // Earlier equal items are removed, so the pushed item moves to the newest place
            // instead of appearing twice.
            _items.RemoveAll(existing => EqualityComparer<T>.Default.Equals(existing, item));
        }
        _items.Add(item);
        if (_items.Count > Capacity)
        {
            // With a Capacity of 3 holding a, b and c, pushing d removes index 0, which leaves b,
            // c and d.
            _items.RemoveRange(0, _items.Count - Capacity);
        }
    }
}
