/*
 * Serves the public product list: one unpaged query loads every product not marked deleted, and
 * the rows are handed to Front/ProductList.html.
 */
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;
using System.Data;

namespace ProductWeb
{
    /// <summary>
    /// ProductList 的摘要说明
    /// </summary>
    public class ProductList : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";

            // IsDelete=0 hides soft-deleted products, matching the admin list.
            string sqlProductText = @"SELECT [ProID],[ProName],[ProImagePath],[ProIntroduce],[ProCateID]  FROM [dbo].[Products] where [IsDelete]=0 ";

            
            var Helper = new SQLHelper();//实例化连接对象
            DataTable dt = Helper.ExecuteQuery(sqlProductText, CommandType.Text);//数据集
            
            // The anonymous object becomes $data in the template, so the rows are reached as
            // $data.pl.
            var Content = Common_Nvelocity.RenderHTML("Front/ProductList.html", new { pl = dt.Rows });
                      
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
