namespace elvezo.Database;

// A single token from the lexer
public class token
{
    /// <summary>
    /// Shared instance returned at the end of input and for any character the lexer does not
    /// recognise.
    /// </summary>
    public static token termination = new();

    public token_type type;
    public char value;

    public token()
    {
        type = token_type.kTerminate;
        value = '\0';
    }

    public token(token_type type, char value)
    {
        this.type = type;
        this.value = value;
    }
}

// the different nodes for an abstract syntax tree
public class ast_node
{
    public node_type type;

    public ast_node(node_type type)
    {
        this.type = type;
    }
}

// allows us to hold a single literal for processing 
public class ast_literal : ast_node
{
    public char value;

    public ast_literal(node_type type, char c) : base(type)
    {
        value = c;
    }
}

// stores one of the 3 operations (*, +, ^)
// each one needs the left and right to perform the operation 
public class ast_operation : ast_node
{
    public ast_node left;
    public token_type operation;
    public ast_node right;

    public ast_operation(node_type type, ast_node left, token_type op, ast_node right) : base(type)
    {
        this.left = left;
        this.operation = op;
        this.right = right;
    }
}

// store a single input i.e: (a)
public class ast_input : ast_node
{
    public char value;

    public ast_input(node_type type, char c) : base(type)
    {
        value = c;
    }
}

// stores an expression with the (-) operator i.e: (-a)
public class ast_not_op : ast_node
{
    public ast_node expr;

    public ast_not_op(node_type type, ast_node expr) : base(type)
    {
        this.expr = expr;
    }
}

/// <summary>
/// Recursive-descent parser. Binary operators share one precedence level and associate left: "a + b
/// * c" parses as (a + b) * c. "-" applies to a single factor, so "-a * b" is (-a) * b.
/// </summary>
public class Parser
{
    // stores a list of inputs, which is used to generate all combinations for the truth table i.e (a, b, c) = 111, 000... 
    private List<char> m_inputs = new(); 
    
    // if an error occurs during the parsing of an expression
    private string m_err;

    // is set to true if an error occurs during parsing 
    private bool m_haserr; 

    // the expression that we're trying to generate an AST from (i.e: (a + b)c)
    private string m_expression; 
    
    // the current token were processing
    private token m_currenttoken; 

    // the current index into the expression we're currently are
    private int m_index;

    public Parser(string expression)
    {
        m_expression = expression;
        // Reads one token ahead: m_currenttoken always holds the next unconsumed token, so the
        // first input letter is already recorded before generate_ast runs.
        m_currenttoken = get_next_token();
        m_haserr = false;
    }

    // try to generate an AST from the expression if possible
    public ast_node generate_ast()
    {
        // An empty expression yields a termination token here, so parse_factor fails and the error
        // flag is set.
        ast_node node = parse_factor(); 

        // if we don't have a node, we have an error 
        if (node == null)
        {
            m_haserr = true;
            return null;
        }

        // "parse" the node while there are tokens in a row and we need to perform an operation 
        while (m_currenttoken.type == token_type.kAnd || m_currenttoken.type == token_type.kOr || m_currenttoken.type == token_type.kXor)
        {
            // store what operation we're performing
            token_type operation = m_currenttoken.type;

            // eat the current token, making sure we have the appropriate token type 
            // NOTE: parse factor eats the token for us, but if there are two operators next to eachother we need to eat one as well 
            switch (operation) 
            {
                case token_type.kAnd:
                    eat_token(token_type.kAnd, '*');
                    break;
                case token_type.kOr:
                    eat_token(token_type.kOr, '+');
                    break;
                case token_type.kXor:
                    eat_token(token_type.kXor, '^');
                    break;
            }

            // combine the node we just got and the rest of the expression 
            node = new ast_operation(node_type.kOperation, node, operation, parse_factor());
        }
        
        // Inside brackets this returns at ")" and leaves it for parse_factor to consume.
        if (m_currenttoken.type != token_type.kTerminate && m_currenttoken.type != token_type.kCloseBracket)
        {
            m_err = $"unexpected token '{m_currenttoken.value}'";
            m_haserr = true;
        }
        return node;
    }

