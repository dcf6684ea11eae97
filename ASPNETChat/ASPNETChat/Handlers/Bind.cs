/*
 * Long-polling endpoint: each request is handed to LongPollingService instead of being answered at
 * once, and EndProcessRequest later writes the request's Response object as JSON once ASP.NET
 * completes it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Services;
using ASPNETChat.LongPolling;
using Newtonsoft.Json;

namespace ASPNETChat.Handlers
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class Bind : System.Web.IHttpAsyncHandler
    {
        /// <summary>
        /// Only the asynchronous pair is used; the synchronous entry point throws.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            throw new NotSupportedException();
        }

        public bool IsReusable
        {
            get { return false; }
        }

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            //to support multiple client connections we need both of these variable.
            long lastMessageId = string.IsNullOrEmpty(context.Request["LMI"]) ? 0 : Convert.ToInt64(context.Request["LMI"]);
            string sessionId = context.Request["SID"];

            AsyncRequest request = new AsyncRequest(cb, context, sessionId, lastMessageId);
            request.AsyncState = extraData;

            LongPollingService.Singleton.AddRequest(request);

            return request;
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            AsyncRequest request = result as AsyncRequest;

            request.HttpContext.Response.ContentType = "text/json";
            request.HttpContext.Response.Write(JsonConvert.SerializeObject(request.Response));
            // Response.End ends the request right after the JSON body, so nothing else is appended
            // to the output.
            request.HttpContext.Response.End();
        }
    }
}
