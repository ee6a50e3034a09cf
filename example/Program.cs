/*
 * Walks one issue through the library's whole cycle against a live Redmine project, taking the
 * project URL, user name and password from the command line. It checks the credentials, connects
 * and looks up IDs. It then creates an issue with fields, custom fields and an attachment, reads
 * it back, updates it and finds it by query. Last it deletes the attachment and the issue and
 * closes the connection, printing each result. Any exception, including too few arguments, prints
 * its message and exits with 1; success exits with 0.
 */
using System;
using System.Text;
using System.Web;

namespace TELTATIX.Redmine.Example
{
	/// <summary>
	/// ライブラリの使い方の例です。引数: プロジェクトのURL ユーザー名 パスワード
	/// The names below are those of the local Redmine that redmine-server/start.sh seeds.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			try
			{
				// With fewer than three arguments the indexing throws, and the catch below turns
				// that into exit code 1.
				string url = args[0], user = args[1], password = args[2];

				// The tests show CheckConnectURL leaves no project URL behind, so Connect must
				// still follow before the lookups, which take an empty name as the connected URL's
				// project.
				Redmine.CheckConnectURL(url, user, password);
				Console.WriteLine("CheckConnectURL: OK");
				Redmine.Connect(url, user, password);
				Console.WriteLine("Connect: IsConnected={0}", Redmine.IsConnected);
				Console.WriteLine("GetProjectID: {0}", Redmine.GetProjectID(""));
				Console.WriteLine("GetTrackerID(Bug): {0}", Redmine.GetTrackerID("", "Bug"));
				Console.WriteLine("GetStatusID(New): {0}", Redmine.GetStatusID("", "New"));

				Issue issue = new Issue();
				// The timestamp makes the subject unique, so the query below matches only this
				// issue.
				issue.Subject = "Example " + DateTime.Now.ToString("yyyyMMddHHmmss");
				issue.Tracker = "Bug";
				issue.Status = "New";
				issue.Priority = "Normal";
				issue.Category = "Backend";
				issue.FixedVersion = "1.0";
				issue.Assignee = "Redmine Admin";
				issue.StartDate = "2026-12-01";
				issue.DueDate = "2026-12-31";
				issue.EstimatedHours = "2.5";
				issue.SetCustomFieldValue("Severity", "High");
				issue.SetCustomFieldValue("Note", "written by the example");
				Attachment attachment = new Attachment();
				attachment.Filename = "example.txt";
				attachment.ContentType = "text/plain";
				attachment.data = Encoding.UTF8.GetBytes("Hello, Redmine.");
				issue.GetAttachments().Add(attachment);
				// Create fills in issue.ID, which the read below depends on.
				issue.Create();
				Console.WriteLine("Create: ID={0}", issue.ID);

				Issue read = new Issue(issue.ID);
				Console.WriteLine("Read: {0} / {1} / {2} / {3} / {4} / {5} / {6} / {7}",
					read.Subject, read.Project, read.Tracker, read.Status, read.Priority,
					read.Category, read.FixedVersion, read.Assignee);
				Console.WriteLine("  {0} - {1}, {2} hours", read.StartDate, read.DueDate, read.EstimatedHours);
				Console.WriteLine("  Severity={0}, Note={1}",
					read.GetCustomFieldValue("Severity"), read.GetCustomFieldValue("Note"));
				foreach (Attachment a in read.GetAttachments())
				{
					Console.WriteLine("  Attachment: {0} ({1})", a.Filename, a.ContentType);
				}
				foreach (Relation r in read.GetRelations())
				{
					Console.WriteLine("  Relation: {0} {1} {2}", r.IssueID, r.RelationType, r.IssueToID);
				}

				read.Priority = "High";
				read.SetCustomFieldValue("Severity", "Low");
				read.Update();
				Issue updated = new Issue(read.ID);
				Console.WriteLine("Update: Priority={0}, Severity={1}", updated.Priority, updated.GetCustomFieldValue("Severity"));

				Console.WriteLine("GetQueryIDs: {0}",
					string.Join(",", Redmine.GetQueryIDs("subject=" + HttpUtility.UrlEncode("~" + issue.Subject))));

				read.GetAttachments()[0].Delete();
				Console.WriteLine("Attachment.Delete: {0} left", new Issue(read.ID).GetAttachments().Count);

				// Delete resets the ID to 0, as the tests check, so the next line prints 0.
				read.Delete();
				Console.WriteLine("Delete: ID={0}", read.ID);
				Redmine.Close();
				Console.WriteLine("Close: IsConnected={0}", Redmine.IsConnected);
				return 0;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
