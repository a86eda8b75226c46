<%@ Page Title="Home" Language="C#" MasterPageFile="~/SiteMaster.Master" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <div class="jumbotron">
        <h1>CALVEVAN Lab Site</h1>
        <p class="lead">Reserve lab equipment for your course, see your reservations and record how long you used it.</p>
        <p><a runat="server" href="~/ReservationCalendar" class="btn btn-primary btn-lg">Reserve equipment &raquo;</a></p>
    </div>
</asp:Content>
