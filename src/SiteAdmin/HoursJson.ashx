<%@ WebHandler Language="C#" Class="ThreeDLabManager.SiteAdmin.HoursJson" %>
