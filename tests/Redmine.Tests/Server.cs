using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATIX.Redmine.Tests
{
	/// <summary>
	/// The Redmine server under test: the local one that redmine-server/start.sh seeds, unless
	/// REDMINE_URL, REDMINE_USER and REDMINE_PASSWORD point elsewhere.
	/// </summary>
	static class Server
	{
		public static readonly string Url = Setting("REDMINE_URL", "http://127.0.0.1:3000/projects/demo");
		public static readonly string User = Setting("REDMINE_USER", "admin");
		public static readonly string Password = Setting("REDMINE_PASSWORD", "redmine-admin");

		static string Setting(string name, string fallback)
		{
			string value = Environment.GetEnvironmentVariable(name);
			return string.IsNullOrEmpty(value) ? fallback : value;
		}

		/// <summary>
		/// All state in Redmine is static, so each test connects afresh.
		/// </summary>
		public static void Connect()
		{
			Redmine.Connect(Url, User, Password);
		}

		/// <summary>
		/// A new issue in the URL's project with a subject no other test uses.
		/// </summary>
		public static Issue NewIssue()
		{
			Issue issue = new Issue();
			issue.Subject = "Test " + Guid.NewGuid().ToString("N");
			issue.Create();
			return issue;
		}

		/// <summary>
		/// One REST call of the test's own, for what the library has no call for.
		/// </summary>
		public static void Post(string path, string xml)
		{
			using (HttpClient client = new HttpClient())
			{
				HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Redmine.GetBaseUrl(Url) + path);
				request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
					Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password)));
				request.Content = new StringContent(xml, Encoding.UTF8, "application/xml");
				client.Send(request).EnsureSuccessStatusCode();
			}
		}
	}
}
