<%@ WebHandler Language="C#" Class="ProductWeb.ProductList_Admin" %>
