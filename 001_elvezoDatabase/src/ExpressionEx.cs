namespace elvezo.Database;

/// <summary>
/// Builds a truth table by evaluating the parsed expression once per input combination.
/// </summary>
public class ExpressionEx
{
    // truth table that will be generated
    private Table truth_table;

    // the parser the expression comes from
    private Parser m_parser;

    // maps inputs to indexes used by m_inputs
    private Dictionary<char, int> m_input_lookup = new(); 

    // list of all the inputs in a truth table form
    private List<List<char>> m_inputs = new(); 
    
    // list of the outputs of the expression
    private List<char> m_outputs = new(); 

    // index of which row of truth table we're currently visiting
    private int m_currentindex; 

    public Table getTable()
    {
        // Null when parsing failed, because the constructor returns before creating the table.
        return truth_table;
    }

    // parse the provided expression and generate a truth table from it 
    public ExpressionEx(Parser parser)
    {
        m_parser = parser;
        m_currentindex = 0; 

        // create an ast from the parser 
        ast_node node = parser.generate_ast();

        // check for any errors, if error quit early 
        if (parser.has_error(out var err))
        {
            // A null node anywhere in the tree always sets the parser's error flag, so past this
            // point visit only sees complete trees. get_inputs is read after generate_ast, as the
            // parser requires.
            return;
        }
        
        // get all the inputs used in the expression 
        List<char> inputs = parser.get_inputs();

        // create the initial truth table with the inputs needed 
        truth_table = new Table();

        // the amount of columns in the truth table not including answer column
        int values_used = inputs.Count;

        // the amount of combinations i.e: 2^number of inputs 
        int rows_in_table;

        // add the headers to the truth table 
        for (int i = 0; i < values_used; i++)
        {
            // add inputs as headers for the truth table 
            m_input_lookup[inputs[i]] = i;
            // Columns follow the order in which inputs first appear; the lookup keeps each input's
            // column position.
            truth_table.add_column(inputs[i].ToString());

        }

        // add the output to the header
        truth_table.add_column("answer"); 

        // 2^n combinations of rows 
        rows_in_table = 1 << values_used; 

        // generate all the possible combinations we will need to evaluate
        for (int i = 0; i < rows_in_table; i++)
            m_inputs.Add(number_to_binary(i, values_used));

        // evaluate each combination
        for (int i = 0; i < rows_in_table; i++)
        {
            // Row i holds i in binary with the first input as the most significant bit: for inputs
            // a, b the rows are 00, 01, 10, 11. With no inputs, e.g. "1", there is one row holding
            // only the answer.
            row row = truth_table.add_row();
            foreach (var input in m_input_lookup)
            {
                char value = m_inputs[m_currentindex][m_input_lookup[input.Key]];
                row[input.Key.ToString()] = value;
           }

            row["answer"] = visit(node) ? '1' : '0';
            // Advance only after evaluating, because visit_input reads the combination at
            // m_currentindex.
            ++m_currentindex;
        }
    }

    // converts a number to a binary representation
    // example --> 3 = {'0', '0', '1', '1'} when padded to 4 bits 
    private static List<char> number_to_binary(int num, int bits_to_fill)
    {
        // Most significant bit first: num 5 with 3 bits gives {'1', '0', '1'}; bits above
        // bits_to_fill are dropped.
        List<char> binary_str = new();
        for (int i = bits_to_fill - 1; i >= 0; i--)
        {
            bool bit = (num >> i & 1) != 0;
            if (bit)
                binary_str.Add('1');
            else
                binary_str.Add('0');
        }
        return binary_str;
    }

    // visits all the nodes of the ast and runs the appropriate function 
    private bool visit(ast_node node)
    {
        
        switch (node.type)
        {
            case node_type.kOperation:
                return visit_op((ast_operation)node);
            case node_type.kInput:
                return visit_input((ast_input)node);
            case node_type.kLiteral:
                return visit_literal((ast_literal)node);
            case node_type.kNotOperation:
                return visit_not_op((ast_not_op)node);
            default:
                // Unknown node types evaluate to false.
                return false;
        }
    }

    // performs the specified operation on the expression's left and right 
    private bool visit_op(ast_operation node)
    {
        // Both sides are always evaluated, unlike && and ||; evaluation changes no state.
        bool result = visit(node.left);
        bool right = visit(node.right);
        switch (node.operation)
        {
            case token_type.kAnd:
                return result && right;
            case token_type.kOr:
                return result || right;
            case token_type.kXor:
                // True when exactly one side is true.
                return (!result && right) || (result && !right);
            default:
                return false;
        }
    }

    // returns the current input value of a variable  
    private bool visit_input(ast_input input)
    {
        // Inputs are stored as the characters '0' and '1' of the current combination.
        return m_inputs[m_currentindex][m_input_lookup[input.value]] == '1';
    }

    // returns just a literal value, typically a bool we entered ourselves 
    private bool visit_literal(ast_literal literal)
    {
        return literal.value == '1';
    }

    // performs the (-) operator on the following expression 
    private bool visit_not_op(ast_not_op op) {
        return !visit(op.expr);
    }    
}
