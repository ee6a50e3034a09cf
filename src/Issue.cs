/*
 * Mirrors one server issue as strings: Get and Parse fill a table of fields, the read custom field
 * values and lists of relations and attachments, then clear the change records. Each setter stores
 * its value and flags its key in changedAttributes, while custom field values go to
 * changedCustomFields. Create and Update call MakeXMLDoc, which writes only flagged fields, turns
 * names into IDs through Redmine lookups keyed by Project and uploads pending attachment bytes.
 * The document is then sent by POST or PUT. Update afterwards clears the flags and deletes server
 * copies of overwritten attachments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Xml;

namespace TELTATIX.Redmine
{
	/// <summary>
	/// Redmineのチケットを表すクラスです。
	/// </summary>
	public class Issue
	{
		/// <summary>
		/// These values are the element names in the issue XML: Parse stores under node.Name and
		/// MakeXMLDoc names the elements it writes with them, so changing a value breaks both
		/// directions.
		/// </summary>
		private class IssueAttributes
		{
			public const string ID = "id";
			public const string PROJECT = "project";
			public const string PROJECT_ID = "project_id";
			public const string TRACKER = "tracker";
			public const string TRACKER_ID = "tracker_id";
			public const string STATUS = "status";
			public const string STATUS_ID = "status_id";
			public const string PRIORITY = "priority";
			public const string PRIORITY_ID = "priority_id";
			public const string AUTHOR = "author";
			public const string AUTHOR_ID = "author_id";
			public const string CATEGORY = "category";
			public const string CATEGORY_ID = "category_id";
			public const string FIXED_VERSION = "fixed_version";
			public const string FIXED_VERSION_ID = "fixed_version_id";
			/// <summary>
			/// The parent is read from a "parent" element but written as "parent_issue_id" in
			/// MakeXMLDoc.
			/// </summary>
			public const string PARENTID = "parent";
			public const string SUBJECT = "subject";
			public const string DESCRIPTION = "description";
			public const string START_DATE = "start_date";
			public const string DUE_DATE = "due_date";
			public const string DONE_RATIO = "done_ratio";
			public const string ESTIMATED_HOURS = "estimated_hours";
			public const string SPENT_HOURS = "spent_hours";
			public const string CREATED_ON = "created_on";
			public const string UPDATED_ON = "updated_on";
			public const string ASSIGNED_TO = "assigned_to";
			public const string ASSIGNED_TO_ID = "assigned_to_id";
			public const string CLOSED_ON = "closed_on";
		}

		#region プロパティ

		/// <summary>
		/// このチケットのIDを返します。 (getter only)
		/// </summary>
		public int ID
		{
			get
			{
				// Only Parse fills this key, so a new Issue reads 0, and Update and Delete refuse
				// to run on 0; non-numeric text also gives 0.
				string sID = (string)attribute[IssueAttributes.ID];
				if (sID != null)
				{
					int nID = 0;
					int.TryParse(sID, out nID);
					return nID;
				}
				else
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// プロジェクト名
		/// </summary>
		public string Project
		{
			get
			{
				return (string)attribute[IssueAttributes.PROJECT];
			}
			set
			{
				attribute[IssueAttributes.PROJECT] = value;
				// Setting the name drops any pending ID flag of the same pair so MakeXMLDoc
				// resolves the name; the ID setter does the reverse, so whichever is set last
				// wins. List.Add does not check for duplicates, and MakeXMLDoc tests the list only
				// with Contains.
				changedAttributes.Add(IssueAttributes.PROJECT);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.PROJECT_ID);
					}
				);
			}
		}

		/// <summary>
		/// プロジェクトID
		/// </summary>
		public string ProjectID
		{
			get
			{
				return (string)attribute[IssueAttributes.PROJECT_ID];
			}
			set
			{
				attribute[IssueAttributes.PROJECT_ID] = value;
				// Mirror of Project: the ID is sent as given, and the Project name is left as it
				// was, which the lookups in MakeXMLDoc still use.
				changedAttributes.Add(IssueAttributes.PROJECT_ID);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.PROJECT);
					}
				);
			}
		}

		/// <summary>
		/// トラッカー名
		/// </summary>
		public string Tracker
		{
			get
			{
				return (string)attribute[IssueAttributes.TRACKER];
			}
			set
			{
				attribute[IssueAttributes.TRACKER] = value;
				// Same name and ID pairing as Project; Status, Priority, Category, FixedVersion
				// and Assignee below follow it too.
				changedAttributes.Add(IssueAttributes.TRACKER);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.TRACKER_ID);
					}
				);
			}
		}

		/// <summary>
		/// トラッカーID
		/// </summary>
		public string TrackerID
		{
			get
			{
				return (string)attribute[IssueAttributes.TRACKER_ID];
			}
			set
			{
				attribute[IssueAttributes.TRACKER_ID] = value;
				changedAttributes.Add(IssueAttributes.TRACKER_ID);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.TRACKER);
					}
				);
			}
		}

		/// <summary>
		/// 親チケットのIDを返します。
		/// </summary>
		public int ParentID
		{
			get
			{
				string sID = (string)attribute[IssueAttributes.PARENTID];
				if (sID != null)
				{
					int nID = 0;
					int.TryParse(sID, out nID);
					return nID;
				}
				else
				{
					return 0;
				}
			}
			set
			{
				// The int is stored as text, so 0 is kept as "0"; MakeXMLDoc sends 0 as empty text
				// rather than "0".
				attribute[IssueAttributes.PARENTID] = string.Format("{0}", value);
				changedAttributes.Add(IssueAttributes.PARENTID);
			}
		}

		/// <summary>
		/// 件名
		/// </summary>
		public string Subject
		{
			get
			{
				return (string)attribute[IssueAttributes.SUBJECT];
			}
			set
			{
				attribute[IssueAttributes.SUBJECT] = value;
				// Create checks Subject by its value, not by this flag, so a new issue needs a
				// non-empty Subject before Create.
				changedAttributes.Add(IssueAttributes.SUBJECT);
			}
		}

		/// <summary>
		/// 説明
		/// </summary>
		public string Description
		{
			get
			{
				return (string)attribute[IssueAttributes.DESCRIPTION];
			}
			set
			{
				attribute[IssueAttributes.DESCRIPTION] = value;
				changedAttributes.Add(IssueAttributes.DESCRIPTION);
			}
		}

		/// <summary>
		/// ステータス名
		/// </summary>
		public string Status
		{
			get
			{
				return (string)attribute[IssueAttributes.STATUS];
			}
			set
			{
				attribute[IssueAttributes.STATUS] = value;
				changedAttributes.Add(IssueAttributes.STATUS);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.STATUS_ID);
					}
				);
			}
		}

		/// <summary>
		/// ステータスID
		/// </summary>
		public string StatusID
		{
			get
			{
				return (string)attribute[IssueAttributes.STATUS_ID];
			}
			set
			{
				attribute[IssueAttributes.STATUS_ID] = value;
				changedAttributes.Add(IssueAttributes.STATUS_ID);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.STATUS);
					}
				);
			}
		}

		/// <summary>
		/// 優先度
		/// </summary>
		public string Priority
		{
			get
			{
				return (string)attribute[IssueAttributes.PRIORITY];
			}
			set
			{
				attribute[IssueAttributes.PRIORITY] = value;
				changedAttributes.Add(IssueAttributes.PRIORITY);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.PRIORITY_ID);
					}
				);
			}
		}

		/// <summary>
		/// 優先度ID
		/// </summary>
		public string PriorityID
		{
			get
			{
				return (string)attribute[IssueAttributes.PRIORITY_ID];
			}
			set
			{
				attribute[IssueAttributes.PRIORITY_ID] = value;
				changedAttributes.Add(IssueAttributes.PRIORITY_ID);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.PRIORITY);
					}
				);
			}
		}

		/// <summary>
		/// 作成者 (getter only)
		/// </summary>
		public string Author
		{
			get
			{
				return (string)attribute[IssueAttributes.AUTHOR];
			}
		}

		/// <summary>
		/// 作成者ID (getter only)
		/// </summary>
		public string AuthorID
		{
			get
			{
				return (string)attribute[IssueAttributes.AUTHOR_ID];
			}
		}

		/// <summary>
		/// カテゴリ名
		/// </summary>
		public string Category
		{
			get
			{
				return (string)attribute[IssueAttributes.CATEGORY];
			}
			set
			{
				attribute[IssueAttributes.CATEGORY] = value;
				changedAttributes.Add(IssueAttributes.CATEGORY);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.CATEGORY_ID);
					}
				);
			}
		}

		/// <summary>
		/// カテゴリID
		/// </summary>
		public string CategoryID
		{
			get
			{
				return (string)attribute[IssueAttributes.CATEGORY_ID];
			}
			set
			{
				attribute[IssueAttributes.CATEGORY_ID] = value;
				changedAttributes.Add(IssueAttributes.CATEGORY_ID);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.CATEGORY);
					}
				);
			}
		}

		/// <summary>
		/// 対象バージョン名
		/// </summary>
		public string FixedVersion
		{
			get
			{
				return (string)attribute[IssueAttributes.FIXED_VERSION];
			}
			set
			{
				attribute[IssueAttributes.FIXED_VERSION] = value;
				changedAttributes.Add(IssueAttributes.FIXED_VERSION);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.FIXED_VERSION_ID);
					}
				);
			}
		}

		/// <summary>
		/// 対象バージョンID
		/// </summary>
		public string FixedVersionID
		{
			get
			{
				return (string)attribute[IssueAttributes.FIXED_VERSION_ID];
			}
			set
			{
				attribute[IssueAttributes.FIXED_VERSION_ID] = value;
				changedAttributes.Add(IssueAttributes.FIXED_VERSION_ID);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.FIXED_VERSION);
					}
				);
			}
		}

		/// <summary>
		/// 開始日
		/// </summary>
		/// <remarks>
		/// ロケールの短い日付表記 (たとえば2010/07/03など) で返します。
		/// 設定時には "yyyy-MM-dd" の文字列形式を渡してください。
		/// </remarks>
		public string StartDate
		{
			get
			{
				string sStartDate = (string)attribute[IssueAttributes.START_DATE];
				if (sStartDate != null)
				{
					DateTime dtStartDate = new DateTime(0);
					// TryParse leaves DateTime.MinValue when it fails, so a stored "" (only the
					// setter stores one) comes back as MinValue's short date, not as "".
					DateTime.TryParse(sStartDate, out dtStartDate);
					return dtStartDate.ToShortDateString();
				}
				else
				{
					return "";
				}
			}
			set
			{
				// null is ignored: nothing stored and nothing flagged. "" is stored and flagged,
				// so an empty start_date element is sent. Other text is parsed with the current
				// culture and stored as yyyy-MM-dd, e.g. "2010/7/3" becomes "2010-07-03"; text
				// that does not parse throws before anything changes.
				if (value != null)
				{
					if (value.Length == 0)
					{
						attribute[IssueAttributes.START_DATE] = "";
					}
					else
					{
						DateTime dtStartDate = new DateTime(0);
						if (!DateTime.TryParse(value, out dtStartDate))
						{
							throw new Exception(Resource1.ErrMsg19);
						}
						attribute[IssueAttributes.START_DATE] = dtStartDate.ToString("yyyy-MM-dd");
					}
					changedAttributes.Add(IssueAttributes.START_DATE);
				}
			}
		}

		/// <summary>
		/// 終了日
		/// </summary>
		/// <remarks>
		/// ロケールの短い日付表記 (たとえば2010/07/03など) で返します。
		/// 設定時には "yyyy-MM-dd" の文字列形式を渡してください。
		/// </remarks>
		public string DueDate
		{
			get
			{
				string sDueDate = (string)attribute[IssueAttributes.DUE_DATE];
				if (sDueDate != null)
				{
					DateTime dtDueDate = new DateTime(0);
					DateTime.TryParse(sDueDate, out dtDueDate);
					return dtDueDate.ToShortDateString();
				}
				else
				{
					return "";
				}
			}
			set
			{
				// Same rules as StartDate, with its own error message.
				if (value != null)
				{
					if (value.Length == 0)
					{
						attribute[IssueAttributes.DUE_DATE] = "";
					}
					else
					{
						DateTime dtDueDate = new DateTime(0);
						if (!DateTime.TryParse(value, out dtDueDate))
						{
							throw new Exception(Resource1.ErrMsg20);
						}
						attribute[IssueAttributes.DUE_DATE] = dtDueDate.ToString("yyyy-MM-dd");
					}
					changedAttributes.Add(IssueAttributes.DUE_DATE);
				}
			}
		}

		/// <summary>
		/// 進捗率 (getter only)
		/// </summary>
		public int DoneRatio
		{
			get
			{
				// Read-only; an absent key or non-numeric text gives 0.
				string sDoneRatio = (string)attribute[IssueAttributes.DONE_RATIO];
				if (sDoneRatio != null)
				{
					int nDoneRatio = 0;
					int.TryParse(sDoneRatio, out nDoneRatio);
					return nDoneRatio;
				}
				else
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// 予定工数 (double 型の数値として取得します)
		/// </summary>
		public double EstimatedHoursNumber
		{
			get
			{
				// Reads the culture-adjusted string, not the raw one, so the current-culture
				// TryParse below meets the separator it expects; null and unparsable text give
				// 0.0.
				string sEstimatedHours = EstimatedHours;
				if (sEstimatedHours != null)
				{
					double dEstimatedHours = 0.0;
					double.TryParse(sEstimatedHours, out dEstimatedHours);
					return dEstimatedHours;
				}
				else
				{
					return 0.0;
				}
			}
		}

		/// <summary>
		/// 予定工数
		/// </summary>
		/// <remarks>
		/// string 型として取得します。
		/// </remarks>
		public string EstimatedHours
		{
			get
			{
				string sEstimatedHours = (string)attribute[IssueAttributes.ESTIMATED_HOURS];
				if (sEstimatedHours != null)
				{
					NumberFormatInfo nfi = CultureInfo.CurrentCulture.NumberFormat;
					// The server writes "." as decimal point. Under a culture whose separator
					// differs, any occurrence of that separator is removed first and "." is then
					// replaced by it, so with "," the server's "2.5" reads "2,5".
					if (nfi.NumberDecimalSeparator != ".")
					{
						sEstimatedHours = sEstimatedHours.Replace(nfi.NumberDecimalSeparator, "");
						sEstimatedHours = sEstimatedHours.Replace(".", nfi.NumberDecimalSeparator);
					}
				}
				return sEstimatedHours;
			}
			set
			{
				// The setter stores the text unconverted and MakeXMLDoc sends it as is, so the
				// format given here is what the server receives.
				attribute[IssueAttributes.ESTIMATED_HOURS] = value;
				changedAttributes.Add(IssueAttributes.ESTIMATED_HOURS);
			}
		}

		/// <summary>
		/// 経過工数 (getter only)
		/// </summary>
		public double SpentHoursNumber
		{
			get
			{
				string sSpentHours = SpentHours;
				if (sSpentHours != null)
				{
					double dSpentHours = 0.0;
					double.TryParse(sSpentHours, out dSpentHours);
					return dSpentHours;
				}
				else
				{
					return 0.0;
				}
			}
		}

		/// <summary>
		/// Read-only, with the same separator conversion as EstimatedHours.
		/// </summary>
		public string SpentHours
		{
			get
			{
				string sSpentHours = (string)attribute[IssueAttributes.SPENT_HOURS];
				if (sSpentHours != null)
				{
					NumberFormatInfo nfi = CultureInfo.CurrentCulture.NumberFormat;
					if (nfi.NumberDecimalSeparator != ".")
					{
						sSpentHours = sSpentHours.Replace(nfi.NumberDecimalSeparator, "");
						sSpentHours = sSpentHours.Replace(".", nfi.NumberDecimalSeparator);
					}
				}
				return sSpentHours;
			}
		}

		/// <summary>
		/// 作成日時 (getter only)
		/// </summary>
		/// <remarks>
		/// ロケールの長い日付表記 (たとえば2010/07/03 19:23:45など) で返します。
		/// </remarks>
		public string CreatedOn
		{
			get
			{
				string sCreatedOn = (string)attribute[IssueAttributes.CREATED_ON];
				if (sCreatedOn != null)
				{
					DateTime dtCreatedOn = new DateTime(0);
					// Parsed, then printed in the current culture's default format; an unparsable
					// value prints DateTime.MinValue. UpdatedOn and ClosedOn work the same way.
					DateTime.TryParse(sCreatedOn, out dtCreatedOn);
					return dtCreatedOn.ToString();
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// 更新日時 (getter only)
		/// </summary>
		/// <remarks>
		/// ロケールの長い日付表記 (たとえば2010/07/03 19:23:45など) で返します。
		/// </remarks>
		public string UpdatedOn
		{
			get
			{
				string sUpdatedOn = (string)attribute[IssueAttributes.UPDATED_ON];
				if (sUpdatedOn != null)
				{
					DateTime dtUpdatedOn = new DateTime(0);
					DateTime.TryParse(sUpdatedOn, out dtUpdatedOn);
					return dtUpdatedOn.ToString();
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// 担当者名
		/// </summary>
		public string Assignee
		{
			get
			{
				return (string)attribute[IssueAttributes.ASSIGNED_TO];
			}
			set
			{
				attribute[IssueAttributes.ASSIGNED_TO] = value;
				changedAttributes.Add(IssueAttributes.ASSIGNED_TO);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.ASSIGNED_TO_ID);
					}
				);
			}
		}

		/// <summary>
		/// 担当者ID
		/// </summary>
		public string AssigneeID
		{
			get
			{
				return (string)attribute[IssueAttributes.ASSIGNED_TO_ID];
			}
			set
			{
				attribute[IssueAttributes.ASSIGNED_TO_ID] = value;
				changedAttributes.Add(IssueAttributes.ASSIGNED_TO_ID);
				changedAttributes.RemoveAll(
					delegate(string v)
					{
						return (v == IssueAttributes.ASSIGNED_TO);
					}
				);
			}
		}

		/// <summary>
		/// 終了日時(チケットクローズ日時) (getter only)
		/// </summary>
		/// <remarks>
		/// ロケールの長い日付表記 (たとえば2010/07/03 19:23:45など) で返します。
		/// </remarks>
		public string ClosedOn
		{
			get
			{
				string sClosedOn = (string)attribute[IssueAttributes.CLOSED_ON];
				if (sClosedOn != null)
				{
					DateTime dtClosedOn = new DateTime(0);
					DateTime.TryParse(sClosedOn, out dtClosedOn);
					return dtClosedOn.ToString();
				}
				else
				{
					return "";
				}
			}
		}

		#endregion

		#region メンバ

		/// <summary>
		/// Field values by key, all as strings. Parse can also add keys for any other element the
		/// server sends, and the ID keys hold values read from id attributes.
		/// </summary>
		private Hashtable attribute = new Hashtable();

		/// <summary>
		/// Custom field values as read, keyed by field name. SetCustomFieldValue does not touch
		/// this table, so GetCustomFieldValue returns the read value until the next Get.
		/// </summary>
		private Hashtable importedCustomFields = new Hashtable();
		private List<Relation> relations = new List<Relation>();
		private List<Attachment> attachments = new List<Attachment>();

		/// <summary>
		/// Keys set since the last Parse or Update; MakeXMLDoc writes only fields flagged here.
		/// </summary>
		private List<string> changedAttributes = new List<string>();
		private Hashtable changedCustomFields = new Hashtable();

		/// <summary>
		/// Elements with id and name attributes store the name under their own key and the id under
		/// the key mapped here: &lt;status id="1" name="New"/&gt; gives status "New" and status_id
		/// "1". Unlisted elements keep the id under their own name.
		/// </summary>
		private Hashtable attributeidmap = new Hashtable
		{
			{IssueAttributes.PROJECT, IssueAttributes.PROJECT_ID},
			{IssueAttributes.TRACKER, IssueAttributes.TRACKER_ID},
			{IssueAttributes.STATUS, IssueAttributes.STATUS_ID},
			{IssueAttributes.PRIORITY, IssueAttributes.PRIORITY_ID},
			{IssueAttributes.AUTHOR, IssueAttributes.AUTHOR_ID},
			{IssueAttributes.CATEGORY, IssueAttributes.CATEGORY_ID},
			{IssueAttributes.FIXED_VERSION, IssueAttributes.FIXED_VERSION_ID},
			{IssueAttributes.ASSIGNED_TO, IssueAttributes.ASSIGNED_TO_ID}
		};

		#endregion

		#region 生成

		/// <summary>
		/// 新規チケットを作ります。
		/// </summary>
		public Issue()
		{
		}

		/// <summary>
		/// IDを指定して、既存のチケットを取得します。
		/// </summary>
		/// <param name="id">チケットID</param>
		public Issue(int id)
		{
			// The constructor makes a network request, so any failure from Get escapes from new
			// Issue(id).
			Get(id);
		}

		/// <summary>
		/// IDを指定して、既存のチケットを取得します。
		/// </summary>
		/// <param name="id">チケットID</param>
		public void Get(int id)
		{
			// relations and attachments are requested explicitly; journals, if returned, are
			// skipped in Parse.
			XmlDocument xmldoc = Redmine.GetXMLData( string.Format("/issues/{0}?format=xml&include=relations,attachments", id), "GET", (XmlDocument)null );
			// A field the answer leaves out, such as a parent removed since, must not keep its old value.
			attribute.Clear();
			importedCustomFields.Clear();
			Parse(xmldoc);
		}

		/// <summary>
		/// Redmineから受け取ったチケットのXMLを、属性情報に分解して保持します。
		/// </summary>
		/// <param name="xmldoc">チケットのXML</param>
		private void Parse(XmlDocument xmldoc)
		{
			XmlNode node = xmldoc.DocumentElement;
			// Walks the direct children of the root issue element; nested data is handled per
			// branch below.
			node = node.FirstChild;
			while (node != null)
			{
				if (node.Name == "relations")
				{
					// The answer's list replaces the one held, so a second read adds nothing twice.
					relations.Clear();
					for (XmlNode childNode = node.FirstChild; childNode != null; childNode = childNode.NextSibling)
					{
						Relation relation = new Relation();
						relation.Parse(childNode);
						relations.Add(relation);
					}
				}
				else if (node.Name == "attachments")
				{
					// Like relations, the list is replaced by the server's, so local entries not
					// yet sent are dropped from it.
					attachments.Clear();
					for (XmlNode childNode = node.FirstChild; childNode != null; childNode = childNode.NextSibling)
					{
						Attachment attach = new Attachment();
						attach.Parse(childNode);
						attachments.Add(attach);
					}
				}
				else if (node.Name == "journals")
				{
					// journals要素は対応しない
				}
				else if (node.Name == "custom_fields")
				{
					for (XmlNode childNode = node.FirstChild; childNode != null; childNode = childNode.NextSibling)
					{
						// Each custom field element must carry a name attribute. The value is the
						// first child's text, or, when that child is an element such as
						// <value>abc</value>, that element's first child's text ("abc"); an empty
						// <value/> or no child yields null.
						string name = childNode.Attributes.GetNamedItem("name").Value;
						string value = null;
						if (childNode.FirstChild != null)
						{
							if (childNode.FirstChild.FirstChild == null)
							{
								value = childNode.FirstChild.Value;
							}
							else
							{
								value = childNode.FirstChild.FirstChild.Value;
							}
						}
						// Not cleared here: Get clears the table first, while the Parse call in
						// Create merges into it.
						importedCustomFields[name] = value;
					}
				}
				else if (node.InnerText == "")
				{
					// Elements without text are references such as <project id="1" name="Foo"/>,
					// whose data sits only in attributes.
					XmlNode attrNode = node.Attributes.GetNamedItem("name");
					if (attrNode != null)
					{
						attribute[node.Name] = attrNode.Value;
					}
					XmlNode attrNodeid = node.Attributes.GetNamedItem("id");
					if (attrNodeid != null)
					{
						string idName = (string)attributeidmap[node.Name];
						if (idName == null)
						{
							// For elements not in attributeidmap, such as <parent id="12"/>, this
							// sets attribute["parent"] to "12", which ParentID reads.
							attribute[node.Name] = attrNodeid.Value;
						}
						else
						{
							attribute[idName] = attrNodeid.Value;
						}
						// バージョン名を取得し直す
						if (node.Name == IssueAttributes.FIXED_VERSION)
						{
							// Uses Project, which is set only if the project element came earlier
							// in this walk; a null or empty lookup result keeps the plain name.
							string sValue = Redmine.GetFixedVersionLongNameByID(Project, attrNodeid.Value);
							if ((sValue != null) && (sValue.Length != 0))
							{
								attribute[node.Name] = sValue;
							}
						}
					}
				}
				else
				{
					// Text elements are stored verbatim, e.g. subject, start_date "2010-07-03" or
					// estimated_hours "2.5".
					attribute[node.Name] = node.InnerText;
				}
				node = node.NextSibling;
			}

			// 変更フラグをクリア
			changedAttributes.Clear();
			changedCustomFields.Clear();
		}

		#endregion

		#region 内部処理

		/// <summary>
		/// 現在のチケットの内容で、Redmine上に新規チケットを作成します。
		/// </summary>
		public void Create()
		{
			if (string.IsNullOrEmpty(Subject))
			{
				throw new Exception(Resource1.ErrMsg09);
			}

			// Building the document also uploads pending attachment bytes, so the files reach the
			// server before the issue is posted.
			XmlDocument xmldoc = MakeXMLDoc();

			// 新規に作る場合は、ここでIDが取得できる
			XmlDocument xmldocResponse = Redmine.GetXMLData( "issues.xml", "POST", xmldoc );
			// The response carries the new ID. attribute is not cleared first, so set values the
			// response lacks stay.
			Parse(xmldocResponse);
			// A sent attachment's token is spent, so a later Update must not send it again.
			attachments.ForEach(delegate( Attachment v ) { v.data = null; });
		}

		/// <summary>
		/// 現在のチケットの内容で、Redmine上のチケットを更新します。
		/// </summary>
		public void Update()
		{
			if (ID == 0)
			{
				// 0 means the issue was never read or created, or was cleared by Delete.
				throw new Exception(Resource1.ErrMsg05);
			}

			XmlDocument xmldoc = MakeXMLDoc();
			// The response is not read, so the held fields are not refreshed from the server until
			// Get.
			Redmine.GetXMLData( string.Format("/issues/{0}.xml", ID), "PUT", xmldoc );

			// 変更フラグをクリア
			changedAttributes.Clear();
			changedCustomFields.Clear();

			// attachmentsの上書き保存の場合は、いったん削除する
			this.RemoveOverwriteAttachment();
			// Dropped only now, because RemoveOverwriteAttachment finds the overwritten ones by
			// their data.
			attachments.ForEach(delegate( Attachment v ) { v.data = null; });
		}

		/// <summary>
		/// チケットのXMLを作成します。
		/// </summary>
		private XmlDocument MakeXMLDoc()
		{
			// Builds the request body: an issue element holding only flagged fields, name fields
			// turned into IDs, then custom fields and upload elements. With nothing flagged and no
			// pending attachments the issue element stays empty.
			XmlDocument xmldoc = new XmlDocument();

			XmlDeclaration xmldecl = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null);
			xmldoc.AppendChild(xmldecl);

			XmlElement eIssue = xmldoc.CreateElement("issue");
			xmldoc.AppendChild(eIssue);

			if (changedAttributes.Contains(IssueAttributes.SUBJECT))
			{
				XmlElement eSubject = xmldoc.CreateElement(IssueAttributes.SUBJECT);
				eIssue.AppendChild(eSubject);
				eSubject.AppendChild(xmldoc.CreateTextNode((string)attribute[IssueAttributes.SUBJECT]));
			}

			if (changedAttributes.Contains(IssueAttributes.DESCRIPTION))
			{
				XmlElement eDescription = xmldoc.CreateElement(IssueAttributes.DESCRIPTION);
				eIssue.AppendChild(eDescription);
				eDescription.AppendChild(xmldoc.CreateTextNode((string)attribute[IssueAttributes.DESCRIPTION]));
			}

			if (changedAttributes.Contains(IssueAttributes.START_DATE))
			{
				XmlElement eStartDate = xmldoc.CreateElement(IssueAttributes.START_DATE);
				eIssue.AppendChild(eStartDate);
				eStartDate.AppendChild(xmldoc.CreateTextNode((string)attribute[IssueAttributes.START_DATE]));
			}

			if (changedAttributes.Contains(IssueAttributes.DUE_DATE))
			{
				XmlElement eDueDate = xmldoc.CreateElement(IssueAttributes.DUE_DATE);
				eIssue.AppendChild(eDueDate);
				eDueDate.AppendChild(xmldoc.CreateTextNode((string)attribute[IssueAttributes.DUE_DATE]));
			}

			// 親チケットIDは0のときは空文字で設定する
			if (changedAttributes.Contains(IssueAttributes.PARENTID))
			{
				XmlElement eParent = xmldoc.CreateElement("parent_issue_id");
				eIssue.AppendChild(eParent);
				string sValue = "";
				// ParentID 0 gives empty text; 12 gives "12".
				if (ParentID != 0)
				{
					sValue = ParentID.ToString();
				}
				eParent.AppendChild(xmldoc.CreateTextNode(sValue));
			}

			#region ID変換が必要なもの

			string sProjectID = "";
			// For each name and ID pair the name is looked up first and a flagged ID then
			// overrides it, though the setters leave only one of the two flagged. For project, an
			// empty name or a lookup result of 0 leaves sProjectID empty and no element is
			// written.
			if (changedAttributes.Contains(IssueAttributes.PROJECT))
			{
				if ((Project != null) && (Project.Length != 0))
				{
					int nID = Redmine.GetProjectID(Project);
					if (nID != 0)
					{
						sProjectID = nID.ToString();
					}
				}
			}
			if (changedAttributes.Contains(IssueAttributes.PROJECT_ID))
			{
				sProjectID = ProjectID;
			}
			if (sProjectID.Length != 0)
			{
				XmlElement eProjectID = xmldoc.CreateElement(IssueAttributes.PROJECT_ID);
				eIssue.AppendChild(eProjectID);
				eProjectID.AppendChild(xmldoc.CreateTextNode(sProjectID));
			}

			string sTrackerID = "";
			if (changedAttributes.Contains(IssueAttributes.TRACKER))
			{
				// Lookups take the Project name held, which setting ProjectID alone leaves
				// unchanged.
				sTrackerID = Redmine.GetTrackerID(Project, Tracker);
			}
			if (changedAttributes.Contains(IssueAttributes.TRACKER_ID))
			{
				sTrackerID = TrackerID;
			}
			// Tracker, status and priority elements are omitted when the result is empty.
			if (sTrackerID.Length != 0)
			{
				XmlElement eTrackerID = xmldoc.CreateElement(IssueAttributes.TRACKER_ID);
				eIssue.AppendChild(eTrackerID);
				eTrackerID.AppendChild(xmldoc.CreateTextNode(sTrackerID));
			}

			string sStatusID = "";
			if (changedAttributes.Contains(IssueAttributes.STATUS))
			{
				sStatusID = Redmine.GetStatusID(Project, Status);
			}
			if (changedAttributes.Contains(IssueAttributes.STATUS_ID))
			{
				sStatusID = StatusID;
			}
			if (sStatusID.Length != 0)
			{
				XmlElement eStatusID = xmldoc.CreateElement(IssueAttributes.STATUS_ID);
				eIssue.AppendChild(eStatusID);
				eStatusID.AppendChild(xmldoc.CreateTextNode(sStatusID));
			}

			string sPriorityID = "";
			if (changedAttributes.Contains(IssueAttributes.PRIORITY))
			{
				sPriorityID = Redmine.GetPriorityID(Project, Priority);
			}
			if (changedAttributes.Contains(IssueAttributes.PRIORITY_ID))
			{
				sPriorityID = PriorityID;
			}
			if (sPriorityID.Length != 0)
			{
				XmlElement ePriorityID = xmldoc.CreateElement(IssueAttributes.PRIORITY_ID);
				eIssue.AppendChild(ePriorityID);
				ePriorityID.AppendChild(xmldoc.CreateTextNode(sPriorityID));
			}

			string sCategoryID = null;
			if (changedAttributes.Contains(IssueAttributes.CATEGORY))
			{
				sCategoryID = Redmine.GetCategoryID(Project, Category);
			}
			if (changedAttributes.Contains(IssueAttributes.CATEGORY_ID))
			{
				sCategoryID = CategoryID;
			}
			// Category, fixed version and assignee start from null rather than "", so an empty
			// string from a lookup or setter is still sent as an empty element, while null omits
			// it.
			if (sCategoryID != null)
			{
				XmlElement eCategoryID = xmldoc.CreateElement(IssueAttributes.CATEGORY_ID);
				eIssue.AppendChild(eCategoryID);
				eCategoryID.AppendChild(xmldoc.CreateTextNode(sCategoryID));
			}

			string sFixedVersionID = null;
			if (changedAttributes.Contains(IssueAttributes.FIXED_VERSION))
			{
				sFixedVersionID = Redmine.GetFixedVersionID(Project, FixedVersion);
			}
			if (changedAttributes.Contains(IssueAttributes.FIXED_VERSION_ID))
			{
				sFixedVersionID = FixedVersionID;
			}
			if (sFixedVersionID != null)
			{
				XmlElement eFixedVersionID = xmldoc.CreateElement(IssueAttributes.FIXED_VERSION_ID);
				eIssue.AppendChild(eFixedVersionID);
				eFixedVersionID.AppendChild(xmldoc.CreateTextNode(sFixedVersionID));
			}

			string sAssigneeID = null;
			if (changedAttributes.Contains(IssueAttributes.ASSIGNED_TO))
			{
				sAssigneeID = Redmine.GetMembershipID(Project, Assignee);
			}
			if (changedAttributes.Contains(IssueAttributes.ASSIGNED_TO_ID))
			{
				sAssigneeID = AssigneeID;
			}
			if (sAssigneeID != null)
			{
				XmlElement eAssigneeID = xmldoc.CreateElement(IssueAttributes.ASSIGNED_TO_ID);
				eIssue.AppendChild(eAssigneeID);
				eAssigneeID.AppendChild(xmldoc.CreateTextNode(sAssigneeID));
			}

			#endregion

			// 数値データ

			if (changedAttributes.Contains(IssueAttributes.ESTIMATED_HOURS))
			{
				XmlElement eEstimatedHours = xmldoc.CreateElement(IssueAttributes.ESTIMATED_HOURS);
				eIssue.AppendChild(eEstimatedHours);
				// Sent as stored, without the culture conversion the getter applies.
				eEstimatedHours.AppendChild(xmldoc.CreateTextNode((string)attribute[IssueAttributes.ESTIMATED_HOURS]));
			}

			#region カスタムフィールド

			if (changedCustomFields.Count > 0)
			{
				XmlElement cfs;
				cfs = xmldoc.CreateElement("custom_fields");
				eIssue.AppendChild(cfs);

				XmlAttribute typeAttr = xmldoc.CreateAttribute("type");
				typeAttr.Value = "array";
				cfs.Attributes.Append(typeAttr);

				// Each entry becomes <custom_field id="…"><value>…</value></custom_field>, with
				// both the field name and the value turned into IDs by lookups against Project;
				// Hashtable enumeration order, which is unspecified, decides the element order.
				foreach (DictionaryEntry cfEntry in changedCustomFields)
				{
					string sCustomFieldName = (string)cfEntry.Key;
					string sCustomFieldValue = (string)cfEntry.Value;

					XmlElement cf;
					cf = xmldoc.CreateElement("custom_field");
					cfs.AppendChild(cf);
					XmlAttribute attr = xmldoc.CreateAttribute("id");
					attr.Value = Redmine.GetCustomFieldID(Project, sCustomFieldName);
					cf.Attributes.Append(attr);

					XmlElement custom_field_value;
					custom_field_value = xmldoc.CreateElement("value");
					cf.AppendChild(custom_field_value);
					string sID = Redmine.GetCustomFieldValueID(Project, sCustomFieldName, sCustomFieldValue);
					custom_field_value.AppendChild(xmldoc.CreateTextNode(sID));
				}
			}

			#endregion

			#region 添付ファイル

			// Attachments holding bytes are pending. Upload skips those already holding a token,
			// so a retry after a failed send reuses it, and each token then goes into an upload
			// element. An Upload failure throws before the issue request is sent.
			List<Attachment> attachList = attachments.FindAll(delegate(Attachment v) { return (v.data != null); });
			if (attachList.Count > 0)
			{
				XmlElement ups = xmldoc.CreateElement("uploads");
				eIssue.AppendChild(ups);

				XmlAttribute typeAttr = xmldoc.CreateAttribute("type");
				typeAttr.Value = "array";
				ups.Attributes.Append(typeAttr);

				foreach (Attachment attachment in attachList)
				{
					attachment.Upload();

					XmlElement attach = attachment.MakeIssueAddXMLElem(xmldoc);
					ups.AppendChild(attach);
				}
			}

			#endregion

			return xmldoc;
		}

		/// <summary>
		/// 現在のチケットをRedmineから削除します。
		/// </summary>
		/// <remarks>
		/// メソッド内で属性をクリアするため、IDは0になります。削除したチケットを他の場合に使い回すのは良くありません。
		/// </remarks>
		public void Delete()
		{
			if (ID == 0)
			{
				throw new Exception(Resource1.ErrMsg05);
			}

			Redmine.GetXMLData( string.Format("/issues/{0}.xml", ID), "DELETE", (XmlDocument)null );

			// Afterwards attribute and both custom field tables are empty, so ID reads 0;
			// changedAttributes, relations and attachments keep their contents.
			attribute.Clear();

			importedCustomFields.Clear();
			changedCustomFields.Clear();
		}

		/// <summary>
		/// チケットに紐づく関連情報(Relation)の一覧を取得します。
		/// </summary>
		/// <returns>関連情報(Relation)リスト</returns>
		public List<Relation> GetRelations()
		{
			// Returns the live list, not a copy; changes made by the caller stay in this issue.
			return this.relations;
		}

		/// <summary>
		/// チケットに紐づく添付ファイル(Attachment)の一覧を取得します。
		/// </summary>
		/// <returns>添付ファイル(Attachment)リスト</returns>
		public List<Attachment> GetAttachments()
		{
			// Returns the live list: adding an Attachment with data here is what makes MakeXMLDoc
			// upload it on the next Create or Update.
			return this.attachments;
		}

		/// <summary>
		/// 指定したカスタムフィールド名の値を取得します。
		/// </summary>
		/// <param name="sFieldName">カスタムフィールド名</param>
		/// <returns>値</returns>
		public string GetCustomFieldValue(string sFieldName)
		{
			// Converts the raw read value through a lookup against Project; a field name that was
			// never read passes null.
			return Redmine.GetCustomFieldValue(Project, sFieldName, (string)importedCustomFields[sFieldName]);
		}

		/// <summary>
		/// 指定したカスタムフィールド名に値を設定します。
		/// </summary>
		/// <param name="sFieldName">カスタムフィールド名</param>
		/// <param name="sValue">値</param>
		public void SetCustomFieldValue(string sFieldName, string sValue)
		{
			// Only recorded here; a repeated call overwrites, and the name and value are turned
			// into IDs in MakeXMLDoc.
			changedCustomFields[sFieldName] = sValue;
		}

		/// <summary>
		/// カスタムフィールドが存在していれば設定します。
		/// </summary>
		/// <param name="sFieldName">カスタムフィールド名</param>
		/// <param name="sValue">値</param>
		public void SetCustomFieldValueIfExists(string sFieldName, string sValue)
		{
			try
			{
				// Used as a probe: any exception from the lookup is taken to mean the field does
				// not exist, and the value is dropped without an error.
				Redmine.GetCustomFieldID(this.Project, sFieldName);
			}
			catch (Exception)
			{
				return;
			}
			SetCustomFieldValue(sFieldName, sValue);
		}

		/// <summary>
		/// 添付ファイルリスト中の、dataプロパティに値がある添付ファイルを削除します。
		/// </summary>
		private void RemoveOverwriteAttachment()
		{
			this.attachments.FindAll(
				delegate( Attachment v ) {
					// ID is the same for every item and Update has already checked it is nonzero.
					// Pending attachments read from the server have an id, so their old copy is
					// deleted after the new one was sent; newly added ones have no id and
					// Attachment.Delete returns at once.
					return (v.data != null) && (ID != 0);
				}
			).ForEach(
				delegate( Attachment v ) {
					v.Delete();
				}
			);
		}

		#endregion
	}
}
