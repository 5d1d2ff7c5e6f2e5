/*
 * Signs license strings with private keys enumerated and loaded through KeyLoader from a registry
 * path. Key number 1 signs old-style licenses, and exactly one other key number must exist for
 * new-style licenses. The new-style signer also supplies family, version and the authority details
 * shown to managers. Signers are loaded lazily and cached; assigning AuthorityLicense stores new
 * information for that key and drops the cached signer so the next call reloads it.
 */
namespace Brimerel.Exactive.Licensing.WebApplication
{
	using System;
	using System.Collections.Generic;
	using Brimerel.Exactive.Licensing.Access;

	class LicenseCreator
	{
		List<int> m_keyNumbers;
		ISigner m_t1;
		ISigner m_tx;

		string m_registryPath;
		
		internal LicenseCreator(string registryPath)
		{
			this.m_registryPath = registryPath;
		}

		private List<int> KeyNumbers
		{
			get
			{
				if (this.m_keyNumbers == null)
				{
					// Enumerated once and cached, so key numbers added later are seen only by a
					// new instance.
					this.m_keyNumbers = new List<int>(KeyLoader.EnumKeys(this.m_registryPath));
				}
				return this.m_keyNumbers;
			}
		}

		internal string CreateOldLicense(long id, DateTime timeout, params string[] requestedLicenses)
		{
			if (this.m_t1 == null)
			{
				if (!this.KeyNumbers.Contains(1))
				{
					throw new NotSupportedException("No private key for T1 licenses has been deposited.");
				}
				this.m_t1 = KeyLoader.LoadKey(1, this.m_registryPath);
			}
			// Key 1 always signs with family Exactive and an empty version.
			return RegularSigner.Sign(id, new List<string>(requestedLicenses), timeout, "Exactive", "", TimeSpan.FromMinutes(5), this.m_t1);
		}

		internal string CreateNewLicense(long id, DateTime timeout, params string[] requestedLicenses)
		{
			if (this.m_tx == null)
			{
				Int32? t = null;
				// Picks the single key number other than 1: keys {1, 3} give 3, while {1, 3, 4},
				// or 3 listed twice, throw.
				foreach (var k in this.KeyNumbers)
				{
					if (k != 1)
					{
						if (t.HasValue)
						{
							throw new NotSupportedException("More than one private key beside T1 has been deposited.");
						}
						t = k;
					}
				}
				if (!t.HasValue)
				{
					throw new NotSupportedException("No private key beside T1 licenses has been deposited.");
				}
				this.m_tx = KeyLoader.LoadKey(t.Value, this.m_registryPath);
			}
			var family = this.m_tx.Family;
			if (String.IsNullOrEmpty(family))
			{
				family = "Exactive";
			}
			// Family falls back to Exactive when the signer has none; the version always comes
			// from the signer.
			return RegularSigner.Sign(id, new List<string>(requestedLicenses), timeout, family, this.m_tx.Version, TimeSpan.FromMinutes(5), this.m_tx);
		}

		internal string GetAuthorityInfo()
		{
			// Signing a throwaway license for id 1 forces m_tx to load, or throws the key errors;
			// the result is discarded.
			this.CreateNewLicense(1, DateTime.Now);
			string permission = "(signing)";
			if (this.m_tx.Licenses.Count > 0)
			{
				permission = "\"" + string.Join("\", \"", new List<string>(this.m_tx.Licenses).ToArray()) + "\"";
			}
			// The month name follows the current culture of the request thread.
			return string.Format("Permission to generate licenses {0} until {1} as {2} for {3} {4}", permission, this.m_tx.Timeout.ToString("d. MMMM yyyy"), this.m_tx.Maintainer, this.m_tx.Family, this.m_tx.Version);
		}

		internal string AuthorityLicense
		{
			get
			{
				this.CreateNewLicense(1, DateTime.Now);
				return this.m_tx.Authority;
			}
			set
			{
				this.CreateNewLicense(1, DateTime.Now);
				KeyLoader.SetLicenseInformation(this.m_tx.KeyNumber, value, null, this.m_registryPath);
				// Cleared so the next use reloads the key with the information just stored.
				this.m_tx = null;
			}
		}
	}
}
