/*
 * Holds a boolean expression, parsed from text, as a lambda that can be evaluated and printed
 * back. Parse hands the text and a syntax to LogicalExpressionParser and wraps the lambda it
 * returns. Evaluate fills the lambda's parameters by name from a value lookup, compiles the lambda
 * once and invokes it. ToString walks the lambda body recursively and writes each supported node
 * in the text form of the expression language.
 */
namespace Zaldaza.Expressions
{
    using System;
    using System.Linq.Expressions;
    using System.Text;

    public sealed class LogicalExpression : Expression
    {
        /// <summary>
        /// The parsed tree. Its parameters define the variable names that Evaluate looks up and the
        /// order in which the arguments are passed.
        /// </summary>
        private readonly LambdaExpression lambda;
        /// <summary>
        /// Compiled on the first Evaluate call and reused after that.
        /// </summary>
        private Delegate compiled;

        private LogicalExpression(LambdaExpression lambda)
        {
            this.lambda = lambda;
        }

        /// <summary>
        /// When no syntax is given, LogicalExpressionSyntax.Default is used.
        /// </summary>
        public static LogicalExpression Parse(string expression, LogicalExpressionSyntax syntax = null)
        {
            var parser = new LogicalExpressionParser(expression, syntax ?? LogicalExpressionSyntax.Default);

            return new LogicalExpression(parser.Parse());
        }

        /// <summary>
        /// Each lambda parameter is filled by looking up its name. With a null lookup, every
        /// argument stays null. For example, a lambda with parameters x and y receives { lookup x,
        /// lookup y } in that order.
        /// </summary>
        public bool Evaluate(IValueLookup parameters = null)
        {
            var requiredParameters = lambda.Parameters;
            var arguments = new Object[requiredParameters.Count];
            
            // ReferenceEquals skips any overloaded equality operator that the lookup type might
            // define.
            if (!ReferenceEquals(parameters, null))
            {
                for (var i = 0; i < arguments.Length; i++)
                {
                    arguments[i] = parameters.GetValue(requiredParameters[i].Name);
                }
            }

            var instance = compiled ?? (compiled = lambda.Compile());

            // DynamicInvoke matches arguments by position. The cast to Boolean requires the lambda
            // to return bool.
            return (Boolean)instance.DynamicInvoke(arguments);
        }

        /// <summary>
        /// Output for And(Equal(a, 1L), Not(b)) is "([a] = 1) AND (NOT([b]))": AND and OR wrap each
        /// operand in parentheses, and comparisons do not.
        /// </summary>
        public override String ToString()
        {
            var buffer = new StringBuilder();

            Append(buffer, lambda.Body);

            return buffer.ToString();
        }

        /// <summary>
        /// Writes the operand, the operator and the operand, with one space on each side of the
        /// operator. The operands are wrapped in parentheses only when printParenthesis is true.
        /// Every caller except AND and OR passes false.
        /// </summary>
        private static void Append(StringBuilder buffer, Expression left, string operatorType, Expression right, bool printParenthesis = true)
        {
            if (printParenthesis)
            {
                buffer.Append('(');
            }

            Append(buffer, left);

            if (printParenthesis)
            {
                buffer.Append(')');
            }

            buffer.Append(' ').Append(operatorType).Append(' ');

            if (printParenthesis)
            {
                buffer.Append('(');
            }

            Append(buffer, right);

            if (printParenthesis)
            {
                buffer.Append(')');
            }
        }

