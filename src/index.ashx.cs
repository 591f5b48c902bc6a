/*
 * Serves the site's front page by rendering the Front/index.html template with no data object and
 * writing the HTML to the response.
 */
using System.Web;
using System.Web.SessionState;

namespace ProductWeb
{
    /// <summary>
    /// index 的摘要说明
    /// </summary>
    public class index : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";

            string Content=Common_Nvelocity.RenderHTML("Front/index.html", null);

            context.Response.Write(Content);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
