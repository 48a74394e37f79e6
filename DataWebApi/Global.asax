<%@ Application Inherits="DataWebApi.WebApiApplication" Language="C#" %>
