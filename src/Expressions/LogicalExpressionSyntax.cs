/*
 * Holds the delimiter characters and the keyword and symbol tables that a LogicalExpressionReader
 * is built with, plus the LeftOperandAsVariable flag read by the parser. The static constructor
 * builds the three shared instances once. ExtendedEventFilter uses = and <> and adds the null,
 * today, date, under, match and like keywords. EventFilter is a shallow copy of it that also
 * treats a left-hand string as a variable. Default uses == and != and knows only and, or and not.
 * The constructor and setters are private, so the instances cannot be changed from outside this
 * class.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zaldaza.Expressions
{
	/// <summary>
	/// Syntaxe des expression logique pouvont êtres crées et analysées
	/// </summary>
	public sealed class LogicalExpressionSyntax
	{
		private static readonly LogicalExpressionSyntax @default;
		private static readonly LogicalExpressionSyntax eventFilter;
		private static readonly LogicalExpressionSyntax extendedEventFilter;

		static LogicalExpressionSyntax()
		{
			// Symbol operators for the extended syntaxes; the dictionary initializer rejects a
			// duplicate spelling, and ToList then exposes the pairs as a list.
			List<KeyValuePair<string, LogicalExpressionToken>> nonLiteralValues = new Dictionary<string, LogicalExpressionToken>
			{
				{"+", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorAdd, null)},
				{"-", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorSubtract, null)},
				{"<", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorLessThan, null)},
				{"<=", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorLessThanEqual, null)},
				{">", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorGreaterThan, null)},
				{">=", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorGreaterThanEqual, null)},
				{"=", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorEqual, null)},
				{"<>", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorNotEqual, null)},
			}.ToList();

			// Word tokens; each maps a spelling to a shared token whose Spelling is null, since
			// the parser reads only the type of these tokens.
			List<KeyValuePair<string, LogicalExpressionToken>> literalValues = new Dictionary<string, LogicalExpressionToken>
			{
				{"null", new LogicalExpressionToken(LogicalExpressionTokenType.ConstantNull, null)},
				{"today", new LogicalExpressionToken(LogicalExpressionTokenType.ConstantToday, null)},
				{"date", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorDate, null)},
				{"and", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorAnd, null)},
				{"or", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorOr, null)},
				{"not", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorNot, null)},
				{"under", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorUnder, null)},
				{"match", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorMatch, null)},
				{"like", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorLike, null)},
			}.ToList();

			extendedEventFilter = new LogicalExpressionSyntax
			{
				StringDelimiter = '"',
				AltStringDelimiter = '\'',
				VariableIndicator = '$',
				GroupBegin = '(',
				GroupEnd = ')',
				NonLiteralTokens = nonLiteralValues.AsReadOnly(),
				LiteralTokens = literalValues.AsReadOnly()
			};
			// MemberwiseClone is shallow, so EventFilter shares the same read-only token lists;
			// only LeftOperandAsVariable differs, set true here while the other two instances keep
			// false.
			eventFilter = (LogicalExpressionSyntax)extendedEventFilter.MemberwiseClone();
			eventFilter.LeftOperandAsVariable = true;

			// The variable is reused for Default, which spells equality == and inequality !=
			// instead of = and <>.
			nonLiteralValues = new Dictionary<string, LogicalExpressionToken>
			{
				{"+", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorAdd, null)},
				{"-", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorSubtract, null)},
				{"<", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorLessThan, null)},
				{"<=", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorLessThanEqual, null)},
				{">", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorGreaterThan, null)},
				{">=", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorGreaterThanEqual, null)},
				{"==", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorEqual, null)},
				{"!=", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorNotEqual, null)},
			}.ToList();

			// Default lists only and, or and not, so null, today, date, under, match and like are
			// not keyword tokens under this syntax.
			literalValues = new Dictionary<string, LogicalExpressionToken>
			{
				{"and", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorAnd, null)},
				{"or", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorOr, null)},
				{"not", new LogicalExpressionToken(LogicalExpressionTokenType.OperatorNot, null)},
			}.ToList();

			@default = new LogicalExpressionSyntax
			{
				StringDelimiter = '"',
				AltStringDelimiter = '\'',
				VariableIndicator = '$',
				GroupBegin = '(',
				GroupEnd = ')',
				NonLiteralTokens = nonLiteralValues.AsReadOnly(),
				LiteralTokens = literalValues.AsReadOnly(),
			};
		}

		/// <summary>
		/// Private, so the three instances built in the static constructor are the only ones.
		/// </summary>
		private LogicalExpressionSyntax()
		{
		}

		/// <summary>
		/// Obtient la syntaxe standard
		/// </summary>
		public static LogicalExpressionSyntax Default { get { return @default; } }

		/// <summary>
		/// Obtient la syntaxe des filtres d'évenements
		/// </summary>
		public static LogicalExpressionSyntax EventFilter { get { return eventFilter; } }

        /// <summary>
        /// Obtient la syntaxe étendue des filtres d'évenements
        /// </summary>
		public static LogicalExpressionSyntax ExtendedEventFilter { get { return extendedEventFilter; } }

		/// <summary>
		/// Set to a single quote in every instance, alongside the double-quote StringDelimiter.
		/// </summary>
		internal char AltStringDelimiter { get; private set; }

		/// <summary>
		/// Obtient le délimiter de chaines
		/// </summary>
		internal char StringDelimiter { get; private set; }

		/// <summary>
		/// Obtient l'inidacteur de variable
		/// </summary>
		internal char VariableIndicator { get; private set; }

		/// <summary>
		/// Obtient l'indicateur d'entrée de groupe
		/// </summary>
		internal char GroupBegin { get; private set; }

		/// <summary>
		/// Obtient l'indicateur de sortie de groupe
		/// </summary>
		internal char GroupEnd { get; private set; }


        /// <summary>
        /// Obtient l'indicateur l'operande gauche est une variable
        /// </summary>
        internal bool LeftOperandAsVariable { get; private set; }

		/// <summary>
		/// Obtient les tokens qui ne sont pas des valeurs littérales
		/// </summary>
		internal IList<KeyValuePair<string, LogicalExpressionToken>> NonLiteralTokens { get; private set; }

		/// <summary>
		/// Obtient les tokens qui sont des valeurs littérales
		/// </summary>
		internal IList<KeyValuePair<string, LogicalExpressionToken>> LiteralTokens { get; private set; }
	}
}
