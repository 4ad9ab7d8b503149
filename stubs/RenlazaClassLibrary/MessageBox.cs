// Stand-in for RenlazaClassLibrary.Web.MessageBox (the maker's utility library): an alert in the current page's response.
namespace RenlazaClassLibrary.Web
{
    using System.Web;

    public class MessageBox
    {
        public static void Show(string message)
        {
            HttpContext.Current.Response.Write("<script type=\"text/javascript\">alert('"
                + HttpUtility.JavaScriptStringEncode(message) + "');</script>");
        }
    }
}
