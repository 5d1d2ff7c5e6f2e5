/*
 * Page for creating long-running feature licenses (EnhancedResolution, ProteinMode, HighMassRange
 * or IncreasedResolution) for a 12-digit hexadecimal instrument identification, always signed with
 * the newer, non-T1 key. It follows the same flow as ServiceEngineers. Page_Load prepares the
 * helper, shows the signing authority and chooses a view from the visitor's Windows groups. The
 * button handlers switch views, produce a license or replace the authority license, logging
 * through CommonHelper. Its settings, log file and keys live under the TestField registry subkey,
 * apart from the other page.
 */
namespace Brimerel.Exactive.Licensing.WebApplication
{
	using System;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;

	public class TestField : System.Web.UI.Page
	{
		CommonHelper m_helper;

		protected HtmlHead Head1;
		protected HtmlForm MainForm;
		protected Label Warning;
		protected LoginName LoginName;
		protected MultiView MultiView;
		protected View UnprivilegedUserView;
		protected View LicenseGenerating;
		protected TextBox TextBoxInstrumentIdentification;
		protected RadioButton RadioButtonER;
		protected RadioButton RadioButtonPM;
		protected RadioButton RadioButtonHMR;
		protected RadioButton RadioButtonIR;
		protected Button ButtonGenerateLicense;
		protected Button ButtonToLicenseManagement;
		protected Label LabelLicense;
		protected TextBox TextBoxLicenseExactive;
		protected View UserManagement;
		protected View LicenseManagement;
		protected Label LabelCurrentLicense;
		protected TextBox TextBoxAuthority;
		protected Button ButtonUpdateAuthority;
		protected Button ButtonToLicenseGenerating;

		public TestField() {
			// ApplicationBaseName TestField selects this page's own registry subkey and default
			// log file name.
			this.m_helper = new CommonHelper(this, "TestField");
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			this.m_helper.PreparePage();

			this.TextBoxLicenseExactive.Attributes.Add("OnFocus", "setBoxHeights()");

			// Shown on every request; exceptions such as a missing or duplicated signing key
			// appear as text in the Error style.
			try
			{
				this.LabelCurrentLicense.Text = this.m_helper.ToHtml(this.m_helper.LicenseCreator.GetAuthorityInfo());
				this.LabelCurrentLicense.CssClass = null;
			}
			catch (Exception ex)
			{
				this.LabelCurrentLicense.Text = this.m_helper.ToHtml(ex.Message);
				this.LabelCurrentLicense.CssClass = "Error";
			}

			var user = this.Page.User;
			// Without IsUser the visitor sees authentication type, state and name and is kept on
			// the unprivileged view, even on postback.
			if (!this.m_helper.IsUser)
			{
				if (user != null && user.Identity != null)
				{
					this.Warning.Text = this.m_helper.ToHtml("User identity: type=" + user.Identity.AuthenticationType + ", authenticated=" + user.Identity.IsAuthenticated + ", name=" + user.Identity.Name);
				}
				this.MultiView.SetActiveView(this.UnprivilegedUserView);
			}
			else
			{
				// Only master-group members see the button to the authority management view.
				this.ButtonToLicenseManagement.Visible = this.m_helper.IsMaster;
				// Setting the view only on the first request lets postbacks stay on the view
				// chosen by the buttons.
				if (!this.Page.IsPostBack)
				{
					this.MultiView.SetActiveView(this.LicenseGenerating);
				}
			}
		}

		protected void ButtonToLicenseManagement_Click(object sender, EventArgs e)
		{
			this.MultiView.SetActiveView(this.LicenseManagement);
		}

		protected void ButtonToLicenseGenerating_Click(object sender, EventArgs e)
		{
			this.MultiView.SetActiveView(this.LicenseGenerating);
		}

