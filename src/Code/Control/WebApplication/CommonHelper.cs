/*
 * Gives each licensing page shared services. It reads per-application settings from the registry
 * of the process's current user and decides from Windows group membership whether the signed-in
 * visitor may generate licenses or also manage them. It also registers client scripts, appends
 * action lines to a log file and lazily creates the LicenseCreator that signs licenses. The
 * constructor loads the group lists and log path; PreparePage must then run before IsMaster or
 * IsUser are read, because only it sets them. The registry path InfoPath plus ApplicationBaseName
 * is also the path LicenseCreator loads its keys from.
 */
namespace Brimerel.Exactive.Licensing.WebApplication
{
	using System;
	using System.IO;
	using System.Security.Principal;
	using System.Text;
	using System.Web.UI;
	using Microsoft.Win32;

	public class CommonHelper
	{
		/// <summary>
		/// Registry path under which each page keeps its settings, in a subkey named after
		/// ApplicationBaseName.
		/// </summary>
		private readonly string InfoPath = @"SOFTWARE\Brimerel Exactive";

		Page m_page;
		string m_logFile;
		string[] m_masterWebAccesses = new string[0];
		string[] m_userWebAccesses = new string[0];

		LicenseCreator m_licenseCreator;

		public CommonHelper(Page page, string applicationBaseName)
		{
			this.m_page = page;

			this.ApplicationBaseName = applicationBaseName;

			// Default log path: "ServiceEngineers" gives
			// Licensing.WebApplication.ServiceEngineers.Actions.log.txt in the common application
			// data folder; a Logfile registry value replaces it.
			this.m_logFile = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"Licensing.WebApplication." + this.ApplicationBaseName + ".Actions.log.txt");
			// A missing key or any read error keeps the defaults, the common log path and empty
			// group lists, so nobody becomes master or user.
			try
			{
				using (var key = Registry.CurrentUser.OpenSubKey(Path.Combine(this.InfoPath, this.ApplicationBaseName)))
				{
					if (key != null)
					{
						var value = key.GetValue("Logfile") as string;
						if (!string.IsNullOrEmpty(value))
						{
							this.m_logFile = value;
						}

						// The account lists must be multi-string values; a value of any other type
						// gives an empty list.
						this.m_masterWebAccesses = key.GetValue("MasterAccounts") as string[] ?? new string[0];
						this.m_userWebAccesses = key.GetValue("UserAccounts") as string[] ?? new string[0];
					}
				}
			}
			catch
			{
			}
			// Creates the log folder ahead of time because File.AppendAllText in Log does not
			// create directories; failures are ignored and later Log calls then drop their lines.
			try
			{
				string path = Path.GetFullPath(Path.GetDirectoryName(this.m_logFile));
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
			}
			catch
			{
			}
		}

		public string ApplicationBaseName { get; private set; }

		public Boolean IsMaster { get; private set; }

		public Boolean IsUser { get; private set; }

		/// <summary>
		/// Built once per helper on first use, with the same registry path the constructor reads.
		/// </summary>
		internal LicenseCreator LicenseCreator
		{
			get
			{
				if (this.m_licenseCreator == null)
				{
					this.m_licenseCreator = new LicenseCreator(Path.Combine(this.InfoPath, this.ApplicationBaseName));
				}
				return this.m_licenseCreator;
			}
		}

		/// <summary>
		/// Accepts a SID string starting with S-1-, a bare account name or DOMAIN\name. An
		/// unparseable SID string falls through to an account lookup. Names with more than one
		/// backslash, empty input or any lookup error return null.
		/// </summary>
		private SecurityIdentifier ResolveSecurityId(String name)
		{
			try
			{
				name = (name ?? "").Trim();
				if (!String.IsNullOrEmpty(name))
				{
					if (name.StartsWith("S-1-", StringComparison.InvariantCultureIgnoreCase))
					{
						try
						{
							return new SecurityIdentifier(name);
						}
						catch
						{
						}
					}

					string[] nameParts = name.Split('\\');
					if (nameParts.Length == 1)
					{
						return (SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier));
					}
					if (nameParts.Length == 2)
					{
						return (SecurityIdentifier)new NTAccount(nameParts[0], nameParts[1]).Translate(typeof(SecurityIdentifier));
					}
				}
			}
			catch
			{
			}

