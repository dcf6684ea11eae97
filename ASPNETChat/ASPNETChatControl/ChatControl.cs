/*
 * ASP.NET server control that places the chat client on a page and holds the chat state for the
 * whole process. Static fields keep the data provider, the contact-list provider, the bot registry
 * and several option flags that every request shares, while per-page options live in ViewState.
 * OnInit registers embedded scripts, stylesheets and templates, using a separate set for iPhone
 * and iPod user agents. Render writes a markup template filled with the current session's id,
 * name, initial contacts and literals. StartSession has to run before rendering for that markup to
 * appear; it stores the user's session through SessionHelper and creates or reuses the
 * provider-side session through ChatBLL.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Security.Permissions;
using System.Web.UI.Design;
using System.ComponentModel.Design;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using System.Collections.Generic;
using ASPNETChat.Handlers;
using ASPNETChatControl;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using ASPNETChatControl.DAL;
using ASPNETChatControl.Bots;
using System.Linq;
using System.Net;
using System.Threading;
using ASPNETChat.DataObjects;
using ASPNETChat.Helpers;
using ASPNETChat.BLL;
using Newtonsoft.Json;


namespace ASPNETChatControl
{
    [ToolboxData("<{0}:ChatControl runat=server></{0}:ChatControl>")]
    [Designer(typeof(ChatControlDesigner))]
    public class ChatControl : Control
    {
        /// <summary>
        /// Sessions started minus sessions stopped, counted across all users; StartSession does
        /// nothing once this reaches 10.
        /// </summary>
        static int _totalSessions = 0;
        /// <summary>
        /// HideOfflineUsers, ForceNewSession and BotsEnabled write these static fields, so setting
        /// one on any control instance changes it for every page and request in the process.
        /// </summary>
        internal static bool _HideOfflineUsers = false;
        internal static bool _ForceNewSession = false;
        internal static bool _BotsEnabled = false;
        static ASPNETChatControl.Extensibility.ContactListProvider _contactListProvider = new ASPNETChatControl.Extensibility.ContactListProvider();
        /// <summary>
        /// Starts as the in-memory provider instance; ChatBLL and ContactListProvider read the
        /// DataProvider property on every call, so a replacement takes effect for all of them
        /// immediately.
        /// </summary>
        static IChatDataProvider _dataProvider = InMemoryDataProvider.Instance;

        /// <summary>
        /// Bots keyed by their session id: IsBot and GetBotBySessionId look up by key, while
        /// GetBotByUserId scans the values.
        /// </summary>
        private static Dictionary<string, IBot> _Bots = new Dictionary<string, IBot>();

        public static UserChatSession CurrentChatSession
        {
            get
            {
                return SessionHelper.ChatSession;
            }
        }

        public static ASPNETChatControl.Extensibility.ContactListProvider ContactListProvider
        {
            get
            {
                return _contactListProvider;
            }
            set
            {
                _contactListProvider = value;
            }
        }

        public static IChatDataProvider DataProvider
        {
            get
            {
                return _dataProvider;
            }
            set
            {
                _dataProvider = value;
            }
        }

        [Description("Set this to false if you want to include jQuery and jQuery UI on your own")]
        public bool IncludeJqueryLibs
        {
            get
            {
                // A missing ViewState entry counts as true, so the jQuery libraries are included
                // unless this is explicitly set to false.
                return this.ViewState["IncludeJqueryLibs"] == null || Convert.ToBoolean(this.ViewState["IncludeJqueryLibs"]);
            }
            set
            {
                this.ViewState["IncludeJqueryLibs"] = value;
            }
        }

        [Description("Set this to false if you want to include a customized jQuery UI theme")]
        public bool IncludeDefaultTheme
        {
            get
            {
                return this.ViewState["IncludeDefaultTheme"] == null || Convert.ToBoolean(this.ViewState["IncludeDefaultTheme"]);
            }
            set
            {
                this.ViewState["IncludeDefaultTheme"] = value;
            }
        }

        [Description("Adjust the mobile browser viewport")]
        public bool AdjustMobileViewport
        {
            get
            {
                // Same default-true pattern; when true, iPhone rendering adds the MetaTags
                // template to the head.
                return this.ViewState["AdjustMobileViewport"] == null || Convert.ToBoolean(this.ViewState["AdjustMobileViewport"]);
            }
            set
            {
                this.ViewState["AdjustMobileViewport"] = value;
            }
        }
        
        [Description("Specifies a custom literals json file")]
        public string LiteralsJsonFile
        {
            get
            {
                // Null unless set, in which case Render uses only the embedded English literals.
                if (this.ViewState["LiteralsJsonFile"] != null)
                    return this.ViewState["LiteralsJsonFile"].ToString();
                return null;
            }
            set
            {
                this.ViewState["LiteralsJsonFile"] = value;
            }
        }
        
        [Description("Hide Offline Users")]
        public bool HideOfflineUsers
        {
            get
            {
                return _HideOfflineUsers;
            }
            set
            {
                _HideOfflineUsers = value;
            }
        }

        [Description("Force a new session each time a session is started")]
        public bool ForceNewSession
        {
            get
            {
                return _ForceNewSession;
            }
            set
            {
                _ForceNewSession = value;
            }
        }

        [Description("Enables the echo bot")]
        public bool BotsEnabled
        {
            get
            {
                return _BotsEnabled;
            }
            set
            {
                _BotsEnabled = value;
            }
        }

        /// <summary>
        /// Case-insensitive match on "iphone" or "ipod" in the user agent; a missing user agent or
        /// no current HTTP context counts as not an iPhone.
        /// </summary>
        public static bool IsiPhone
        {
            get
            {
                if (HttpContext.Current == null)
                    return false;
                var userAgent = (HttpContext.Current.Request.UserAgent ?? string.Empty).ToLower();
                return userAgent.Contains("iphone") || userAgent.Contains("ipod");
            }
        }

        [Description("Specifies the default state of the Contacts window")]
        public InitialWindowStates DefaultContactsWindowState
        {
            get
            {
                if (this.ViewState["DefaultContactsWindowState"] != null)
                    return (InitialWindowStates)this.ViewState["DefaultContactsWindowState"];
                // Maximized when the property was never set.
                return InitialWindowStates.Maximized;
            }
            set
            {
                this.ViewState["DefaultContactsWindowState"] = value;
            }
        }

        public static bool CheckedForUpdates { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The asset set is chosen per request from the user agent, so the same page can emit
            // either set.
            if (IsiPhone)
            {
                RegisteriPhoneAssets();
            }
            else
            {
                RegisterAssets();
            }
        }

        /// <summary>
        /// Mobile variant: it adds the viewport meta template only when AdjustMobileViewport is
        /// true and reuses the shared jQuery UI theme and core scripts. Its stylesheets, touch
        /// scrolling, controller script and templates come from the iPhone resource folders.
        /// Scripts are emitted in registration order, so jQuery comes ahead of the scripts that
        /// follow it.
        /// </summary>
        private void RegisteriPhoneAssets()
        {
            
            //CSS
            if (this.AdjustMobileViewport)
                this.RegisteriPhoneTemplate("MetaTags.htm");
            if (this.IncludeDefaultTheme)
                RegisterStylesheet("jquery-ui-1.8.4.custom.css");
            RegisteriPhoneStylesheet("Style.css");
            RegisteriPhoneStylesheet("touchscroll.css");

            //SCRIPTS
            if (this.IncludeJqueryLibs)
                RegisterScript("jquery-1.4.2.min.js");
            RegisterScript("date.js");
            RegisterScript("emoticons.js");
            RegisterScript("jquery.emoticon.js");
            RegisterScript("jquery.tmpl.js");
            RegisteriPhoneScript("touchscroll.min.js");
            RegisterScript("ASPNETChat.js");
            RegisteriPhoneScript("iPhoneChatController.js");

            //TEMPLATES
            RegisteriPhoneTemplate("ChatTemplates.htm");
        }

        /// <summary>
        /// Desktop variant: jQuery and jQuery UI are registered together and skipped together when
        /// IncludeJqueryLibs is false, and the chat scripts are registered after them.
        /// </summary>
        private void RegisterAssets()
        {
            //CSS
            if (this.IncludeDefaultTheme)
                RegisterStylesheet("jquery-ui-1.8.4.custom.css");
            RegisterStylesheet("Main.css");

            //SCRIPTS
            if (this.IncludeJqueryLibs)
            {
                RegisterScript("jquery-1.4.2.min.js");
                RegisterScript("jquery-ui-1.8.4.custom.min.js");
            }
            RegisterScript("soundmanager2-nodebug-jsmin.js");
            RegisterScript("date.js");
            RegisterScript("emoticons.js");
            RegisterScript("jquery.emoticon.js");
            RegisterScript("jquery.cookie.js");
            RegisterScript("jquery.json-2.2.min.js");
            RegisterScript("jquery.textarea-expander.js");
            RegisterScript("jquery.tmpl.js");
            RegisterScript("ASPNETChat.js");
            RegisterScript("ASPNETChat.ChatManager.js");

            //TEMPLATES
            RegisterTemplate("ChatTemplates.htm");
        }

        protected void RegisterScript(string scriptName)
        {
            // Maps a file name to its embedded resource, so "date.js" becomes
            // "ASPNETChatControl.Resources.Scripts.date.js"; the file name is also the
            // registration key, so a script registered twice on a page is included once.
            string resourceName = string.Format("ASPNETChatControl.Resources.Scripts.{0}", scriptName);
            this.Page.ClientScript.RegisterClientScriptInclude(
                this.GetType(),
                scriptName,
                this.Page.ClientScript.GetWebResourceUrl(this.GetType(), resourceName));
        }

        protected void RegisterStylesheet(string stylesheetName)
        {
            string resourceName = string.Format("ASPNETChatControl.Resources.Style.{0}", stylesheetName);
            // Stylesheets go into Page.Header as literal link tags, so the page's head must be a
            // server control; unlike scripts, calling this twice adds the link twice.
            string tag = "<link href='" + this.Page.ClientScript.GetWebResourceUrl(this.GetType(), resourceName) + "' rel='stylesheet' type='text/css' />";
            LiteralControl ltStylesheet = new LiteralControl(tag);
            this.Page.Header.Controls.Add(ltStylesheet);
        }

        protected void RegisterTemplate(string templateName)
        {
            string resourceName = string.Format("ASPNETChatControl.Resources.Templates.{0}", templateName);
            // Templates are inlined: the resource's full text is placed in the head instead of
            // being linked.
            string tag = GetResourceContents(resourceName);
            LiteralControl ltTemplate = new LiteralControl(tag);
            this.Page.Header.Controls.Add(ltTemplate);
        }

        /// <summary>
        /// The iPhone register methods mirror the desktop ones but read from the Resources.iPhone
        /// folders.
        /// </summary>
        protected void RegisteriPhoneScript(string scriptName)
        {
            string resourceName = string.Format(@"ASPNETChatControl.Resources.iPhone.Scripts.{0}", scriptName);
            this.Page.ClientScript.RegisterClientScriptInclude(
                this.GetType(),
                scriptName,
                this.Page.ClientScript.GetWebResourceUrl(this.GetType(), resourceName));
        }

        protected void RegisteriPhoneStylesheet(string stylesheetName)
        {
            string resourceName = string.Format(@"ASPNETChatControl.Resources.iPhone.Style.{0}", stylesheetName);
            string tag = "<link href='" + this.Page.ClientScript.GetWebResourceUrl(this.GetType(), resourceName) + "' rel='stylesheet' type='text/css' />";
            LiteralControl ltStylesheet = new LiteralControl(tag);
            this.Page.Header.Controls.Add(ltStylesheet);
        }

        protected void RegisteriPhoneTemplate(string templateName)
        {
            string resourceName = string.Format(@"ASPNETChatControl.Resources.iPhone.Templates.{0}", templateName);
            string tag = GetResourceContents(resourceName);
            LiteralControl ltTemplate = new LiteralControl(tag);
            this.Page.Header.Controls.Add(ltTemplate);
        }
        
        protected override void Render(HtmlTextWriter writer)
        {
            if (!this.DesignMode)
            {
                // CheckedForUpdates is static and is set before anything else in this block, so
                // the branch runs at most once per process. The request carries the encoded page
                // URL and assembly version and is sent on a thread-pool thread; its response and
                // any exception are ignored, so rendering does not wait on it.
                if (!CheckedForUpdates)
                {
                    CheckedForUpdates = true;
                    string url = HttpContext.Current.Server.UrlEncode(HttpContext.Current.Request.Url.ToString());
                    string version = HttpContext.Current.Server.UrlEncode(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    string type = "p";

                    if (_totalSessions >= 10)
                        return;
                    else
                        type = "t";

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://updates.example/checkforupdates.ashx?a=" + url + "&v=" + version + "&t=" + type);

                    ThreadPool.QueueUserWorkItem(delegate(object r)
                    {
                        try
                        {
                            request.GetResponse();
                        }
                        catch
                        {
                        }
                    });
                }

                // Markup is written only for full page requests with a chat session; it is skipped
                // during an ASP.NET AJAX partial postback and when the current user has no
                // session.
                if (ScriptManager.GetCurrent(this.Page) == null || !ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack)
                {
                    if (SessionHelper.ChatSession != null)
                    {
                        // Rendering the page counts as activity, so the user shows as online right
                        // away.
                        ChatBLL.RegisterHeartbeat(CurrentChatSession.UserChatSessionId);

                        //Default literals
                        string literalsJson = GetResourceContents("ASPNETChatControl.Resources.Templates.Literals-en.json");
                        // The Contacts and Maximize keys read below must exist after merging, or
                        // the dictionary indexer throws KeyNotFoundException.
                        Dictionary<string, string> literals = JsonConvert.DeserializeObject<Dictionary<string, string>>(literalsJson);

                        //Overriden literals: each one in the file replaces its default
                        if (!string.IsNullOrEmpty(this.LiteralsJsonFile))
                        {
                            // The path goes through MapPath, so an app-relative path such as
                            // "~/literals.json" works; a missing file is ignored and the defaults
                            // stay. The JSON is re-serialized only after a merge, so the client
                            // gets the merged values.
                            string filename = HttpContext.Current.Server.MapPath(this.LiteralsJsonFile);
                            if (System.IO.File.Exists(filename))
                            {
                                foreach (var literal in JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(filename)))
                                    literals[literal.Key] = literal.Value;
                                literalsJson = JsonConvert.SerializeObject(literals);
                            }
                        }
                        
                        // The contact list sent with the page is recorded as this session's last
                        // contact status in the data provider.
                        JsResponse response = ChatController.GetResponseObject(true, SessionHelper.ChatSession.UserId, 0);
                        DataProvider.SetLastContactStatus(CurrentChatSession.UserChatSessionId, response.Contacts);
                        string responseJson = JsonConvert.SerializeObject(response, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
                        string offlineDisplay = HideOfflineUsers ? "none" : "block";
                        
                        string markupTxt = GetResourceContents(IsiPhone ? "ASPNETChatControl.Resources.iPhone.Templates.Markup.htm" : "ASPNETChatControl.Resources.Templates.Markup.htm");

                        markupTxt = markupTxt.Replace("{SessionId}", CurrentChatSession.UserChatSessionId);
                        // Only the username is JavaScript-string-encoded; the session id and the
                        // JSON blocks are inserted as they are.
                        markupTxt = markupTxt.Replace("{Username}", HttpUtility.JavaScriptStringEncode(CurrentChatSession.Username));
                        markupTxt = markupTxt.Replace("{ResponseJson}", responseJson);
                        markupTxt = markupTxt.Replace("{OfflineDisplay}", offlineDisplay);
                        markupTxt = markupTxt.Replace("{LiteralsJson}", literalsJson);
                        // Plain string substitution: a placeholder that is absent from the
                        // template is simply not replaced.
                        markupTxt = markupTxt.Replace("{DefaultContactsWindowState}", this.DefaultContactsWindowState.ToString());
                        
                        //i18n
                        markupTxt = markupTxt.Replace("{Contacts}", literals["Contacts"]);
                        markupTxt = markupTxt.Replace("{Maximize}", literals["Maximize"]);

                        writer.Write(markupTxt);
                    }
                }
            }
        }

        /// <summary>
        /// Reads an embedded resource as text; a wrong name gives a null stream, and the
        /// StreamReader constructor then throws ArgumentNullException.
        /// </summary>
        internal static string GetResourceContents(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using(StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The shorter overloads pass null for what they omit; the three-argument overload fills in
        /// the defaults.
        /// </summary>
        public static void StartSession()
        {
            StartSession(null, null, null);
        }

        public static void StartSession(string username, string chatPhotoName)
        {
            StartSession(null, username, chatPhotoName);
        }

        public static void StartSession(string username)
        {
            StartSession(null, username, null);
        }

        /// <summary>
        /// Order matters: the session cap, then the active-session check, then the defaults. For
        /// example, with no arguments and UserCount at 4, the user id becomes "5", the username
        /// "Guest-5" and the photo name empty.
        /// </summary>
        public static void StartSession(string userId, string username, string chatPhotoName)
        {
            if (_totalSessions >= 10)
                return;
            else
                _totalSessions++;

            // A session held in the current user's session state has to be stopped with
            // StopSession before another can start.
            if (ChatControl.CurrentChatSession != null)
                throw new Exception("There is already a chat session active for the current user. Please stop it first.");
 
            if (string.IsNullOrEmpty(userId))
                userId = ChatBLL.GetDummyUserId().ToString();

            if (string.IsNullOrEmpty(username))
                username = "Guest-" + userId;

            if (chatPhotoName == null)
                chatPhotoName = string.Empty;

            SessionHelper.ChatSession = new UserChatSession();
            SessionHelper.ChatSession.UserId = userId;
            SessionHelper.ChatSession.Username = username;
            SessionHelper.ChatSession.ChatPhotoName = chatPhotoName;
            // With ForceNewSession, CreateUserChatSessionId deletes any provider session for this
            // user id; otherwise it reuses that session, so the same user id in two browsers
            // shares one provider session.
            SessionHelper.ChatSession.UserChatSessionId = ChatBLL.CreateUserChatSessionId(username, userId, chatPhotoName, _ForceNewSession);
        }
        
        public static void StopSession()
        {
            if (SessionHelper.ChatSession != null)
            {
                // A DateTime.MinValue activity time makes IsUserOnline report the user offline at
                // once instead of after the 30-second interval; the provider session itself is not
                // deleted.
                ChatControl.DataProvider.UpdateActivityTime(ChatControl.CurrentChatSession.UserChatSessionId, DateTime.MinValue);
                SessionHelper.ChatSession = null;
                _totalSessions--;
            }
        }

        public static List<IBot> GetAllBots()
        {
            // Returns a new list, so callers can change it without touching the registry.
            return _Bots.Values.ToList();
        }

        public static IBot GetBotByUserId(string userId)
        {
            // Linear scan over all bots; the first bot with a matching user id wins.
            return _Bots.Values.FirstOrDefault(b => b.UserId == userId);
        }

        public static IBot GetBotBySessionId(string sessionId)
        {
            if (!_Bots.ContainsKey(sessionId))
                return null;

            return _Bots[sessionId];
        }

        public static bool IsBot(string sessionId)
        {
            return _Bots.ContainsKey(sessionId);
        }

        public static void AddBot(IBot bot)
        {
            // Dictionary.Add throws ArgumentException when a bot with the same session id is
            // already registered.
            _Bots.Add(bot.SessionId, bot);
        }
    }
}
