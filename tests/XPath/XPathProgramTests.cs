/*
 * Tests the XPath console program and a command-line parser. A loopback server serves a fixed HTML
 * page and stores the last Cookie header. Each test starts XPath.exe, collects its standard output
 * asynchronously into a shared buffer and feeds it lines through standard input. WaitFor polls
 * that buffer until the expected text appears. The last test declares an options class through
 * attributes and checks which command lines the parser accepts or rejects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using TorreRel.IO.CommandLineParsing;
using TorreRel.IO.CommandLineParsing.Options;
using Xunit;

namespace TorreRel.Tests.XPath
{
    public class XPathProgramTests : IDisposable
    {
        private readonly LoopbackServer server;
        private readonly string url;
        /// <summary>
        /// Written on the server thread, then read by the test once the program has printed the
        /// page output.
        /// </summary>
        private string cookies;

        public XPathProgramTests()
        {
            server = new LoopbackServer("/page/", context => {
                cookies = context.Request.Headers["Cookie"];
                context.Response.ContentType = "text/html";
                // One paragraph and two images, one of which has an alt attribute, give the
                // queries a single match, several matches and an attribute match.
                return "<html><body><p id=\"c\">text</p><img src=\"a.png\" alt=\"x\"><img src=\"b.png\"></body></html>";
            });
            url = server.Url;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private static Process Start(string arguments, StringBuilder output)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XPath.exe"), arguments) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            Process process = Process.Start(info);
            // Output lines arrive on a thread-pool thread, so every access to the buffer locks it;
            // the null Data at end of stream adds an empty line.
            process.OutputDataReceived += (o, e) => { lock(output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        private static string WaitFor(StringBuilder output, string text)
        {
            // Polls every 100 ms for up to 300 tries, about 30 seconds. It returns the whole
            // output so far, not just the matching part.
            for(int i = 0; i < 300; i++) {
                lock(output)
                    if(output.ToString().Contains(text))
                        return output.ToString();
                Thread.Sleep(100);
            }
            lock(output)
                throw new TimeoutException("Not seen: " + text + "\n" + output);
        }

        [Fact]
        public void LoadsThePageWithCookiesAndAnswersQueriesUntilCtrlC()
        {
            StringBuilder output = new StringBuilder();
            // Passes one cookie as --cookie=value and one as a separate quoted argument; both must
            // reach the server joined as "session=abc; theme=dark".
            Process process = Start(url + " --cookie=session=abc --cookie \"theme=dark\"", output);
            try {
                WaitFor(output, "Please Enter your XPath Expression:");
                // "//table" matches nothing and only reprompts, "//p[" is invalid and prints the
                // error, and "//p" must still work afterwards, as the sequence checked below
                // shows.
                foreach(string query in new[] { "//img/@src", "//table", "//p[", "//p" })
                    process.StandardInput.WriteLine(query);
                // Waits for the output of the last query, so all earlier answers are already in
                // the buffer.
                string text = WaitFor(output, "Absolute XPath: /html[1]/body[1]/p[1]");
                Assert.StartsWith("XPath 1.0.0.0", text);
                // Removes carriage returns so the expected text uses '\n' on every platform.
                Assert.Contains("Loading Web Page: " + url + "\nPage Loaded", text.Replace("\r", ""));
                Assert.Equal("session=abc; theme=dark", cookies);
                Assert.Contains("SelectSingleAttribute() Result:\n\t[src=]a.png\n\tAbsolute XPath: /html[1]/body[1]/img[1]/@src[1]", text.Replace("\r", ""));
                Assert.Contains("\tAbsolute XPath: /html[1]/body[1]/img[2]", text);
                Assert.Contains("Please Enter your XPath Expression:\nPlease Enter your XPath Expression:\nThere was an error caused by your last query\nPlease Enter your XPath Expression:\nSelectNodes() Result:\n\tp\n", text.Replace("\r", ""));

                // Sends SIGINT through the kill command, like Ctrl+C; the program must then exit
                // within 10 seconds.
                Process.Start("kill", "-INT " + process.Id).WaitForExit();
                Assert.True(process.WaitForExit(10000));
            } finally {
                // Still-running processes are killed so a failed assertion leaves no orphan
                // behind.
                if(!process.HasExited)
                    process.Kill();
            }
        }

        [Fact]
        public void AsksForTheUrlWhenNotGiven()
        {
            StringBuilder output = new StringBuilder();
            Process process = Start("", output);
            try {
                // With no URL argument the program prints its introduction and then reads the URL
                // from standard input.
                WaitFor(output, "This is an application");
                process.StandardInput.WriteLine(url);
                string text = WaitFor(output, "Page Loaded");
                Assert.Contains("Enter URL: \nLoading Web Page: " + url, text.Replace("\r", ""));
            } finally {
                process.Kill();
            }
        }

        /// <summary>
        /// "input" takes the one value without an option name, "define" may repeat, "verbose" must
        /// have no value, and "level" may appear with or without one.
        /// </summary>
        [Option("input", IsAnonymous = true, ValuePresence = OptionAttributeValuePresence.NeedsValue)]
        [Option("define", AllowMultiple = true, ValuePresence = OptionAttributeValuePresence.NeedsValue)]
        [Option("verbose", ValuePresence = OptionAttributeValuePresence.NoValue)]
        [Option("level")]
        private class Options : CommandLineBase
        {
            public Options(string commandLine) : base(commandLine) { }
        }

        [Fact]
        public void CommandLineRules()
        {
            // The first token is the program path, quoted because it has spaces. Option names
            // match regardless of case, as --DEFINE shows, and quoted values keep their spaces.
            Options o = new Options("\"/path with space/prog.exe\" --define a=1 \"in put.txt\" --DEFINE=\"b = 2\" --verbose");
            Assert.Equal("in put.txt", o.Options["input"].Value);
            Assert.Equal(new[] { "a=1", "b = 2" }, o.Options["define"].Values);
            Assert.True(o.Options["verbose"].IsPresent);
            Assert.False(o.Options["verbose"].HasValue);
            Assert.False(o.Options["level"].IsPresent);
            // An absent option reports not present and a null value.
            Assert.Null(o.Options["level"].Value);
            Assert.True(new Options("prog --level").Options["level"].IsPresent);
            Assert.Equal("3", new Options("prog --level=3").Options["level"].Value);

            Assert.Throws<ArgumentException>(() => new Options("prog --unknown=1"));
            // Rejected cases are an unknown option, a missing required value, a value on a
            // no-value option, a repeated single option and a second anonymous value.
            Assert.Throws<ArgumentException>(() => new Options("prog --define"));
            Assert.Throws<ArgumentException>(() => new Options("prog --verbose=yes"));
            Assert.Throws<ArgumentException>(() => new Options("prog --level=1 --level=2"));
            Assert.Throws<ArgumentException>(() => new Options("prog one two"));
        }
    }
}
