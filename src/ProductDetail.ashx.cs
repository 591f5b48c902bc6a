/*
 * Serves the product detail page: it renders the Front/ProductDetail.html template with no data
 * object and writes the resulting HTML as the response body.
 */
using System.Web;
using System.Web.SessionState;

namespace ProductWeb
{
    /// <summary>
    /// ProductDetail 的摘要说明
    /// </summary>
    public class ProductDetail : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";

            string Content = Common_Nvelocity.RenderHTML("Front/ProductDetail.html", null);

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
