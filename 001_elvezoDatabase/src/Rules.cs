/*
 * Three enumerations: LogicState, stored in a byte, which adds DontCare to False and True; node
 * kinds; and token kinds, whose implicit values run from 0 to 8 with kXor last at 8.
 */
namespace elvezo.Database;

public enum LogicState: byte
{
    False = 0,
    True = 1,
    DontCare = 2
};

public enum node_type: int {
    kLiteral = 0,
    kInput = 1,
    kOperation = 2,
    kNotOperation = 3
};
public enum token_type: int
{
    kAnd = 0,
    kOr,
    kNot,
    kLiteral,
    kInput,
    kTerminate,
    kOpenBracket,
    kCloseBracket,
    kXor
};
