/*
 * An immutable cookie name/value pair, set only through its constructor.
 */
namespace Alnovo.App.PCL.Models
{
    public class CookieModel
    {
        public CookieModel(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
