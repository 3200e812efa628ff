/*
 * Empty class with no members, state or behaviour of any kind.
 */
namespace elvezo.Models.Tools;

public class Tool6
{
}
