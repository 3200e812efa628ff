namespace elvezo.Database;

/// <summary>
/// Fixed-width row whose width is the header count at the time the row was added.
/// </summary>
public class row
{
    // stores our row data
    public char[] m_data;

    // the table this row belongs to, used to look up headers
    public Table m_parenttable;

    public row(int capacity) 
    {
        m_data = new char[capacity];
    }

    // allows us to use the [] operator on rows to read or write
    public char this[string header]
    {
        get => at(header);
        set
        {
            // An unknown header gives index -1, and the array access then throws
            // IndexOutOfRangeException.
            int index = m_parenttable.index_of_header(header);
            m_data[index] = value;
        }
    }

    // returns the contents of our row given the header name 
    private char at(string header)
    {
        int index = m_parenttable.index_of_header(header); 
        return m_data[index];
    }

    // returns all the columns of a row
    public List<char> cols()
    {
        // Returns a copy, so writes to the list do not change the row.
        return m_data.ToList();
    }

    // returns the contents of our row given the header name 
    public char get(string header)
    {
        int index = m_parenttable.index_of_header(header);
        return m_data[index];
    }
}

public class Table
{
    // store all our headers for quicker accessibility 
    List<string> m_headers = new();

    // store all our rows 
    List<row> m_rows = new();

    // returns the column number of a header by name
    public int index_of_header(string str)
    {
        return m_headers.IndexOf(str);
    }

    // adds a column header 
    public void add_column(string header)
    {
        // Add every column before the first add_row; rows already added keep their old width.
        m_headers.Add(header);
    }

    // return all the headers of a table 
    public List<string> headers()
    {
        // Returns the live list, so changes made by callers alter the table.
        return m_headers;
    }

    // adds a row to the back of the table and returns the added row 
    public row add_row()
    {
        var row = new row(m_headers.Count) { m_parenttable = this };
        m_rows.Add(row);
        return row;
    }

    // return all the rows of a table 
    public List<row> rows()
    {
        return m_rows;
    }

    /// <summary>
    /// Treats the last column as the output and all earlier columns as inputs. Titles keep every
    /// header, including the output's, so there is one more title than inputs per row.
    /// </summary>
    public TruthTable convert()
    {
        List<string> titles = new() { };
        List<List<LogicState>> states = new();
        List<LogicState> outputs = new();

        foreach (string title in m_headers)
        {
            titles.Add(title);
        }

        foreach (var row in m_rows)
        {
            List<LogicState> values = new();

            for (int i = 0; i < row.m_data.Length - 1; i++)
            {
                values.Add(TruthTable.StringToLogicState(row.m_data[i].ToString()));
            }

            states.Add(values);
            // With no columns the index is -1 and this throws.
            outputs.Add(TruthTable.StringToLogicState(row.m_data[row.m_data.Length - 1].ToString()));
        }

        return new TruthTable(titles.ToArray(), states, outputs);
    }
}
