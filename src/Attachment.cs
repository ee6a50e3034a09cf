/*
 * Holds one issue attachment: fields read from a server XML node sit in a string-keyed table, the
 * file bytes in data, and token marks a finished upload. Upload posts data to the uploads endpoint
 * and keeps the returned token. MakeIssueAddXMLElem then turns token and fields into an upload
 * element, so Upload must run first or it returns null. Delete sends a DELETE for the attachment's
 * parsed id and does nothing when that id reads 0.
 */
using System.Collections;
using System.Web;
using System.Xml;

namespace TELTATIX.Redmine
{
	/// <summary>
	/// Redmineの添付ファイルを表すクラスです。
	/// </summary>
	public class Attachment
	{
		/// <summary>
		/// Each key equals the element name in the server's XML, because Parse stores values under
		/// node.Name and the properties read them back by these keys.
		/// </summary>
		private class AttachmentAttributes
		{
			public const string ID = "id";
			public const string FILENAME = "filename";
			public const string DESCRIPTION = "description";
			public const string CONTENT_TYPE = "content_type";
			public const string TOKEN = "token";
		}

		/// <summary>
		/// 添付ファイルのデータをバイト配列で保持します。
		/// </summary>
		public byte[] data = null;

		private Hashtable attribute = new Hashtable();

		/// <summary>
		/// 添付ファイルのIDを返します。
		/// </summary>
		private int ID {
			get {
				// A missing key and text that is not an integer both give 0, which Delete reads as
				// not stored on the server.
				string sID = (string)attribute[AttachmentAttributes.ID];
				if (sID != null) {
					int nID = 0;
					int.TryParse(sID, out nID);
					return nID;
				} else {
					return 0;
				}
			}
		}

		/// <summary>
		/// 添付ファイルのトークンを返します。
		/// </summary>
		public string token = "";

		/// <summary>
		/// デストラクタです。
		/// </summary>
		~Attachment() {
			if (data != null) {
				data = null;
			}
		}

		/// <summary>
		/// 添付ファイルのファイル名を返します。
		/// </summary>
		public string Filename {
			get {
				return (string)attribute[AttachmentAttributes.FILENAME];
			}
			set {
				attribute[AttachmentAttributes.FILENAME] = value;
			}
		}

		/// <summary>
		/// 添付ファイルの説明を返します。
		/// </summary>
		public string Description {
			get {
				return (string)attribute[AttachmentAttributes.DESCRIPTION];
			}
			set {
				attribute[AttachmentAttributes.DESCRIPTION] = value;
			}
		}

		/// <summary>
		/// 添付ファイルのコンテントタイプを返します。
		/// </summary>
		public string ContentType {
			get {
				return (string)attribute[AttachmentAttributes.CONTENT_TYPE];
			}
			set {
				attribute[AttachmentAttributes.CONTENT_TYPE] = value;
			}
		}

		/// <summary>
		/// Redmineから受け取った、添付ファイルのXMLノードを、属性情報に分解して保持します。
		/// </summary>
		/// <param name="parentNode">添付ファイルのXMLノード</param>
		public void Parse(XmlNode parentNode) {
			for (XmlNode node = parentNode.FirstChild; node != null; node = node.NextSibling) {
				// Empty elements are skipped and nothing is cleared first, so a field that is
				// absent or empty in the node keeps any value set earlier.
				if (node.InnerText != "") {
					attribute[node.Name] = node.InnerText;
				}
			}
		}

		/// <summary>
		/// チケットに添付ファイルを追加する場合のXMLを作成します。
		/// </summary>
		/// <param name="xmldoc">XML定義</param>
		internal XmlElement MakeIssueAddXMLElem( XmlDocument xmldoc )
		{
			if (token.Length == 0)
				return null;

			XmlElement eAttach = xmldoc.CreateElement("upload");

			XmlElement eToken = xmldoc.CreateElement("token");
			eAttach.AppendChild(eToken);
			eToken.AppendChild(xmldoc.CreateTextNode(token));

			XmlElement eFilename = xmldoc.CreateElement("filename");
			eAttach.AppendChild(eFilename);
			eFilename.AppendChild(xmldoc.CreateTextNode((string)attribute[AttachmentAttributes.FILENAME]));

			XmlElement eDescription = xmldoc.CreateElement("description");
			eAttach.AppendChild(eDescription);
			eDescription.AppendChild(xmldoc.CreateTextNode((string)attribute[AttachmentAttributes.DESCRIPTION]));

			XmlElement eContentType = xmldoc.CreateElement("content_type");
			eAttach.AppendChild(eContentType);
			eContentType.AppendChild(xmldoc.CreateTextNode((string)attribute[AttachmentAttributes.CONTENT_TYPE]));

			return eAttach;
		}

		/// <summary>
		/// 現在の添付ファイルの内容で、Redmine上に添付ファイルを追加します。
		/// </summary>
		public void Upload() {

			// 添付済み
			if (token.Length != 0)
				return;

			if (data == null)
				return;

			// The file name goes URL-encoded into the query, so "a b.txt" becomes "a+b.txt"; the
			// request body is the raw bytes.
			XmlNode nodeToken = Redmine.GetXMLData( string.Format("/uploads.xml?filename={0}", HttpUtility.UrlEncode(Filename)), "POST", data );
			nodeToken = nodeToken.SelectSingleNode("upload/token");

			// With the token set, later calls stop at the first guard, so the same bytes are not
			// posted twice.
			token = nodeToken.InnerText;
		}

		/// <summary>
		/// 現在の添付ファイルを削除します。
		/// </summary>
		public void Delete() {

			// 添付していない
			if (ID == 0)
				return;

			Redmine.GetXMLData( string.Format("/attachments/{0}.xml", ID), "DELETE", (XmlDocument)null );
		}
	}
}
