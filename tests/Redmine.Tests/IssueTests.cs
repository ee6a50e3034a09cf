/*
 * Exercises Issue and Attachment against the live server. It covers creating with names that
 * become IDs, custom fields, attachments and a parent, then reading fields and relations back,
 * updating only what changed and deleting issues and attachments. It also checks the errors for a
 * missing subject, unknown names, bad dates and a missing ID. Each test connects afresh and makes
 * its own issues, mostly through Server.NewIssue, so no test depends on another's data.
 */
using System;
using System.Text;
using Xunit;

namespace TELTATIX.Redmine.Tests
{
	/// <summary>
	/// Reading, creating, updating and deleting issues and their attachments.
	/// </summary>
	public class IssueTests
	{
		/// <summary>
		/// Every field is given by name and must read back as that name; dates come back in the
		/// culture's short date form and the hours as the number 2.5.
		/// </summary>
		[Fact]
		public void Create_SetsFieldsByNameCustomFieldsAndAttachments()
		{
			Server.Connect();
			Issue parent = Server.NewIssue();
			Issue issue = new Issue();
			issue.Subject = "Created by name";
			issue.Project = "Demo";
			issue.Tracker = "Feature";
			issue.Status = "New";
			issue.Priority = "High";
			issue.Category = "Backend";
			issue.FixedVersion = "1.0";
			issue.Assignee = "Redmine Admin";
			issue.StartDate = "2026-12-01";
			issue.DueDate = "2026-12-31";
			issue.EstimatedHours = "2.5";
			issue.ParentID = parent.ID;
			issue.SetCustomFieldValue("Severity", "High");
			issue.SetCustomFieldValue("Note", "free text");
			Attachment attachment = new Attachment();
			attachment.Filename = "note.txt";
			attachment.ContentType = "text/plain";
			attachment.data = Encoding.UTF8.GetBytes("attached");
			issue.GetAttachments().Add(attachment);
			// The image has no content type and a name with an ampersand, so the name must survive
			// the upload's encoding.
			Attachment image = new Attachment();
			image.Filename = "Q&A.png";
			image.data = Encoding.UTF8.GetBytes("not really a picture");
			issue.GetAttachments().Add(image);
			issue.Create();

			Assert.NotEqual(0, issue.ID);
			Issue read = new Issue(issue.ID);
			Assert.Equal("Created by name", read.Subject);
			Assert.Equal("Demo", read.Project);
			Assert.Equal("Feature", read.Tracker);
			Assert.Equal("New", read.Status);
			Assert.Equal("High", read.Priority);
			Assert.Equal("Backend", read.Category);
			Assert.Equal("1.0", read.FixedVersion);
			Assert.Equal("Redmine Admin", read.Assignee);
			Assert.Equal(new DateTime(2026, 12, 1).ToShortDateString(), read.StartDate);
			Assert.Equal(new DateTime(2026, 12, 31).ToShortDateString(), read.DueDate);
			Assert.Equal(2.5, read.EstimatedHoursNumber);
			Assert.Equal(parent.ID, read.ParentID);
			Assert.Equal("High", read.GetCustomFieldValue("Severity"));
			Assert.Equal("free text", read.GetCustomFieldValue("Note"));
			// Attachments read back in the order they were added, so index 0 is note.txt.
			Assert.Equal(2, read.GetAttachments().Count);
			Attachment readAttachment = read.GetAttachments()[0];
			Assert.Equal("note.txt", readAttachment.Filename);
			Assert.Equal("text/plain", readAttachment.ContentType);
			// The server tells the type from the name that comes with the upload.
			Assert.Equal("Q&A.png", read.GetAttachments()[1].Filename);
			Assert.Equal("image/png", read.GetAttachments()[1].ContentType);
		}

		[Fact]
		public void Create_WithoutSubjectFails()
		{
			Server.Connect();
			Exception e = Assert.ThrowsAny<Exception>(() => new Issue().Create());
			Assert.Equal(Resource1.ErrMsg09, e.Message);
		}