    // NOTE: should be called after generate ast is called!
    public List<char> get_inputs()
    {
        // Inputs are recorded by the lexer, so the list is complete only once the whole expression
        // is tokenised. Each letter appears once, in order of first appearance: "b + a + b" gives
        // [b, a].
        return m_inputs; 
    }

    // if we have an error, set err to the error message & return true 
    public bool has_error(out string err)
    {
        err = m_haserr ? m_err : null;
        return m_haserr;
    }

    // get the next character in the expression and decide if it needs to be converted into something else
    // i.e: 'a' gets converted to (kInput, 'a')
    private token get_next_token()
    {
        // no more characters to read
        if (m_index == m_expression.Length)
            return token.termination; 

        // grab the next character 
        char current_char = m_expression[m_index];
        ++m_index;

        // eat whitespaces!!
        while (current_char == ' ')
        {
            // Only ' ' counts as whitespace; trailing spaces end the input.
            if (m_index >= m_expression.Length)
                return token.termination;
            current_char = m_expression[m_index++];
        }

        // convert characters into the appropriate token 
        switch (current_char)
        {
            case '0':
            case '1':
                return new token(token_type.kLiteral, current_char);
            case '+':
                return new token (token_type.kOr, current_char);
            case '*':
                return new token(token_type.kAnd, current_char);
            case '-':
                return new token(token_type.kNot, current_char);
            case '^':
                return new token(token_type.kXor, current_char);
            case '(':
                return new token(token_type.kOpenBracket, current_char);
            case ')':
                return new token(token_type.kCloseBracket, current_char);
            default: 
                // if we have a lowercase letter we have an input
                if (current_char >= 'a' && current_char <= 'z')
                {
                    if (m_inputs.FindIndex(0, x => x == current_char) == -1)
                        m_inputs.Add(current_char); 

                    return new token(token_type.kInput, current_char);
                }
                break;
        }

        return token.termination;
    }

    // parse a factor (i.e. (a), (0), (a + b))
    private ast_node parse_factor()
    {
        // store the previous token 
        token current_token = m_currenttoken; 

        // convert the different tokens into the appropriate node
        switch (current_token.type)
        {
            case token_type.kLiteral:
                eat_token(token_type.kLiteral); 
                return new ast_literal(node_type.kLiteral, current_token.value);
            case token_type.kInput:
                eat_token(token_type.kInput);
                return new ast_input(node_type.kInput, current_token.value);
            case token_type.kOpenBracket:
                eat_token(token_type.kOpenBracket);
                // Brackets recurse into generate_ast, which stops at the closing bracket; a
                // missing ")" sets the error flag through eat_token.
                ast_node node = generate_ast();
                if (node == null)
                    m_haserr = true;
                eat_token(token_type.kCloseBracket, ')');
                return node;
            case token_type.kNot:
                eat_token(token_type.kNot, '-');
                // Takes only the next factor; "--a" nests two not nodes.
                return new ast_not_op(node_type.kNotOperation, parse_factor());
        }

        // Any other token, such as an operator, ")" or end of input, cannot start a factor.
        m_err = $"unexpected token '{current_token.value}'";
        m_haserr = true;
        return null;
    }

    // ensure that the current token is the correct type of token
    private bool eat_token(token_type type, char c = '\0')
    {
        // On a mismatch the current token is not consumed.
        if (m_currenttoken.type == type)
        {
            m_currenttoken = get_next_token();
            return true;
        }
        else
        {
            m_err = $"expected {type}";
            m_haserr = true;
        }

        return false;
    }

    // for reuse 
    private void clear_error()
    {
        m_err = "";
        m_haserr = false;
    }
}
