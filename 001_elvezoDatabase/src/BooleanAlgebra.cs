using System.Text;
using static elvezo.Database.LogicState;

namespace elvezo.Database;

public static class BooleanAlgebra
{

    /// <summary>
    /// These symbols are mutable static fields read at call time, so changing one alters every
    /// equation built afterwards.
    /// </summary>
    public static string And = "*";
    public static string Or = "+";
    public static string Not = "-";

    // Generates a boolean equation from a truth table
    public static string TruthTableToEquation(TruthTable table)
    {
        StringBuilder equation = new StringBuilder();

        // Iterate through each row in the truth table
        for (int i = 0; i < table.InputStates.Count; i++)
        {
            // Each row becomes one product term and terms are joined by the OR symbol, e.g. terms
            // "A * -B" and "C" give "A * -B + C".
            var str = TruthTableRowToEquation(table.Titles, table.InputStates[i]);

            equation.Append(str);

            // Add an OR operator if there are more rows
            if (i < table.InputStates.Count - 1 && str.Length > 0)
            {
                equation.Append($" {Or} ");
            }
        }

        // Only a table with no rows yields "0"; a row whose states are all DontCare contributes
        // "1" instead.
        if (equation.Length == 0 && table.InputStates.Count == 0)
        {
            equation.Append("0");
        }

        return equation.ToString();
    }

    // Takes in a truth table row (list of logic states) and returns its product term
    public static string TruthTableRowToEquation(string[] titles, List<LogicState> row)
    {
        StringBuilder equation = new StringBuilder();
        bool wroteToEquation = false;

        // Clone varaibles so the "real row" isn't all sorted and stuff
        var rowClone = row.Clone();
        // titles needs at least as many entries as row, because both are indexed by the same
        // position; extra titles are never swapped or read.
        var titlesClone = new List<string>(titles);

        // Bubble sort the row and the titles, so the highest states come first
        for (int i = 0; i < rowClone.Count - 1; i++)
        {
            // Exchange sort, not stable: equal states can change relative order, so a term's
            // variable order depends on the states, not on the column order.
            for (int j = i + 1; j < rowClone.Count; j++)
            {
                // Order follows LogicState's underlying values.
                if (rowClone[i] < rowClone[j])
                {
                    (rowClone[i], rowClone[j]) = (rowClone[j], rowClone[i]);
                    (titlesClone[i], titlesClone[j]) = (titlesClone[j], titlesClone[i]);
                }
            }
        }

        // Iterate through each row and create its equation
        for (int i = 0; i < rowClone.Count; i++)
        {
            string snippet = "";

            // Output:
            //  F | -C
            //  T | F | B
            //  X | F | -A

            switch (rowClone[i])
            {
                case False:
                    snippet = $"{Not}{titlesClone[i]}";
                    break;

                case True:
                    snippet = $"{titlesClone[i]}";
                    break;

                // DontCare leaves the variable out of the term.
                case DontCare:
                    break;
            }

            if (snippet.Length > 0)
            {
                if (wroteToEquation)
                {
                    equation.Append($" {And} ");
                }

                wroteToEquation = true;

                equation.Append(snippet);
            }
        }

        // If it wrote nothing
        if (equation.Length == 0)
        {
            // A row with no literals is the constant "1", so callers never receive an empty term.
            equation.Append("1");
        }

        return equation.ToString();
    }
}
