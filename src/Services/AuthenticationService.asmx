<%-- The sign-in stand-in of stubs/ApplicationServices. --%>
<%@ WebService Language="C#" Class="System.Web.ApplicationServices.AuthenticationService, ApplicationServices.StandIn" %>
