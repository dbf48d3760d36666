/*
 * Gathers the details of an exception, plus facts about the runtime, the OS and the current user,
 * and posts them as form fields to a report server. The enum overload casts its value and hands
 * off to the int overload. That overload builds the fields, sets the Referer and credential
 * headers, and treats only a trimmed reply of "1" as success. Any failure during the upload gives
 * false.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Net;

using TorreRel.Net;
using TorreRel.Net.Web;
namespace TorreRel.Net.CrashReporting
{
    public static class WebCrashReport
    {
        public enum Applications
        {
            Unknown,
            CrashTestDummy,
            CoreMonitor,
            NETKey,
            ArmA2ML,
            WebComicDownloader,
            TouchRemote,
            GateKeeper,
            RegisterTaker
        }

        public static bool SendCrashReport(string reportServer, MD5Credentials credentials,
            string referer, Applications application, Exception ex)
        {
            // Enum members are numbered from zero in declared order, so TouchRemote is sent as
            // applicationid "6".
            return SendCrashReport(reportServer, credentials, referer, (int)application, ex);
        }

        public static bool SendCrashReport(string reportServer, MD5Credentials credentials,
            string referer, int applicationID, Exception ex)
        {
                    
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            nvc.Add("message", ex.Message);
            // StackTrace is null for an exception that was never thrown, and then an empty field
            // is sent; otherwise carriage returns and line feeds become '\0' characters.
            nvc.Add("stacktrace", ex.StackTrace != null ? ex.StackTrace.Replace('\r', '\0').Replace('\n', '\0'): "");
            nvc.Add("targetsite", ex.TargetSite != null ? ex.TargetSite.Name : "");
            nvc.Add("source", ex.Source);
            nvc.Add("osversion", Environment.OSVersion.VersionString);
            nvc.Add("netversion", Environment.Version.ToString());
            // This is the pointer size in bytes: "4" in a 32-bit process and "8" in a 64-bit one.
            nvc.Add("platform", IntPtr.Size.ToString());
            nvc.Add("applicationid", applicationID.ToString());
            // The version comes from the program's entry assembly, so the report describes the
            // application rather than this library; where a host has none, from the caller.
            nvc.Add("applicationversion", AssemblyInformation.GetAssemblyVersion(Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).ToString());
            nvc.Add("userprivileges", getUserPrivileges().ToString());
            System.Net.WebClient client = new System.Net.WebClient();
            client.Headers[HttpRequestHeader.Referer] = referer;
            // The credentials object names the header field and also supplies its value.
            client.Headers[credentials.FieldName] = credentials.HeaderValue;
            string response = null;
            try
            {
                response = Encoding.UTF8.GetString(
                    client.UploadValues(reportServer, nvc));
                
            }
            catch
            {
                return false;
            }
            // This line is reached only after a successful upload, so response has been set by
            // now.
            return (response.Trim() == "1");

        }
        static int getUserPrivileges()
        {
            WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            bool hasAdmin = wp.IsInRole(WindowsBuiltInRole.Administrator);
            bool hasGuest = wp.IsInRole(WindowsBuiltInRole.Guest);
            bool hasUser = wp.IsInRole(WindowsBuiltInRole.User);
            // The checks run from most to least privileged, so an administrator who is also in the
            // Users role reports Administrator.
            if (hasAdmin) return (int)PrivilegeLevels.Administrator;
            if (hasUser) return (int)PrivilegeLevels.Regular;
            if (hasGuest) return (int)PrivilegeLevels.Guest;
            return (int)PrivilegeLevels.Unknown;
        }

    }
}
