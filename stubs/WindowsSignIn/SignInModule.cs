// Stand-in for IIS Windows authentication, which cannot be had here: it signs in the account of this machine
// that an HTTP Basic Authorization header names (the password is not checked) as a Windows identity.
[assembly: System.Web.PreApplicationStartMethod(typeof(WindowsSignIn.SignInModule), "Register")]

namespace WindowsSignIn
{
	using System;
	using System.Security.Principal;
	using System.Text;
	using System.Web;

	public class SignInModule : IHttpModule
	{
		public static void Register()
		{
			HttpApplication.RegisterModule(typeof(SignInModule));
		}

		public void Init(HttpApplication application)
		{
			application.AuthenticateRequest += this.Authenticate;
		}

		public void Dispose()
		{
		}

		void Authenticate(object sender, EventArgs e)
		{
			var application = (HttpApplication)sender;
			var header = application.Request.Headers["Authorization"] ?? "";
			if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			{
				var name = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':')[0];
				var identity = name.Length > 0 ? new WindowsIdentity(name, "Negotiate") : null;
				if (identity != null && !String.IsNullOrEmpty(identity.Name))
				{
					application.Context.User = new WindowsPrincipal(identity);
					return;
				}
			}
			application.Response.StatusCode = 401;
			// IIS Windows authentication challenges with Negotiate or NTLM; this stub asks for
			// Basic.
			application.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Exactive licensing\"");
			application.CompleteRequest();
		}
	}
}
