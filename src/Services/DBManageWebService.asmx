<%@ WebService Language="C#" Class="PrilaRo.Mes.DBMServer.Services.DBManageWebService" %>
