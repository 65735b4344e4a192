/*
 * Looks up an object value by name through a single method.
 */
namespace Zaldaza.Expressions
{
    public interface IValueLookup
    {
        object GetValue(string name);
    }
}
