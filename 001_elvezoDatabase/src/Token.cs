/*
 * Pairs a token kind with one character, defaulting to a terminate token holding the null
 * character.
 */
namespace elvezo.Database{
    public class Token {
        public token_type type;
        public char value;
        public Token() {
            this.type = token_type.kTerminate;
            this.value = '\0';
        }
        public Token(token_type type, char value) {
            this.type = type;
            this.value = value;
        }

        /// <summary>
        /// One shared instance whose fields are public and writable, so a change here reaches every
        /// user.
        /// </summary>
        public static Token termination = new Token();



    }
}
