<%@ Application Inherits="ThreeDLabManager.Global" Language="C#" %>
