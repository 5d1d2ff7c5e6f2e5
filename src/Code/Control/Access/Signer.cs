/*
 * Holds one RSA private key and the fields of its authority license text, which the constructor
 * parses line by line. SignData produces SHA-256 signatures with PKCS#1 v1.5 padding.
 */
namespace Brimerel.Exactive.Licensing.Access
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Security.Cryptography;

	class Signer : ISigner
	{
		RSA m_privateKey;

		internal Signer(int keyNumber, string authority, string privateKey)
		{
			this.KeyNumber = keyNumber;
			this.Authority = authority;
			this.Licenses = new List<string>();
			if (privateKey != null)
			{
				// Only a signer built with key XML has an RSA object and can sign; KeyLoader
				// builds one with a null key just to parse a text.
				this.m_privateKey = RSA.Create();
				this.m_privateKey.FromXmlString(privateKey);
			}
			foreach (var line in (authority ?? "").Split('\n'))
			{
				// Splitting at the first '=' keeps any later '=' in the value; a line without '='
				// gets an empty value, and unknown names are ignored.
				var parts = line.Trim().Split(new[] { '=' }, 2);
				var value = parts.Length == 2 ? parts[1].Trim() : "";
				switch (parts[0].Trim())
				{
					case "Maintainer":
						this.Maintainer = value;
						break;
					case "Family":
						this.Family = value;
						break;
					case "Version":
						this.Version = value;
						break;
					case "Licenses":
						// Entries are comma-separated and trimmed, and blank ones are dropped, so
						// "Service, ProteinMode" gives two licenses.
						foreach (var license in value.Split(','))
						{
							if (license.Trim().Length > 0)
							{
								this.Licenses.Add(license.Trim());
							}
						}
						break;
					case "Timeout":
						DateTime timeout;
						// An unparseable Timeout leaves the default DateTime, which KeyLoader
						// treats as an invalid authority.
						if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out timeout))
						{
							this.Timeout = timeout;
						}
						break;
				}
			}
		}

		public int KeyNumber { get; private set; }

		public string Family { get; private set; }

		public string Version { get; private set; }

		public string Maintainer { get; private set; }

		public string Authority { get; private set; }

		public ICollection<string> Licenses { get; private set; }

		public DateTime Timeout { get; private set; }

		public byte[] SignData(byte[] data)
		{
			return this.m_privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}
	}
}
