/*
 * Stores visited destinations in order with a cursor index, where -1 means nothing is current.
 * Visit drops any forward entries before appending, Move and CanMove scan outward from the cursor
 * through Find, and Forget deletes matching entries while keeping the cursor on a surviving one.
 */
namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Keeps bounded browser-style navigation history.
/// </summary>
internal sealed class NavigationHistory<T> where T : class
{
    const int Capacity = 20;
    readonly List<T> _visits = [];
    int _currentIndex = -1;

    internal T? Current => _currentIndex < 0 ? null : _visits[_currentIndex];

    internal void Visit(T destination)
    {
        // Equals is object.Equals, so visiting the current destination again adds nothing.
        if (destination == null || Equals(Current, destination)) return;

        // Drops the entries after the cursor: with 5 entries and the cursor at 2, entries 3 and 4
        // go; with the cursor at -1, everything goes.
        _visits.RemoveRange(_currentIndex + 1, _visits.Count - _currentIndex - 1);
        _visits.Add(destination);
        if (_visits.Count > Capacity) _visits.RemoveAt(0);
        _currentIndex = _visits.Count - 1;
    }

    internal bool CanMove(int direction, Predicate<T> isAvailable) => Find(direction, isAvailable) >= 0;

    internal T? Move(int direction, Predicate<T> isAvailable)
    {
        var index = Find(direction, isAvailable);
        if (index < 0) return null;
        _currentIndex = index;
        return Current;
    }

    int Find(int direction, Predicate<T> isAvailable)
    {
        // Entries equal to the current one are skipped, so repeated visits of the same destination
        // cost only one step.
        for (var i = _currentIndex + direction; i >= 0 && i < _visits.Count; i += direction)
            if (!Equals(_visits[i], Current) && isAvailable(_visits[i])) return i;
        return -1;
    }

    /// <summary>
    /// Removes deleted history entries and the current destination only when it is the deleted entry.
    /// </summary>
    internal T? Forget(Predicate<T> matches, Predicate<T> isAvailable)
    {
        bool currentMatches = Current != null && matches(Current);
        for (var i = _visits.Count - 1; i >= 0; i--)
        {
            if (!matches(_visits[i])) continue;
            _visits.RemoveAt(i);
            // Scanning from the end keeps the remaining indices valid, and each removal at or
            // before the cursor shifts it back by one, so removing the current entry leaves the
            // cursor on the entry before it.
            if (i <= _currentIndex) _currentIndex--;
        }
        if (!currentMatches) return null;

        while (Current != null && !isAvailable(Current)) _currentIndex--;
        return Current;
    }

    internal void Clear()
    {
        _visits.Clear();
        _currentIndex = -1;
    }
}
