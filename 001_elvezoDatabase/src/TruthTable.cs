namespace elvezo.Database;

/// <summary>
/// A truth table over named inputs: one row of input states per entry with its output state.
/// Titles holds every column name in order (Table.convert also passes the output's name last).
/// </summary>
public class TruthTable
{
    public string[] Titles { get; }
    public List<List<LogicState>> InputStates { get; private set; }
    public List<LogicState> OutputStates { get; private set; }

    public TruthTable(string[] titles, List<List<LogicState>> inputStates, List<LogicState> outputStates)
    {
        Titles = titles;
        InputStates = inputStates;
        OutputStates = outputStates;
    }

    public void SetInputStates(List<List<LogicState>> inputStates)
    {
        InputStates = inputStates;
    }

    public void SetOutputStatesToTrue()
    {
        OutputStates = InputStates.Select(_ => LogicState.True).ToList();
    }

    /// <summary>
    /// "1"/"T"/"true" give True, "0"/"F"/"false" give False, anything else (such as "X") DontCare.
    /// </summary>
    public static LogicState StringToLogicState(string value)
    {
        switch (value?.Trim().ToUpperInvariant())
        {
            case "1":
            case "T":
            case "TRUE":
                return LogicState.True;
            case "0":
            case "F":
            case "FALSE":
                return LogicState.False;
            default:
                return LogicState.DontCare;
        }
    }
}
