<%@ WebHandler Language="C#" Class="ProductWeb.index" %>
