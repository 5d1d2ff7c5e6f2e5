<%@ Page Language="C#" Inherits="Brimerel.Exactive.Licensing.WebApplication.ServiceEngineers" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
	<title>Exactive Service Licenses</title>
	<style>.Error { color: Red; } .Warning { color: DarkOrange; }</style>
</head>
<body>
	<form id="MainForm" runat="server">
		<p>Signed in as <asp:LoginName ID="LoginName" runat="server" /></p>
		<asp:Label ID="Warning" runat="server" CssClass="Warning" />
		<asp:MultiView ID="MultiView" runat="server">
			<asp:View ID="UnprivilegedUserView" runat="server">
				<p class="Error">You are not permitted to generate licenses.</p>
			</asp:View>
			<asp:View ID="LicenseGenerating" runat="server">
				<p>Instrument identification (12 hexadecimal digits): <asp:TextBox ID="TextBoxInstrumentIdentification" runat="server" /></p>
				<p><asp:RadioButton ID="RadioButton2_2" runat="server" GroupName="Format" Checked="true" Text="Exactive Series 2.2 and later" /><br />
				<asp:RadioButton ID="RadioButton1_0" runat="server" GroupName="Format" Text="Exactive Series prior to 2.2 (T1)" /></p>
				<asp:Button ID="ButtonGenerateLicense" runat="server" Text="Generate 3-day service license" OnClick="ButtonGenerateLicense_Click" />
				<asp:Button ID="ButtonToLicenseManagement" runat="server" Text="License management" OnClick="ButtonToLicenseManagement_Click" />
				<p><asp:Label ID="LabelLicense" runat="server" Visible="false" /></p>
				<asp:TextBox ID="TextBoxLicenseExactive" runat="server" TextMode="MultiLine" ReadOnly="true" Columns="100" Visible="false" />
			</asp:View>
			<asp:View ID="UserManagement" runat="server" />
			<asp:View ID="LicenseManagement" runat="server">
				<p><asp:Label ID="LabelCurrentLicense" runat="server" /></p>
				<asp:TextBox ID="TextBoxAuthority" runat="server" TextMode="MultiLine" Rows="8" Columns="100" /><br />
				<asp:Button ID="ButtonUpdateAuthority" runat="server" Text="Update authority license" OnClick="ButtonUpdateAuthority_Click" />
				<asp:Button ID="ButtonToLicenseGenerating" runat="server" Text="Back to license generating" OnClick="ButtonToLicenseGenerating_Click" />
			</asp:View>
		</asp:MultiView>
	</form>
</body>
</html>
