/*
 * Adds nothing to License, since its constructor body is empty.
 */
using elvezo.Helper;

namespace elvezo.License;
public class EmptyContainer : License
{
    public EmptyContainer() { }
}
