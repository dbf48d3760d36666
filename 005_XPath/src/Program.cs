using System;
using System.Net;
using TorreRel.IO.CommandLineParsing;
using TorreRel.IO.CommandLineParsing.Options;
using TorreRel.HTMLParsing;
using HtmlAttribute = HtmlAgilityPack.HtmlAttribute;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;
using HtmlNode = HtmlAgilityPack.HtmlNode;
using HtmlNodeCollection = HtmlAgilityPack.HtmlNodeCollection;

namespace XPath
{
    //Create two options; an anonymous one that is required and can only be used once, which specifies the website to use, and another which is optional and can be used more than once, which specifies a cookie
    [Option("website", ShortDescription = "The web site address", LongDescription = "The path to the web page that should be opened", AllowMultiple = false, IsAnonymous = true, IsOptional = false, ValuePresence = OptionAttributeValuePresence.NeedsValue)]
    [Option("cookie", ShortDescription = "Cookie value", LongDescription = "The cookie that should be added", AllowMultiple = true, IsAnonymous = false, IsOptional = true, ValuePresence = OptionAttributeValuePresence.NeedsValue)]
    class Program : CommandLineBase
    {
        //Entry point of program
        static void Main(string[] args)
        {
            //Parse the command line Options
            new Program(Environment.CommandLine);
        }

        //Load the web page and run XPath queries against it
        public Program(string args) : base(args)
        {
            //Write the header of the application
            ShowHeader();

            // Read the value before the presence check; it is replaced below when the option is
            // absent.
            string website = Options["website"].Value;

            //If we don't have the site name specified, take it as an input from the user
            if (!Options["website"].IsPresent)
            {
                Console.Write("Enter URL: ");
                website = Console.ReadLine();
                Console.WriteLine();
            }
                

            //Print message that we are downloading URL
            WriteLine("Loading Web Page: " + website);
            //Load webpage
            var web = new HtmlWeb();

            //Add each cookie the user specifies
            if(Options["cookie"].HasValue)
            {
                //Make sure cookies are enabled
                web.UseCookies = true;

                //Make sure the pre-request method always returns true, so we can add cookies
                web.PreRequest = (request) => true;

                foreach (string cookie in Options["cookie"].Values)
                {
                    //Split the name and value of the cookie
                    string[] cookieValue = cookie.Split(new char[] { '=' }, 2);
                    // Split with a limit of 2 keeps any '=' inside the value, so "a=b=c" gives
                    // name "a" and value "b=c"; a cookie with no '=' gets an empty value.
                    web.Cookies.Add(new Cookie(cookieValue[0], cookieValue.Length > 1 ? cookieValue[1] : "", "/"));
                }
            }

            // Load happens after the cookie setup so the cookies go out with this request.
            HtmlDocument document = web.Load(website);

            //Write that the page has been loaded
            WriteLine("Page Loaded");
            WriteLine("Press Ctrl+C to exit");

            //If Ctrl+C was pressed, exit the following loop to exit the program
            bool done = false;
            // The handler only sets the flag, so the loop ends after the current query finishes
            // rather than the process exiting at once.
            Console.CancelKeyPress += (o, e) =>   { done = true;};

            //Continue asking query until the user has pressed Ctrl+C once
            while(!done)
            {
                // Any exception from a bad expression is caught so one malformed query does not
                // end the session.
                try
                {
                    WriteLine("Please Enter your XPath Expression:");

                    // ReadLine returns null at end of input, which ends the session.
                    string query = Console.ReadLine();
                    if (query == null)
                        break;
                    // The same query is run twice, once for a single attribute and once for nodes,
                    // so an attribute query and an element query both print something useful.
                    HtmlAttribute singleAttribute = document.DocumentNode.SelectSingleAttribute(query);
                    if (singleAttribute != null)
                    {
                        WriteLine("SelectSingleAttribute() Result:", ConsoleColor.Green);
                        WriteLine("\t[" + singleAttribute.Name + "=]" + singleAttribute.Value);
                        WriteLine("\tAbsolute XPath: " + singleAttribute.XPath, ConsoleColor.Blue);
                    }

                    HtmlNodeCollection nodes = document.DocumentNode.SelectNodes(query);
                    // A null collection means nothing matched, so nothing is printed for that
                    // case.
                    if (nodes != null)
                    {
                        foreach (HtmlNode node in nodes)
                        {
                            WriteLine("SelectNodes() Result:", ConsoleColor.Red);
                            WriteLine("\t" + node.Name);
                            foreach (HtmlAttribute attribute in node.Attributes)
                            {
                                WriteLine("\t\t[" + attribute.Name + "=]" + attribute.Value);
                            }
                            WriteLine("\tAbsolute XPath: " + node.XPath, ConsoleColor.Blue);
                            WriteLine(2);
                        }
                    }
                }
                catch
                {
                    WriteLine("There was an error caused by your last query");
                }
            }
        }

        //Overload the ShowHeader() so we can show a custom header
        public override void ShowHeader()
        {
            base.ShowHeader();
            WriteLine("This is an application designed to aid you in creating XPath queries for selecting images or links within a comic");
            WriteLine(2);
        }
    }
}
