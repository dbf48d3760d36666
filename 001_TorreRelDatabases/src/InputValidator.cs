using System;
using System.Linq;

namespace TorreRel.Databases
{
    internal static class InputValidator
    {
        /// <summary>
        /// The characters that let an unquoted name or type end its place in a statement.
        /// </summary>
        private static readonly char[] unsafeCharacters = { '\'', '"', '`', ';', ',', '\\' };

        /// <summary>
        /// A safe name holds only letters, digits, '_' and '-'.
        /// </summary>
        public static bool IsSafeInput(string input)
        {
            return input != null && input.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');
        }

        /// <summary>
        /// Removes the given characters, or the unsafe set when none are given.
        /// </summary>
        public static string RemoveUnsafeCharacters(string input, params char[] characters)
        {
            if(input == null)
                return null;
            char[] remove = characters.Length == 0 ? unsafeCharacters : characters;
            return new string(input.Where(c => !remove.Contains(c)).ToArray());
        }
    }
}
