<%@ WebHandler Language="C#" Class="ThreeDLabManager.EventsJson" %>
