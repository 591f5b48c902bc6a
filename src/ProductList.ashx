<%@ WebHandler Language="C#" Class="ProductWeb.ProductList" %>
