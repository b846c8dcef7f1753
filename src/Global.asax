<%@ Application Language="C#" Inherits="PrilaRo.Mes.DBMServer.Global" %>
