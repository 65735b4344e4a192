/*
 * Adapts a string-keyed dictionary to IValueLookup, so parameters resolve by name.
 */
using System.Collections.Generic;

namespace Zaldaza.Expressions
{
    internal class DictionaryValueLookup<TValue> : IValueLookup
    {
        private readonly IDictionary<string, TValue> values;

        public DictionaryValueLookup(IDictionary<string, TValue> values)
        {
            this.values = values;
        }

        #region IValueLookup Members

        /// <summary>
        /// A missing name yields default(TValue), which is null for reference types but 0 or false
        /// for value types.
        /// </summary>
        public object GetValue(string parameterName)
        {
            TValue value;
            values.TryGetValue(parameterName, out value);
            return value;
        }

        #endregion
    }
}
