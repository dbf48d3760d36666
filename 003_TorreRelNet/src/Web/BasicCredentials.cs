/*
 * Holds a user name and password, builds the Basic header value from them and parses such values
 * back. Decode is the one parser behind both ValidateHeaderValue and Create. Equality compares the
 * name and password of any ILoginCredentials.
 */
using System;
using System.Text;

namespace TorreRel.Net.Web
{
    /// <summary>
    /// HTTP Basic credentials, sent as "Authorization: Basic base64(user:password)". They equal
    /// any credentials with the same user name and password.
    /// </summary>
    public class BasicCredentials : ILoginCredentials
    {
        public const String HeaderField = "Authorization";

        public BasicCredentials(String username, String password)
        {
            Username = username;
            Password = password;
        }

        public String Username { get; set; }
        public String Password { get; set; }

        public String FieldName
        {
            get { return HeaderField; }
        }

        public String HeaderValue
        {
            // User a and password b give "a:b", so the value is "Basic YTpi".
            get { return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password)); }
        }

        public Boolean IsValid(String value)
        {
            // Trims the given value, but the comparison is case-sensitive, including the word
            // Basic.
            return value != null && value.Trim() == HeaderValue;
        }

        /// <summary>
        /// Whether the value is "Basic " followed by the base64 of "user:password".
        /// </summary>
        public static Boolean ValidateHeaderValue(String value)
        {
            return Decode(value) != null;
        }

        public static BasicCredentials Create(String value)
        {
            String decoded = Decode(value);
            if (decoded == null)
                throw new ArgumentException("Not a Basic credentials header value", "value");
            int colon = decoded.IndexOf(':');
            // Splits at the first colon, so a password may itself hold colons. Decode has already
            // ensured that at least one colon exists.
            return new BasicCredentials(decoded.Substring(0, colon), decoded.Substring(colon + 1));
        }

        private static String Decode(String value)
        {
            if (value == null || !value.StartsWith("Basic "))
                return null;
            try
            {
                // Skips the six characters of "Basic ". Bad base64 throws FormatException, which
                // is turned into null below.
                String decoded = Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(6).Trim()));
                return decoded.IndexOf(':') < 0 ? null : decoded;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public override Boolean Equals(Object obj)
        {
            ILoginCredentials other = obj as ILoginCredentials;
            return other != null && other.Username == Username && other.Password == Password;
        }

        public override int GetHashCode()
        {
            // Hashes the same joined text that HeaderValue encodes.
            return (Username + ":" + Password).GetHashCode();
        }
    }
}
