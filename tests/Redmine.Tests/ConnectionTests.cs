/*
 * Checks connection handling and name lookups against the live Redmine server that Server points
 * at. Tests run one at a time because the library's state is static, and most begin with
 * Server.Connect so no test depends on another's connection. They cover checking a URL, connecting
 * and closing, and sending through an authenticating proxy. They also cover finding project,
 * tracker and status IDs by name, and reading project lists and query results that span more than
 * one page.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TELTATIX.Redmine.Tests
{
	/// <summary>
	/// Checking a URL, connecting, looking up IDs by name and querying issue IDs.
	/// </summary>
	public class ConnectionTests
	{
		[Fact]
		public void CheckConnectURL_ReadsProjectOrServer_AndFailsOnBadUrlOrPassword()
		{
			// GetBaseUrl keeps only scheme, host and port, so the demo project URL gives the bare
			// server URL.
			string baseUrl = Redmine.GetBaseUrl(Server.Url);
			Redmine.CheckConnectURL(Server.Url, Server.User, Server.Password);
			Redmine.CheckConnectURL(baseUrl, Server.User, Server.Password);

			// A projects path with no identifier after it is rejected with ErrMsg01.
			Exception e = Assert.ThrowsAny<Exception>(
				() => Redmine.CheckConnectURL(baseUrl + "/projects/", Server.User, Server.Password));
			Assert.Equal(Resource1.ErrMsg01, e.Message);

			// A key from an earlier Connect must not stand in for the wrong password.
			Server.Connect();
			Assert.ThrowsAny<Exception>(() => Redmine.CheckConnectURL(Server.Url, Server.User, "wrong password"));
		}

		[Fact]
		public void CheckConnectURL_ClearsTheUrlAfterwards()
		{
			Server.Connect();
			Redmine.CheckConnectURL(Server.Url, Server.User, Server.Password);
			// The URL's project can no longer be read, which GetProjectID reports as 0.
			Assert.Equal(0, Redmine.GetProjectID(""));
		}

		[Fact]
		public void ConnectAndClose()
		{
			Server.Connect();
			Assert.True(Redmine.IsConnected);
			Assert.NotEqual(0, Redmine.GetProjectID(""));

			Redmine.Close();
			Assert.False(Redmine.IsConnected);
			// After Close a query fails with ErrMsg04 instead of reaching the server.
			Exception e = Assert.ThrowsAny<Exception>(() => Redmine.GetQueryIDs(""));
			Assert.Equal(Resource1.ErrMsg04, e.Message);
		}

		[Fact]
		public void Connect_SendsThroughTheProxyWithItsCredentialsAndTheUserAgent()
		{
			// Port 0 lets the system choose a free port, which is read back below for ProxyURL.
			TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			// The proxy asks for its credentials once, then answers as /users/current.xml would.
			Task<string> seen = Task.Run(() =>
			{
				StringBuilder requests = new StringBuilder();
				// The 407 with a Basic challenge makes the client retry with Proxy-Authorization,
				// and Connection: close makes that retry a new connection, so the listener accepts
				// exactly two. The second body is 33 bytes: 6 for <user>, 9+1+10 for the api_key
				// element and 7 for </user>.
				string[] replies =
				{
					"HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\n"
						+ "Content-Length: 0\r\nConnection: close\r\n\r\n",
					"HTTP/1.1 200 OK\r\nContent-Type: application/xml\r\nContent-Length: 33\r\nConnection: close\r\n\r\n"
						+ "<user><api_key>k</api_key></user>",
				};
				foreach (string reply in replies)
				{
					using (TcpClient client = proxy.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						StreamReader reader = new StreamReader(stream);
						// Only the header lines up to the blank line are read, since a GET carries
						// no body.
						for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
						{
							requests.AppendLine(line);
						}
						byte[] bytes = Encoding.ASCII.GetBytes(reply);
						stream.Write(bytes, 0, bytes.Length);
					}
				}
				return requests.ToString();
			});
			IWebProxy saved = WebRequest.DefaultWebProxy;
			try
			{
				Redmine.ProxyURL = "http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port;
				Redmine.ProxyUsername = "proxy-user";
				Redmine.ProxyPassword = "proxy-password";
				Redmine.UserAgent = "RedmineTests/1.0";
				Server.Connect();
			}
			finally
			{
				// The chained assignment nulls all four static settings so later tests connect
				// directly.
				Redmine.ProxyURL = Redmine.ProxyUsername = Redmine.ProxyPassword = Redmine.UserAgent = null;
				WebRequest.DefaultWebProxy = saved;
				proxy.Stop();
			}

			// Result waits for both exchanges; the request line carries the full URL because it
			// went to a proxy.
			string requestText = seen.Result;
			Assert.Contains("GET " + Redmine.GetBaseUrl(Server.Url) + "/users/current.xml HTTP/1.1", requestText);
			Assert.Contains("User-Agent: RedmineTests/1.0", requestText);
			Assert.Contains("Proxy-Authorization: Basic "
				+ Convert.ToBase64String(Encoding.ASCII.GetBytes("proxy-user:proxy-password")), requestText);
		}

		[Fact]
		public void LookUpIDsByName()
		{
			Server.Connect();
			Assert.Equal(Redmine.GetProjectID(""), Redmine.GetProjectID("Demo"));
			Assert.Equal("1", Redmine.GetTrackerID("", "Bug"));
			Assert.Equal("1", Redmine.GetStatusID("", "New"));
			Assert.Equal("http://127.0.0.1:3000", Redmine.GetBaseUrl("http://127.0.0.1:3000/projects/demo"));
			Assert.Equal("http://127.0.0.1:3000", Redmine.GetBaseUrl("http://127.0.0.1:3000/"));
		}

		[Fact]
		public void LookUp_UnknownNameFailsNamingIt()
		{
			Server.Connect();
			Assert.Contains("No such project", Assert.ThrowsAny<Exception>(() => Redmine.GetProjectID("No such project")).Message);
			Assert.Contains("No such tracker", Assert.ThrowsAny<Exception>(() => Redmine.GetTrackerID("", "No such tracker")).Message);
			Assert.Contains("No such status", Assert.ThrowsAny<Exception>(() => Redmine.GetStatusID("", "No such status")).Message);
		}

		[Fact]
		public void GetProjectID_ReadsEveryPageOfTheProjectList()
		{
			// The local server holds Demo and Page 1 to Page 100: more than one page of 100.
			Server.Connect();
			// With 101 projects and pages of 100, at least one of these names is found only on the
			// second page.
			for (int i = 1; i <= 100; i++)
			{
				Assert.NotEqual(0, Redmine.GetProjectID("Page " + i));
			}
		}

		[Fact]
		public void GetQueryIDs_FindsMatchingIssuesClosedOnesIncluded()
		{
			Server.Connect();
			Issue issue = Server.NewIssue();
			issue.Status = "Closed";
			issue.Update();

			// The ~ prefix asks for subjects containing the text; the closed issue must still be
			// the single match.
			Assert.Equal(new[] { issue.ID }, Redmine.GetQueryIDs("subject=" + WebUtility.UrlEncode("~" + issue.Subject)));
		}

		[Fact]
		public void GetQueryIDs_ReadsEveryPage()
		{
			// Project page-1 on the local server holds 101 issues.
			Redmine.Connect(Redmine.GetBaseUrl(Server.Url) + "/projects/page-1", Server.User, Server.Password);
			// Connecting to project page-1 limits the query to its 101 issues, which need a second
			// page.
			Assert.Equal(101, Redmine.GetQueryIDs("").Count);
		}
	}
}
