/*
 * Stores signing keys under numbered subkeys of a path in the current user's registry, each
 * holding a PrivateKey XML string and a License authority text. SetLicenseInformation parses the
 * authority text before writing it. EnumKeys lists the numbered subkeys, and LoadKey turns one of
 * them back into a Signer.
 */
namespace Brimerel.Exactive.Licensing.Access
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Microsoft.Win32;

	public static class KeyLoader
	{
		public static IEnumerable<int> EnumKeys(string registryPath)
		{
			var keyNumbers = new List<int>();
			using (var key = Registry.CurrentUser.OpenSubKey(registryPath))
			{
				if (key != null)
				{
					foreach (var name in key.GetSubKeyNames())
					{
						int keyNumber;
						// NumberStyles.None accepts only plain digits, so a subkey named "3"
						// counts while "-3", " 3" or "abc" are skipped.
						if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out keyNumber))
						{
							keyNumbers.Add(keyNumber);
						}
					}
				}
			}
			return keyNumbers;
		}

		public static ISigner LoadKey(int keyNumber, string registryPath)
		{
			using (var key = Registry.CurrentUser.OpenSubKey(KeyPath(keyNumber, registryPath)))
			{
				var privateKey = key == null ? null : key.GetValue("PrivateKey") as string;
				// A missing subkey and an empty or missing PrivateKey value are both reported as
				// no deposited key.
				if (String.IsNullOrEmpty(privateKey))
				{
					throw new NotSupportedException("No private key has been deposited as key " + keyNumber + ".");
				}
				return new Signer(keyNumber, key.GetValue("License") as string, privateKey);
			}
		}

		public static void SetLicenseInformation(int keyNumber, string license, string privateKey, string registryPath)
		{
			var authority = new Signer(keyNumber, license, null);
			// The text is parsed without a key only to check it: no Maintainer value or no
			// parseable Timeout is rejected before anything is written.
			if (String.IsNullOrEmpty(authority.Maintainer) || authority.Timeout == default(DateTime))
			{
				throw new ArgumentException("The text is not an authority license: it needs a Maintainer line and a Timeout date.");
			}
			using (var key = Registry.CurrentUser.CreateSubKey(KeyPath(keyNumber, registryPath)))
			{
				// A null key leaves any PrivateKey already stored under the subkey, so the
				// authority text can be replaced on its own.
				if (privateKey != null)
				{
					key.SetValue("PrivateKey", privateKey);
				}
				key.SetValue("License", license);
			}
		}

		static string KeyPath(int keyNumber, string registryPath)
		{
			return registryPath + "\\" + keyNumber.ToString(CultureInfo.InvariantCulture);
		}
	}
}
