<%@ WebHandler Language="C#" Class="ProductWeb.ProductEdit" %>
