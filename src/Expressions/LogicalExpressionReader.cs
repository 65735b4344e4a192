/*
 * Splits expression text into tokens, one for each ReadToken call, with the delimiters, operators
 * and keywords taken from a LogicalExpressionSyntax. The reader keeps the current character and
 * its position. It also builds up the token text in currentSpelling, which CreateToken hands out
 * and then clears. Multi-character operators are found by narrowing the syntax's non-literal
 * tokens one character at a time. Numbers and words are scanned next, and words are checked
 * against the keyword tokens.
 */
namespace Zaldaza.Expressions
{
    using System;
    using System.Linq;
    using System.Text;

    internal sealed class LogicalExpressionReader
    {
        private readonly string input;
        private readonly StringBuilder currentSpelling;
        private readonly LogicalExpressionSyntax syntax;
        /// <summary>
        /// Starts before the first character so that the first ReadCharacter call moves to index 0.
        /// </summary>
        private int position = -1;
        private char currentCharacter;

        public LogicalExpressionReader(string input, LogicalExpressionSyntax syntax)
        {
            this.input = input;
            this.currentSpelling = new StringBuilder();
            this.syntax = syntax;
            // After this call, currentCharacter holds the first character. For empty input, Eof is
            // already true and the first ReadToken returns null.
            this.ReadCharacter(); //Priming
        }

        private bool Eof
        {
            get { return this.position >= this.input.Length; }
        }

        /// <summary>
        /// The spelling is interned only when requested. The buffer is cleared in every case, so
        /// the next token starts empty.
        /// </summary>
        public LogicalExpressionToken CreateToken(LogicalExpressionTokenType tokenType, bool takeSpelling = false)
        {
            string spelling = null;

            if (takeSpelling)
            {
                spelling = string.Intern(this.currentSpelling.ToString());
            }

            this.currentSpelling.Clear();

            return new LogicalExpressionToken(tokenType, spelling);
        }

        public LogicalExpressionToken ReadToken()
        {
            // Leading whitespace is skipped. At the end of input, currentCharacter keeps the last
            // character, so the Eof check that follows is what ends the scan.
            while (char.IsWhiteSpace(this.currentCharacter) && this.ReadCharacter())
            {
            }

            if (this.Eof)
            {
                return null;
            }

            // Either delimiter opens a string, and only the same character closes it. The
            // delimiters are not included in the spelling.
            if (this.currentCharacter == this.syntax.StringDelimiter || this.currentCharacter == this.syntax.AltStringDelimiter)
            {
                var terminator = this.currentCharacter;

                this.ReadCharacter();

                // Throws if a newline appears, or if the input ends before the closing delimiter,
                // because TakeCharacter then returns false.
                while (this.currentCharacter != terminator)
                {
                    if (this.currentCharacter == '\n' || !this.TakeCharacter())
                    {
                        throw new Exception("New line in string literal");
                    }
                }

                // Steps past the closing delimiter so that the next token starts after it.
                this.ReadCharacter();

                return this.CreateToken(LogicalExpressionTokenType.LiteralString, true);
            }

            if (this.currentCharacter == this.syntax.VariableIndicator)
            {
                this.ReadCharacter();

                return this.CreateToken(LogicalExpressionTokenType.VariableIndicator);
            }

            if (this.currentCharacter == this.syntax.GroupBegin)
            {
                this.ReadCharacter();

                return this.CreateToken(LogicalExpressionTokenType.ParenthesisLeft);
            }

            if (this.currentCharacter == this.syntax.GroupEnd)
            {
                this.ReadCharacter();

                return this.CreateToken(LogicalExpressionTokenType.ParenthesisRight);
            }

            var currentIndex = 0;

            // Candidate operator tokens. Each pass keeps only those whose character at
            // currentIndex matches the current character.
            var query = syntax.NonLiteralTokens.AsQueryable();

            var count = query.Count();
            while (count > 0)
            {
                // Example with keys "<" and "<=". On input "<=", both keys match at index 0 and
                // only "<=" matches at index 1. The next pass finds nothing, so "<=" is returned.
                // On input "<5", nothing matches '5' at index 1, and the spelling "<" selects "<".
                var filtered =
                    query
                    .Where(t => t.Key.Length > currentIndex && t.Key[currentIndex] == currentCharacter)
                    .ToList()
                    .AsQueryable();

                count = filtered.Count();

                // When no candidate matches further, the text consumed so far must equal exactly
                // one key for a token to be returned.
                if (count == 0 && query.Count(t => t.Key == this.currentSpelling.ToString()) == 1)
                {
                    query = query
                            .Where(t => t.Key == this.currentSpelling.ToString())
                            .ToList()
                            .AsQueryable();

                    this.currentSpelling.Clear();

                    return query.Single().Value;
                }

                // The character is consumed only while at least one candidate still matches it.
                if (count > 0)
                {
                    currentIndex++;

                    this.TakeCharacter();
                }

                query = filtered;
            }

            if (currentIndex > 0)
            {
                //No support longest-match resolution

                this.currentSpelling.Clear();

                return query.Single().Value;
            }

            // Digits and dots are consumed until another character or the end of input. A dot
            // anywhere makes the token a decimal, so "12.5" is LiteralDecimal and "125" is
            // LiteralInteger.
            if (char.IsDigit(this.currentCharacter))
            {
                var isDecimal = false;

                while (this.TakeCharacter() && (char.IsDigit(this.currentCharacter) || this.currentCharacter == '.'))
                {
                    if (this.currentCharacter == '.')
                    {
                        isDecimal = true;
                    }
                }

                return this.CreateToken(isDecimal ? LogicalExpressionTokenType.LiteralDecimal : LogicalExpressionTokenType.LiteralInteger, true);
            }

            // A word starts with a letter and continues with letters or digits.
            if (char.IsLetter(this.currentCharacter))
            {
                this.TakeCharacter();

                while (!this.Eof && char.IsLetterOrDigit(this.currentCharacter) && this.TakeCharacter())
                {
                }

                // Keyword matching ignores case, but a word that is not a keyword keeps its
                // original case in the spelling.
                var literal = this.currentSpelling.ToString().ToLowerInvariant();

                var token =
                    syntax
                    .LiteralTokens
                    .Where(t => t.Key == literal)
                    .Select(t => t.Value)
                    .FirstOrDefault();

                if (token != null)
                {
                    this.currentSpelling.Clear();

                    return token;
                }

                // A bare word that is not a keyword becomes a string literal token.
                return this.CreateToken(LogicalExpressionTokenType.LiteralString, true);
            }

            // Reached when the character starts no string, group, operator, number or word.
            throw new Exception("Syntax error");
        }

        /// <summary>
        /// Advances one position. It returns false once past the end, and currentCharacter then
        /// keeps its previous value.
        /// </summary>
        private bool ReadCharacter()
        {
            position++;

            if (!this.Eof)
            {
                this.currentCharacter = input[position];

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the current character to the spelling before moving on. The return value reports
        /// whether another character exists.
        /// </summary>
        private bool TakeCharacter()
        {
            this.currentSpelling.Append(this.currentCharacter);

            return this.ReadCharacter();
        }
    }
}
