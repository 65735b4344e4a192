/*
 * Turns a filter string into a boolean LambdaExpression by recursive descent over tokens pulled
 * one at a time from a LogicalExpressionReader. Precedence runs from or (lowest) through and, then
 * not, then either a parenthesised group or a single comparison between two operands. The
 * one-token lookahead lives in currentToken: each Parse method expects it on its first token and
 * leaves it on the first token it did not consume. Each $name variable becomes an object-typed
 * lambda parameter, and so does each left-hand string when the syntax sets LeftOperandAsVariable;
 * repeats of a name share one parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LinqExpression = System.Linq.Expressions.Expression;

namespace Zaldaza.Expressions
{
	/// <summary>
	/// Parser pour expressions logique retournant une expression lambda booléenne représentant l'évaluation
	/// </summary>
	internal sealed class LogicalExpressionParser
	{
		/// <summary>
		/// Operators allowed between the two operands of a condition; any other token in that
		/// position is a syntax error.
		/// </summary>
		private static readonly HashSet<LogicalExpressionTokenType> booleanOperators = new HashSet<LogicalExpressionTokenType>
		{
			LogicalExpressionTokenType.OperatorLessThan,
			LogicalExpressionTokenType.OperatorGreaterThan,
			LogicalExpressionTokenType.OperatorLessThanEqual,
			LogicalExpressionTokenType.OperatorGreaterThanEqual,
			LogicalExpressionTokenType.OperatorEqual,
			LogicalExpressionTokenType.OperatorNotEqual,
			LogicalExpressionTokenType.OperatorMatch,
			LogicalExpressionTokenType.OperatorLike,
			LogicalExpressionTokenType.OperatorUnder
		};

		private readonly LogicalExpressionReader reader;
		private readonly LogicalExpressionSyntax syntax;
		/// <summary>
		/// One ParameterExpression per variable name, so a name used twice binds to the same lambda
		/// argument; the values become the lambda's parameter list.
		/// </summary>
		private readonly Dictionary<string, ParameterExpression> parameters = new Dictionary<string, ParameterExpression>();
		/// <summary>
		/// Lookahead token; every parse step treats null as the end of the input.
		/// </summary>
		private LogicalExpressionToken currentToken;

		/// <summary>
		/// Initialise le parseur
		/// </summary>
		/// <param name="input">Entrée</param>
		/// <param name="syntax">Syntaxe logique</param>
		public LogicalExpressionParser(string input, LogicalExpressionSyntax syntax)
		{
			// A null syntax falls back to ExtendedEventFilter, the only syntax with the date,
			// today, null, match, like and under keywords.
			this.syntax = syntax ?? LogicalExpressionSyntax.ExtendedEventFilter;
			this.reader = new LogicalExpressionReader(input, this.syntax);
		}

		/// <summary>
		/// Interprète la chaine passée en entrée et retourne un lambda booléen dont les paramètres sont les variables de l'expression
		/// </summary>
		/// <returns>Lambda booléen</returns>
		public LambdaExpression Parse()
		{
			// Initialisation
			this.ReadToken();			
			Expression body = this.ParseOrExpression();
			// Anything left after the top-level or-expression, such as a stray right parenthesis,
			// makes the whole input invalid.
			if (this.currentToken != null)
			{
				throw new Exception();
			}
			// Every parameter is typed object, and they appear in the dictionary's enumeration
			// order, so callers must supply variable values in that order.
			return LinqExpression.Lambda(body, parameters.Values);
		}

		private static Expression ChangeType(Expression expression, Type targetType)
		{
			// Wraps the operand in a call to LogicalExpressionHelper.ChangeType<T>, which yields
			// default(T) for null and otherwise uses Convert.ChangeType when the lambda runs.
			return LinqExpression.Call(LogicalExpressionHelper.ChangeTypeMethod.MakeGenericMethod(targetType), expression);
		}

		private Expression ParseOrExpression()
		{
			Expression current = this.ParseAndExpression();
			// Left-associative, so "a or b or c" builds Or(Or(a, b), c); Expression.Or is the
			// non-short-circuit form, so both sides are evaluated.
			while (this.currentToken != null && this.currentToken.TokenType == LogicalExpressionTokenType.OperatorOr)
			{
				this.ReadToken();
				current = LinqExpression.Or(current, this.ParseAndExpression());
			}
			return current;
		}

		private Expression ParseAndExpression()
		{
			Expression current = this.ParseNotExpression();
			// Same loop one level tighter, so "a or b and c" groups as a or (b and c).
			while (this.currentToken != null && this.currentToken.TokenType == LogicalExpressionTokenType.OperatorAnd)
			{
				this.ReadToken();
				current = LinqExpression.And(current, this.ParseNotExpression());
			}
			return current;
		}

		private Expression ParseNotExpression()
		{
			// not binds to a single group or condition: "not $a = 1 and $b = 2" negates only the
			// first comparison, and "not not x" fails because a condition cannot start with not.
			if (this.currentToken != null && this.currentToken.TokenType == LogicalExpressionTokenType.OperatorNot)
			{
				this.ReadToken();
				return LinqExpression.Not(this.ParseNestedExpression());
			}
			return this.ParseNestedExpression();
		}

		private Expression ParseNestedExpression()
		{
			if (this.currentToken == null)
			{
				throw new Exception("Syntax error");
			}
			if (this.currentToken.TokenType == LogicalExpressionTokenType.ParenthesisLeft)
			{
				this.ReadToken();
				// A group restarts at the lowest precedence and must be closed by a right
				// parenthesis.
				Expression result = this.ParseOrExpression();
				this.CheckAndReadToken(LogicalExpressionTokenType.ParenthesisRight);
				return result;
			}
			return this.ParseCondition();
		}

		private Expression ParseOperand()
		{
			Expression result = null;

			LogicalExpressionToken token = this.currentToken;
			// The token is consumed before the switch, so each case finds the following token in
			// currentToken.
			this.ReadToken();
			switch (token.TokenType)
			{
				case LogicalExpressionTokenType.VariableIndicator:
					ParameterExpression parameterExpression;
					// After $ the current token carries the variable name; it is consumed only
					// once the parameter has been found or created.
					if (!parameters.TryGetValue(this.currentToken.Spelling, out parameterExpression))
					{
						parameterExpression = LinqExpression.Parameter(typeof(object), this.currentToken.Spelling);
						parameters.Add(this.currentToken.Spelling, parameterExpression);
					}
					this.ReadToken();
					return parameterExpression;
				case LogicalExpressionTokenType.LiteralInteger:
					// Numbers are parsed with the current culture; integers become long constants
					// and decimals become decimal constants.
					return LinqExpression.Constant(long.Parse(token.Spelling), typeof(long));
				case LogicalExpressionTokenType.LiteralDecimal:
					return LinqExpression.Constant(decimal.Parse(token.Spelling), typeof(decimal));
				case LogicalExpressionTokenType.OperatorDate:
					// date(...) needs a left parenthesis, one token whose spelling DateTime.Parse
					// accepts, then a right parenthesis.
					this.CheckAndReadToken(LogicalExpressionTokenType.ParenthesisLeft);
					result = LinqExpression.Constant(DateTime.Parse(this.currentToken.Spelling), typeof(DateTime));
					this.ReadToken();
					this.CheckAndReadToken(LogicalExpressionTokenType.ParenthesisRight);
					return result;
				case LogicalExpressionTokenType.ConstantNull:
					return LinqExpression.Constant(null, typeof(object));
				case LogicalExpressionTokenType.ConstantToday:
					// today compiles to a call to DateGetDate, so the date is read each time the
					// lambda runs, not at parse time.
					result = LinqExpression.Call(LogicalExpressionHelper.DateGetDateMethod);
					if (this.currentToken != null)
					{
						switch (this.currentToken.TokenType)
						{
							case LogicalExpressionTokenType.OperatorAdd:
							case LogicalExpressionTokenType.OperatorSubtract:
								var operatorType = this.currentToken.TokenType;
								this.ReadToken();
								// An optional + or - followed by a day count: "today - 7" becomes
								// DateSubstractDays(DateGetDate(), 7). Any other following token
								// is left for the caller.
								var days = long.Parse(this.currentToken.Spelling);
								this.ReadToken();
								if (operatorType == LogicalExpressionTokenType.OperatorAdd)
								{
									result = LinqExpression.Call(LogicalExpressionHelper.DateAddDaysMethod, result, LinqExpression.Constant(days, typeof(long)));
								}
								else if (operatorType == LogicalExpressionTokenType.OperatorSubtract)
								{
									result = LinqExpression.Call(LogicalExpressionHelper.DateSubstractDaysMethod, result, LinqExpression.Constant(days, typeof(long)));
								}
								break;
						}
					}
					return result;
				case LogicalExpressionTokenType.LiteralString:
					return LinqExpression.Constant(token.Spelling, typeof(string));
				default:
					throw new Exception("Syntax error");
			}
		}

		private Expression ParseCondition()
		{
			var leftOperand = this.ParseOperand();
			// With LeftOperandAsVariable, a string on the left names a variable instead of being a
			// constant, so "Level" = 3 compares the Level argument.
			if (syntax.LeftOperandAsVariable && (leftOperand is ConstantExpression)
				&& (((ConstantExpression)leftOperand).Value is string))
			{
				var constVar = ((ConstantExpression)leftOperand);
				
				ParameterExpression parameterExpression;
				if (!parameters.TryGetValue(constVar.Value.ToString(), out parameterExpression))
				{
					parameterExpression = LinqExpression.Parameter(typeof(object), constVar.Value.ToString());
					this.parameters.Add(constVar.Value.ToString(), parameterExpression);
				}
				leftOperand = parameterExpression;
			}

			var op = this.currentToken;
			// A condition needs exactly one comparison operator between its two operands.
			if ((op == null) || !booleanOperators.Contains(op.TokenType))
			{
				throw new Exception("Syntax error");
			}
			this.ReadToken();
			var rightOperand = this.ParseOperand();
			// Parameters are object-typed, so they are converted to the other side's type: in
			// $Level >= 3 the left becomes ChangeType<long>($Level), giving a long-to-long
			// comparison. The left side is tried first; when neither side is a parameter the types
			// are kept as they are.
			if (booleanOperators.Contains(op.TokenType) && (leftOperand.Type != rightOperand.Type))
			{
				if (leftOperand is ParameterExpression)
				{
					leftOperand = ChangeType(leftOperand, rightOperand.Type);
				}
				else if (rightOperand is ParameterExpression)
				{
					rightOperand = ChangeType(rightOperand, leftOperand.Type);
				}
			}
			switch (op.TokenType)
			{
				case LogicalExpressionTokenType.OperatorLessThan:
					return LinqExpression.LessThan(leftOperand, rightOperand);
				case LogicalExpressionTokenType.OperatorGreaterThan:
					return LinqExpression.GreaterThan(leftOperand, rightOperand);
				case LogicalExpressionTokenType.OperatorLessThanEqual:
					return LinqExpression.LessThanOrEqual(leftOperand, rightOperand);
				case LogicalExpressionTokenType.OperatorGreaterThanEqual:
					return LinqExpression.GreaterThanOrEqual(leftOperand, rightOperand);
				case LogicalExpressionTokenType.OperatorEqual:
					return LinqExpression.Equal(leftOperand, rightOperand);
				case LogicalExpressionTokenType.OperatorNotEqual:
					return LinqExpression.NotEqual(leftOperand, rightOperand);
				// match, like and under call the string helpers, so their operands must be typed
				// string; the conversion above provides this when the other side is a string
				// literal.
				case LogicalExpressionTokenType.OperatorMatch:
					return LinqExpression.Call(LogicalExpressionHelper.StringIsMatchMethod, leftOperand, rightOperand);
				case LogicalExpressionTokenType.OperatorLike:
					return LinqExpression.Call(LogicalExpressionHelper.StringIsLikeMethod, leftOperand, rightOperand);
				case LogicalExpressionTokenType.OperatorUnder:
					return LinqExpression.Call(LogicalExpressionHelper.StringIsUnderMethod, leftOperand, rightOperand);
				default:
					throw new Exception("Syntax error");
			}
		}

		private void ReadToken()
		{                              
			// The only place the lookahead changes; a null result marks the end of input for every
			// check in this class.
			this.currentToken = reader.ReadToken();
		}

		private void CheckAndReadToken(LogicalExpressionTokenType tokenType)
		{
			// Requires the lookahead to be the expected token, then consumes it.
			if (this.currentToken.TokenType != tokenType)
			{
				throw new Exception("Syntax error");
			}
			this.ReadToken();
		}
	}
}
