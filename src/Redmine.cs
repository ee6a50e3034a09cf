/*
 * Turns the display names used by a caller (projects, trackers, statuses, priorities, categories,
 * versions, members, custom fields and their options) into the numeric IDs that Redmine's REST API
 * expects, and sends REST requests that return XML. Connect stores the URL and credentials, sets a
 * process-wide proxy, tries to fetch an API key and empties every cache; GetXMLData refuses to run
 * until Connect has finished. Each lookup tries a REST list first. If that fails, it signs in to
 * the web UI and scrapes the new-issue form, which fills all per-project maps at once, keyed by
 * project ID. All state is static, so every caller shares the same credentials, URLs and caches.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Web;
using System.Threading;

namespace TELTATIX.Redmine
{
    public class Redmine
    {
        /// <summary>
        /// set project url and base url
        /// </summary>
        private static string projectURL;
        private static string baseURL;
        private static string Url
        {
            set
            {
                projectURL = value;
                if (value != null && !value.EndsWith("/"))
                {
                    projectURL += "/";
                }
                baseURL = GetBaseUrl(value);
            }
        }
        public static string GetBaseUrl(string url)
        {
            string baseUrl = url;
            if (baseUrl != null)
            {
                // IndexOf finds the first "/projects/". The n > 0 test leaves the string uncut
                // when it starts with "/projects/" or does not contain it at all.
                int n = baseUrl.IndexOf("/projects/");
                if (n > 0)
                {
                    baseUrl = baseUrl.Substring(0, n);
                }
                baseUrl = baseUrl.TrimEnd('/');
            }
            return baseUrl;
        }

        /// <summary>
        /// connection info
        /// </summary>
        private static string UserName { get; set; }
        private static string Password { get; set; }
        /// <summary>
        /// When non-null, GetRedmineData sends this key in the X-Redmine-API-Key header and sends
        /// no user name or password. It is cleared whenever the URL or user changes.
        /// </summary>
        private static string ApiKey { get; set; }
        /// <summary>
        /// Set true only as the last step of Connect and false by Close. GetXMLData throws while it
        /// is false, but GetRedmineData does not check it.
        /// </summary>
        public static bool IsConnected { get; private set; }

        /// <summary>
        /// Read only by Connect and CheckConnectURL, which copy the settings into
        /// WebRequest.DefaultWebProxy. Changing them afterwards has no effect until one of those
        /// methods runs again.
        /// </summary>
        public static string ProxyURL { get; set; }
        public static string ProxyUsername { get; set; }
        public static string ProxyPassword { get; set; }

        /// <summary>
        /// Sent as the User-Agent header on every REST and HTML request whenever it is non-empty.
        /// </summary>
        public static string UserAgent { get; set; }

        /// <summary>
        /// project info
        /// </summary>
        private static int? iSingleProjectID = null;
        /// <summary>
        /// Name of the project that the URL points at, filled together with iSingleProjectID by
        /// GetProjectID. The lookups use it as the project name when the caller passes none, so
        /// that version optgroups can be matched.
        /// </summary>
        private static string sSingleProjectName = null;
        /// <summary>
        /// Project name to ID string, read from projects.xml. It stays null until the first lookup
        /// by name, and stays null again if that fetch fails.
        /// </summary>
        private static Hashtable ProjectMap = null;

        /// <summary>
        /// Server-wide name-to-ID maps read over REST. A null map after a lookup means the list
        /// could not be fetched, which makes the lookup fall back to the per-project HTML maps.
        /// Because the map is left null, every later call tries the REST list again first.
        /// </summary>
        private static Hashtable TrackerMap = null;
        private static Hashtable StatusMap = null;
        private static Hashtable PriorityMap = null;
        /// <summary>
        /// Per-project maps keyed by the int project ID, each value being a Hashtable from display
        /// name to ID string. They are filled from REST lists or by GetEnumIDsByNewTicketHTML, and
        /// are emptied only by Connect.
        /// </summary>
        private static Hashtable TrackerMaps = new Hashtable();
        private static Hashtable StatusMaps = new Hashtable();
        private static Hashtable PriorityMaps = new Hashtable();
        private static Hashtable CategoryMaps = new Hashtable();
        private static Hashtable FixedVersionMaps = new Hashtable();
        private static Hashtable MembershipMaps = new Hashtable();

        /// <summary>
        /// Project ID to a Hashtable of custom field name to field ID, as scraped from the issue
        /// form.
        /// </summary>
        private static Hashtable CustomFieldsIDMaps = new Hashtable();
        /// <summary>
        /// Project ID to a Hashtable keyed by field name, whose value is another Hashtable from
        /// option text to option value. Only fields that offer options get an entry.
        /// </summary>
        private static Hashtable CustomFieldsValueMaps = new Hashtable();

        /// <summary>
        /// connect to Redmine
        /// </summary>
        /// <param name="url"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public static void Connect(string url, string userName, string password)
        {
            UserName = userName;
            Password = password;
            ApiKey = null;
            // Must run before the API-key request below, because GetRedmineData builds its URL
            // from projectURL and baseURL.
            Url = url;
            // Held false for the whole setup, so an exception from the key request leaves the
            // class marked as not connected.
            IsConnected = false;

            /// Proxy setting in WebRequest
            if (ProxyURL != null && ProxyURL.Length!=0)
            {
                // Built only when ProxyURL is non-empty. Proxy credentials are attached only with
                // a non-empty proxy user name and a non-null proxy password. DefaultWebProxy is
                // process-wide, and an empty ProxyURL on a later call does not reset it.
                WebProxy px = new WebProxy(ProxyURL);
                if (ProxyUsername != null && ProxyPassword != null && ProxyUsername.Length != 0)
                {
                    px.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                }
                /// Set this proxy to global WebRequest
                WebRequest.DefaultWebProxy = px;
            }

            /// Redmine cannot login from rest API by user and password.
            /// We need api_key for login Redmine.
            /// At first, get api_key from Web
            if (UserName != null && userName.Length != 0)
            {
                // ApiKey was set to null above, so this request authenticates with the user name
                // and password. It runs while IsConnected is still false, which works because
                // GetRedmineData does not check that flag.
                XmlDocument xDoc = GetRedmineData(@"/users/current.xml", "GET", null, "application/xml");
                XmlNodeList nodes = xDoc.SelectNodes("user/api_key");
                // When the reply has no api_key, or an empty one, ApiKey stays null and every
                // later request keeps sending the user name and password.
                if (nodes != null && nodes.Count!=0)
                {
                    string api_key = nodes.Item(0).InnerText;
                    if (api_key.Length!=0)
                    {
                        ApiKey = api_key;
                    }
                }
            }

            // Every cached map is emptied so that lookups after connecting to another server, user
            // or project are rebuilt from scratch rather than served from the previous session.
            if (ProjectMap != null)
            {
                ProjectMap.Clear();
            }
            ProjectMap = null;
            iSingleProjectID = null;
            sSingleProjectName = null;


            if (TrackerMap!=null)
            {
                TrackerMap.Clear();
            }
            TrackerMap = null;
            if (StatusMap!=null)
            {
                StatusMap.Clear();
            }
            StatusMap = null;
            if (PriorityMap!=null)
            {
                PriorityMap.Clear();
            }
            PriorityMap = null;

            // These per-project tables are long-lived objects, so they are cleared in place rather
            // than replaced.
            TrackerMaps.Clear();
            StatusMaps.Clear();
            PriorityMaps.Clear();
            CategoryMaps.Clear();
            FixedVersionMaps.Clear();
            MembershipMaps.Clear();

            CustomFieldsIDMaps.Clear();
            CustomFieldsValueMaps.Clear();

            // Reached only when every step above succeeded.
            IsConnected = true;
        }

        /// <summary>
        /// Checks a URL and credentials with up to three REST requests and discards their results;
        /// any failed request throws to the caller. The finally block clears the URL and
        /// credentials, including any set by an earlier Connect, while IsConnected and the cached
        /// maps are left unchanged.
        /// </summary>
        public static void CheckConnectURL(string url, string userName, string password)
        {
            UserName = userName;
            Password = password;
            // A key left by an earlier Connect would be sent instead of the password under test.
            ApiKey = null;
            Url = url;

            /// Proxy setting in WebRequest
            if (ProxyURL!=null && ProxyURL.Length!=0)
            {
                WebProxy px = new WebProxy(ProxyURL);
                if (ProxyUsername!=null && ProxyPassword!=null && ProxyUsername.Length != 0)
                {
                    px.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                }
                /// Set this proxy to global WebRequest
                WebRequest.DefaultWebProxy = px;
            }

            /// try redmine connection
            try
            {
                Match m = Regex.Match(projectURL, @"/projects/([^/]*)");
                if (m.Success)
                {
                    if (m.Groups[1].Length==0)
                    {
                        throw new System.Exception(Resource1.ErrMsg01);
                    }
                    /// case1. check with projects/(id)/ .mean probably connection success.
                    XmlDocument xDoc1 = GetRedmineData(@".xml", "GET", null, "application/xml");
                }
                else
                {
                    /// case2. check with projects.xml?limit=1 . mean with no configuration redmine.
                    XmlDocument xDoc2 = GetRedmineData(@"projects.xml?limit=1", "GET", null, "application/xml");
                }

                // Sent only when a user name was given. ApiKey is null here, so this request tests
                // the user name and password themselves.
                if (userName != null && userName.Length != 0)
                {
                    /// case3. check with users/current.xml . if not exist userName, when can't use api_key
                    XmlDocument xDoc3 = GetRedmineData(@"/users/current.xml", "GET", null, "application/xml");
                }
            }
            finally
            {
                // Runs on success and on failure, so no credentials from the check remain in the
                // static fields.
                Url = null;
                UserName = null;
                Password = null;
                ApiKey = null;
            }
        }

        /// <summary>
        /// close connection with Redmine
        /// </summary>
        public static void Close()
        {
            // Clears projectURL and baseURL. The cached maps are kept until the next Connect
            // empties them.
            Url = null;

            UserName = null;
            Password = null;
            ApiKey = null;
            // From here GetXMLData throws until Connect is called again.
            IsConnected = false;
        }

        #region GetID
        /// <summary>
        /// An empty name means the project in the URL. Its ID and name are fetched once from
        /// project.xml and then cached; if that fetch fails, 0 is returned and nothing is cached,
        /// so the next call tries again. Any other name is looked up in ProjectMap. An unknown
        /// name, or a list that cannot be loaded, throws an exception whose message is built from
        /// ErrMsg17.
        /// </summary>
        public static int GetProjectID(string sProjectName)
        {
            try
            {
                if (sProjectName == null || sProjectName.Length==0)
                {
                    /// sProjectName is empty. This mean use project from URL.
                    if (iSingleProjectID != null)
                    {
                        // The cached ID comes from an earlier successful fetch. Connect resets it
                        // to null.
                        return (int)iSingleProjectID;
                    }
                    /// iSingleProjectID is null. 
                    try
                    {
                        /// call project details from URL
                        XmlDocument xDoc = GetXMLData(@".xml");
                        /// get id from xml
                        XmlNode nodeProjectId = xDoc.SelectSingleNode("project/id");
                        // Any failure here, such as a missing project/id node or a non-numeric ID,
                        // is caught below and turned into a return value of 0. Callers then use 0
                        // as a project ID, and GetEnumIDsByNewTicketHTML reads 0 as the project in
                        // the URL.
                        iSingleProjectID = int.Parse(nodeProjectId.InnerText);
                        sSingleProjectName = xDoc.SelectSingleNode("project/name").InnerText;
                        return (int)iSingleProjectID;
                    }
                    catch
                    {
                        /// if error, return 0.
                        return 0;
                    }
                }

                if (ProjectMap==null)
                {
                    // The limit=100 in the query makes GetEnumIDs fetch the list page by page
                    // until a page returns fewer than 100 projects.
                    GetEnumIDs(@"/projects.xml?limit=100", "projects/project", ref ProjectMap);
                }
                if (ProjectMap == null)
                {
                    // ProjectMap is still null only when the fetch failed, so the next call tries
                    // the fetch again.
                    throw new System.Exception(Resource1.ErrMsg03);
                }
                if (!ProjectMap.ContainsKey(sProjectName))
                {
                    throw new System.Exception(sProjectName);
                }
                // IDs are stored as strings. A non-numeric value leaves id at 0 because TryParse
                // fails.
                string sID = ((string)ProjectMap[sProjectName]);
                int id = 0;
                int.TryParse(sID, out id);
                return id;

            }
            catch (System.Exception e)
            {
                // Every exception raised in this method, including those from its own throws,
                // becomes a plain Exception whose message is ErrMsg17 formatted with the inner
                // message. The inner exception's type is not kept.
                throw new System.Exception(string.Format(Resource1.ErrMsg17, e.Message));
            }
        }

        /// <summary>
        /// A null or empty name returns "". The server-wide /trackers.xml list is tried first and,
        /// once it loads, it is the only source used. Only when it cannot be fetched does the
        /// lookup move to the HTML maps of the project. Any error is rethrown with an ErrMsg06
        /// message.
        /// </summary>
        public static string GetTrackerID(string sProjectName, string value)
        {
            try
            {
                if (value == null)
                {
                    return "";
                }
                if (value.Length == 0)
                {
                    return "";
                }

                if (TrackerMap==null)
                {
                   GetEnumIDs(@"/trackers.xml", "trackers/tracker", ref TrackerMap);
                }
                // A loaded global map answers every lookup, and a name missing from it throws
                // rather than falling back to the project's form.
                if (TrackerMap != null)
                {
                    if (!TrackerMap.ContainsKey(value))
                    {
                        throw new System.Exception(value);
                    }
                    return ((string)TrackerMap[value]);
                }

                // GetProjectID must run before the name substitution below, because on the
                // empty-name path it is what fills sSingleProjectName.
                int projectID = GetProjectID(sProjectName);
                if (sProjectName==null || sProjectName.Length==0)
                {
                    sProjectName = sSingleProjectName;
                }

                Hashtable map = (Hashtable)TrackerMaps[projectID];
                if (map == null)
                {
                    // One scrape fills the tracker, status, priority, category, version, member
                    // and custom-field maps of this project. Later lookups of any kind for the
                    // same project find their map already present and make no request.
                    GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                    map = (Hashtable)TrackerMaps[projectID];
                }
                if(map==null)
                {
                    throw new System.Exception(Resource1.ErrMsg03);
                }
                if (!map.ContainsKey(value))
                {
                    throw new System.Exception(value);
                }
                return ((string)map[value]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception(string.Format(Resource1.ErrMsg06, e.Message));
            }
        }

        /// <summary>
        /// Works like GetTrackerID, using /issue_statuses.xml as the global list, the project's
        /// status select as the fallback, and ErrMsg10 for errors.
        /// </summary>
        public static string GetStatusID(string sProjectName, string value)
        {
            try
            {
                if (value == null)
                {
                    return "";
                }
                if (value.Length == 0)
                {
                    return "";
                }

                // A failed fetch leaves StatusMap null, so each call requests the list again
                // before it falls back to the HTML map.
                if (StatusMap == null)
                {
                    GetEnumIDs(@"/issue_statuses.xml", "issue_statuses/issue_status", ref StatusMap);
                }
                if (StatusMap != null)
                {
                    if (!StatusMap.ContainsKey(value))
                    {
                        throw new System.Exception(value);
                    }
                    return ((string)StatusMap[value]);
                }

                int projectID = GetProjectID(sProjectName);
                if (sProjectName == null || sProjectName.Length == 0)
                {
                    sProjectName = sSingleProjectName;
                }

                Hashtable map = (Hashtable)StatusMaps[projectID];
                if (map == null)
                {
                    GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                    map = (Hashtable)StatusMaps[projectID];
                }
                if (map==null)
                {
                    throw new System.Exception(Resource1.ErrMsg03);
                }
                if (!map.ContainsKey(value))
                {
                    throw new System.Exception(value);
                }
                return ((string)map[value]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception(string.Format(Resource1.ErrMsg10, e.Message));
            }
        }


        /// <summary>
        /// Works like GetTrackerID, using /enumerations/issue_priorities.xml as the global list,
        /// the project's priority select as the fallback, and ErrMsg07 for errors.
        /// </summary>
        internal static string GetPriorityID(string sProjectName, string value)
        {
            try
            {
                if (value == null)
                {
                    return "";
                }
                if (value.Length == 0)
                {
                    return "";
                }

                if (PriorityMap == null)
                {
                    GetEnumIDs(@"/enumerations/issue_priorities.xml", "issue_priorities/issue_priority", ref PriorityMap);
                }
                if (PriorityMap != null)
                {
                    if (!PriorityMap.ContainsKey(value))
                    {
                        throw new System.Exception(value);
                    }
                    return ((string)PriorityMap[value]);
                }

                int projectID = GetProjectID(sProjectName);
                if (sProjectName == null || sProjectName.Length == 0)
                {
                    sProjectName = sSingleProjectName;
                }

                Hashtable map = (Hashtable)PriorityMaps[projectID];
                if (map == null)
                {
                    GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                    map = (Hashtable)PriorityMaps[projectID];
                }
                if (map==null)
                {
                    throw new System.Exception(Resource1.ErrMsg03);
                }
                if (!map.ContainsKey(value))
                {
                    throw new System.Exception(value);
                }
                return ((string)map[value]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception(string.Format(Resource1.ErrMsg07, e.Message));
            }
        }
        
        /// <summary>
        /// Categories have no global list. The project's issue_categories.xml is fetched by numeric
        /// ID and cached only when the fetch succeeds; otherwise the category select of the scraped
        /// form is used. If a scrape for this project has already run, its map is found first and
        /// the REST list is never requested.
        /// </summary>
        internal static string GetCategoryID(string sProjectName, string value)
        {
            try
            {
                if (value == null)
                {
                    return "";
                }
                if (value.Length == 0)
                {
                    return "";
                }

                int projectID = GetProjectID(sProjectName);
                if (sProjectName == null || sProjectName.Length == 0)
                {
                    sProjectName = sSingleProjectName;
                }

                var map = (Hashtable)CategoryMaps[projectID];
                if (map == null)
                {
                    // GetEnumIDs leaves map null when the request fails. Storing it only when
                    // non-null keeps the slot empty, so the HTML fallback below can fill it.
                    GetEnumIDs(
                        string.Format(@"/projects/{0}/issue_categories.xml", projectID),
                        "issue_categories/issue_category", ref map);
                    if (map!=null)
                    {
                        CategoryMaps[projectID] = map;
                    }
                }
                if (map == null)
                {
                    GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                    map = (Hashtable)CategoryMaps[projectID];
                }
                if (map == null)
                {
                    throw new System.Exception(Resource1.ErrMsg03);
                }
                if (!map.ContainsKey(value))
                {
                    throw new System.Exception(value);
                }
                return ((string)map[value]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception(string.Format(Resource1.ErrMsg13, e.Message));
            }
        }

        /// <summary>
        /// Versions come from the project's versions.xml, with the project ID passed so that
        /// versions shared from other projects are kept apart. A version "v2" of project "Core"
        /// gets the key "Core - v2", and also the plain key "v2" if that name is still free. The
        /// new-issue form is the fallback, and errors are rethrown with ErrMsg08.
        /// </summary>
        internal static string GetFixedVersionID(string sProjectName, string value)
        {
            try
            {
                if (value == null)
                {
                    return "";
                }
                if (value.Length == 0)
                {
                    return "";
                }

                int projectID = GetProjectID(sProjectName);
                if (sProjectName == null || sProjectName.Length == 0)
                {
                    sProjectName = sSingleProjectName;
                }

                var map = (Hashtable)FixedVersionMaps[projectID];
                if (map == null)
                {
                    GetEnumIDs(
                        string.Format(@"/projects/{0}/versions.xml", projectID),
                        "versions/version", ref map, projectID);
                    if (map != null)
                    {
                        FixedVersionMaps[projectID] = map;
                    }
                }
                if (map == null)
                {
                    GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                    map = (Hashtable)FixedVersionMaps[projectID];
                }
                if (map == null)
                {
                    throw new System.Exception(Resource1.ErrMsg03);
                }
                if (!map.ContainsKey(value))
                {
                    throw new System.Exception(value);
                }
                return ((string)map[value]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception(string.Format(Resource1.ErrMsg08, e.Message));
            }
        }

        /// <summary>
        /// Returns the longest version name whose ID equals sID. A version of another project
        /// appears as both "v2" and "Core - v2", so the qualified name wins. Returns null when no
        /// version map exists and "" when no entry matches.
        /// </summary>
        internal static string GetFixedVersionLongNameByID(string sProjectName, string sID)
        {
            try
            {
                /// make FixedVersionMap
                GetFixedVersionID(sProjectName, "NA");
            }
            catch { }

            // With an empty name this reuses the cached ID of the URL's project. For a project
            // name that fails here, the exception is thrown to the caller.
            int projectID = GetProjectID(sProjectName);
            var map = (Hashtable)FixedVersionMaps[projectID];
            if (map == null)
            {
                return null;
            }

            string sLastName = "";
            // Keys of equal length both pass only the first comparison, so among equally long
            // names the one the Hashtable enumerates first is kept. The order of entries in the
            // table does not otherwise matter.
            foreach (DictionaryEntry de in map)
            {
                string key2 = (string)de.Key;
                if ((((string)de.Value).Equals(sID))
                    && (key2.Length > sLastName.Length))
                {
                    sLastName = key2;
                }
            }
            return sLastName;
        }

        /// <summary>
        /// Maps user names to user IDs. It first reads the project's memberships.xml through the
        /// overload that takes the name and ID from attributes of each membership's user tag,
        /// paging by offset. It falls back to the assignee select of the new-issue form and
        /// rethrows errors with ErrMsg15.
        /// </summary>
        internal static string GetMembershipID(string sProjectName, string value)
        {
            try
            {
                if (value == null)
                {
                    return "";
                }
                if (value.Length == 0)
                {
                    return "";
                }

                int projectID = GetProjectID(sProjectName);
                if (sProjectName == null || sProjectName.Length == 0)
                {
                    sProjectName = sSingleProjectName;
                }

                var map = (Hashtable)MembershipMaps[projectID];
                if (map == null)
                {
                    GetEnumIDs(
                        string.Format(@"/projects/{0}/memberships.xml", projectID),
                        "memberships/membership",
                        "user", ref map);
                    if (map != null)
                    {
                        MembershipMaps[projectID] = map;
                    }
                }
                if (map == null)
                {
                    GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                    map = (Hashtable)MembershipMaps[projectID];
                }
                if (map == null)
                {
                    throw new System.Exception(Resource1.ErrMsg03);
                }
                if (!map.ContainsKey(value))
                {
                    throw new System.Exception(value);
                }
                return ((string)map[value]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception(string.Format(Resource1.ErrMsg15, e.Message));
            }
        }

        /// <summary>
        /// Field IDs come only from the scraped form; no REST list is tried. There is no catch
        /// here, so GetProjectID's ErrMsg17 exception and the ErrMsg03 and ErrMsg14 exceptions
        /// reach the caller as they are. Null or empty names return null.
        /// </summary>
        internal static string GetCustomFieldID(string sProjectName, string sName)
        {
            if (sName==null)
            {
                return null;
            }
            if (sName.Length==0)
            {
                return null;
            }

            int projectID = GetProjectID(sProjectName);
            if (sProjectName == null || sProjectName.Length == 0)
            {
                sProjectName = sSingleProjectName;
            }

            var map = (Hashtable)CustomFieldsIDMaps[projectID];
            if (map == null)
            {
                GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                map = (Hashtable)CustomFieldsIDMaps[projectID];
            }
            if (map==null)
            {
                throw new System.Exception(Resource1.ErrMsg03);
            }
            if (!map.ContainsKey(sName))
            {
                throw new System.Exception(string.Format(Resource1.ErrMsg14, sName));
            }
            return (string)map[sName];
        }

        /// <summary>
        /// Converts an option's display text into the value the form submits. The value is passed
        /// through unchanged when the project has no option maps or the field has none, as with
        /// free-text fields that were never stored. The method throws ErrMsg16 only when the field
        /// has options and the text is not one of them. Empty inputs return null.
        /// </summary>
        internal static string GetCustomFieldValueID(string sProjectName, string sName, string sValue)
        {
            if (sName == null)
            {
                return null;
            }
            if (sName.Length == 0)
            {
                return null;
            }
            if (sValue == null)
            {
                return null;
            }
            if (sValue.Length == 0)
            {
                return null;
            }

            int projectID = GetProjectID(sProjectName);
            if (sProjectName == null || sProjectName.Length == 0)
            {
                sProjectName = sSingleProjectName;
            }

            var map1 = (Hashtable)CustomFieldsValueMaps[projectID];
            if (map1 == null)
            {
                GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                map1 = (Hashtable)CustomFieldsValueMaps[projectID];
            }
            if (map1 == null)
            {
                return sValue;
            }
            if (!map1.ContainsKey(sName))
            {
                return sValue;
            }
            Hashtable map2 = (Hashtable)map1[sName];
            // Only fields whose option map had at least one entry were stored, so map2 is never
            // empty here.
            if (!map2.ContainsKey(sValue))
            {
                throw new System.Exception(string.Format(Resource1.ErrMsg16, sName, sValue));
            }
            return (string)map2[sValue];
        }

        /// <summary>
        /// Reverse of GetCustomFieldValueID: finds the option text for a stored value. The value
        /// itself is returned whenever no mapping applies, and empty inputs return "".
        /// </summary>
        internal static string GetCustomFieldValue(string sProjectName, string sName, string sValueID)
        {
            if (sName == null)
            {
                return "";
            }
            if (sName.Length == 0)
            {
                return "";
            }
            if (sValueID == null)
            {
                return "";
            }
            if (sValueID.Length == 0)
            {
                return "";
            }
            
            int projectID = GetProjectID(sProjectName);
            if (sProjectName == null || sProjectName.Length == 0)
            {
                sProjectName = sSingleProjectName;
            }

            var map1 = (Hashtable)CustomFieldsValueMaps[projectID];
            if (map1 == null)
            {
                GetEnumIDsByNewTicketHTML(projectID, sProjectName);
                map1 = (Hashtable)CustomFieldsValueMaps[projectID];
            }
            if (map1 == null)
            {
                return sValueID;
            }
            if (!map1.ContainsKey(sName))
            {
                return sValueID;
            }
            Hashtable map2 = (Hashtable)map1[sName];
            // Both this check and the scan below go through every entry. The check makes an
            // unknown value return early, before the loop starts.
            if (!map2.ContainsValue(sValueID))
            {
                return sValueID;
            }

            // If several option texts share the same value, the one the Hashtable enumerates first
            // is returned.
            foreach (string key in map2.Keys)
            {
                if ((string)map2[key] == sValueID)
                {
                    return key;
                }
            }

            return sValueID;
        }

        /// <summary>
        /// Loads a REST list and builds a name-to-ID map from its id and name child nodes. If any
        /// request fails, the method returns without assigning map, which leaves the caller's null
        /// in place. The map is built only after every page has been fetched, so a partial list is
        /// never stored.
        /// </summary>
        private static void GetEnumIDs(
            string uri, string xmlnodestring, ref Hashtable map,
            int? iProjectID = null)
        {
            List<XmlNodeList> XMLDataPages = new List<XmlNodeList>();
            try
            {
                int limit = 0;
                int page = 0;

                /// make data loop
                Match m = Regex.Match(uri, "limit=(\\d+)");
                // Paging is turned on only by a limit=N already in the URI.
                // "/projects.xml?limit=100" becomes "/projects.xml?limit=100&page=1". Without a
                // limit, page stays 0 and a single request is made.
                if (m.Success)
                {
                    limit = int.Parse(m.Groups[1].Value);
                    page = 1;

                    string src = m.Groups[0].Value;
                    uri = uri.Replace(src, src + "&page=1");
                }

                do
                {
                    // A response that is not XML makes GetXMLData return null. SelectNodes then
                    // throws, and the catch below treats that the same as a failed request.
                    XmlDocument doc = GetXMLData(uri);
                    XmlNodeList xnl = doc.SelectNodes(xmlnodestring);
                    XMLDataPages.Add(xnl);
                    // A page holding exactly limit items may be followed by more. With 100 items
                    // per page and 230 projects, pages 1, 2 and 3 are read; with exactly 200, a
                    // third request returns 0 items and stops the loop.
                    if (page == 0 || xnl.Count != limit)
                    {
                        break;
                    }
                    page++;

                    string dest = string.Format("limit={0}&page={1}", limit, page);
                    // Rewrites the limit and page pair in place, so "limit=100&page=1" becomes
                    // "limit=100&page=2".
                    uri = Regex.Replace(uri, @"limit=(\d+)&page=(\d+)", dest);
                } while (page!=0);
            }
            catch
            {
                return;
            }

            map = new Hashtable();

            foreach (XmlNodeList xl in XMLDataPages)
            { 
                for (int i = 0; i < xl.Count; i++)
                {
                    XmlNode node = xl.Item(i);
                    XmlNode nodeid = node.SelectSingleNode("id");
                    string nodename = node.SelectSingleNode("name").InnerText;
                    // Only the version lists pass a project ID. Their nodes carry the owning
                    // project as id and name attributes of a project child, and a node whose
                    // project id is not numeric is skipped.
                    if (iProjectID != null)
                    {
                        XmlNode nodepid = node.SelectSingleNode("project/@id");
                        int iPid = 0;
                        if (int.TryParse(nodepid.InnerText, out iPid))
                        {
                            if (iPid==iProjectID)
                            {
                                // The project's own version always takes the plain name,
                                // overwriting an entry that a shared version may have added
                                // earlier. Its name therefore wins whatever order the nodes arrive
                                // in.
                                map[nodename] = nodeid.InnerText;
                            }
                            else
                            {
                                XmlNode nodepname = node.SelectSingleNode("project/@name");
                                // A shared version is stored as "Project - Version", and also
                                // under the plain name only if that key is still free.
                                string nodenamepid = string.Format("{0} - {1}", nodepname.InnerText, nodename);
                                map[nodenamepid] = nodeid.InnerText;
                                if (!map.ContainsKey(nodename))
                                {
                                    map[nodename] = nodeid.InnerText;
                                }
                            }
                        }
                    }
                    else
                    {
                        // For other lists a repeated name keeps the ID of the last node read.
                        map[nodename] = nodeid.InnerText;
                    }
                }
            }
        }

        /// <summary>
        /// Reads ID and name from attributes of a child tag, as in membership entries where they
        /// sit on the user tag. The list is read 100 a page, up to the total_count the server gives.
        /// </summary>
        private static void GetEnumIDs(string uri, string xmlnodestring, string tagstring, ref Hashtable map)
        {
            XmlDocument doc = null;
            List<XmlNode> xl = new List<XmlNode>();
            try
            {
                do
                {
                    // The offset equals the number of nodes collected so far. With total_count
                    // 230, requests are made at offsets 0, 100 and 200, and the loop stops once
                    // 230 nodes are held. The "?" is added here, so uri must not already contain a
                    // query string.
                    doc = GetXMLData(string.Format("{0}?limit=100&offset={1}", uri, xl.Count));
                    foreach (XmlNode n in doc.SelectNodes(xmlnodestring))
                    {
                        xl.Add(n);
                    }
                } while (xl.Count < int.Parse(doc.DocumentElement.GetAttribute("total_count")));
            }
            catch
            {
                // Any failed request leaves map unassigned, so the caller sees null and moves on
                // to its HTML fallback.
                return;
            }

            map = new Hashtable();

            for (int i = 0; i < xl.Count; i++)
            {
                XmlNode node = xl[i];
                XmlNode nodeValue = node.SelectSingleNode(tagstring);
                // A group's membership has a group tag in place of the user tag.
                if (nodeValue == null)
                {
                    continue;
                }
                // Both attributes are read from the user tag. A repeated user name keeps the ID of
                // the last membership read.
                XmlNode nodeid = nodeValue.Attributes.GetNamedItem("id");
                XmlNode nodename = nodeValue.Attributes.GetNamedItem("name");
                map[nodename.Value] = nodeid.Value;
            }
        }

        /// <summary>
        /// Signs in to the web UI and reads the new-issue form of a project to fill every
        /// per-project map that is still missing. It GETs issues/new; if that request is
        /// redirected, it posts the login form it landed on and expects to be sent back to
        /// issues/new. It then reads each select list and POSTs the form-update URL once per
        /// tracker to collect custom fields. A step trace is written to a file in the temp folder,
        /// and any error is rethrown with ErrMsg12.
        /// </summary>
        private static void GetEnumIDsByNewTicketHTML(
            int iProjectID, string sProjectName)
        {
            // Trace of the scrape. Tags such as A01, B02 or C05 mark the step that wrote each
            // entry, and whole pages are included. It is written to a file at the end on both the
            // success and the failure path.
            string sLogData = "";
            try
            {
                Encoding UTF8Encoding = Encoding.GetEncoding("UTF-8");

                // Login body. The user name and password are URL-encoded here, and the page's own
                // input fields are appended to it further down.
                string postData = string.Format("username={0}&password={1}",
                    HttpUtility.UrlEncode(UserName),
                    HttpUtility.UrlEncode(Password));
                string htmlString = "";

                string url2 = "";
                // One cookie container is shared by the GET, the login POST and every update POST,
                // so the session cookie from the first response reaches the later requests.
                CookieContainer container = new CookieContainer();
                HttpWebRequest request = null;
                try
                {
                    string url1 = projectURL + "issues/new";
                    // Project ID 0, the value GetProjectID returns when the URL's project cannot
                    // be read, uses the new-issue page under projectURL. Any other ID is passed as
                    // the project_id query parameter under baseURL.
                    if (iProjectID != 0)
                    {
                        url1 = string.Format("{0}/issues/new?project_id={1}", baseURL, iProjectID);
                    }
                    Uri uri1 = new Uri(url1);
                    sLogData += string.Format("A01:[{0}]\n", uri1.OriginalString);
                    request = WebRequest.Create(uri1) as HttpWebRequest;
                    request.Method = "GET";
                    request.ContentType = "text/html";
                    request.Accept = "text/html";
                    request.CookieContainer = container;
                    request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(
                        System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                    request.KeepAlive = false;
                    request.MaximumAutomaticRedirections = 10;
                    request.AllowAutoRedirect = true;
                    if (UserAgent != null && UserAgent.Length > 0)
                    {
                        request.UserAgent = UserAgent;
                    }

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // An unchanged URI means the form was served directly without a redirect,
                        // and its HTML is used as it is. Otherwise the page reached is handled as
                        // a login form.
                        if (response.ResponseUri.OriginalString == uri1.OriginalString)
                        {
                            Stream st = response.GetResponseStream();
                            StreamReader sr = new StreamReader(st,UTF8Encoding);
                            htmlString = sr.ReadToEnd();
                            sr.Close();
                            st.Close();
                            sLogData += string.Format("A99:[{0}]\n", htmlString);
                        }
                        else
                        {
                            sLogData += string.Format("A02:[{0}]\n", response.ResponseUri);
                            sLogData += string.Format("A03:[{0}]\n", (int)response.StatusCode);
                            sLogData += string.Format("A04:[{0}]\n", response.ContentLength);
                            string charset = Regex.Replace(response.ContentType, ".*charset=(.*)", "$1"); ;
                            sLogData += string.Format("A05:[{0}]\n", charset);
                            Stream st = response.GetResponseStream();
                            StreamReader sr = new StreamReader(st,UTF8Encoding);
                            string htmlString2 = sr.ReadToEnd();
                            sr.Close();
                            st.Close();
                            sLogData += string.Format("A06:[{0}]\n", htmlString2.Length);
                            sLogData += string.Format("A07:[{0}]\n", htmlString2);
                            // Each input that has a name and a value is appended to the login
                            // body, in page order, with its value URL-encoded. The pattern is not
                            // Singleline, so an input tag must sit on one line to be picked up.
                            MatchCollection mc2 = Regex.Matches(htmlString2, @"<input.*?name="".*?"".*?value="".*?"".*?/>");
                            for (int i = 0; i < mc2.Count; i++)
                            {
                                Match m = Regex.Match(mc2[i].Value, "<input.*name=\"(?<name>.*?)\".*value=\"(?<value>.*?)\".*/>");
                                string attrName = m.Groups["name"].Value;
                                string attrValue = HttpUtility.UrlEncode(m.Groups["value"].Value);
                                // An input named login is sent with the value "Login" rather than
                                // the value read from the page.
                                if (attrName.CompareTo("login") == 0)
                                {
                                    attrValue = "Login";
                                }
                                postData += string.Format("&{0}={1}", attrName, attrValue);
                                sLogData += string.Format("A08:[{0}][{1}][{2}]\n", i, attrName, attrValue);
                            }

                            // The action of a post form on the page becomes the login target. When
                            // no such form is found, ErrMsg02 is thrown.
                            url2 = Regex.Match(htmlString2, 
                                @"<form .*action=""(?<url>[^""]+)"".* method=""post"">").Groups["url"].Value;
                            if (url2.Length==0)
                            {
                                throw new System.Exception(Resource1.ErrMsg02);
                            }
                        }
                    }
                }
                finally
                {
                    // Aborting releases the connection whether or not the response was read.
                    if (request != null)
                    {
                        request.Abort();
                        request = null;
                    }
                }

                // Still empty only when the first request was redirected, which means the login
                // POST is needed to reach the form.
                if (htmlString.Length == 0)
                {
                    HttpWebRequest postRequest = null;
                    try
                    {
                        // Waits half a second before posting the login form.
                        System.Threading.Thread.Sleep(500);

                        Uri uri2 = new Uri(Regex.Replace(projectURL, "(^.*://[^/]+)/.*$", "$1") + url2);
                        sLogData += string.Format("B01:[{0}]\n", uri2.OriginalString);
                        postRequest = WebRequest.Create(uri2) as HttpWebRequest;
                        postRequest.Method = "POST";
                        postRequest.ContentType = "application/x-www-form-urlencoded";
                        postRequest.CookieContainer = container;
                        postRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(
                        System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                        postRequest.KeepAlive = false;
                        if (UserAgent != null && UserAgent.Length > 0)
                        {
                            postRequest.UserAgent = UserAgent;
                        }
                        // PostMethod
                        byte[] ba = Encoding.ASCII.GetBytes(postData);
                        // URL-encoding leaves only ASCII characters in the body, so the ASCII byte
                        // count is also the correct Content-Length.
                        postRequest.ContentLength = (long)ba.Length;
                        using (Stream st = postRequest.GetRequestStream())
                        {
                            st.Write(ba, 0, ba.Length);
                            st.Close();
                        }

                        using (HttpWebResponse response = (HttpWebResponse)postRequest.GetResponse())
                        {
                            sLogData += string.Format("B02:[{0}]\n", response.ResponseUri);
                            sLogData += string.Format("B03:[{0}]\n", (int)response.StatusCode);
                            sLogData += string.Format("B04:[{0}]\n", response.ContentLength);

                            // A successful login redirects back to the page requested at first.
                            // Ending anywhere else is reported as ErrMsg11.
                            if (response.ResponseUri.AbsolutePath.EndsWith(@"/issues/new") == false)
                            {
                                throw new System.Exception(Resource1.ErrMsg11);
                            }

                            string charset = Regex.Replace(response.ContentType, ".*charset=(.*)", "$1"); ;
                            sLogData += string.Format("B05:[{0}]\n", charset);
                            Stream st = response.GetResponseStream();
                            StreamReader sr = new StreamReader(st,UTF8Encoding);
                            htmlString = sr.ReadToEnd();
                            sr.Close();
                            st.Close();

                            sLogData += string.Format("B06:[{0}]\n", htmlString);
                        }
                    }
                    finally
                    {
                        if (postRequest != null)
                        {
                            postRequest.Abort();
                            postRequest = null;
                        }
                    }
                }

                // Reached when the directly served page or the page after login came back empty.
                if (htmlString.Length==0)
                {
                    throw new System.Exception(Resource1.ErrMsg18);
                }

                // Each map is built only when missing, so maps that GetCategoryID,
                // GetFixedVersionID or GetMembershipID stored from REST are kept. MakeMap always
                // returns a table, possibly empty, and an empty table stored here makes later
                // lookups throw instead of scraping again.
                if (!TrackerMaps.ContainsKey(iProjectID))
                {
                    Hashtable t1 = null;
                    MakeMap(htmlString, "issue_tracker_id", ref t1);
                    TrackerMaps[iProjectID] = t1;
                    sLogData += string.Format("R01:[{0}]\n", t1.Keys.Count);
                }
                if (!StatusMaps.ContainsKey(iProjectID))
                {
                    Hashtable t1 = null;
                    MakeMap(htmlString, "issue_status_id", ref t1);
                    StatusMaps[iProjectID] = t1;
                    sLogData += string.Format("R02:[{0}]\n", t1.Keys.Count);
                }
                if (!PriorityMaps.ContainsKey(iProjectID))
                {
                    Hashtable t1 = null;
                    MakeMap(htmlString, "issue_priority_id", ref t1);
                    PriorityMaps[iProjectID] = t1;
                    sLogData += string.Format("R03:[{0}]\n", t1.Keys.Count);
                }
                if (!CategoryMaps.ContainsKey(iProjectID))
                {
                    Hashtable t1 = null;
                    MakeMap(htmlString, "issue_category_id", ref t1);
                    CategoryMaps[iProjectID] = t1;
                    sLogData += string.Format("R04:[{0}]\n", t1.Keys.Count);
                }
                if (!FixedVersionMaps.ContainsKey(iProjectID))
                {
                    Hashtable t1 = null;
                    // Passing the project name lets MakeMap tell the project's own versions apart
                    // from those in other projects' optgroups.
                    MakeMap(htmlString, "issue_fixed_version_id", ref t1, sProjectName);
                    FixedVersionMaps[iProjectID] = t1;
                    sLogData += string.Format("R05:[{0}]\n", t1.Keys.Count);
                }
                if (!MembershipMaps.ContainsKey(iProjectID))
                {
                    Hashtable t1 = null;
                    // Members are taken from the assignee select, so only users the form offers as
                    // assignees appear.
                    MakeMap(htmlString, "issue_assigned_to_id", ref t1);
                    MembershipMaps[iProjectID] = t1;
                    sLogData += string.Format("R06:[{0}]\n", t1.Keys.Count);
                }

                // Custom fields are scraped at most once per project. A stored table, even an
                // empty one, skips this whole block.
                Hashtable cfidmap = (Hashtable)CustomFieldsIDMaps[iProjectID];
                sLogData += string.Format("C00:[{0}]\n", cfidmap == null);
                if (cfidmap==null)
                {
                    cfidmap = new Hashtable();
                    cfidmap.Clear();

                    Hashtable cfsMaps = new Hashtable();
                    cfsMaps.Clear();

                    var trackerMap = (Hashtable)TrackerMaps[iProjectID];
                    // Limits the search to the issue form, from its opening tag to the last
                    // closing form tag, across line breaks.
                    Match m1 = Regex.Match(htmlString,
                        @"<form [^>]*id=""issue-form"".*</form>",
                        RegexOptions.Singleline);
                    sLogData += string.Format("C01:[{0}]\n", m1.Success);
                    if (m1.Success)
                    {
                        string tagstring = "";
                        Match m2 = Regex.Match(m1.Value, 
                            @"<select [^>]*onchange[^>]*id=""issue_tracker_id""[^>]*>");
                        if (m2.Success)
                        {
                            // The update URL sits between HTML-escaped single quotes (&#39; or
                            // &#x27;) in the onchange handler; three patterns are tried because
                            // the attribute order and script style vary between page versions.
                            tagstring = Regex.Replace(m2.Value, @"^.*&#(39|x27);(.*?)&#(39|x27);.*$", "$2");
                        }
                        if (tagstring.Length==0)
                        {
                            Match m3 = Regex.Match(m1.Value,
                                @"<select [^>]*id=""issue_tracker_id""[^>]*onchange[^>]*>");
                            if (m3.Success)
                            {
                                tagstring = Regex.Replace(m3.Value, @"^.*&#(39|x27);(.*?)&#(39|x27);.*$", "$2");
                            }
                        }
                        // Third attempt: looks for 'issue_tracker_id' followed by an Updater( call
                        // on the same line, and takes the last single-quoted string on that line
                        // that contains "new".
                        if (tagstring.Length == 0)
                        {
                            Match m4 = Regex.Match(m1.Value,
                                @"'issue_tracker_id'.*Updater\(.*\)");
                            if (m4.Success)
                            {
                                tagstring = Regex.Replace(m4.Value, @"^.*'([^']+new[^']+)'.*$", "$1");
                            }
                        }

                        sLogData += string.Format("C02:[{0}]\n", tagstring.Length);
                        // Without an update URL no requests are made. The empty tables are still
                        // stored below, so field lookups for this project throw ErrMsg14, and
                        // value lookups pass their input through unchanged.
                        if (tagstring.Length!=0)
                        {
                            MatchCollection mc3 = Regex.Matches(m1.Value,
                                @"<input [^<>]*name=""[^<>]*""[^<>]*value=""[^<>]*""[^<>]*/>");

                            string baseData = @"form_update_triggered_by=issue_tracker_id";
                            // Of the form's inputs, only these two are sent with each update
                            // request. The trigger field and the project ID are added to every
                            // request, and the tracker ID is added per request.
                            List<string> targetAttrs = new List<string> { "utf8", "authenticity_token" };
                            for (int i = 0; i < mc3.Count; i++)
                            {
                                Match m = Regex.Match(mc3[i].Value, 
                                    @"<input [^<>]*name=""(?<name>[^<>]*?)""[^<>]*value=""(?<value>[^<>]*?)""[^<>]*/>");
                                string attrName = m.Groups["name"].Value;
                                string attrValue = HttpUtility.UrlEncode(m.Groups["value"].Value);
                                if (targetAttrs.Contains(attrName))
                                {
                                    baseData += string.Format("&{0}={1}", attrName, attrValue);
                                }

                                sLogData += string.Format("C03:[{0}][{1}][{2}]\n", i, attrName, attrValue);
                            }
                            baseData += string.Format("&issue[project_id]={0}", iProjectID);

                            Uri uri3 = new Uri(Regex.Replace(baseURL, "^(https?://[^/]+)/.*$", "$1") + tagstring);
                            sLogData += string.Format("C04:[{0}]\n", uri3.OriginalString);

                            // One POST is made per tracker, because each tracker's form can show
                            // different custom fields. The results of all trackers are merged into
                            // the same two tables.
                            foreach(string trackerKey in trackerMap.Keys){

                                HttpWebRequest updateRequest = null;
                                try
                                {
                                    string trackerValue = (string)trackerMap[trackerKey];
                                    updateRequest = WebRequest.Create(uri3) as HttpWebRequest;
                                    updateRequest.Method = "POST";
                                    updateRequest.ContentType = "application/x-www-form-urlencoded";
                                    updateRequest.CookieContainer = container;
                                    updateRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(
                                        System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                                    updateRequest.KeepAlive = false;
                                    if (UserAgent != null && UserAgent.Length > 0)
                                    {
                                        updateRequest.UserAgent = UserAgent;
                                    }
                                    // PostMethod
                                    string curData = string.Format("{0}&issue[tracker_id]={1}", baseData, trackerValue);
                                    sLogData += string.Format("C05:[{0}]\n", curData);
                                    byte[] ba = Encoding.ASCII.GetBytes(curData);
                                    updateRequest.ContentLength = (long)ba.Length;
                                    using (Stream st = updateRequest.GetRequestStream())
                                    {
                                        st.Write(ba, 0, ba.Length);
                                        st.Close();
                                    }
                                    // Get Response
                                    using (HttpWebResponse response = (HttpWebResponse)updateRequest.GetResponse())
                                    {
                                        sLogData += string.Format("C06:[{0}]\n", response.ResponseUri);
                                        sLogData += string.Format("C07:[{0}]\n", (int)response.StatusCode);
                                        sLogData += string.Format("C08:[{0}]\n", response.ContentLength);

                                        string charset = Regex.Replace(response.ContentType, ".*charset=(.*)", "$1"); ;
                                        sLogData += string.Format("C09:[{0}]\n", charset);
                                        Stream st = response.GetResponseStream();
                                        StreamReader sr = new StreamReader(st,UTF8Encoding);
                                        string htmlString3 = sr.ReadToEnd();
                                        sr.Close();
                                        st.Close();

                                        sLogData += string.Format("C10:[{0}]\n", htmlString3);

                                        /// change escape table
                                        string htmlString3b = htmlString3.Replace(@"\n", "\n");
                                        htmlString3b = htmlString3b.Replace("\\\"", "\"");
                                        htmlString3b = htmlString3b.Replace(@"\/", "/");
                                        htmlString3b = htmlString3b.Replace(@"\'", "'");

                                        sLogData += string.Format("C11:[{0}]\n", htmlString3b);

                                        // Field names found in several tracker responses keep the
                                        // ID from the last response.
                                        AddMapCustomFields(htmlString3b, ref cfidmap);
                                        sLogData += string.Format("R07:[{0}]\n", cfidmap.Keys.Count);

                                        // A field's options are read from the first response whose
                                        // select for it has entries. A field that shows no options
                                        // in this response is tried again with the next tracker's
                                        // response.
                                        foreach(string key in cfidmap.Keys)
                                        {
                                            if (!cfsMaps.ContainsKey(key))
                                            {
                                                Hashtable t2 = null;
                                                MakeMap(htmlString3b, string.Format("issue_custom_field_values_{0}", cfidmap[key]), ref t2);
                                                if (t2.Count != 0)
                                                {
                                                    cfsMaps[key] = t2;
                                                    sLogData += string.Format("R08[{0}]:[{1}]\n", key, t2.Keys.Count);
                                                }
                                            }
                                        }
                                        sLogData += string.Format("R09:[{0}]\n", cfsMaps.Keys.Count);
                                    }
                                }
                                finally
                                {
                                    if (updateRequest != null)
                                    {
                                        updateRequest.Abort();
                                        updateRequest = null;
                                    }
                                }
                            }
                        }
                    }
                    // Stored even when empty, which prevents the scrape from running again for
                    // this project until Connect clears the caches.
                    CustomFieldsIDMaps[iProjectID] = cfidmap;
                    CustomFieldsValueMaps[iProjectID] = cfsMaps;
                }

                sLogData += string.Format("X01:[f]\n");
            }
            catch (System.Exception e)
            {
                // Maps stored before the failure stay cached. The trace, with the error message
                // and stack trace, goes to a fixed file name in the temp folder, and the file is
                // overwritten on each failure.
                sLogData += string.Format("X02:[{0}]\n", e.Message);
                sLogData += string.Format("X03:[{0}]\n", e.StackTrace);
                string tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "IntegRedmineLibError.log");
                System.IO.File.WriteAllText(tmpPath, sLogData);
                throw new System.Exception(string.Format(Resource1.ErrMsg12, e.Message));
            }

            {
                // On success the trace overwrites a second fixed file in the temp folder.
                string tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "IntegRedmineLib.log");
                System.IO.File.WriteAllText(tmpPath, sLogData);
            }
        }

        /// <summary>
        /// Adds display-text to value entries to map, read from the select element whose attribute
        /// is exactly the quoted tag. "issue_custom_field_values_5" does not match a select for
        /// field 50, because the closing quote must follow the tag directly. Options with an empty
        /// value, such as a blank first entry, are skipped. When there is no select, the label
        /// items of a paragraph are read instead. When neither is found, map is left as it is.
        /// </summary>
        private static void MakeMap(string htmlString, string tag, ref Hashtable map, string sProjectName = null)
        {
            if (map==null)
            {
                map = new Hashtable();
                map.Clear();
            }

            Match m1 = Regex.Match(htmlString, 
                "<select [^>]*?\"" + tag + "\".*?</select>",
                RegexOptions.Singleline);
            if (m1.Success)
            {
                if (m1.Value.Contains(@"<optgroup "))
                {
                    // Grouped options are read group by group, and each group's label attribute is
                    // used as its project name when sProjectName is given.
                    MatchCollection mc1 = Regex.Matches(m1.Value, @"<optgroup .*?</optgroup>", RegexOptions.Singleline);
                    for (int i = 0; i < mc1.Count; i++)
                    {
                        string group = Regex.Replace(mc1[i].Value, @"^<optgroup .*?label=""(.*?)"".*$", "$1", RegexOptions.Singleline);
                        MatchCollection mc2 = Regex.Matches(mc1[i].Value, @"<option .*?</option>");
                        for (int j = 0; j < mc2.Count; j++)
                        {
                            string str1 = mc2[j].Value;

                            string value = Regex.Replace(str1, @"^.*value=""(.*?)"".*$", "$1");
                            // Takes the text between the last '>' and the closing tag, so '<option
                            // value="3">High</option>' gives "High" with value "3". The text is
                            // kept as it appears in the HTML.
                            string name = Regex.Replace(str1, @"^.*>(.+?)</.*$", "$1");
                            if (value.Length != 0)
                            {
                                if (sProjectName != null)
                                {
                                    // The same rule as GetEnumIDs. An option in the project's own
                                    // group overwrites the plain name, while options of other
                                    // groups become "Group - Option" and take the plain name only
                                    // when it is still free.
                                    if (group.Equals(sProjectName))
                                    {
                                        map[name] = value;
                                    }
                                    else
                                    {
                                        string grpName = string.Format("{0} - {1}",
                                            group, name);
                                        map[grpName] = value;
                                        if (!map.ContainsKey(name))
                                        {
                                            map[name] = value;
                                        }
                                    }
                                }
                                else
                                {
                                    map[name] = value;
                                }
                            }
                        }
                    }
                }
                else
                {
                    MatchCollection mc1 = Regex.Matches(m1.Value, @"<option .*?</option>");
                    for (int i = 0; i < mc1.Count; i++)
                    {
                        string str1 = mc1[i].Value;

                        string value = Regex.Replace(str1, @"^.*value=""(.*?)"".*$", "$1");
                        string name = Regex.Replace(str1, @"^.*>(.+?)</.*$", "$1");
                        if (value.Length!=0)
                        {
                            map[name] = value;
                        }
                    }
                }
                return;
            }
            // Fallback for fields shown as a list of labelled inputs inside a paragraph. This
            // pattern is not Singleline, so the paragraph must sit on one line.
            m1 = Regex.Match(htmlString,"<p>.*?\"" + tag + "\".*?</p>");
            if (m1.Success)
            {
                MatchCollection mc1 = Regex.Matches(m1.Value, @"<label>.*?</label>");
                for (int i = 0; i < mc1.Count; i++)
                {
                    string str1 = mc1[i].Value;

                    string value = Regex.Replace(str1, @"^.*value=""(.*?)"".*$", "$1");
                    // Spaces between the input and the label text are dropped. Unlike the option
                    // branch, an entry is stored here even when its value is empty.
                    string name = Regex.Replace(str1, @"^.*> *(.+?)</.*$", "$1");
                    map[name] = value;
                }
                return;
            }
        }

        /// <summary>
        /// Adds custom field name to field ID entries for every label whose markup mentions
        /// issue_custom_field_values_. '&lt;label for="issue_custom_field_values_5"&gt;Size&lt;span
        /// class="required"&gt;*&lt;/span&gt;&lt;/label&gt;' gives "Size" mapped to "5". A field
        /// already in map is overwritten.
        /// </summary>
        private static void AddMapCustomFields(string htmlString, ref Hashtable map)
        {
            MatchCollection mc1 = Regex.Matches(htmlString, @"<label .*?issue_custom_field_values_.*?</label>");
            for (int i = 0; i < mc1.Count; i++)
            {
                string str1 = mc1[i].Value;

                // Captures the digits that end the first issue_custom_field_values_ reference
                // followed by a quote.
                string value = Regex.Replace(str1, @"^.*issue_custom_field_values_(\d+?)"".*$", "$1");
                // The required marker is removed first, because its span holds exactly one
                // character; the name is then the first text run that follows a '>'.
                string name = Regex.Replace(
                    Regex.Replace(str1, @"(<span [^<>]*class=""required""[^<>]*>[^<>]</span>)", ""),
                    @"^.*?>([^><]+) *</.*$", "$1");

                map[name] = value;
            }
        }
        #endregion

        #region for Rest API
        /// <summary>
        /// Sends an XML document, if given, as a UTF-8 body, and returns the parsed reply, or null
        /// when the reply is not XML. Throws ErrMsg04 when Connect has not completed. The resource
        /// forms accepted are those of GetRedmineData.
        /// </summary>
        internal static XmlDocument GetXMLData(string resource, string method="GET", XmlDocument inXmlDoc=null)
        {
            if (IsConnected == false)
            {
                throw new System.Exception(Resource1.ErrMsg04);
            }

            byte[] postData = null;
            if (inXmlDoc!=null)
            {
                string postString = inXmlDoc.OuterXml;
                postData = Encoding.UTF8.GetBytes(postString);
            }

            XmlDocument doc = GetRedmineData(resource, method, postData, "application/xml");

            return doc;
        }
        /// <summary>
        /// Sends raw bytes with an octet-stream content type, while still asking for an XML reply.
        /// </summary>
        internal static XmlDocument GetXMLData(string resource, string method, byte[] postData)
        {
            if (IsConnected == false)
            {
                throw new System.Exception(Resource1.ErrMsg04);
            }
            XmlDocument doc = GetRedmineData(resource, method, postData, "application/octet-stream");
            return doc;
        }

        private static XmlDocument GetRedmineData(string resource, string method="GET", byte[] postData=null, string contenttype= "application/xml")
        {
            HttpWebRequest request = null;
            try
            {
                string url;
                if (resource.StartsWith(@"/"))
                {
                    url = baseURL + resource;
                }
                else if (resource.StartsWith(@"."))
                {
                    url = projectURL.TrimEnd('/') + resource;
                }
                else
                {
                    url = projectURL + resource;
                }

                request = WebRequest.Create(new Uri(url)) as HttpWebRequest;
                // The API key takes priority over the user name and password. With neither, the
                // request is sent without credentials.
                if (ApiKey!=null)
                {
                    request.Headers.Add("X-Redmine-API-Key", ApiKey);
                }
                else if (UserName != null && UserName.Length != 0)
                {
                    request.Credentials = new NetworkCredential(UserName, Password);
                }
                request.Method = method;
                request.ContentType = contenttype;
                request.Accept = "application/xml";

                if (UserAgent != null && UserAgent.Length > 0)
                {
                    request.UserAgent = UserAgent;
                }

                // Content-Length is set before the body is written, and only when there is a body.
                if (postData != null)
                {
                    request.ContentLength = postData.Length;
                    using (Stream st = request.GetRequestStream())
                    {
                        st.Write(postData, 0, postData.Length);
                        st.Close();
                    }
                }

                WebResponse response = null;
                try 
                {
                    response = request.GetResponse();
                }
                catch(WebException we)
                {
                    // Only failures that came with an HTTP response are handled here. Others, such
                    // as a failed connection, are rethrown.
                    HttpWebResponse webResponse = we.Response as HttpWebResponse;
                    if (webResponse != null)
                    {
                        string errMsg = we.Message;
                        try
                        {
                            string logData = "";
                            HttpStatusCode statusCode = webResponse.StatusCode;
                            logData += string.Format("{0}", webResponse.StatusCode);
                            logData += "\n--\n";
                            if (postData!=null)
                            {
                                logData += System.Text.Encoding.UTF8.GetString(postData);
                                logData += "\n--\n";
                            }

                            // Status 422 carries an errors document. The text of its first error
                            // is added to the exception message. If that document cannot be read,
                            // the catch below keeps the plain WebException message.
                            if ((int)statusCode == 422)
                            {
                                XmlDocument errDoc = new XmlDocument();
                                errDoc.Load(webResponse.GetResponseStream());
                                logData += errDoc.OuterXml;
                                logData += "\n--\n";
                                XmlNodeList errNodes = errDoc.SelectNodes("errors/error");
                                errMsg = string.Format("{0}\n({1})", we.Message, errNodes.Item(0).InnerText);
                            }
                            try
                            {
                                string tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RedmineError.log");
                                // The log holds the status, the request body and any error
                                // document, and it overwrites a fixed file in the temp folder. A
                                // failure while writing it is ignored.
                                System.IO.File.WriteAllText(tmpPath, logData);
                            }
                            catch { }
                        }
                        catch
                        {
                            /// no process
                        }
                        // A plain Exception carrying only the message is thrown, so callers cannot
                        // tell the HTTP status from the exception's type.
                        throw new System.Exception(errMsg);
                    }
                    else
                    {
                        /// WebServer Error (not Redmine Error)
                        throw (we);
                    }
                }

                // A reply that does not parse as XML, such as an empty body, returns null, so
                // callers must be ready for a null document.
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(response.GetResponseStream());
                    return doc;
                }
                catch
                {
                    return null;
                }
            }
            finally
            {
                // Runs after the document has been read from the response, so aborting here does
                // not affect the value returned.
                if (request != null)
                {
                    request.Abort();
                    request = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the IDs of every issue matching the query string, read 100 per page. status_id=*
        /// is always sent, and any caller parameters are appended after it. The path has no leading
        /// slash, so it is resolved under projectURL.
        /// </summary>
        public static List<int> GetQueryIDs(string sQueryParam)
        {
            string sQueryParam2 = "status_id=*";
            if (sQueryParam.Length!=0)
            {
                sQueryParam2 = sQueryParam2 + "&" + sQueryParam;
            }

            List<int> list = new List<int>();
            int page = 0;
            bool maybeNext = false;
            do
            {
                // With 250 matches, pages 1, 2 and 3 return 100, 100 and 50 issues. With exactly
                // 200, a third request returns none and ends the loop.
                page++;
                XmlDocument doc = GetXMLData(
                    string.Format("issues.xml?{1}&limit=100&page={0}", page, sQueryParam2));
                XmlNodeList xl = doc.SelectNodes("issues/issue/id");

                for (int i = 0; i < xl.Count; i++)
                {
                    XmlNode node = xl.Item(i);
                    int iID = 0;
                    // An ID that is non-numeric or 0 is left out of the result.
                    int.TryParse(node.InnerText, out iID);
                    if (iID != 0)
                    {
                        list.Add(iID);
                    }
                }
                maybeNext = (xl.Count == 100);
            } while (maybeNext);

            return list;
        }
    }
}
