/*
 * Drives the admin product form for editing, soft-deleting and adding products. A request without
 * the IsPostBack form field opens the form: it reads id and action from the query string, loads
 * the product when an id is given, and renders Admin/ProductEdit.html. A submitted form reads the
 * action from txtaction and runs an UPDATE, a soft-delete UPDATE or an INSERT through SQLHelper.
 * It then re-renders the form with a message or redirects to ProductList_Admin.ashx. The category
 * table loaded at the start feeds CateList in every rendered model, and dtGetProductByID does all
 * product lookups.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data;
using System.Data.SqlClient;


namespace ProductWeb
{
    /// <summary>
    /// ProductEdit 的摘要说明
    /// </summary>
    public class ProductEdit : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";
          

            // Stays empty when a submitted edit or delete finds no live product, or when txtaction
            // names an unknown action; an empty page is then written.
            string Content = "";//返回内容
            string sqlText = @"SELECT [CateID],[CateName] FROM [dbo].[ProCategories]";
            
            var Helper = new SQLHelper();//实例化连接对象
            // Loaded once per request before branching; its rows are the category choices in every
            // model passed to the template.
            DataTable dt= Helper.ExecuteQuery(sqlText, CommandType.Text);//数据集

            var cateID = 0;
            var cateName = "";
            var ProIntroduce = "";
            var ProID = "";
            var ProName = "";
            var ProImagePath = "";
            // Blank product with the field names the template reads from a product row, used
            // wherever there is no row to show; CateID is 0 and every text field is empty.
            var result = new { CateID = cateID, CateName = cateName, ProID = ProID, ProName = ProName, ProIntroduce = ProIntroduce, ProImagePath = ProImagePath };
            object objData;
            // The submitted form carries a non-empty IsPostBack field; without it the request is
            // treated as opening the page.
            if (string.IsNullOrEmpty(context.Request.Form["IsPostBack"]))
            {
                var id = context.Request.QueryString["id"];//编辑或删除的strProID
                // Lowercased so that, for example, action=Edit matches "edit"; a missing action
                // becomes an empty string.
                var action = context.Request.QueryString["action"]==null?"": context.Request.QueryString["action"].ToLower();//操作类型

                var title = "产品操作";

                // The title follows the action, but the product is looked up whenever an id is
                // present, whatever the action; an unrecognized action keeps the generic title.
                if (!string.IsNullOrEmpty(id))
                {
                    if (action == "edit")
                    {
                        title = "产品编辑";
                    }
                    else if(action=="delete")//删除操作
                    {
                        title = "产品删除";
                    }
                    else if (action=="addnew")
                    {
                        title = "产品新增";
                    }

                    // Soft-deleted products are not returned, so a deleted id behaves like an
                    // unknown one.
                    DataTable productDt = dtGetProductByID(id);
                    int count = productDt.Rows.Count;
                    if (count > 0)//结果集中存在对应的数据
                    {
                        objData = new { title = title, CateList = dt.Rows, ProductDR = productDt.Rows[0], action=action};
                        Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData);
                    }
                    else//不存在对应的信息
                    {                      
                        // Unknown or deleted id: the form still renders, with the blank
                        // placeholder instead of a row.
                        objData = new { title = title, CateList = dt.Rows, ProductDR = result, action=action};
                        Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData); 
                    }
                   
                }
                else//初始化新增页面
                {
                    
                    // No id: a blank form, with action passed through as read (possibly empty).
                    objData = new { title = title, CateList = dt.Rows, ProductDR = result, action=action};
                    Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData);
                }             
            }
            else//提交编辑
            {
                // Compared case-sensitively below, unlike the query-string action, so the form
                // must post exactly edit, delete or addnew.
                var action = context.Request.Form["txtaction"];
                if (!string.IsNullOrEmpty(action))
                {//有操作方式

                    string msg = "";
                    if (action == "edit")//编辑操作
                    {

                        // Hidden field holding the id of the product being edited; the delete
                        // branch reads the same field name.
                        var id = context.Request.Form["txtProIDHiddden"];
                        
                        var proName = context.Request.Form["txtProName"];
                        var proCateID = context.Request.Form["txtProCateID"];
                        var image = context.Request.Files["ProductImage"];
                       
                        var proImagePath = "";
                        var proIntroduce = context.Request.Form["txtProIntroduce"];

                        //存入数据库前先做一次验证
                        DataTable productDt = dtGetProductByID(id);//查询结果集
                        int count = productDt.Rows.Count;//获取条目数
                        // The update only runs when the product exists and is not soft-deleted;
                        // otherwise nothing is rendered.
                        if (count > 0)//结果集中存在对应的数据
                        {
                            //获取上传文件并保存到服务器uploadFiels目录，以当前时间命名
                            var serverPath = context.Server.MapPath("~/uploadFiels/");
                            // Current local time as 17 digits, year through milliseconds, used as
                            // the stored file name.
                            var fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff");//文件名
                            proImagePath = fileName + System.IO.Path.GetExtension(image.FileName);//文件名和后缀名

                            // Only a lowercase .jpg or .png extension under 102400 bytes is saved;
                            // for example, a .JPG or a 120000-byte .png fails, and the image path
                            // already in the database is kept.
                            if ((System.IO.Path.GetExtension(image.FileName) == ".jpg" || System.IO.Path.GetExtension(image.FileName) == ".png")
                                && image.ContentLength < 102400)//判断文件格式,<102400表示只能上传大小小于100K的图片
                            {
                                // The database stores only the file name in proImagePath, not the
                                // uploadFiels folder.
                                image.SaveAs(serverPath + proImagePath);//将上传的文件写入服务器
                            }
                            else//没有保存新图片，保留原图片
                            {
                                proImagePath = productDt.Rows[0]["ProImagePath"].ToString();
                            }
                            //执行更新操作
                            string sqlUpdate = @"update [Products] set [ProName]=@ProName,[ProIntroduce]=@ProIntroduce,[ProCateID]=@ProCateID,[ProImagePath]=@ProImagePath where [IsDelete]=0 and [ProID]=@ProID ";

                            // Parameters are matched by name, so their order in the array doesn't
                            // matter.
                            SqlParameter[] sqlPara = { new SqlParameter("@ProName", proName), new SqlParameter("@ProCateID", proCateID),
                            new SqlParameter("@ProIntroduce", proIntroduce), new SqlParameter("@ProID", id),new SqlParameter("@ProImagePath",proImagePath)
                        };//定义SQL参数
                            // Helper's connection was closed after the category query; getConn
                            // reopens it for this command.
                            var affected = Helper.ExecuteNonQuery(sqlUpdate, sqlPara, CommandType.Text);//执行方法获取受影响的行数
                            if (affected > 0)
                            {
                                msg = "更新成功";
                                // Re-read after the update so the form shows the stored values,
                                // including a new image name.
                                DataTable dr = dtGetProductByID(id);
                                objData = new { title = "产品编辑", CateList = dt.Rows, ProductDR = dr.Rows[0], action = action, msg = msg };
                                Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData);
                            }
                            else//没更新成功
                            {
                                // Failure still re-renders the edit form with the current row and
                                // the message.
                                msg = "更新失败";
                                DataTable dr = dtGetProductByID(id);
                                objData = new { title = "产品编辑", CateList = dt.Rows, ProductDR = dr.Rows[0], action = action, msg = msg };
                                Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData);
                            }

                        }                       
                    }
                    
                    else if (action=="delete")//删除操作
                    { 
                        var id = context.Request.Form["txtProIDHiddden"];//POST获取的时候记住不是用QueryString

                        //先确定删除的数据存在
                        DataTable productDt = dtGetProductByID(id);//查询结果集
                        int count = productDt.Rows.Count;//获取条目数
                        if (count > 0)//结果集中存在对应的数据
                        {
                            // Soft delete: the row stays in the table but drops out of every query
                            // in these handlers that filters on IsDelete=0.
                            string sqlUpdate = @"update [Products] set [IsDelete]=1  where  [ProID]=@ProID ";

                            SqlParameter[] sqlPara = { new SqlParameter("@ProID", id) };//定义SQL参数
                            var affected = Helper.ExecuteNonQuery(sqlUpdate, sqlPara, CommandType.Text);//执行方法获取受影响的行数
                            if (affected > 0)
                            {
                                msg = "删除成功";
                                // Redirect ends the response, so msg is not shown and the Write at
                                // the end is not reached.
                                context.Response.Redirect("ProductList_Admin.ashx");//返回产品列表
                            }
                            else//没删除成功
                            {
                                msg = "删除失败";
                                DataTable dr = dtGetProductByID(id);
                                objData = new { title ="产品删除", CateList = dt.Rows, ProductDR = dr.Rows[0], action = action, msg = msg };
                                Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData);
                            }
                        }                       
                    }
                    else if(action=="addnew")//新增操作
                    {
                        var proName = context.Request.Form["txtProName"];
                        var proCateID = context.Request.Form["txtProCateID"];
                        
                        var proImagePath = "";
                        var proIntroduce = context.Request.Form["txtProIntroduce"];
                        // Name, category and introduction are required; the image is optional.
                        if(string.IsNullOrEmpty(proName)||string.IsNullOrEmpty(proCateID)
                            ||string.IsNullOrEmpty(proIntroduce))
                        {
                            msg = "不允许为空";
                            // Unlike the edit and delete models, the add models carry no action
                            // entry.
                            objData = new { title="产品新增",CateList= dt.Rows, ProductDR = result, msg=msg };
                            Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData);
                        }
                        else
                        {
                            var image = context.Request.Files["ProductImage"];
                            //获取上传文件并保存到服务器uploadFiels目录，以当前时间命名
                            var serverPath = context.Server.MapPath("~/uploadFiels/");
                            var fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff");//文件名
                            // Same timestamp naming as the edit branch.
                            proImagePath = fileName + System.IO.Path.GetExtension(image.FileName);//获取到文件名和后缀名

                            if ((System.IO.Path.GetExtension(image.FileName) == ".jpg" || System.IO.Path.GetExtension(image.FileName) == ".png")
                                && image.ContentLength < 102400)//判断文件格式
                            {
                                image.SaveAs(serverPath + proImagePath);//将上传的文件写入服务器
                            }
                            else//没有保存图片
                            {
                                // A new product without a valid image is stored with an empty
                                // path.
                                proImagePath = "";
                            }

                            string sqlAddNew = @"  insert into [Products]([ProName],[ProCateID],[ProIntroduce],[ProImagePath]) 
values(@ProName,@ProCateID,@ProIntroduce,@ProImagePath) ";
                            SqlParameter[] sqlPara = { new SqlParameter("@ProName",proName),
                                                    new SqlParameter("@ProCateID",proCateID),
                                                    new SqlParameter("@ProIntroduce",proIntroduce),
                                                    new SqlParameter("@ProImagePath",proImagePath)
                                                };
                            var affected = Helper.ExecuteNonQuery(sqlAddNew, sqlPara, CommandType.Text);
                            // Success means exactly one inserted row; anything else re-renders the
                            // blank form with the failure message.
                            if (affected == 1)
                            {
                                msg = "添加成功";
                                context.Response.Redirect("ProductList_Admin.ashx");//返回产品列表
                            }
                            else
                            {
                                msg = "添加失败";
                                objData = new { title="产品新增",CateList = dt.Rows, ProductDR = result, msg = msg };
                                Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData);
                            }
                        }
                        
                        
                    }                  
                    
                }
                else//为空模拟新增操作
                {
                    // A submission without txtaction gets a blank form titled for editing.
                    objData = new { title="产品编辑",CateList = dt.Rows, ProductDR = result, msg = "" };
                    Content = Common_Nvelocity.RenderHTML("Admin/ProductEdit.html", objData);
                }                
            }

            // The only write for every path that did not redirect.
            context.Response.Write(Content);
        }

        //根据ID查询产品，从数据库
        public DataTable dtGetProductByID(string strProID)
        {
           
            var Helper = new SQLHelper();//实例化连接对象
            // The left join keeps products whose category row is missing, with CateName and CateID
            // null; IsDelete=0 excludes soft-deleted products, so an empty table means absent or
            // deleted.
            string sql = @"SELECT [ProID],[ProName],[ProImagePath],[ProIntroduce],[ProCateID],b.[CateName] as CateName,b.[CateID] as CateID  
                        FROM [Products]  as a left join [ProCategories] as b on a.ProCateID=b.CateID where [IsDelete]=0 and a.ProID=@ProID ";

            SqlParameter[] sqlPara = { new SqlParameter("@ProID", strProID) };
            // Uses its own SQLHelper, so each lookup opens and closes a connection separate from
            // the caller's Helper.
            return Helper.ExecuteQuery(sql, sqlPara, CommandType.Text);
            
        }

        /// <summary>
        /// false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
