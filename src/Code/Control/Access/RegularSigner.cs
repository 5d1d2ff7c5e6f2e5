/*
 * Builds a license as key=value lines, signs their UTF-8 bytes with the given signer, and appends
 * the Base64 signature as a final Signature line after the last newline.
 */
namespace Brimerel.Exactive.Licensing.Access
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;

	public static class RegularSigner
	{
		public static string Sign(long id, List<string> licenses, DateTime timeout, string family, string version, TimeSpan tolerance, ISigner signer)
		{
			var text = new StringBuilder();
			// X12 pads to 12 upper-case hex digits, so 0x0123456789AB gives 0123456789AB.
			text.AppendLine("Id=" + id.ToString("X12", CultureInfo.InvariantCulture));
			text.AppendLine("Family=" + family);
			text.AppendLine("Version=" + version);
			text.AppendLine("Licenses=" + String.Join(",", licenses.ToArray()));
			// Start is the current local time minus tolerance, in the sortable "s" format, such as
			// 2030-01-02T03:04:05.
			text.AppendLine("Start=" + (DateTime.Now - tolerance).ToString("s", CultureInfo.InvariantCulture));
			text.AppendLine("Timeout=" + timeout.ToString("s", CultureInfo.InvariantCulture));
			if (!String.IsNullOrEmpty(signer.Authority))
			{
				text.AppendLine("Authority=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(signer.Authority)));
			}
			// The signature covers every line above, including the trailing newline of the last
			// one.
			var signature = signer.SignData(Encoding.UTF8.GetBytes(text.ToString()));
			return text.Append("Signature=").Append(Convert.ToBase64String(signature)).ToString();
		}
	}
}
