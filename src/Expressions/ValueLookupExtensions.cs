/*
 * Extension methods that wrap a dictionary or an XML node as an IValueLookup, so filter
 * expressions can read values from either source.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zaldaza.Expressions
{
    public static class ValueLookupExtensions
    {
        public static IValueLookup AsParameterProvider<TValue>(this IDictionary<string, TValue> dictionary)
        {
            return new DictionaryValueLookup<TValue>(dictionary);
        }

        public static IValueLookup AsParameterProvider(this XNode node)
        {
            return new XValueLookup(node);
        }
    }
}
