/*
 * Tests the registry-backed keys in the current user's hive: a deposited key is loaded, signs a
 * license, and that license is verified with the same RSA key. Authority texts that fail the
 * checks are rejected.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	using System.Text;
	using Brimerel.Exactive.Licensing.Access;
	using Xunit;

	public class AccessTests
	{
		const string RegistryPath = @"SOFTWARE\Brimerel Exactive\AccessTests";
		const string Authority = "Maintainer=Test maintainer\nFamily=Exactive\nVersion=2.2\nLicenses=Service, ProteinMode\nTimeout=2031-12-31";

		[Fact]
		public void SignedLicenseVerifiesWithTheDepositedKey()
		{
			var key = new RSACryptoServiceProvider(1024);
			// This writes a subkey numbered 3 under RegistryPath, and the test does not remove it
			// afterwards.
			KeyLoader.SetLicenseInformation(3, Authority, key.ToXmlString(true), RegistryPath);
			Assert.Contains(3, KeyLoader.EnumKeys(RegistryPath));

			var timeout = new DateTime(2030, 1, 2, 3, 4, 5);
			var license = RegularSigner.Sign(0x0123456789AB, new List<string> { "Service" }, timeout, "Exactive", "2.2", TimeSpan.FromMinutes(5), KeyLoader.LoadKey(3, RegistryPath));
			// Everything before "Signature=" is exactly the signed text, because Sign appends the
			// signature after the last newline.
			var signed = license.Substring(0, license.IndexOf("Signature="));
			var lines = new List<string>(signed.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
			Assert.Equal(new[] { "Id=0123456789AB", "Family=Exactive", "Version=2.2", "Licenses=Service" }, lines.GetRange(0, 4));
			// Index 4 holds Start, which depends on the current time, so it is not compared.
			Assert.Equal("Timeout=2030-01-02T03:04:05", lines[5]);
			Assert.Equal("Authority=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Authority)), lines[6]);

			var signature = Convert.FromBase64String(license.Substring(signed.Length + "Signature=".Length));
			Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(signed), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
			// Changing any signed text makes verification with the same signature fail.
			Assert.False(key.VerifyData(Encoding.UTF8.GetBytes(signed.Replace("Service", "ProteinMode")), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		[Fact]
		public void AuthorityLicenseIsStoredOnlyWhenValid()
		{
			KeyLoader.SetLicenseInformation(4, Authority, new RSACryptoServiceProvider(1024).ToXmlString(true), RegistryPath);
			var signer = KeyLoader.LoadKey(4, RegistryPath);
			Assert.Equal("Test maintainer", signer.Maintainer);
			Assert.Equal("Exactive", signer.Family);
			Assert.Equal("2.2", signer.Version);
			Assert.Equal(new[] { "Service", "ProteinMode" }, signer.Licenses);
			Assert.Equal(new DateTime(2031, 12, 31), signer.Timeout);

			// An empty text, a text without Maintainer, and a text with an unparseable Timeout
			// each fail the check.
			foreach (var text in new[] { "", "Family=Exactive\nTimeout=2031-12-31", "Maintainer=Test maintainer\nTimeout=someday" })
			{
				Assert.Contains("not an authority license", Assert.Throws<ArgumentException>(() => KeyLoader.SetLicenseInformation(4, text, null, RegistryPath)).Message);
			}
			// The rejected calls left the stored authority text as it was.
			Assert.Equal(Authority, KeyLoader.LoadKey(4, RegistryPath).Authority);
		}
	}
}
