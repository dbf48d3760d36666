using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Security.Permissions;
using Microsoft.Data.Sqlite;

namespace TorreRel.Databases.Engines.SQLite
{
	internal static class HelperMethods
	{
		#region Medium Trust

		/// <summary>
		/// This always returns false, so any caller that branches on it always takes the full-trust
		/// path.
		/// </summary>
		public static bool IsRunningMediumTrust()
		{
			return false;
		}
		#endregion

		/// <summary>
		/// The text of the connection's last SQLite error: "not an error" after success.
		/// </summary>
		public static string GetLastError(this SqliteCommand cmd)
		{
			return SQLitePCL.raw.sqlite3_errmsg(cmd.Connection.Handle).utf8_to_string();
		}
	}
}
