/*
 * Streams a stored file, chosen by the guid query parameter, as an attachment after one of three
 * authorisations: a module token, an email link identified by type, or an external link whose
 * dataExternal must equal the stored record id. ProcessRequest validates the parameter combination
 * and picks the mode. GetUrlFile looks up the record, enforces the view limit or the id match and
 * builds the disk path. DownloadFile sends the file or maps failures to HTTP status codes. The
 * mode flags live in instance fields for one request.
 */
namespace AFS.Handlers
{
    using System;
    using System.Net;
    using System.Web;
    using System.IO;
    using System.Web.Configuration;
    using global::AFS.classes;
    using Renlaza.Common.Entities;

    /// <summary>
    /// Summary description for AFSHandler
    /// </summary>
    public class AFSHandler : IHttpHandler
    {
        /// <summary>
        /// True when the type's project is private, which limits email links to a single view.
        /// </summary>
        bool IsPrivate;
        /// <summary>
        /// True when neither token nor type is given, which selects the dataExternal check in
        /// GetUrlFile.
        /// </summary>
        bool IsExternal;
        HttpContext Context;

        /// <summary>
        /// Each query property returns null for both absent and empty values, so the checks below
        /// treat them alike.
        /// </summary>
        private string Type
        {
            get
            {
                if (!string.IsNullOrEmpty(Context.Request.QueryString["type"]))
                {
                    return Context.Request.QueryString["type"];
                }
                return null;
            }
        }

        private string Token
        {
            get
            {
                if (!string.IsNullOrEmpty(Context.Request.QueryString["token"]))
                {
                    return Context.Request.QueryString["token"];
                }
                return null;
            }
        }

        private string DataExternal
        {
            get
            {
                if (!string.IsNullOrEmpty(Context.Request.QueryString["dataExternal"]))
                {
                    return Context.Request.QueryString["dataExternal"];
                }
                return null;
            }
        }

