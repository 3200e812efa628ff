/*
 * A list of menu labels naming a position in a menu tree, compared label by label with ordinal
 * case-insensitive rules. Parent drops the last label and caches the result; an empty path is its
 * own parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.Model.Menu;

public class MenuPath
    : IEquatable<MenuPath>, IReadOnlyList<string>
{
    private IReadOnlyList<string> _path;

    public int Count => _path.Count;

    private MenuPath? _parent;

    public MenuPath Parent
    {
        get
        {
            if (_parent != null)
                return _parent;

            if (_path.Count == 0)
                return this;

            // Example: [File, Open] yields [File], whose parent is [], whose parent is itself.
            return _parent = new MenuPath(_path.Take(_path.Count - 1).ToList());
        }
    }
    
    public MenuPath(IReadOnlyList<string> path)
    {
        _path = path;
    }

    public string this[int index] => _path[index];

    public bool Equals(MenuPath other)
    {
        return ReferenceEquals(this, other) ||
               _path.SequenceEqual(other._path, StringComparer.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj)
    {
        return obj is MenuPath other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Only the last label is hashed, ignoring case, so paths that Equals treats as equal
        // always hash alike; [A, X] and [B, x] share a hash.
        return _path.Count > 0 ? StringComparer.OrdinalIgnoreCase.GetHashCode(_path[^1]) : 0;
    }

    public IEnumerator<string> GetEnumerator()
    {
        return _path.GetEnumerator();
    }
    
    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public static bool operator ==(MenuPath a, MenuPath b)
    {
        return Equals(a, b);
    }

    public static bool operator !=(MenuPath a, MenuPath b)
    {
        return !(a == b);
    }
}
