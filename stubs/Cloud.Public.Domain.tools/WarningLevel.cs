// Stand-in for the outside framework's WarningLevel (Cloud.Public.Domain.tools): the message id a
// parameter check raises with; Warning is 301, the id the other checks of the code pass.
namespace Cloud.Public.Domain.tools
{
    public static partial class WarningLevel
    {
        public const int Warning = 301;
    }
}
