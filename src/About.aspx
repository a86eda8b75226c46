<%@ Page Title="About" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.About" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><%: Title %>.</h2>
    <p>The CALVEVAN Lab Site books lab equipment for courses: students reserve equipment on a calendar and record how long they used it; instructors and site administrators set room hours, enrollments and course equipment.</p>
</asp:Content>
