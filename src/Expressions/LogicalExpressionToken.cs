/*
 * Holds an immutable pair of a token kind and the source text it came from, for logical expression
 * parsing.
 */
namespace Zaldaza.Expressions
{
    internal sealed class LogicalExpressionToken
    {
        private readonly string spelling;
        private readonly LogicalExpressionTokenType tokenType;

        /// <summary>
        /// Both values are stored exactly as given, null included; nothing is checked.
        /// </summary>
        public LogicalExpressionToken(LogicalExpressionTokenType tokenType, string spelling)
        {
            this.tokenType = tokenType;
            this.spelling = spelling;
        }

        public string Spelling
        {
            get { return spelling; }
        }

        public LogicalExpressionTokenType TokenType
        {
            get { return tokenType; }
        }
    }
}