		[Fact]
		public void Create_NameThenIDSendsOnlyTheID()
		{
			Server.Connect();
			Issue issue = new Issue();
			issue.Subject = "Created by ID";
			// The names set first match nothing, so the create succeeds only if the IDs set after
			// them are what is sent; the read-back names prove it.
			issue.Project = "No such project";
			issue.ProjectID = Redmine.GetProjectID("").ToString();
			issue.Tracker = "No such tracker";
			issue.TrackerID = Redmine.GetTrackerID("", "Support");
			issue.Create();

			Issue read = new Issue(issue.ID);
			Assert.Equal("Demo", read.Project);
			Assert.Equal("Support", read.Tracker);
		}

		[Fact]
		public void Create_FindsTheAssigneeOnEveryPageOfTheMembers()
		{
			// Demo's members are admin, a group and 25 users, more than the server's page of 25.
			Server.Connect();
			Issue issue = new Issue();
			issue.Subject = "Assigned to the last member";
			// Member 25 may lie past the first page of 25, so the lookup must read every page of
			// members.
			issue.Assignee = "Member 25";
			issue.Create();
			Assert.Equal("Member 25", new Issue(issue.ID).Assignee);
		}

		[Fact]
		public void Dates_AreNormalizedAndANonDateFails()
		{
			// The server takes only yyyy-MM-dd.
			Server.Connect();
			Issue issue = new Issue();
			issue.Subject = "Dates";
			// A slash form with an unpadded month is accepted and stored as a date.
			issue.StartDate = "2010/7/3";
			issue.DueDate = "2010/7/4";
			issue.Create();
			Issue read = new Issue(issue.ID);
			Assert.Equal(new DateTime(2010, 7, 3).ToShortDateString(), read.StartDate);
			Assert.Equal(new DateTime(2010, 7, 4).ToShortDateString(), read.DueDate);
			// The setters throw at once for text that is not a date, before any request.
			Assert.Equal(Resource1.ErrMsg19, Assert.ThrowsAny<Exception>(() => issue.StartDate = "not a date").Message);
			Assert.Equal(Resource1.ErrMsg20, Assert.ThrowsAny<Exception>(() => issue.DueDate = "not a date").Message);
		}

		[Fact]
		public void CustomFields_UnknownFieldOrValueOutsideItsListFails()
		{
			Server.Connect();
			Issue issue = new Issue();
			issue.Subject = "Bad custom field";
			// Severity is a list field; a value outside its list fails at Create with ErrMsg16,
			// formatted with field and value.
			issue.SetCustomFieldValue("Severity", "Extreme");
			Assert.Equal(string.Format(Resource1.ErrMsg16, "Severity", "Extreme"),
				Assert.ThrowsAny<Exception>(() => issue.Create()).Message);

			issue = new Issue();
			issue.Subject = "Unknown custom field";
			// An unknown field name fails with ErrMsg14, formatted with that name.
			issue.SetCustomFieldValue("No such field", "x");
			Assert.Equal(string.Format(Resource1.ErrMsg14, "No such field"),
				Assert.ThrowsAny<Exception>(() => issue.Create()).Message);
		}

		[Fact]
		public void Read_GetsRelations()
		{
			Server.Connect();
			Issue first = Server.NewIssue();
			Issue second = Server.NewIssue();
			// The library has no call that adds a relation.
			Server.Post(string.Format("/issues/{0}/relations.xml", first.ID),
				string.Format("<relation><issue_to_id>{0}</issue_to_id><relation_type>precedes</relation_type>"
					+ "<delay>2</delay></relation>", second.ID));

			Issue read = new Issue();
			// Get fills an issue made empty, including the relation added above.
			read.Get(first.ID);
			Assert.Equal(first.Subject, read.Subject);
			Relation relation = Assert.Single(read.GetRelations());
			Assert.NotEqual(0, relation.ID);
			Assert.Equal(first.ID, relation.IssueID);
			Assert.Equal(second.ID, relation.IssueToID);
			Assert.Equal("precedes", relation.RelationType);
			Assert.Equal("2", relation.Delay);
			// Reading again must replace the relation list rather than add to it, so it still
			// holds one.
			read.Get(first.ID);
			Assert.Single(read.GetRelations());
		}

