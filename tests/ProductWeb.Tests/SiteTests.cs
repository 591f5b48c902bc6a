/*
 * Each test adds its own products by posting multipart forms to ProductEdit.ashx, then checks the
 * HTML of the list, edit and detail pages by substring or regex. The helpers chain together: Add
 * posts the form and returns the redirect target, AdminPages fetches every admin list page, and
 * IdOf finds a product's id on those pages by its name. Redirects are not followed, so a
 * successful add or delete shows up as a Location header rather than as the list page.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ProductWeb.Tests;

// HTTP requests to the site that start.sh runs; the tests share its database and tell their
// products apart by unique names.
public class SiteTests
{
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        BaseAddress = new Uri("http://127.0.0.1:8080/")
    };

    /// <summary>
    /// Result blocks until the body arrives. GetStringAsync throws on any status outside 200–299, a
    /// redirect included, so an error reply fails the test instead of being searched.
    /// </summary>
    static string Get(string path) => Client.GetStringAsync(path).Result;

    /// <summary>
    /// Every field of the edit form is sent with IsPostBack set, together with a zero-filled image
    /// of size bytes named fileName. Tests vary that extension and length to exercise the upload
    /// checks.
    /// </summary>
    static HttpResponseMessage Post(string action, string id, string name, string cateId, string introduce,
        string fileName = "a.png", int size = 100)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent("1"), "IsPostBack" }, { new StringContent(action), "txtaction" },
            { new StringContent(id), "txtProIDHiddden" }, { new StringContent(name), "txtProName" },
            { new StringContent(cateId), "txtProCateID" }, { new StringContent(introduce), "txtProIntroduce" },
            { new ByteArrayContent(new byte[size]), "ProductImage", fileName },
        };
        return Client.PostAsync("ProductEdit.ashx", form).Result;
    }

    /// <summary>
    /// Returns the Location header of the reply, or an empty string when the reply carries none.
    /// </summary>
    static string Add(string name, string cateId = "2", string introduce = "介绍") =>
        Post("addnew", "", name, cateId, introduce).Headers.Location?.ToString() ?? "";

    /// <summary>
    /// Ten hex digits of a new Guid keep names apart in the shared database, e.g. 产品3f2a9c01bd.
    /// </summary>
    static string NewName() => "产品" + Guid.NewGuid().ToString("N")[..10];

    static List<string> AdminPages()
    {
        var first = Get("ProductList_Admin.ashx");
        // The largest number in any Page= link on the first page is taken as the page count, and
        // every page from 1 up to it is fetched. For example, links to Page=2 and Page=3 mean
        // pages 1 to 3. With no links, DefaultIfEmpty gives 1.
        var last = Regex.Matches(first, @"Page=(\d+)").Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(1).Max();
        return Enumerable.Range(1, last).Select(p => Get("ProductList_Admin.ashx?Page=" + p)).ToList();
    }

    /// <summary>
    /// Joining all pages lets the row be found on any page. When nothing matches, the failed
    /// group's Value is an empty string.
    /// </summary>
    static string IdOf(string name) =>
        Regex.Match(string.Concat(AdminPages()), @"<td>(\d+)</td><td>" + name + "</td>").Groups[1].Value;

    static string ImageOf(string page, string extension)
    {
        // The extension follows a backslash, so its leading dot is escaped and matches only a
        // literal dot: ".png" gives uploadFiels/(\d+\.png).
        var image = Regex.Match(page, @"uploadFiels/(\d+\" + extension + ")");
        Assert.True(image.Success);
        return image.Groups[1].Value;
    }

    [Fact]
    public void HomePageLinksToTheLists()
    {
        var page = Get("");
        Assert.Contains("欢迎光临产品展示网站", page);
        Assert.Contains("href=\"ProductList_Admin.ashx\"", page);
    }

    [Fact]
    public void DetailPageIsRendered()
    {
        Assert.Contains("欢迎了解我们的产品", Get("ProductDetail.ashx"));
    }

    [Fact]
    public void AddedProductShowsInAdminListWithItsCategory()
    {
        var name = NewName();
        Assert.EndsWith("ProductList_Admin.ashx", Add(name));
        Assert.Contains("<td>" + name + "</td><td>电脑</td>", string.Concat(AdminPages()));
    }

    [Fact]
    public void AddingWithAnEmptyFieldIsRefused()
    {
        var name = NewName();
        var response = Post("addnew", "", name, "2", "");
        Assert.Contains("不允许为空", response.Content.ReadAsStringAsync().Result);
        Assert.DoesNotContain(name, string.Concat(AdminPages()));
    }

    [Fact]
    public void FrontListShowsAddedProduct()
    {
        var name = NewName();
        Add(name, "1", "前台介绍" + name);
        var page = Get("ProductList.ashx");
        Assert.Contains("<h3>" + name + "</h3>", page);
        Assert.Contains("前台介绍" + name, page);
    }

    [Fact]
    public void AdminListShowsTenAPageWithPageLinks()
    {
        // Eleven new products fill at least two pages at ten rows each. Every page but the last
        // must hold exactly ten rows, and each new name must appear on exactly one page.
        var names = Enumerable.Range(0, 11).Select(_ => NewName()).ToList();
        names.ForEach(n => Add(n));
        var pages = AdminPages();
        Assert.True(pages.Count >= 2);
        Assert.All(pages.SkipLast(1), p => Assert.Equal(10, Regex.Matches(p, "class=\"product\"").Count));
        Assert.All(names, n => Assert.Single(pages, p => p.Contains("<td>" + n + "</td>")));
        Assert.Contains("href=\"ProductList_Admin.ashx?Page=2\">2</a>", pages[0]);
        Assert.Contains("Page=2\">下一页", pages[0]);
        Assert.DoesNotContain("上一页", pages[0]);
        Assert.Contains("Page=1\">上一页", pages[1]);
        Assert.DoesNotContain("下一页", pages[^1]);
    }

    [Fact]
    public void EditFormShowsTheProduct()
    {
        var name = NewName();
        Add(name, "3", "编辑介绍");
        var id = IdOf(name);
        var edit = Get("ProductEdit.ashx?id=" + id + "&action=edit");
        Assert.Contains("<h1>产品编辑</h1>", edit);
        Assert.Contains("value=\"" + name + "\"", edit);
        Assert.Contains(">编辑介绍</textarea>", edit);
        Assert.Contains("<option value=\"3\" selected=\"selected\">", edit);
        Assert.NotEmpty(ImageOf(edit, ".png"));
        var delete = Get("ProductEdit.ashx?id=" + id + "&action=delete");
        Assert.Contains("<h1>产品删除</h1>", delete);
        Assert.Contains("name=\"txtaction\" value=\"delete\"", delete);
        // An id with no product still renders the form, with an empty name field.
        Assert.Contains("name=\"txtProName\" value=\"\"", Get("ProductEdit.ashx?id=999999&action=edit"));
    }

    [Fact]
    public void EditUpdatesTheProductAndSavesItsImage()
    {
        var name = NewName();
        Add(name);
        var id = IdOf(name);
        // The reply to an edit is the edit page itself. The image link it shows is fetched back to
        // confirm the stored file kept all 2000 bytes.
        var page = Post("edit", id, name + "新", "4", "新介绍", "b.jpg", 2000).Content.ReadAsStringAsync().Result;
        Assert.Contains("更新成功", page);
        Assert.Contains("value=\"" + name + "新\"", page);
        Assert.Contains(">新介绍</textarea>", page);
        Assert.Contains("<option value=\"4\" selected=\"selected\">", page);
        var image = Client.GetAsync("uploadFiels/" + ImageOf(page, ".jpg")).Result;
        Assert.Equal(2000, image.Content.ReadAsByteArrayAsync().Result.Length);
        Assert.Contains("<td>" + name + "新</td><td>图书</td>", string.Concat(AdminPages()));
    }

    [Fact]
    public void ImageOfAnotherTypeOrOf100KBIsNotSavedAndTheOldImageStays()
    {
        var name = NewName();
        Add(name);
        var id = IdOf(name);
        var image = ImageOf(Get("ProductEdit.ashx?id=" + id + "&action=edit"), ".png");
        // c.txt has a type other than an image, and d.png is 102400 bytes, i.e. 100 KB. In both
        // cases the page must still show the image saved when the product was added.
        var text = Post("edit", id, name, "2", "介绍", "c.txt").Content.ReadAsStringAsync().Result;
        Assert.Equal(image, ImageOf(text, ".png"));
        var large = Post("edit", id, name, "2", "介绍", "d.png", 102400).Content.ReadAsStringAsync().Result;
        Assert.Equal(image, ImageOf(large, ".png"));
        var added = NewName();
        Post("addnew", "", added, "2", "介绍", "e.txt");
        // A product added with a .txt file is listed with an empty image path: uploadFiels/
        // followed directly by the closing quote.
        Assert.Matches("<td>" + added + @"</td><td>电脑</td><td>介绍</td>\s*<td><img src=""uploadFiels/"" ", string.Concat(AdminPages()));
    }

    [Fact]
    public void DeletedProductLeavesBothLists()
    {
        var name = NewName();
        Add(name);
        var id = IdOf(name);
        // A delete sends only the id and the delete action, and like an add it is answered with a
        // redirect to the admin list.
        Assert.EndsWith("ProductList_Admin.ashx", Post("delete", id, "", "", "").Headers.Location?.ToString());
        Assert.DoesNotContain(name, string.Concat(AdminPages()));
        Assert.DoesNotContain(name, Get("ProductList.ashx"));
        // The edit form for the deleted id shows an empty name, just as for an id that never
        // existed.
        Assert.Contains("name=\"txtProName\" value=\"\"", Get("ProductEdit.ashx?id=" + id + "&action=edit"));
    }
}
