/*
 * Design-time support for the chat control. When the designer renders the control, it checks the
 * site's web.config for the three handler mappings the control relies on: Bind.axd, Poll.axd and
 * ChatPhoto.axd. If any is missing and the user confirms in a dialog, the missing ones are added.
 * It then returns a static preview taken from an embedded template.
 */
using System;
using System.Web.UI.Design;
using System.Security.Permissions;
using System.Web.Configuration;
using System.Windows.Forms;
using ASPNETChat.Handlers;
using System.Web;

namespace ASPNETChatControl
{
    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    public class ChatControlDesigner : ControlDesigner
    {
        /// <summary>
        /// Each of these properties builds a new mapping object on every access, for any verb ("*")
        /// with validation turned off.
        /// </summary>
        private static HttpHandlerAction BindHandler
        {
            get
            {
                return new HttpHandlerAction("Bind.axd", "ASPNETChat.Handlers.Bind, BrasaLor", "*", false);
            }
        }

        private static HttpHandlerAction PollHandler
        {
            get
            {
                return new HttpHandlerAction("Poll.axd", "ASPNETChat.Handlers.ChatController, BrasaLor", "*", false);
            }
        }

        private static HttpHandlerAction ChatPhotoHandler
        {
            get
            {
                return new HttpHandlerAction("ChatPhoto.axd", "ASPNETChat.Handlers.ChatPhoto, BrasaLor", "*", false);
            }
        }

        public override string GetDesignTimeHtml()
        {
            // The dialog appears when any one of the three mappings is missing. On Yes, all three
            // go through RegisterHttpHandler, which skips those already present; declining leaves
            // the configuration untouched, so the next call asks again.
            if (!IsHttpHandlerRegistered(BindHandler) ||
                !IsHttpHandlerRegistered(PollHandler) ||
                !IsHttpHandlerRegistered(ChatPhotoHandler))
            {
                if (MessageBox.Show(
                    "Do you want to automatically register the HttpHandler needed by ASP.NET + jQuery Chat in the web.config?",
                    "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    RegisterHttpHandler(BindHandler);
                    RegisterHttpHandler(PollHandler);
                    RegisterHttpHandler(ChatPhotoHandler);
                }
            }

            return ChatControl.GetResourceContents("ASPNETChatControl.Resources.Templates.DesignTimeTemplate.htm");
        }

        private bool IsHttpHandlerRegistered(HttpHandlerAction httpHandler)
        {
            // Answers false whenever the web application service, the configuration or the
            // httpHandlers section is unavailable. The configuration is opened read-only here.
            IWebApplication service = (IWebApplication)GetService(typeof(IWebApplication));

            if (service != null)
            {
                System.Configuration.Configuration config = service.OpenWebConfiguration(true);

                if (config != null)
                {
                    HttpHandlersSection httpHandlers = (HttpHandlersSection)config.GetSection("system.web/httpHandlers");
                    if (httpHandlers != null)
                    {
                        if (httpHandlers.Handlers.IndexOf(httpHandler) >= 0)
                            return true;
                    }
                }
            }

            return false;
        }

        private void RegisterHttpHandler(HttpHandlerAction httpHandler)
        {
            if (IsHttpHandlerRegistered(httpHandler))
                return;

            IWebApplication service = (IWebApplication)GetService(typeof(IWebApplication));

            if (service != null)
            {
                // Opened writable here (not read-only), unlike the check above.
                System.Configuration.Configuration config = service.OpenWebConfiguration(false);

                if (config != null)
                {
                    HttpHandlersSection httpHandlers = (HttpHandlersSection)config.GetSection("system.web/httpHandlers");

                    // Creates system.web and its httpHandlers section when they are absent, so the
                    // new entry has somewhere to go.
                    if (httpHandlers == null)
                    {
                        httpHandlers = new HttpHandlersSection();
                        System.Configuration.ConfigurationSectionGroup sectionGroup = config.GetSectionGroup("system.web");
                        if (sectionGroup == null)
                            config.SectionGroups.Add("system.web", sectionGroup = new System.Configuration.ConfigurationSectionGroup());
                        sectionGroup.Sections.Add("httpHandlers", httpHandlers);
                    }

                    httpHandlers.Handlers.Add(httpHandler);

                    // Minimal mode writes only values that differ from inherited ones.
                    config.Save(System.Configuration.ConfigurationSaveMode.Minimal);
                }
            }
        }
    }
}