			return null;
		}

		/// <summary>
		/// Prefers the account name for the SID and falls back to the SID string when it cannot be
		/// translated; null in gives null out.
		/// </summary>
		private String Resolve(SecurityIdentifier id)
		{
			if (id == null)
			{
				return null;
			}
			try
			{
				if (id.IsValidTargetType(typeof(NTAccount)))
				{
					try
					{
						return ((NTAccount)id.Translate(typeof(NTAccount))).Value;
					}
					catch
					{
					}
				}
				return id.Value;
			}
			catch
			{
			}
			return null;
		}

		public void PreparePage()
		{
			if (!this.m_page.ClientScript.IsStartupScriptRegistered("setBoxHeightWithSelectAll"))
			{
				// Sizes a text box to its content and selects it. Per-row height is (clientHeight
				// minus 4 px padding) divided by the current rows: clientHeight 144 with 7 rows
				// gives 20 px, so a scrollHeight of 300 gives 15 rows.
				this.m_page.Page.ClientScript.RegisterStartupScript(this.m_page.GetType(), "setBoxHeightWithSelectAll", @"function setBoxHeightWithSelectAll(id) {
					var box = document.getElementById(id);
					if (box != null) {
						var newRows = box.scrollHeight / ((box.clientHeight - 4 /* 2*2px padding */) / box.rows);
						box.rows = Math.floor(newRows);
						box.select();
					}
				}
				"
					, true);
			}

			if (!this.m_page.ClientScript.IsStartupScriptRegistered("setBoxHeights"))
			{
				this.m_page.Page.ClientScript.RegisterStartupScript(this.m_page.GetType(), "setBoxHeights", @"function setBoxHeights() {
					setBoxHeightWithSelectAll(""TextBoxLicenseExactive"");
				}
				"
					, true);
			}

			// Only Windows (NTLM or Negotiate) identities are checked. Each matching group in
			// MasterAccounts grants both flags, each in UserAccounts grants only IsUser, and the
			// flags are never cleared.
			var user = this.m_page.Page.User;
			if (user != null && user.Identity.IsAuthenticated)
			{
				if (user.Identity.AuthenticationType == "NTLM" || user.Identity.AuthenticationType == "Negotiate")
				{
					foreach (var group in this.m_masterWebAccesses)
					{
						if (user.IsInRole(group))
						{
							this.IsMaster = true;
							this.IsUser = true;
						}
					}
					foreach (var group in this.m_userWebAccesses)
					{
						if (user.IsInRole(group))
						{
							this.IsUser = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Appends each character of source in order, so the result holds the same characters as
		/// the input; a null source throws.
		/// </summary>
		public String ToHtml(String source) {
			var outText = new StringBuilder(256);
			for (var cp = 0; cp < source.Length; ++cp)
			{
				var c = source[cp];
				outText.Append(c);
			}
			return outText.ToString();
		}

		public void Log(string action, string argument)
		{
			string identity = "(unknown)";
			var user = this.m_page.Page.User;
			if (user != null && user.Identity != null && !String.IsNullOrEmpty(user.Identity.Name))
			{
				identity = user.Identity.Name;
			}
			// One tab-separated line per action: sortable local timestamp, user name or (unknown),
			// action, argument.
			string log = string.Format("{0:s}\t{1}\t{2}\t{3}{4}", DateTime.Now, identity, action, argument ?? "", Environment.NewLine);
			try
			{
				// Write errors are swallowed so logging never stops a request.
				File.AppendAllText(this.m_logFile, log, Encoding.UTF8);
			}
			catch
			{
			}
		}
	}
}
