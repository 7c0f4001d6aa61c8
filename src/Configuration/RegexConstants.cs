/*
 * Holds the compiled placeholder and ${...} patterns that ConfigInterceptor matches, the group
 * names it reads, and marker strings.
 */
using System.Text.RegularExpressions;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    internal static class RegExConstants
    {
        const RegexOptions options = RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private const string regexPattern =
            @"\[@(?<section>\w+)(\.(?<action>\w+)((?<propertyPath>(\.\w+(\.\w+)*))|(?<execParams>.@((~\w+(\.\w+)*)|(\.(\w|[#])+(\.(\w|[#])+)*))))|\s*(?<num>(([+]|[-])\s*\d+\s*)))?\]";

        internal static readonly Regex ParameterRegex = new Regex(regexPattern, options);

        private const string evaluateExpressionRegexPattern  = @"^\${(?<expression>.*)\}$";

        internal static readonly Regex EvaluateExpressionRegex = new Regex(evaluateExpressionRegexPattern, options);

        /// <summary>
        /// Must equal the group names in the patterns above, since groups are looked up by these
        /// strings.
        /// </summary>
        internal const string Expression = "expression";
        internal const string ExecParams = "execParams";
        internal const string Section = "section";
        internal const string ActionName = "action";
        internal const string PropertyPath = "propertyPath";
        internal const string Numbers = "num";

        internal const string Results = ".@~";
        internal const string Content = ".@.";
        internal const string CurrentDoc = @".@~Doc.";
        internal const string AllDocs = @".@~Doc.All";
        internal const string Cookies = @".@~Cookies";

        internal const string FirstItemOfArray = "#firstItem";
        internal const string LastItemOfArray = "#lastItem";
    }
}
