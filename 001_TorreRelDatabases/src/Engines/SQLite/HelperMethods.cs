using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Security.Permissions;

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
	}
}
