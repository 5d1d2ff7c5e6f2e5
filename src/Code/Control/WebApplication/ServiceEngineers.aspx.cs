/*
 * Page for service staff to create short-lived Service licenses for a 12-digit hexadecimal
 * instrument identification, signed either with the T1 key or the newer key. Page_Load prepares
 * the shared helper, shows the current signing authority and picks the view from the visitor's
 * Windows groups. The button handlers switch between the generating and license-management views,
 * produce a license or replace the authority license, logging each outcome through CommonHelper.
 * All license work goes through the helper's single LicenseCreator, so keys are loaded once per
 * page instance unless the authority is replaced.
 */
namespace Brimerel.Exactive.Licensing.WebApplication
{
	using System;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;

	public class ServiceEngineers : System.Web.UI.Page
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
		protected RadioButton RadioButton1_0;
		protected RadioButton RadioButton2_2;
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

		public ServiceEngineers() {
			// The helper reads settings under the ServiceEngineers subkey, so this page has its
			// own log file, group lists and keys.
			this.m_helper = new CommonHelper(this, "ServiceEngineers");
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			this.m_helper.PreparePage();

			this.TextBoxLicenseExactive.Attributes.Add("OnFocus", "setBoxHeights()");

			// Runs on every request, postbacks included; a missing or ambiguous key shows its
			// exception message in the Error style instead of failing the page.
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
			// Visitors outside the configured groups see their authentication type, state and
			// name, and are held on the unprivileged view on every request.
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
				this.ButtonToLicenseManagement.Visible = this.m_helper.IsMaster;
				// Setting the view only on the first request lets postbacks keep the view chosen
				// by the navigation buttons.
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
			// Exactly 12 hexadecimal digits are required after trimming, such as "00A0B1C2D3E4";
			// the message tells a wrong length apart from bad characters.
			if (idText.Length != 12 ||
				!long.TryParse(idText, System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.InvariantInfo, out id))
			{
				this.LabelLicense.Text = idText.Length == 12 ? "The provided characters do not form a hexadicimal number." : "The instrument identification consists of 12 hexadecimal characters.";
				this.LabelLicense.CssClass = "Warning";
				this.TextBoxLicenseExactive.Visible = false;
				return;
			}
            // 0 and FFFFFFFFFFFF, the smallest and largest 12-digit values, are refused.
            if (id == 0 || id == 0xFFFFFFFFFFFFL)
            {
                this.LabelLicense.Text = "The given instrument identification number is reserved.";
                this.LabelLicense.CssClass = "Warning";
                this.TextBoxLicenseExactive.Visible = false;
                return;
            }
			this.TextBoxLicenseExactive.Visible = true;

			const int dayCount = 3;
			const int stepCount = dayCount - 1;
			// The license runs out at 03:00 on the third day after today: 2 * 24 + 27 = 75 hours
			// from midnight, so one made on a Monday ends Thursday 03:00.
			DateTime timeout = DateTime.Today + new TimeSpan(TimeSpan.FromHours(1).Ticks * ((stepCount * 24) + 27));

			try
			{
				this.LabelLicense.CssClass = null;
				string license;
                // The first radio button uses the T1 key through CreateOldLicense; otherwise the
                // newer key signs. Both grant only Service.
                if (this.RadioButton1_0.Checked)
                {
                    this.LabelLicense.Text = "&nbsp;<br />The license for instrument " + idText + " will be accepted by any Exactive Series prior to 2.2<br /> and by later Exactive Series (starting with) 2.2 until end of 2015.";
                    license = this.m_helper.LicenseCreator.CreateOldLicense(id, timeout, "Service");
				}
				else {
                    this.LabelLicense.Text = "&nbsp;<br />Use this license for an Exactive Series instrument with a version of <span style=\"color:Red;\">at least 2.2</span>.";
                    license = this.m_helper.LicenseCreator.CreateNewLicense(id, timeout, "Service");
				}
				this.TextBoxLicenseExactive.Text = this.m_helper.ToHtml(license);
				this.TextBoxLicenseExactive.Rows = 7;
				this.m_helper.Log("License created", license);
				// Focusing the box lets its OnFocus handler, added in Page_Load, resize it to the
				// license text and select it.
				this.TextBoxLicenseExactive.Focus();
			}
			catch (Exception ex)
			{
				// Key or signing failures are shown and logged, and the license box is hidden.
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
				// Stores the trimmed text for the newer key and drops the cached signer, so
				// GetAuthorityInfo reloads it and shows the new details. Any exception from
				// storing or reloading is shown and logged instead.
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
