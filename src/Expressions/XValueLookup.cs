/*
 * Resolves parameter names as XPath expressions evaluated against a stored XML node.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zaldaza.Expressions
{
    internal class XValueLookup : IValueLookup
    {
        private readonly XNode node;

        public XValueLookup(XNode node)
        {
            this.node = node;
        }

        #region IValueLookup Members

        public object GetValue(string name)
        {
            // Takes the first matching element, whose Value joins all of its descendant text; no
            // match gives null.
            XElement element = node.XPathSelectElement(name);
            return element != null ? element.Value : null;
        }

        #endregion
    }
}
