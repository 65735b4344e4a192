/*
 * Exercises LogicalExpression parsing and evaluation against dictionaries and XML elements through
 * AsParameterProvider. The standard syntax uses $-prefixed names with == and !=, and the
 * event-filter syntaxes add bare names, = and <>, under, like, match, null, date() and today
 * arithmetic. The tests also check that ToString prints the parsed tree back in a bracketed form,
 * and that an unfinished expression throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Xunit;
using Zaldaza.Expressions;

namespace Zaldaza.TeamAlert.Tests
{
    public class LogicalExpressionTests
    {
        [Fact]
        public void EvaluatesTheStandardSyntaxAgainstADictionary()
        {
            var values = new Dictionary<string, object> { { "state", "Active" }, { "priority", 2 }, { "effort", 1.5m } };

            Assert.True(LogicalExpression.Parse(
                "$state == 'Active' and $state != \"Closed\" and $priority < 3 and $priority <= 2 and $effort > 1 " +
                "and $effort >= 1.5 and not ($priority == 1 or $state == 'Closed')").Evaluate(values.AsParameterProvider()));
            Assert.False(LogicalExpression.Parse("$priority != 2").Evaluate(values.AsParameterProvider()));
            // Both sides of a comparison can be parameters, so two names with equal values compare
            // equal.
            Assert.True(LogicalExpression.Parse("$state == $s").Evaluate(new Dictionary<string, object> { { "state", "A" }, { "s", "A" } }.AsParameterProvider()));
        }

        [Fact]
        public void EvaluatesEventFiltersAgainstXml()
        {
            // The changed value is one day ago, written in the current culture, so the today
            // comparisons below hold on any day: yesterday is after today - 2 and before today.
            var changed = DateTime.Now.AddDays(-1).ToString(CultureInfo.CurrentCulture);
            var xml = XElement.Parse("<Event><Project>Zaldaza</Project><Priority>2</Priority><Area>Zaldaza\\Alerts\\Mail</Area>" +
                                     "<Title>Alerts on build</Title><Changed>" + changed + "</Changed></Event>");

            Assert.True(LogicalExpression.Parse(
                "Project = 'Zaldaza' and Priority <> 1 and Priority < 3 and Priority > 1 and Area under 'Zaldaza\\Alerts' " +
                "and Title like '^alerts' and Title match 'build$' and Missing = null and Changed > date('2000-01-01') " +
                "and Changed < today and Changed > today - 2 and Changed < today + 1",
                LogicalExpressionSyntax.EventFilter).Evaluate(xml.AsParameterProvider()));
            // The extended syntax takes $ names, including a quoted name after $.
            Assert.True(LogicalExpression.Parse("$Project = 'Zaldaza' and $'Area' under 'Zaldaza'",
                LogicalExpressionSyntax.ExtendedEventFilter).Evaluate(xml.AsParameterProvider()));
            Assert.False(LogicalExpression.Parse("Project <> 'Zaldaza'",
                LogicalExpressionSyntax.EventFilter).Evaluate(xml.AsParameterProvider()));
        }

        [Fact]
        public void PrintsTheExpressionBack()
        {
            // Printing puts names in brackets, uppercases AND, OR and NOT, wraps each operand in
            // parentheses and quotes strings with double quotes, whatever quote the source used.
            Assert.Equal("([a] = 1) AND (NOT(([b] <> \"x\") OR ([c] >= 2.5)))",
                LogicalExpression.Parse("$a == 1 and not ($b != 'x' or $c >= 2.5)").ToString());
            // Event-filter operators such as like and today arithmetic print in their source form.
            Assert.Equal("([Title] like \"^Bug\") OR ([Changed] > today - 1)",
                LogicalExpression.Parse("Title like '^Bug' or Changed > today - 1", LogicalExpressionSyntax.EventFilter).ToString());
        }

        [Fact]
        public void ASyntaxErrorThrows()
        {
            // Assert.Throws needs exactly System.Exception here, not a subclass, so the parser
            // must throw the base type.
            var error = Assert.Throws<Exception>(() => LogicalExpression.Parse("$a == 1 or"));

            Assert.Equal("Syntax error", error.Message);
        }
    }
}
