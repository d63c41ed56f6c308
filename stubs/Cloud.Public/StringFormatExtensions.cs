// Stand-in for the outside framework's string extension FormatWith (Cloud.Public): the text with
// its {0}, {1}, ... places filled by string.Format.
namespace Cloud.Public
{
    public static partial class StringFormatExtensions
    {
        public static string FormatWith(this string format, params object[] args) { return string.Format(format, args); }
    }
}
