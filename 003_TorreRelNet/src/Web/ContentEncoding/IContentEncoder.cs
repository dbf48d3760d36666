/*
 * Contract for a named byte encoding, with byte and string results.
 */
using System;

namespace TorreRel.Net.Web.ContentEncoding
{
	public interface IContentEncoder
	{
		String EncodingName { get; }

		Byte[] Encode(Byte[] data);
		String EncodedString(Byte[] data);
		Byte[] Decode(Byte[] data);
		String DecodedString(Byte[] data);
	}
}
