using System;
using System.Collections.Generic;
using System.IO;
namespace TorreRel.Net.Web
{
    /// <summary>
    /// Represents a general path, where data can be returned from
    /// </summary>
    public abstract class WebPathBase
    {
        bool handleContinueHeader = true;
        public WebPathBase()
        {
            Users = new List<TorreRel.Net.Web.ILoginCredentials>();
        }
        /// <summary>
        /// returns the last time this path was accessed
        /// </summary>
        public virtual DateTime LastAccess { get; set; }
        /// <summary>
        /// Returns the amount of time since the last access time, after which
        /// this content can be removed by the host
        /// </summary>
        public virtual TimeSpan ExpiryPeriod { get; set; }
        /// <summary>
        /// Returns the path to which this handler is bound
        /// </summary>
        /// <example>
        /// /index.html
        /// </example>
        public virtual string Path { get; set; }
        /// <summary>
        /// Returns whether a handler has been specified to handle the dynamic responses
        /// to this web path and web request
        /// 
        /// the result is true when a WebHandler has been set for this web path handler
        /// </summary>
        public virtual bool HandlesArguments
        {
            get
            {
                return this.RequestHandler != null;
            }
        }
        /// <summary>
        /// Returns the data sent back to the host in response to the clients
        /// web request.
        /// </summary>
        public virtual string Response { get; set; }

        /// <summary>
        /// Returns the list of valid get and post properties required in order to access this 
        /// web path
        /// 
        /// This can be null if no specific users are required
        /// </summary>
        public virtual List<TorreRel.Net.Web.ILoginCredentials> Users
        { get; set; }

        /// <summary>
        /// indicate whether authorization is being post-processed
        /// 
        /// By default, this is set to false, which means the host handles authorization
        /// 
        /// Set to true if you want to provide your own "Not Authorized" responses
        /// and instead manually compare the GET or POST fields to the WebUser information
        /// </summary>
        public virtual bool HandleAuthorizationManually { get; set; }

        /// <summary>
        /// Returns the methods that are invoked in order to satisfy a client web request
        /// 
        /// This can be null if non are specified
        /// </summary>
        public virtual RequestProcessor RequestHandler
        { get; set; }
        /// <summary>
        /// Returns whether the host should handle when a client sends an Expect: 100-continue header
        /// 
        /// The default is True, in which case the host will automatically send a 100 Continue header to the client 
        /// before requesting the POST of the remainder of the http headers
        /// </summary>
        /// <remarks>
        /// RFC 2616 Definition of 100 continue code:
        /// 
        /// Client can precede data with a 100 continue header
        /// Server can return a unsupported message code of 100, which means it doesnt support requests with a continue header
        /// 
        /// The meaning of this code is to make requests more efficient by only sending actual request data to all of the recipients 
        /// of the host, if the server supports continue headers, and the client has specified it
        /// </remarks>
        public virtual bool HandleContinueHeader
        {
            get { return handleContinueHeader; }
            set { handleContinueHeader = value; }
        }
        bool requireAuth = true;
        public virtual bool RequireAuthentication
        {
            get { return requireAuth; }
            set { requireAuth = value; }
        }
        protected virtual bool RequiresAuthentication
        {
            // Authentication is needed only when the flag is set and Users holds at least one
            // entry; a null or empty list means this path has no login of its own.
            get
            {
                if (requireAuth)
                    if (this.Users != null)
                        return this.Users.GetEnumerator().MoveNext();
                return false;
            }
        }

