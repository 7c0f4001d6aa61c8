/*
 * Resolves placeholder text in configuration values as their getters are read through a proxy.
 * Intercept calls the real getter, and HandleMatch rewrites a string, each list item or each
 * dictionary value. Each [@...] placeholder is replaced by what
 * RestExecutionContext.Current.GetResult returns for its MatchDetail. A value wrapped whole in
 * ${...} is then evaluated as an expression. Resolved collections are fresh copies, so the
 * target's own values stay unresolved.
 */
using System;
using System.Collections.Generic;
using Castle.DynamicProxy;
using ExpressionEvaluator;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    [Serializable]
    public class ConfigInterceptor : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            // Calls the target's getter directly by reflection with no arguments, which fits
            // because the selector only routes parameterless get_ methods here; the raw value is
            // resolved instead of proceeding.
            var value = invocation.Method.Invoke(invocation.InvocationTarget, null);

            switch (value)
            {
                case null:
                {
                    invocation.ReturnValue = null;
                    return;
                }
                case string text:
                {
                    // A string with no placeholder and no valid ${...} form comes back unchanged.
                    invocation.ReturnValue = HandleMatch(text, invocation.InvocationTarget, out var resolved) ? resolved : value;
                    return;
                }
                // Empty lists and dictionaries, and any other type, fall through to Proceed, which
                // returns the target's value as is.
                case IList<string> list when list.Count > 0:
                {
                    // Works on a copy; items that fail to resolve keep their original text at the
                    // same index, and dictionary entries below are handled the same way.
                    var resolvedList = new List<string>(list);
                    for (var index = 0; index < list.Count; index++)
                    {
                        if (HandleMatch(list[index], invocation.InvocationTarget, out var item))
                        {
                            resolvedList[index] = item;
                        }
                    }

                    invocation.ReturnValue = resolvedList;
                    return;
                }
                case IDictionary<string, string> dictionary when dictionary.Count > 0:
                {
                    var resolvedDictionary = new Dictionary<string, string>(dictionary);
                    foreach (var key in dictionary.Keys)
                    {
                        if (HandleMatch(dictionary[key], invocation.InvocationTarget, out var entry))
                        {
                            resolvedDictionary[key] = entry;
                        }
                    }

                    invocation.ReturnValue = resolvedDictionary;
                    return;
                }
            }

            invocation.Proceed();
        }

        /// <summary>
        /// Succeeds only when the whole string is ${...} with non-blank content that the expression
        /// library compiles and evaluates; any exception while doing so yields false and a null
        /// result.
        /// </summary>
        private static bool TryEvaluateExpression(string str, out string result)
        {
            result = null;

            var match = RegExConstants.EvaluateExpressionRegex.Match(str);
            if (!match.Success)
            {
                return false;
            }

            var expression = match.Groups[RegExConstants.Expression]?.Value;
            if (string.IsNullOrWhiteSpace(expression))
            {
                return false;
            }

            try
            {
                var compiled = new CompiledExpression(expression);
                result = compiled.Eval().ToString();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true whenever at least one placeholder matched, or when the whole string is a
        /// valid ${...} expression; a null input is treated as empty.
        /// </summary>
        public static bool HandleMatch(string str, object invocationTarget, out string result)
        {
            str = str ?? string.Empty;
            var match = RegExConstants.ParameterRegex.Match(str);
            if (!match.Success)
            {
                return TryEvaluateExpression(str, out result);
            }

            var position = 0;
            result = string.Empty;

            // Rebuilds the string left to right, appending the literal text since the last match
            // and then the resolved value: for "a[@S.x.y]b" with a lookup returning 5, the loop
            // yields "a5" and the tail step below adds "b".
            do
            {
                var execParams = match.Groups[RegExConstants.ExecParams]?.Value;
                // A match with execParams uses them as Path instead of the property path, and a
                // match without an action is flagged as in memory.
                var isExecutable = !string.IsNullOrWhiteSpace(execParams);
                var isInMemory = string.IsNullOrWhiteSpace(match.Groups[RegExConstants.ActionName]?.Value);

                var detail = new MatchDetail
                    {
                        Value = str,
                        Start = match.Index,
                        Length = match.Length,
                        Section = match.Groups[RegExConstants.Section]?.Value,
                        Action = match.Groups[RegExConstants.ActionName]?.Value,
                        Path = isExecutable ? execParams : match.Groups[RegExConstants.PropertyPath]?.Value,
                        Expression = match.Value,
                        Numbers = match.Groups[RegExConstants.Numbers]?.Value,
                        IsExecutable = isExecutable,
                        IsInMemory = isInMemory
                    };

                result = result + str.Substring(position, detail.Start - position);

                var value = RestExecutionContext.Current.GetResult(detail, invocationTarget);
                // A null or BSON-null lookup contributes nothing, so that placeholder simply
                // disappears from the output.
                if (value != null && !value.IsBsonNull)
                {
                    result = string.Concat(result, value);
                }

                // Advances past the whole match so the next literal slice starts right after it.
                position = detail.Start + detail.Expression.Length;
                match = match.NextMatch();
            } while (match.Success);

            if (position < str.Length)
            {
                result = result + str.Substring(position, str.Length - position);
            }

            // After substitution the combined text is tried once more as ${...}, so placeholders
            // can feed an expression; if that fails the substituted text stands.
            if (TryEvaluateExpression(result, out var evaluated))
            {
                result = evaluated;
            }

            return true;
        }
    }
}