		protected void ButtonGenerateLicense_Click(object sender, EventArgs e)
		{
			this.LabelLicense.Visible = true;
			var idText = this.TextBoxInstrumentIdentification.Text.Trim();
			long id;
			// After trimming, the input must be exactly 12 hexadecimal digits: "12AB" fails on
			// length, "12345678901G" on its characters.
			if (idText.Length != 12 ||
				!long.TryParse(idText, System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.InvariantInfo, out id))
			{
				this.LabelLicense.Text = idText.Length == 12 ? "The provided characters do not form a hexadicimal number." : "The instrument identification consists of 12 hexadecimal characters.";
				this.LabelLicense.CssClass = "Warning";
				this.TextBoxLicenseExactive.Visible = false;
				return;
			}
            // The all-zero and all-F identifications are reserved and rejected before any key is
            // loaded.
            if (id == 0 || id == 0xFFFFFFFFFFFFL)
            {
                this.LabelLicense.Text = "The given instrument identification number is reserved.";
                this.LabelLicense.CssClass = "Warning";
                this.TextBoxLicenseExactive.Visible = false;
                return;
            }
			this.TextBoxLicenseExactive.Visible = true;

			const int dayCount = 36529;
			const int stepCount = dayCount - 1;
			// Hours from today's midnight are 36528 * 24 + 27 = 876699, which is 36529 days and 3
			// hours, so the license ends at 03:00 roughly a hundred years ahead.
			DateTime timeout = DateTime.Today + new TimeSpan(TimeSpan.FromHours(1).Ticks * ((stepCount * 24) + 27));

			try
			{
				this.LabelLicense.CssClass = null;
				string license;
				// The checked radio button picks the single feature; when none of the first three
				// is checked, IncreasedResolution is signed.
				if (this.RadioButtonER.Checked)
				{
					this.LabelLicense.Text = "&nbsp;<br />The license enables support for Enhanced Resolution for instrument " + idText;
					license = this.m_helper.LicenseCreator.CreateNewLicense(id, timeout, "EnhancedResolution");
				}
				else if (this.RadioButtonPM.Checked)
				{
					this.LabelLicense.Text = "&nbsp;<br />The license enables support for ProteinMode for instrument " + idText;
					license = this.m_helper.LicenseCreator.CreateNewLicense(id, timeout, "ProteinMode");
				}
				else if (this.RadioButtonHMR.Checked)
				{
					this.LabelLicense.Text = "&nbsp;<br />The license enables support for High Mass Range for instrument " + idText;
					license = this.m_helper.LicenseCreator.CreateNewLicense(id, timeout, "HighMassRange");
				}
				else
				{
					this.LabelLicense.Text = "&nbsp;<br />The license enables support for Increased Resolution for instrument " + idText;
					license = this.m_helper.LicenseCreator.CreateNewLicense(id, timeout, "IncreasedResolution");
				}
				// Seven rows show the license until the client script resizes the box on focus.
				this.TextBoxLicenseExactive.Text = this.m_helper.ToHtml(license);
				this.TextBoxLicenseExactive.Rows = 7;
				// The whole license text is logged together with the user name.
				this.m_helper.Log("License created", license);
				this.TextBoxLicenseExactive.Focus();
			}
			catch (Exception ex)
			{
				// Errors from key loading or signing are shown in the Error style and logged, and
				// the license box is hidden.
				var errorText = ex.Message;
				this.LabelLicense.Text = this.m_helper.ToHtml(errorText);
				this.m_helper.Log("License creation error", errorText);
				this.LabelLicense.CssClass = "Error";
				this.TextBoxLicenseExactive.Visible = false;
			}
		}

		protected void ButtonUpdateAuthority_Click(object sender, EventArgs e)
		{
			string text = this.TextBoxAuthority.Text.Trim();
			try
			{
				// Stores the trimmed authority text for the newer key, then rereads it so the
				// label shows its details; a failure at either step is shown and logged instead.
				this.m_helper.LicenseCreator.AuthorityLicense = text;
				this.LabelCurrentLicense.Text = this.m_helper.ToHtml(this.m_helper.LicenseCreator.GetAuthorityInfo());
				this.m_helper.Log("Authority license updated", text);
				this.LabelCurrentLicense.CssClass = null;
			}
			catch (Exception ex)
			{
				this.LabelCurrentLicense.Text = this.m_helper.ToHtml(ex.Message);
				this.m_helper.Log("Authority license updating error", ex.Message);
				this.LabelCurrentLicense.CssClass = "Error";
			}
		}
	}
}
