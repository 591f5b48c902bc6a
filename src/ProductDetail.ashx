<%@ WebHandler Language="C#" Class="ProductWeb.ProductDetail" %>
