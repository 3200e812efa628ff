/*
 * Enumerations for a three-valued logic state stored in a byte, and for the node and token kinds
 * of expressions built from literals, inputs, and, or, not, xor and brackets.
 */
namespace elvezo.Database
{
    public enum LogicState : byte
    {
        False = 0,
        True = 1,
        DontCare = 2
    }

    public enum node_type
    {
        kLiteral = 0,
        kInput = 1,
        kOperation = 2,
        kNotOperation = 3
    }

    public enum token_type
    {
        kAnd = 0,
        kOr = 1,
        kNot = 2,
        kLiteral = 3,
        kInput = 4,
        kTerminate = 5,
        kOpenBracket = 6,
        kCloseBracket = 7,
        kXor = 8
    }
}
