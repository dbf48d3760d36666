/*
 * Reads the [Option] attributes of the concrete type into Option objects, splits the command line
 * into words and assigns each word after the first to an option. It throws ArgumentException at
 * the first word that breaks an option's rules. The name lookup and the declared list hold the
 * same Option objects, so values recorded while parsing show through Options. ShowHeader and the
 * WriteLine overloads write usage text and messages to the console.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TorreRel.IO.CommandLineParsing.Options;

namespace TorreRel.IO.CommandLineParsing
{
    /// <summary>
    /// Parses a whole command line, program path first, into the options that the derived class
    /// declares with [Option]. Named options are written --name=value or --name value (the next
    /// word is taken when the option needs a value); other words fill the anonymous options in
    /// declaration order. Words may be quoted with ". Names ignore case. An unknown option, a
    /// missing or unwanted value, a repeated single option or a word no anonymous option takes
    /// throws ArgumentException.
    /// </summary>
    public abstract class CommandLineBase
    {
        /// <summary>
        /// Lookup for --name words. It also holds the anonymous options, so those can be given by
        /// name too. Two attributes whose names differ only in case make the constructor's Add
        /// throw.
        /// </summary>
        private Dictionary<string, Option> options = new Dictionary<string, Option>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Options in the order GetCustomAttributes returned them. Both the search for the next
        /// free anonymous option and the usage list follow this order.
        /// </summary>
        private List<Option> declared = new List<Option>();

        public Dictionary<string, Option> Options
        {
            get { return options; }
        }

        protected CommandLineBase(string commandLine)
        {
            foreach(OptionAttribute attribute in GetType().GetCustomAttributes(typeof(OptionAttribute), true)) {
                Option option = new Option(attribute);
                declared.Add(option);
                options.Add(attribute.Name, option);
            }
            List<string> words = Split(commandLine);
            // Starts at 1 because the first word is the program path.
            for(int i = 1; i < words.Count; i++) {
                string word = words[i];
                if(word.StartsWith("--")) {
                    // Splits at the first '=' only, so --filter=a=b gives the name filter and the
                    // value a=b. Writing --x= gives an empty value, which is still non-null.
                    string[] parts = word.Substring(2).Split(new char[] { '=' }, 2);
                    Option option;
                    if(!options.TryGetValue(parts[0], out option))
                        throw new ArgumentException("Unknown option: " + parts[0]);
                    string value = parts.Length > 1 ? parts[1] : null;
                    // Only a NeedsValue option takes the next word, even one that begins with --.
                    // A MayHaveValue option written bare stays present with no value.
                    if(value == null && option.Attribute.ValuePresence == OptionAttributeValuePresence.NeedsValue) {
                        if(i + 1 >= words.Count)
                            throw new ArgumentException("The option " + parts[0] + " needs a value");
                        value = words[++i];
                    }
                    if(value != null && option.Attribute.ValuePresence == OptionAttributeValuePresence.NoValue)
                        throw new ArgumentException("The option " + parts[0] + " takes no value");
                    Add(option, value);
                } else {
                    // Takes the first anonymous option that is still free. One that allows several
                    // values keeps every later word, so anonymous options after it are never
                    // filled.
                    Option anonymous = declared.Find(o => o.Attribute.IsAnonymous && (!o.IsPresent || o.Attribute.AllowMultiple));
                    if(anonymous == null)
                        throw new ArgumentException("Unexpected argument: " + word);
                    Add(anonymous, word);
                }
            }
        }

        /// <summary>
        /// Marks the option as given even without a value, so a bare flag shows up through
        /// IsPresent while Values stays empty.
        /// </summary>
        private static void Add(Option option, string value)
        {
            if(option.IsPresent && !option.Attribute.AllowMultiple)
                throw new ArgumentException("The option " + option.Attribute.Name + " may be given once");
            option.IsPresent = true;
            if(value != null)
                option.Values.Add(value);
        }

        private static List<string> Split(string commandLine)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            // A quote toggles quoting and is dropped, but it still opens a word. So a "b c"d gives
            // the words a and b cd, and "" gives an empty word.
            foreach(char c in commandLine) {
                if(char.IsWhiteSpace(c) && !quoted) {
                    if(word != null)
                        words.Add(word.ToString());
                    word = null;
                    continue;
                }
                if(word == null)
                    word = new StringBuilder();
                if(c == '"')
                    quoted = !quoted;
                else
                    word.Append(c);
            }
            if(word != null)
                words.Add(word.ToString());
            return words;
        }

        /// <summary>
        /// Writes the program's title and version, then its options.
        /// </summary>
        public virtual void ShowHeader()
        {
            Assembly assembly = GetType().Assembly;
            WriteLine(AssemblyInformation.GetAssemblyTitle(assembly) + " " + AssemblyInformation.GetAssemblyVersion(assembly));
            foreach(Option option in declared) {
                OptionAttribute a = option.Attribute;
                string usage = a.IsAnonymous ? "<" + a.Name + ">" : "--" + a.Name + (a.ValuePresence == OptionAttributeValuePresence.NoValue ? "" : "=<value>");
                WriteLine("  " + (a.IsOptional ? "[" + usage + "]" : usage) + (a.AllowMultiple ? " ..." : "") + "  " + a.ShortDescription);
            }
        }

        public void WriteLine(string text)
        {
            Console.WriteLine(text);
        }

        public void WriteLine(string text, ConsoleColor colour)
        {
            // Restores the colour that was in use before, so later output keeps it.
            ConsoleColor previous = Console.ForegroundColor;
            Console.ForegroundColor = colour;
            Console.WriteLine(text);
            Console.ForegroundColor = previous;
        }

        /// <summary>
        /// Writes count empty lines.
        /// </summary>
        public void WriteLine(int count)
        {
            for(int i = 0; i < count; i++)
                Console.WriteLine();
        }
    }
}
