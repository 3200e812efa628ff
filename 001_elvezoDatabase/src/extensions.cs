/*
 * Copies a list element by element, in order, into a new list that callers can reorder without
 * changing the source.
 */
namespace elvezo.Database;

public static class Extensions
{
    public static List<T> Clone<T>(this List<T> list)
    {
        var clone = new List<T>();

        for (int i = 0; i < list.Count; i++)
            clone.Add(list[i]);
        return clone;
    }
}
