/*
 * Streams images for the chat client. A userId request produces a user's photo: the file named by
 * ChatBLL, or an embedded placeholder, is resized to a square PNG thumbnail and kept in the
 * ASP.NET cache. An i request copies an embedded image resource, optionally from the emotes
 * folder, straight to the response. GetResourceData reads whole manifest resources from the
 * executing assembly and serves both paths.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ASPNETChat.BLL;
using ASPNETChat.DataObjects;
using ASPNETChatControl;
using System.IO;
using System.Reflection;
using System.Web.Services;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ASPNETChat.Handlers
{
    /// <summary>
    /// Summary description for ChatPhoto
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class ChatPhoto : IHttpHandler
    {
        /// <summary>
        /// Holds the current request's context for the private helpers; ProcessRequest sets it
        /// before calling them.
        /// </summary>
        private HttpContext _context;

        #region IHttpHandler Members

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "image/jpg";
            this._context = context;
            // userId takes precedence over i; a request with neither writes an empty body.
            if (!String.IsNullOrEmpty(context.Request["userId"]))
            {
                WritePhoto();
            }
            else if (!String.IsNullOrEmpty(context.Request["i"]))
            {
                this.WriteImageResource();
            }
            return;
        }

        internal static byte[] GetResourceData(string resourceName)
        {
            // Loads the whole manifest resource into one array sized by the stream length; the
            // name must match the full embedded resource name, which lookup treats
            // case-sensitively.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                byte[] fileData = new byte[stream.Length];
                stream.Read(fileData, 0, fileData.Length);
                return fileData;
            }
        }

        private void WriteImageResource()
        {
            // Image
            string imageFileName = this._context.Request["i"];

            // Directory
            string dir = "ASPNETChatControl.Resources.Images.";
            // Any non-empty e value switches to the emotes resource folder.
            if (!string.IsNullOrEmpty(this._context.Request["e"]))
            {
                dir = "ASPNETChatControl.Resources.Images.emotes.";
            }

            // File data
            string fileName = dir + imageFileName.ToLower();
            // The name is lowercased before lookup, so i=Smile.PNG with e set resolves to
            // ASPNETChatControl.Resources.Images.emotes.smile.png.
            byte[] fileData = GetResourceData(fileName);
            this._context.Response.OutputStream.Write(fileData, 0, fileData.Length);
        }

        private void WritePhoto()
        {
            byte[] data;

            // Get the userID
            string customUserId = this._context.Request["userId"];
            UserChatSession chatSession = null;
            string chatSessionId = this._context.Request["SID"];
            if (!string.IsNullOrEmpty(chatSessionId))
            {
                chatSession = ChatControl.DataProvider.GetChatSessionBySessionId(chatSessionId);
            }

            // A userId of -1 (or empty) is replaced by the user id of the session found through
            // SID when one exists; otherwise the raw value is used.
            customUserId = (string.IsNullOrEmpty(customUserId) || customUserId == "-1") && chatSession != null ? chatSession.UserId : customUserId;

            // Get the size of the photo, default if null
            string sizeStr = this._context.Request["s"];
            // A missing size defaults to "1"; only "1" selects the 30 px thumbnail, and any other
            // value gives 22 px.
            sizeStr = String.IsNullOrEmpty(sizeStr) ? "1" : sizeStr;

            // Cache Detection
            string photoCacheKey = "Photo-" + customUserId + "-" + sizeStr;

            // Entries are keyed per user id and size string, e.g. Photo-42-1, so each size is
            // resized once and then reused.
            if (this._context.Cache[photoCacheKey] != null)
            {
                data = (byte[])_context.Cache[photoCacheKey];
            }
            else
            {
                // Get the file path
                string fileName = ChatBLL.GetUserPhotoName(customUserId);

                if (String.IsNullOrEmpty(fileName))
                {
                    // Users without a photo name get the embedded placeholder, which is still
                    // resized and cached under their own key.
                    data = GetResourceData("ASPNETChatControl.Resources.Images.nophoto.jpg");
                }
                else
                {
                    // Get the full file name
                    string fileFullName = this._context.Server.MapPath(fileName);

                    // Read in the file data
                    data = File.ReadAllBytes(fileFullName);
                }

                data = ResizeImage(data, sizeStr == "1" ? 30 : 22);

                // Sliding expiration of 15 minutes keeps an entry while it is requested at least
                // that often.
                _context.Cache.Add(photoCacheKey, data, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new TimeSpan(0, 15, 0), System.Web.Caching.CacheItemPriority.Normal, null);

            }
            // Write the photo to the response stream
            this._context.Response.ContentType = "image/png";
            // ContentType is switched to PNG because ResizeImage encodes PNG, replacing the
            // image/jpg set in ProcessRequest.
            this._context.Response.OutputStream.Write(data, 0, data.Length);
        }

        private byte[] ResizeImage(byte[] OriginalFile, int NewWidth, int MaxHeight)
        {
            //start by capturing the dimensions of the uploaded image
            bool Restricted = false;

            //capture image from the uploaded file
            System.Drawing.Image FullSizeImage = System.Drawing.Image.FromStream(new MemoryStream(OriginalFile));
            FullSizeImage.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
            FullSizeImage.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);

            // if restricted, ensure the image is
            // no larger than its original width
            if (Restricted && FullSizeImage.Width <= NewWidth)
            {
                NewWidth = FullSizeImage.Width;
            }

            //based on the current dimensions calculate the height preserving the aspect ratio
            int newHeight = FullSizeImage.Height * NewWidth / FullSizeImage.Width;

            //ensure that both the height and width do not exceed the max height
            if (newHeight > MaxHeight)
            {
                NewWidth = FullSizeImage.Width * MaxHeight / FullSizeImage.Height;
                newHeight = MaxHeight;
            }

            //create the container for our new image
            Size newSize = new Size(NewWidth, newHeight);

            // Create the new image now
            using (Bitmap NewImage = new Bitmap(newSize.Width, newSize.Height))
            {
                using (Graphics g = Graphics.FromImage(NewImage))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(FullSizeImage, new System.Drawing.Rectangle(new Point(0, 0), newSize));

                    // Return the resized image as an array of bytes
                    using (MemoryStream thumbNailStream = new MemoryStream())
                    {
                        NewImage.Save(thumbNailStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                        return thumbNailStream.GetBuffer();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a size-by-size PNG: the image is scaled so its shorter side equals the size and
        /// centered, and the longer side overflows the canvas and is cropped. For a 60x40 photo and
        /// size 30 the drawn box is 45x30 at x = (30-45)/2 = -7, so about 7 px are cut from each
        /// side.
        /// </summary>
        private byte[] ResizeImage(byte[] OriginalFile, int _thumbnailSize)
        {
            var FullSizeImage = System.Drawing.Image.FromStream(new MemoryStream(OriginalFile));

            //Calculate thumbnailsize
            int thumbnailWidth;
            int thumbnailHeigh;
            if (FullSizeImage.Width > FullSizeImage.Height)
            {
                thumbnailWidth = _thumbnailSize * FullSizeImage.Width / FullSizeImage.Height;
                thumbnailHeigh = _thumbnailSize;
            }
            else
            {
                thumbnailWidth = _thumbnailSize;
                thumbnailHeigh = _thumbnailSize * FullSizeImage.Height / FullSizeImage.Width;
            }

            //Create thumbnail
            var bmpSquare = new Bitmap(_thumbnailSize, _thumbnailSize);
            using (FullSizeImage)
            using (bmpSquare)
            using (var g = Graphics.FromImage(bmpSquare))
            {
                g.CompositingQuality = CompositingQuality.HighSpeed;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // SourceCopy writes the scaled pixels as they are instead of blending them with
                // the empty canvas.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(FullSizeImage, (_thumbnailSize - thumbnailWidth) / 2, (_thumbnailSize - thumbnailHeigh) / 2, thumbnailWidth, thumbnailHeigh);

                using (var ms = new MemoryStream())
                {
                    bmpSquare.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Not reusable because _context is stored on the instance, so each request needs its own
        /// handler.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        #endregion
    }
}