        private string Guid
        {
            get
            {
                if (!string.IsNullOrEmpty(Context.Request.QueryString["guid"]))
                {
                    return Context.Request.QueryString["guid"];
                }
                return null;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            Context = context;
            IsPrivate = false;
            IsExternal = false;
            bool isValid = false;
            bool isEmail = false;

            try
            {
                // With guid present, the request is rejected only when type, token and
                // dataExternal are all missing; with guid missing it passes only if all three are
                // present. E.g. guid plus token passes, while token alone fails.
                if ((Type == null && Token == null && DataExternal == null)
                || (Token == null && Guid == null)
                || (Type == null && Guid == null)
                || (Guid == null && DataExternal == null))
                {
                    ExceptionManager.Handle(new Exception("Invalid parameters"), context, HttpStatusCode.BadRequest);
                }
                else
                {
                    // Token outranks type, and type outranks the external mode when several are
                    // given.
                    if (Token != null)
                    {
                        isValid = ValidateToken(Token);
                    }
                    else if (Type != null)
                    {
                        IsPrivate = ValidateEmailIsPrivate(Type);
                        isEmail = true;
                        isValid = true;
                    }
                    else
                    {
                        IsExternal = true;
                        isValid = true;
                    }

                    if (isValid)
                    {
                        // The guid is passed as read; GetUrlFile may replace it with the stored
                        // guid on email links.
                        DownloadFile(context, Guid, isEmail);
                    }
                    else
                    {
                        ExceptionManager.Handle(new Exception("Invalid parameters"), context, HttpStatusCode.InternalServerError);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Handle(ex, context, HttpStatusCode.InternalServerError);
            }
        }

        private bool ValidateEmailIsPrivate(string projectId)
        {
            return AFS_Controller.GetController().GetEmailIsPrivate(projectId);
        }

        private bool ValidateToken(string token)
        {
            try
            {
                // Any exact match in the comma-separated ModuleTokens app setting is accepted
                // before the controller is asked; an exception is reported as 500 here and false
                // is returned.
                if (Array.IndexOf(WebConfigurationManager.AppSettings["ModuleTokens"].Split(','), token) != -1)
                {
                    return true;
                }

                return AFS_Controller.GetController().IsTokenValidate(token);

            }
            catch (Exception ex)
            {
                ExceptionManager.Handle(ex, Context, HttpStatusCode.InternalServerError);
                return false;
            }
        }

        /// <summary>
        /// Not reusable because the instance keeps Context and the mode flags in fields.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        private void DownloadFile(HttpContext context, string guid, bool isEmail)
        {
            try
            {
                string nameFile = string.Empty;
                string url = GetUrlFile(guid, out nameFile, isEmail, context);

                if (File.Exists(url))
                {
                    context.Response.ContentType = "application/octet-stream";
                    // The download name comes from the record, not from the disk path.
                    context.Response.AppendHeader("content-disposition", "attachment; filename=\"" + nameFile + "\"");
                    context.Response.TransmitFile(url);
                }
                else
                {
                    ExceptionManager.Handle(new Exception("File Not Exist"), context, HttpStatusCode.NotFound);
                }
            }
            catch (Exception ex)
            {
                // GetUrlFile signals a refused link by throwing with the message "400 BadRequest",
                // which maps to status 400; every other failure becomes 500.
                if (ex.Message == "400 BadRequest")
                {
                    ExceptionManager.Handle(ex, context, HttpStatusCode.BadRequest);
                }
                else
                {
                    ExceptionManager.Handle(ex, context, HttpStatusCode.InternalServerError);
                }
            }
        }

        private string GetUrlFile(string guid, out string name, bool isEmail, HttpContext context)
        {
            AFSFileInfo info = AFS_Controller.GetController().GetDataFile(guid, isEmail);

            // A private email link is refused once views reaches 1; a null count compares false
            // and is allowed.
            if (isEmail && IsPrivate)
            {
                if (info != null && info.views >= 1 && info.views != null)
                {
                    throw new Exception("400 BadRequest");
                }
            }

            // The view is counted before the file is checked: a null, negative or missing count
            // becomes 1, otherwise it is incremented, e.g. 2 becomes 3.
            if (isEmail)
            {
                int views = 0;
                if (info != null)
                {
                    if (info.views >= 0 && info.views != null)
                    {
                        views = info.views.Value + 1;
                    }
                    else
                    {
                        views = 1;
                    }
                }
                else
                {
                    views = 1;
                }
                AFS_Controller.GetController().UpdateViews(guid, views);
                // For email links the record's own Guid replaces the request value before the
                // guid-named file is looked up.
                if (info != null)
                    guid = info.Guid;
            }
            else if (IsExternal && !string.IsNullOrEmpty(DataExternal))
            {
                // dataExternal must parse as an int, or a FormatException ends as 500, and must
                // equal the record Id.
                int filterSearch = int.Parse(DataExternal);
                if (info == null || filterSearch != info.Id || info.Id == null)
                {
                    throw new Exception("400 BadRequest");
                }
            }

            string path = string.Empty;
            name = string.Empty;

            // The base is the parent of the handler's folder, and files live under
            // ServiceDesk\folder\itemId\. A folder value ending in "/" gets no extra separator.
            // E.g. folder "X" and itemId 42 give "..\ServiceDesk\X\42\".
            path = context.Server.MapPath("../") + path;

            if (info != null)
            {
                string itemId = info.ItemId.ToString();

                string itemType = info.ItemType.ToString();

                String folder = AFS_Controller.GetController().GetFolderASDK(itemType);

                string FILE = "file://";

                if (!folder.EndsWith("/"))
                {
                    path = path + "ServiceDesk\\" + folder + "\\" + itemId + "\\";
                }
                else
                {
                    path = path + "ServiceDesk\\" + folder + itemId + "\\";
                }

                // Full Path.
                if (info.FullPath == 0)
                {
                    // Si el archivo existe con su nombre de guid, lo escogemos 
                    if (File.Exists(path + guid))
                    {
                        // A file stored under its guid is preferred over one stored under the
                        // record name; either way the client sees info.Name.
                        path += guid;
                    }
                    else
                    {
                        path += info.Name;
                    }

                    name = info.Name;
                }
                else
                {
                    // With FullPath set, Name itself is the location. Values containing "://" are
                    // used unchanged, and others become a local path through a file URI. The
                    // download name is the part after the last '/'.
                    if (info.Name.Contains("://"))
                    {
                        path = info.Name;
                    }
                    else
                    {
                        path = new Uri(FILE + info.Name).LocalPath;
                    }

                    name = info.Name.Substring(info.Name.LastIndexOf('/') + 1);
                }
            }
            else
            {
                // A missing record reaches the client as a 500 through DownloadFile's catch.
                throw new Exception("Not Found Guid");
            }

            return path;
        }
    }
}
