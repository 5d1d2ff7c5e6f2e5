/*
 * Runs the licensing web site through shell scripts and drives its pages over HTTP as named
 * machine accounts. The Site fixture is created once for the test class: its constructor deposits
 * keys, starts the server and waits until it answers, and Dispose stops it. Request mimics a
 * browser postback by copying hidden fields and checked radio buttons from the previous page's
 * HTML. The tests check what each group sees, license creation and logging, feature license
 * duration, and authority updates.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
	using System;
	using System.Collections.Specialized;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using Xunit;

	// Deposits keys for the groups root (masters) and daemon (users), starts the site on port 8090 and stops it at the end.
	public sealed class Site : IDisposable
	{
		const string Url = "http://127.0.0.1:8090/";

		Process m_server;

		public Site()
		{
			Start("stubs/deposit root daemon").WaitForExit();
			this.m_server = Start("stubs/start");
			// Polls once a second, retrying up to 300 times while a WebException has no response
			// because nothing is listening yet. Any HTTP answer, even an error status, counts as
			// started.
			for (var second = 0; ; ++second)
			{
				try
				{
					new WebClient().DownloadString(Url);
				}
				catch (WebException ex) when (ex.Response == null && second < 300)
				{
					Thread.Sleep(1000);
					continue;
				}
				catch (WebException)
				{
				}
				break;
			}
		}

		static Process Start(string command)
		{
			var startInfo = new ProcessStartInfo("bash", command) { UseShellExecute = false };
			// The folder four levels above the test binaries is taken as the root that holds the
			// stubs scripts.
			startInfo.WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..");
			startInfo.EnvironmentVariables["PORT"] = "8090";
			return Process.Start(startInfo);
		}

		// Sends what a browser sends: a GET, or the postback of the previous answer's form (its hidden fields and checked radio buttons) with the given fields.
		public string Request(string page, string user, string previous = null, params string[] fields)
		{
			using (var client = new WebClient())
			{
				// The credentials carry an empty password, and SignInModule reads only the name.
				client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":"));
				if (previous == null)
				{
					return client.DownloadString(Url + page);
				}
				var form = new NameValueCollection();
				// The first alternative captures a hidden field such as __VIEWSTATE into groups 1
				// and 2. The second captures a checked radio button's name and value into groups 3
				// and 4.
				foreach (Match field in Regex.Matches(previous, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"|name=\"(\\w+)\" value=\"(\\w+)\" checked"))
				{
					// Only one alternative matches at a time, so the other pair of groups is empty
					// and the concatenation yields the filled pair.
					form[field.Groups[1].Value + field.Groups[3].Value] = field.Groups[2].Value + field.Groups[4].Value;
				}
				// fields alternates name and value, and a later pair overrides a copied field of
				// the same name, such as a new Format choice.
				for (var i = 0; i < fields.Length; i += 2)
				{
					form[fields[i]] = fields[i + 1];
				}
				return Encoding.UTF8.GetString(client.UploadValues(Url + page, form));
			}
		}

		public void Dispose()
		{
			// The server is stopped with a kill command, and Dispose waits until that process has
			// exited.
			Process.Start("kill", this.m_server.Id.ToString()).WaitForExit();
			this.m_server.WaitForExit();
		}
	}

	public class SiteTests : IClassFixture<Site>
	{
		Site m_site;

		public SiteTests(Site site)
		{
			this.m_site = site;
		}

		[Fact]
		public void GroupsDecideTheView()
		{
			var unprivileged = this.m_site.Request("ServiceEngineers.aspx", "nobody");
			Assert.Contains("User identity: type=Negotiate, authenticated=True, name=nobody", unprivileged);
			Assert.DoesNotContain("TextBoxInstrumentIdentification", unprivileged);
			var user = this.m_site.Request("TestField.aspx", "daemon");
			Assert.Contains("TextBoxInstrumentIdentification", user);
			Assert.DoesNotContain("ButtonToLicenseManagement", user);
			Assert.Contains("ButtonToLicenseManagement", this.m_site.Request("TestField.aspx", "root"));
		}

		[Fact]
		public void ServiceLicensesInBothFormatsAreCreatedAndLogged()
		{
			// The low 40 bits of the clock ticks give at most 10 significant hex digits, padded
			// with zeros to 12, so each run looks for a fresh id in the log.
			var id = (DateTime.Now.Ticks & 0xFFFFFFFFFF).ToString("X12");
			var form = this.m_site.Request("ServiceEngineers.aspx", "daemon");
			foreach (var format in new[] { "RadioButton2_2", "RadioButton1_0" })
			{
				var created = this.m_site.Request("ServiceEngineers.aspx", "daemon", form, "TextBoxInstrumentIdentification", id, "Format", format, "ButtonGenerateLicense", "");
				Assert.Contains("Id=" + id, created);
				Assert.Contains("Licenses=Service", created);
				Assert.Contains(format == "RadioButton1_0" ? "prior to 2.2" : "at least 2.2", created);
			}
			// The log is read from the machine-wide application data folder, so the site must run
			// on the same machine.
			var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Licensing.WebApplication.ServiceEngineers.Actions.log.txt");
			Assert.Contains("\tdaemon\tLicense created\tId=" + id, File.ReadAllText(log));

			var tooShort = this.m_site.Request("ServiceEngineers.aspx", "daemon", form, "TextBoxInstrumentIdentification", "0123456789A", "ButtonGenerateLicense", "");
			Assert.Contains("consists of 12 hexadecimal characters", tooShort);
			var reserved = this.m_site.Request("ServiceEngineers.aspx", "daemon", form, "TextBoxInstrumentIdentification", "FFFFFFFFFFFF", "ButtonGenerateLicense", "");
			Assert.Contains("is reserved", reserved);
			// Neither invalid id may produce license text.
			Assert.DoesNotContain("Id=", tooShort + reserved);
		}

		[Fact]
		public void FeatureLicenseLastsAHundredYears()
		{
			var form = this.m_site.Request("TestField.aspx", "daemon");
			var created = this.m_site.Request("TestField.aspx", "daemon", form, "TextBoxInstrumentIdentification", "0123456789AB", "Feature", "RadioButtonPM", "ButtonGenerateLicense", "");
			Assert.Contains("Licenses=ProteinMode", created);
			// Only the year and month of today plus 100 years are checked.
			Assert.Contains("Timeout=" + DateTime.Today.AddYears(100).ToString("yyyy-MM-"), created);
		}

		[Fact]
		public void MasterUpdatesTheAuthorityLicense()
		{
			var form = this.m_site.Request("ServiceEngineers.aspx", "root");
			var management = this.m_site.Request("ServiceEngineers.aspx", "root", form, "ButtonToLicenseManagement", "");
			Assert.Contains("Permission to generate licenses", management);
			var updated = this.m_site.Request("ServiceEngineers.aspx", "root", management, "TextBoxAuthority", "Maintainer=Site test\nLicenses=Service\nTimeout=2030-06-30", "ButtonUpdateAuthority", "");
			Assert.Contains("Permission to generate licenses \"Service\" until 30. June 2030 as Site test", updated);
			// An empty authority text is refused with the message that
			// KeyLoader.SetLicenseInformation throws.
			var refused = this.m_site.Request("ServiceEngineers.aspx", "root", updated, "TextBoxAuthority", "", "ButtonUpdateAuthority", "");
			Assert.Contains("class=\"Error\">The text is not an authority license", refused);
			var back = this.m_site.Request("ServiceEngineers.aspx", "root", refused, "ButtonToLicenseGenerating", "");
			Assert.Contains("TextBoxInstrumentIdentification", back);
		}
	}
}