        internal virtual WebResponse PreUserRequestHandler(WebRequest request)
        {
            try
            {
                LastAccess = DateTime.Now;
                // Authorization is always enforced by the host unless manual handling is on and a
                // RequestHandler exists to do it; with no handler, manual mode still falls back to
                // the host check.
                if ((!HandleAuthorizationManually && !IsAuthorisedUser(request)) || (HandleAuthorizationManually && RequestHandler == null && !IsAuthorisedUser(request)))
                {
                    return new WebAuthorizationResponse(request);
                }
                // An Expect header answers with a bare header only when nothing has been posted
                // and no body has arrived yet; "100-continue" gets 100 when enabled, any other
                // expectation or a disabled flag gets 417.
                if (request.HTTPProperties["Expect"] != null && request.POST.Count == 0)
                    if (request.Data == null || request.Data.Length == 0)
                        if (request.HTTPProperties["Expect"].Equals("100-continue", StringComparison.InvariantCultureIgnoreCase) && handleContinueHeader)
                            return new HeaderResponse(HTTPHeaderCode.Continue, request);
                        else
                            return new HeaderResponse(new HTTPHeaderCode(417, "Expectation Failed", false), request);
                
                // Reaching this point means access was already granted, so IsAuthenticated only
                // tells the handler whether credentials matched or no login is required anywhere.
                if (RequestHandler != null)
                {
                    if (IsAuthorisedUser(request))
                    {
                        request.IsAuthenticated = true;
                        request.Credentials = GetCredentials(request);
                    }
                    else if (!RequiresAuthentication && !WebHostRequiresAuthentication(request.HostListener))
                    {
                        request.IsAuthenticated = true;
                        request.Credentials = null;
                    }
                    else
                        request.IsAuthenticated = false;
                    return RequestHandler.Invoke(request);
                }
                else
                    return new WebResponse(this.Response, request);
            }
            catch
            {
                return new WebResponse("The server encountered an error", "text/plain", HTTPHeaderCode.ServerError, request);
            }
        }
        protected bool WebHostRequiresAuthentication(WebHostBase host)
        {
            if (host.Users != null)
                return host.Users.GetEnumerator().MoveNext();
            return false;
        }

        /// <summary>
        /// Everyone passes when the path flag is off, or when neither this path nor the host lists
        /// any users.
        /// </summary>
        protected virtual bool IsAuthorisedUser(WebRequest request)
        {
            //if no authorization, then everyone is authorized
            if (!RequireAuthentication || (!RequiresAuthentication && !WebHostRequiresAuthentication(request.HostListener)))
                return true;
            var creds = GetCredentials(request);
            if (creds == null)
                return false;
            // Basic credentials created from the header only pass if the lists' Contains treats
            // them as equal to a listed user.
            if (Users != null && Users.Contains(creds))
                return true;
            if (request.HostListener.Users != null && request.HostListener.Users.Contains(creds))
                return true;
            return false;
        }

        /// <summary>
        /// Path users are tried before host users, and header credentials before the Authorization
        /// header; the first valid match is returned, or null when nothing matches.
        /// </summary>
        protected virtual ILoginCredentials GetCredentials(WebRequest request)
        {
            //if any user credentials are accurate, we validate
            if (Users != null)
                foreach (var user in Users)
                    if (request.HTTPProperties[user.FieldName] != null && user.IsValid(request.HTTPProperties[user.FieldName]))
                    {
                        string value = request.HTTPProperties[user.FieldName].Trim();
                        if (user.HeaderValue == value)
                            return user;
                    }

            if (request.HostListener.Users != null)
                foreach (var user in request.HostListener.Users)
                    if (request.HTTPProperties[user.FieldName] != null && user.IsValid(request.HTTPProperties[user.FieldName]))
                    {
                        string value = request.HTTPProperties[user.FieldName].Trim();
                        if (user.HeaderValue == value)
                            return user;
                    }

            //if Basic Credentials are enabled, we validate
            if (request.HTTPProperties["Authorization"] != null)
                if (BasicCredentials.ValidateHeaderValue(request.HTTPProperties["Authorization"]))
                {
                    return BasicCredentials.Create(request.HTTPProperties["Authorization"]);
                }
            return null;
        }
        bool sendPacket(Stream netStream, WebPacket packet)
        {
            byte[] dat;
            try
            {
                dat = packet.PacketData;
                // The write is waited for, so packets go out in order and all of them have gone
                // out before the host may close the connection.
                netStream.EndWrite(netStream.BeginWrite(dat, 0, dat.Length, null, null));
                packet.Parent.Request.HostListener.OnDataSent(dat);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sends back headers in response to a web request
        /// </summary>
        internal virtual bool SendResponse(Stream netStream, WebResponse response)
        {
            // Packets are sent in order; returning false stops the whole response at the first
            // packet that fails three times.
            foreach (WebPacket packet in response.DataPackets)
            {
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        //Try to send the packet 3 times
                        if (!sendPacket(netStream, packet))
                            throw new IOException("The packet could not be sent");
                        break;
                    }
                    catch
                    {
                        if (i == 2) return false;
                    }
                }
            }
            return true;
        }
    }
}
