/*
 * Describes a numbered signing key, the fields read from its authority license text, and signing
 * of raw bytes.
 */
namespace Brimerel.Exactive.Licensing.Access
{
	using System;
	using System.Collections.Generic;

	public interface ISigner
	{
		int KeyNumber { get; }

		string Family { get; }

		string Version { get; }

		string Maintainer { get; }

		string Authority { get; }

		ICollection<string> Licenses { get; }

		DateTime Timeout { get; }

		byte[] SignData(byte[] data);
	}
}