		[Fact]
		public void Update_SendsOnlyChangedFields()
		{
			Server.Connect();
			Issue created = Server.NewIssue();
			// Both copies start from the same state. If other sent every field, its old status
			// would undo one's change; both changes surviving shows that only changed fields go
			// out.
			Issue one = new Issue(created.ID);
			Issue other = new Issue(created.ID);
			one.Status = "Resolved";
			one.Update();
			other.Description = "changed by the other";
			other.Update();

			Issue read = new Issue(created.ID);
			Assert.Equal("Resolved", read.Status);
			Assert.Equal("changed by the other", read.Description);
		}

		[Fact]
		public void Update_AfterSavingAnAttachmentSendsItNoMore()
		{
			Server.Connect();
			Issue issue = new Issue();
			issue.Subject = "Attachment sent once";
			Attachment attachment = new Attachment();
			attachment.Filename = "once.txt";
			attachment.data = Encoding.UTF8.GetBytes("sent once");
			issue.GetAttachments().Add(attachment);
			issue.Create();
			issue.Status = "Resolved";
			// Two updates follow Create; a single attachment afterwards shows the one added before
			// Create is not uploaded again.
			issue.Update();
			issue.Subject = "Attachment still sent once";
			issue.Update();

			Issue read = new Issue(issue.ID);
			Assert.Equal("Resolved", read.Status);
			Assert.Equal("Attachment still sent once", read.Subject);
			Assert.Single(read.GetAttachments());
		}

		[Fact]
		public void Update_SetCustomFieldValueIfExistsDropsAFieldTheProjectLacks()
		{
			Server.Connect();
			Issue issue = Server.NewIssue();
			// The unknown field is dropped instead of failing Update, while Note, which the
			// project has, is saved.
			issue.SetCustomFieldValueIfExists("No such field", "dropped");
			issue.SetCustomFieldValueIfExists("Note", "kept");
			issue.Update();

			Assert.Equal("kept", new Issue(issue.ID).GetCustomFieldValue("Note"));
		}

		[Fact]
		public void Update_ParentIDZeroClearsTheParent()
		{
			Server.Connect();
			Issue parent = Server.NewIssue();
			Issue child = new Issue();
			child.Subject = "Child";
			child.ParentID = parent.ID;
			child.Create();
			Issue read = new Issue(child.ID);
			Assert.Equal(parent.ID, read.ParentID);

			// ParentID 0 means no parent and must clear it on the server.
			child.ParentID = 0;
			child.Update();
			Assert.Equal(0, new Issue(child.ID).ParentID);
			// A second read drops the parent that the answer no longer has.
			read.Get(child.ID);
			Assert.Equal(0, read.ParentID);
		}

		[Fact]
		public void UpdateAndDelete_WithoutIDFail()
		{
			Server.Connect();
			// Without an ID neither Update nor Delete can name an issue, so both fail with
			// ErrMsg05.
			Assert.Equal(Resource1.ErrMsg05, Assert.ThrowsAny<Exception>(() => new Issue().Update()).Message);
			Assert.Equal(Resource1.ErrMsg05, Assert.ThrowsAny<Exception>(() => new Issue().Delete()).Message);
		}

		[Fact]
		public void Delete_RemovesTheIssue()
		{
			Server.Connect();
			Issue issue = Server.NewIssue();
			int id = issue.ID;
			issue.Delete();

			// Delete resets the ID to 0, and reading the old ID now throws.
			Assert.Equal(0, issue.ID);
			Assert.ThrowsAny<Exception>(() => new Issue(id));
		}

		[Fact]
		public void Attachment_DeleteRemovesItFromTheServer()
		{
			Server.Connect();
			Issue issue = new Issue();
			issue.Subject = "With attachment";
			Attachment attachment = new Attachment();
			attachment.Filename = "gone.txt";
			attachment.data = Encoding.UTF8.GetBytes("to be deleted");
			issue.GetAttachments().Add(attachment);
			issue.Create();

			Issue read = new Issue(issue.ID);
			// A second Get on the same instance must not duplicate attachments, or Single would
			// fail.
			read.Get(issue.ID);
			Assert.Single(read.GetAttachments()).Delete();
			// A fresh read shows the attachment gone from the server.
			Assert.Empty(new Issue(issue.ID).GetAttachments());
		}
	}
}
