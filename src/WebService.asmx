<%@ WebService Language="C#" Class="ConnectIntegrationHub.WebService.WebService" %>
