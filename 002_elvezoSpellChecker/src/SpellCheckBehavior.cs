/*
 * Declares an empty public class with no members.
 */
namespace elvezo.SpellChecker;
public class SpellCheckBehavior{}
