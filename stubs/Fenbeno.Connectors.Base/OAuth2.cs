// Stand-in for the data-import host's SDK OAuth2 part. The sign-in service is not rebuilt: the
// client keeps the access token it is given and hands it out; it never refreshes.
using System;
using System.IO;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.Base.OAuth2
{
    /// <summary>
    /// The OAuth2 file named by the connector's settings.
    /// </summary>
    public class OAuth2Config
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }

    public abstract class OAuth2Client
    {
        public string AccessToken { get; protected set; }
    }

    /// <summary>
    /// Keeps the access token it is given; the client id, secret, refresh token and expiry would
    /// serve a refresh, which this stand-in never makes.
    /// </summary>
    public class RestOAuth2Client : OAuth2Client
    {
        public RestOAuth2Client(string clientId, string clientSecret, string accessToken, string refreshToken, DateTime expireAt)
        {
            AccessToken = accessToken;
        }
    }

    public static class OAuth2ClientBuilder
    {
        public static OAuth2Config Parse(string path)
        {
            return JsonConvert.DeserializeObject<OAuth2Config>(File.ReadAllText(path)) ?? new OAuth2Config();
        }

        /// <summary>
        /// A builder that takes the client id and secret which the OAuth2 file lacks.
        /// </summary>
        public static Func<string, string, OAuth2Client> GetOAuth2ClientBuilder(string path, string accessToken, string refreshToken, DateTime expireAt)
        {
            return (clientId, clientSecret) => new RestOAuth2Client(clientId, clientSecret, accessToken, refreshToken, expireAt);
        }

        public static OAuth2Client CreateOAuth2Client(OAuth2Config config, string accessToken, string refreshToken, DateTime expireAt)
        {
            return new RestOAuth2Client(config.ClientId, config.ClientSecret, accessToken, refreshToken, expireAt);
        }
    }
}
