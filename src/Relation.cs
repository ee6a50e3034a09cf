using System.Collections;
using System.Xml;

namespace TELTATIX.Redmine
{
	/// <summary>
	/// Redmineのチケットの関連を表すクラスです。
	/// </summary>
	public class Relation
	{
		/// <summary>
		/// Attribute names the server uses. They also serve as keys into the attribute table.
		/// </summary>
		private class RelationAttributes
		{
			public const string ID = "id";
			public const string ISSUE_ID = "issue_id";
			public const string ISSUE_TO_ID = "issue_to_id";
			public const string RELATION_TYPE = "relation_type";
			public const string DELAY = "delay";
		}

		/// <summary>
		/// Keyed by XML attribute name. A key is absent when the server sent that attribute empty
		/// or not at all.
		/// </summary>
		private Hashtable attribute = new Hashtable();

		/// <summary>
		/// 関連のIDを返します。
		/// </summary>
		public int ID {
			get {
				return GetNumber(RelationAttributes.ID);
			}
		}

		/// <summary>
		/// 関連元のチケットIDを返します。
		/// </summary>
		public int IssueID {
			get {
				return GetNumber(RelationAttributes.ISSUE_ID);
			}
		}

		/// <summary>
		/// 関連先のチケットIDを返します。
		/// </summary>
		public int IssueToID {
			get {
				return GetNumber(RelationAttributes.ISSUE_TO_ID);
			}
		}

		/// <summary>
		/// 関連の種類 (relates, precedes など) を返します。
		/// </summary>
		public string RelationType {
			get {
				return (string)attribute[RelationAttributes.RELATION_TYPE];
			}
		}

		/// <summary>
		/// 遅延日数を返します。
		/// </summary>
		public string Delay {
			get {
				return (string)attribute[RelationAttributes.DELAY];
			}
		}

		/// <summary>
		/// Redmineから受け取った、関連のXMLノードを、属性情報に分解して保持します。
		/// </summary>
		/// <param name="node">関連のXMLノード</param>
		public void Parse(XmlNode node) {
			// The server sends a relation's values as attributes, not as child elements.
			foreach (XmlAttribute attr in node.Attributes) {
				if (attr.Value != "") {
					attribute[attr.Name] = attr.Value;
				}
			}
		}

		/// <summary>
		/// A missing or non-numeric value reads as 0, as Attachment.ID does.
		/// </summary>
		private int GetNumber(string key) {
			int nValue = 0;
			int.TryParse((string)attribute[key], out nValue);
			return nValue;
		}
	}
}
