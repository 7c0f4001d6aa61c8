/*
 * Extension checks that every query or post parameter in a request config has a non-empty value. A
 * null dictionary and an empty one both pass. Keys are not checked, and a value of only spaces
 * passes because IsNullOrEmpty treats it as filled.
 */
using System.Collections.Generic;
using System.Linq;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    public static class RequestConfigValidator
    {
        public static bool ValidateQueryParameters(this IRequestConfig config)
        {
            var queryParameters = config.QueryParameters;

            if (queryParameters == null)
                return true;

            return queryParameters.Validate();
        }

        public static bool ValidatePostParameters(this IRequestConfig config)
        {
            var postParameters = config.PostParameters;

            if (postParameters == null)
                return true;

            return postParameters.Validate();
        }

        private static bool Validate(this IDictionary<string, string> dict)
        {
            return dict.All(pair => !string.IsNullOrEmpty(pair.Value));
        }
    }
}
