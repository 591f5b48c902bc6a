/*
 * Renders the admin product list ten rows per page. It counts live products to build one link per
 * page, reads the Page query value, and fetches that page's rows numbered by ROW_NUMBER in ProID
 * order. It then passes the rows, links and neighbouring page numbers to
 * Admin/ProductList_Admin.html.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Data;
using System.Data.SqlClient;


namespace ProductWeb
{
    /// <summary>
    /// ProductList_Admin 的摘要说明
    /// </summary>
    public class ProductList_Admin : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";

            var Helper = new SQLHelper();//实例化连接对象

          
            var totalCount = Convert.ToInt32(Helper.ExecuteScalar("select count(*) from [Products] where [IsDelete]=0", CommandType.Text));
            // For example, 23 products give 23/10 = 2.3, rounded up to 3 pages; 0 products give 0
            // pages and no links.
            var pageCount = (int)Math.Ceiling((decimal)totalCount / 10);
            var pageLable = new object[pageCount];
            for (int i = 0; i < pageCount; i++)//页码生成，为前台输出方便
            {               
                pageLable[i] = new { Url = "ProductList_Admin.ashx?Page=" + (i + 1), Num = (i + 1).ToString() };
            }
            //计算当前所处页码
            int IntRowNumber = 1;
            var strPage = context.Request.QueryString["Page"];
            // A missing or non-numeric Page keeps page 1; numbers are not clamped, so Page=0 or a
            // page past the last returns no rows.
            if (!string.IsNullOrEmpty(strPage) && int.TryParse(strPage, out int page))
            {
                IntRowNumber = page;
            }

            // For page 3 the range is (3-1)*10+1 = 21 through 3*10 = 30.
            string sqlProductText = @"select * from 
                           (SELECT [ProID],[ProName],[ProImagePath],[ProIntroduce],[ProCateID],b.[CateName] as CateName,b.[CateID] as CateID,ROW_NUMBER() over (order by ProID) as RowNum  
                             FROM [Products]  as a left join [ProCategories] as b on a.ProCateID=b.CateID where [IsDelete]=0 ) as s
                             where s.RowNum between (@IntRowNumber-1)*10+1 and @IntRowNumber*10    ";

            SqlParameter[] sqlPara = { new SqlParameter("@IntRowNumber", IntRowNumber) };//定义SQL参数
            DataTable dt = Helper.ExecuteQuery(sqlProductText, sqlPara, CommandType.Text);

            // Pre and Next are just the current page minus and plus one; they can be 0 or past
            // pageCount.
            var viewModel = new { title = "产品列表", pl = dt.Rows, pageLable = pageLable, pageCount = pageCount,Pno=new { Pre = IntRowNumber - 1, Next = IntRowNumber + 1 } };
            var Content = Common_Nvelocity.RenderHTML("Admin/ProductList_Admin.html", viewModel);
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
