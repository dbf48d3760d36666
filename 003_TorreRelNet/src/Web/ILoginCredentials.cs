/*
 * Credentials contract exposing a header field name and value, plus validation.
 */
using System;

namespace TorreRel.Net.Web
{
	public interface ILoginCredentials
	{
		String Username { get; set; }
		String Password { get; set; }
		String FieldName { get; }
		String HeaderValue { get; }

		Boolean IsValid(String value);
	}
}
