using System;
using System.Net;
using System.Collections.Generic;

namespace TorreRel.Net.Web
{
	/// <summary>
	/// Represents a base HTTP request
	/// </summary>
	public class WebRequest : EventArgs
	{
		/// <summary>
		/// Gets the client instance that serviced this request
		/// </summary>
		public WebHostBase HostListener { get; private set; }
		/// <summary>
		/// Gets the client associated with this request
		/// </summary>
		public WebClient Client { get; private set; }
		/// <summary>
		/// Gets the full URl requested
		/// </summary>
		public URL RequestURL { get; private set; }
		/// <summary>
		/// Gets the path requested
		/// </summary>
		public String RequestPath { get; private set; }
		/// <summary>
		/// Gets the user agent of the request
		/// </summary>
		public String UserAgent
		{
			get { return HTTPProperties["User-Agent"]; }
		}
		/// <summary>
		/// Gets the page being requested
		/// </summary>
		public WebPathBase RequestedPage { get; private set; }
		/// <summary>
		/// Gets the data associated with this request (POST information)
		/// </summary>
		public byte[] Data { get; private set; }
		/// <summary>
		/// Gets or sets the HTTP version requested
		/// </summary>
		public Version HTTPVersion { get; set; }
		/// <summary>
		/// Gets the protocol being used
		/// </summary>
		public Protocol RequestType { get; private set; }
		/// <summary>
		/// Gets the unified GET/POST arguments received by the server
		/// </summary>
		public WebPropertyList Arguments { get; private set; }
		/// <summary>
		/// Gets the GET arguments received by the server
		/// </summary>
		public WebPropertyList GET { get; private set; }
		/// <summary>
		/// Gets the POST arguments received by the server
		/// </summary>
		public WebPropertyList POST { get; private set; }
		/// <summary>
		/// Gets the arguments to this request in the form of an encoded string
		/// </summary>
		public String ArgumentsString
		{
			get
			{
				// GET requests return the raw query string as received.
				if (RequestType == Protocol.GET) { return RequestURL.Query; }
				String args = "";
				foreach (var arg in Arguments)
				{
					// Keys and values are joined unencoded; {a=1, b=2} becomes "a=1&b=2" once the
					// trailing '&' is removed below.
					args += arg.Key + "=" + arg.Value + "&";
				}
				// Removes the trailing '&'; no arguments gives an empty string.
				if (args.Length > 0) { args = args.Remove(args.Length - 1); }
				return args;
			}
		}
		/// <summary>
		/// Gets the HTTP properties of this request
		/// </summary>
		public WebPropertyList HTTPProperties { get; private set; }
		/// <summary>
		/// Returns true if this request has any arguments
		/// </summary>
		public bool HasArguments
		{
			get
			{
				if (Arguments == null) { return false; }
				// True as soon as one entry exists, without counting the list.
				return Arguments.GetEnumerator().MoveNext();
			}
		}
		/// <summary>
		/// Gets a value indicating whether or not this client has been authenticated.
		/// </summary>
		public bool IsAuthenticated { get; internal set; }
		/// <summary>
		/// Gets the credentials sent to the server.
		/// </summary>
		public ILoginCredentials Credentials { get; internal set; }

		/// <summary>
		/// A null list keeps the current GET or POST, then Arguments is rebuilt from both.
		/// </summary>
		internal void UpdateArguments(WebPropertyList get, WebPropertyList post)
		{
			GET = get ?? GET;
			POST = post ?? POST;
			// Arguments is never null here, since both constructors assign it.
			Arguments.Clear();
			// GET entries go in before POST entries, the same order the constructor uses.
			foreach (var item in GET)
			{
				Arguments.Add(item.Key, item.Value);
			}
			foreach (var item in POST)
			{
				Arguments.Add(item.Key, item.Value);
			}
		}

		internal void UpdateData(byte[] data)
		{
			Data = data;
		}

		/// <summary>
		/// Initializes a new WebRequest instance
		/// </summary>
		/// <param name="hostListener">The WebHostBase that processed this request</param>
		/// <param name="requestedPage">The WebPathBase that was used to process this request</param>
		/// <param name="requestUri">The URL requested</param>
		/// <param name="requestType">The protocol of the request</param>
		/// <param name="httpVersion">The HTTP version of the request</param>
		/// <param name="properties">The HTTP properties of the request</param>
		/// <param name="get">The GET arguments of the request</param>
		/// <param name="post">The POST arguments of the request</param>
		/// <param name="client">The client associated with this request</param>
		public WebRequest(WebHostBase hostListener, WebPathBase requestedPage, URL requestUri, Protocol requestType, Version httpVersion, WebPropertyList properties, WebPropertyList get, WebPropertyList post, WebClient client)
		{
			HostListener = hostListener;
			RequestedPage = requestedPage;
			RequestURL = requestUri;
			RequestType = requestType;
			HTTPVersion = httpVersion;
			HTTPProperties = properties;
			Arguments = new WebPropertyList();
			// Null GET or POST lists become empty lists, so the loops below and later readers
			// never see null.
			POST = post ?? new WebPropertyList();
			GET = get ?? new WebPropertyList();
			// Arguments holds every GET entry followed by every POST entry.
			foreach (var item in GET)
			{
				Arguments.Add(new KeyValuePair<String, String>(item.Key, item.Value));
			}
			foreach (var item in POST)
			{
				Arguments.Add(new KeyValuePair<String, String>(item.Key, item.Value));
			}
			Client = client;
		}
		/// <summary>
		/// Initializes a new WebRequest instance
		/// </summary>
		/// <param name="hostListener">The WebHostBase that processed this request</param>
		/// <param name="requestedPage">The WebPathBase that was used to process this request</param>
		/// <param name="requestUri">The URL requested</param>
		/// <param name="requestType">The protocol of the request</param>
		/// <param name="httpVersion">The HTTP version of the request</param>
		/// <param name="properties">The HTTP properties</param>
		/// <param name="get">The GET arguments of the request</param>
		/// <param name="data">The post data of the request</param>
		/// <param name="client">The client associated with this request</param>
		public WebRequest(WebHostBase hostListener, WebPathBase requestedPage, URL requestUri, Protocol requestType, Version httpVersion, WebPropertyList properties, WebPropertyList get, byte[] data, WebClient client)
		{
			HostListener = hostListener;
			RequestedPage = requestedPage;
			RequestURL = requestUri;
			RequestType = requestType;
			Arguments = new WebPropertyList();
			// A null GET list becomes an empty list.
			GET = get ?? new WebPropertyList();
			// Arguments holds only GET entries here, because the body is not parsed into
			// arguments.
			foreach (var item in GET)
			{
				Arguments.Add(new KeyValuePair<String, String>(item.Key, item.Value));
			}
			// POST stays empty until UpdateArguments supplies parsed values.
			POST = new WebPropertyList();
			HTTPVersion = httpVersion;
			HTTPProperties = properties;
			Data = data;
			Client = client;
		}
	}
}
