/*
 * Builds and checks a credentials header value: HeaderValue hashes "username:password" with MD5
 * and Base64-encodes it behind an "MD5 " prefix, and IsValid recomputes that value from the
 * current properties to compare an incoming one.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace TorreRel.Net.Web
{
	public class MD5Credentials : ILoginCredentials
	{
		public const String HeaderField = "Credentials";

		public MD5Credentials(String username, String password)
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
			get
			{
				MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
				return "MD5 " + Convert.ToBase64String(md5.ComputeHash(Encoding.ASCII.GetBytes(Username + ":" + Password)));
			}
		}

		private String getMD532(byte[] data)
		{
			String result = "";
			for (int i = 0; i < data.Length; i++)
			{
				result += data[i].ToString("X");
			}
			result = result.ToLower();
			return result;
		}

		public Boolean IsValid(String value)
		{
			// Null is rejected first because ValidateHeaderValue calls StartsWith directly on its
			// argument.
			if (value == null || !ValidateHeaderValue(value))
			{
				return false;
			}
			return FixedTimeEquals(value, HeaderValue);
		}

		private static Boolean FixedTimeEquals(String a, String b)
		{
			byte[] x = Encoding.ASCII.GetBytes(a);
			byte[] y = Encoding.ASCII.GetBytes(b);
			// Unequal lengths leave diff nonzero; the loop still checks every overlapping byte
			// without stopping at the first mismatch.
			int diff = x.Length ^ y.Length;
			for (int i = 0; i < x.Length && i < y.Length; i++)
			{
				diff |= x[i] ^ y[i];
			}
			return diff == 0;
		}

		public static Boolean ValidateHeaderValue(String value)
		{
			// Only the scheme prefix is checked here, not the Base64 part after it.
			if (value.StartsWith("MD5 "))
			{
				return true;
			}
			return false;
		}
	}
}