        /// <summary>
        /// All five casts are tried first, and the switch then uses only the one that fits
        /// NodeType. The others stay null and are not touched.
        /// </summary>
        private static void Append(StringBuilder buffer, Expression expression)
        {
            var binaryExpression = expression as BinaryExpression;

            var unaryExpression = expression as UnaryExpression;

            var constantExpression = expression as ConstantExpression;

            var parameterExpression = expression as ParameterExpression;

            var callExpression = expression as MethodCallExpression;

            // Any node type that is not listed reaches the default branch and throws.
            switch (expression.NodeType)
            {
                case ExpressionType.And:
                    {
                        Append(buffer, binaryExpression.Left, "AND", binaryExpression.Right);

                        break;
                    }

                case ExpressionType.Or:
                    {
                        Append(buffer, binaryExpression.Left, "OR", binaryExpression.Right);

                        break;
                    }

                case ExpressionType.Not:
                    {
                        buffer.Append("NOT(");

                        Append(buffer, unaryExpression.Operand);

                        buffer.Append(')');

                        break;
                    }

                case ExpressionType.Equal:
                    {
                        Append(buffer, binaryExpression.Left, "=", binaryExpression.Right, false);

                        break;
                    }

                case ExpressionType.NotEqual:
                    {
                        Append(buffer, binaryExpression.Left, "<>", binaryExpression.Right, false);

                        break;
                    }

                case ExpressionType.LessThan:
                    {
                        Append(buffer, binaryExpression.Left, "<", binaryExpression.Right, false);

                        break;
                    }

                case ExpressionType.LessThanOrEqual:
                    {
                        Append(buffer, binaryExpression.Left, "<=", binaryExpression.Right, false);

                        break;
                    }

                case ExpressionType.GreaterThan:
                    {
                        Append(buffer, binaryExpression.Left, ">", binaryExpression.Right, false);

                        break;
                    }

                case ExpressionType.GreaterThanOrEqual:
                    {
                        Append(buffer, binaryExpression.Left, ">=", binaryExpression.Right, false);

                        break;
                    }

                case ExpressionType.Parameter:
                    {
                        buffer.Append('[');

                        buffer.Append(parameterExpression.Name);

                        buffer.Append(']');

                        break;
                    }

                case ExpressionType.Constant:
                    {
                        // DateTime constants are written as date('...') using the value's default
                        // string form.
                        if (constantExpression.Type == typeof(DateTime))
                        {
                            buffer.Append("date('");
                            buffer.Append(constantExpression.Value);
                            buffer.Append("')");
                        }
                        else if (constantExpression.Type == typeof(Int64) || constantExpression.Type == typeof(Decimal))
                        {
                            buffer.Append(constantExpression.Value);
                        }
                        else
                        {
                            // Values other than dates and numbers are quoted. Double quotes are
                            // preferred, single quotes are used when the text contains a double
                            // quote, and text containing both throws.
                            if (constantExpression.Value == null)
                            {
                                buffer.Append("null");
                            }
                            else
                            {
                                var text = constantExpression.Value.ToString();

                                if (text.IndexOf('"') < 0)
                                {
                                    buffer.Append('"');
                                    buffer.Append(text);
                                    buffer.Append('"');
                                }
                                else if (text.IndexOf('\'') < 0)
                                {
                                    buffer.Append('\'');
                                    buffer.Append(text);
                                    buffer.Append('\'');
                                }
                                else
                                {
                                    // The value contains both quote characters, so neither
                                    // delimiter can enclose it.
                                    throw new Exception();
                                }
                            }
                        }

                        break;
                    }

                case ExpressionType.Call:
                    {
                        // Helper method calls are printed as infix operators: argument 0, the
                        // operator word, then argument 1, with no parentheses.
                        if (callExpression.Method == LogicalExpressionHelper.DateAddDaysMethod)
                        {
                            Append(buffer, callExpression.Arguments[0], "+", callExpression.Arguments[1], false);
                        }
                        else if (callExpression.Method == LogicalExpressionHelper.DateSubstractDaysMethod)
                        {
                            Append(buffer, callExpression.Arguments[0], "-", callExpression.Arguments[1], false);
                        }
                        else if (callExpression.Method == LogicalExpressionHelper.StringIsMatchMethod)
                        {
                            Append(buffer, callExpression.Arguments[0], "match", callExpression.Arguments[1], false);
                        }
                        else if (callExpression.Method == LogicalExpressionHelper.StringIsLikeMethod)
                        {
                            Append(buffer, callExpression.Arguments[0], "like", callExpression.Arguments[1], false);
                        }
                        else if (callExpression.Method == LogicalExpressionHelper.StringIsUnderMethod)
                        {
                            Append(buffer, callExpression.Arguments[0], "under", callExpression.Arguments[1], false);
                        }
                        else if (callExpression.Method == LogicalExpressionHelper.DateGetDateMethod)
                        {
                            // A call to the date helper with no operand prints as the keyword
                            // today.
                            buffer.Append("today");
                        }
                        else if (callExpression.Method.Name == "ChangeType")
                        {
                            // A ChangeType call is printed as its first argument alone, so the
                            // conversion does not appear in the text.
                            Append(buffer, callExpression.Arguments[0]);
                        }

                        break;
                    }

                default:
                    {
                        // Reached for node types that have no text form here.
                        throw new Exception();
                    }
            }
        }
    }
}
