<%@ Page Title="Dashboard" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.Dashboard" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><%: Title %></h2>

    <h4>Current reservations</h4>
    <asp:GridView ID="gvCurrentReservations" runat="server" DataSourceID="SqlCurrentReservationsDS" DataKeyNames="event_id"
        AutoGenerateColumns="false" CssClass="table table-condensed table-striped" GridLines="None"
        EmptyDataText="No reservations today." OnRowUpdated="gvReservations_RowUpdated">
        <Columns>
            <asp:CommandField ShowEditButton="true" />
            <asp:BoundField DataField="description" HeaderText="Equipment" ReadOnly="true" />
            <asp:BoundField DataField="Desc" HeaderText="Reservation" ReadOnly="true" />
            <asp:BoundField DataField="event_start" HeaderText="Start" ReadOnly="true" DataFormatString="{0:g}" />
            <asp:BoundField DataField="event_end" HeaderText="End" ReadOnly="true" DataFormatString="{0:g}" />
            <asp:BoundField DataField="usageStart" HeaderText="Usage start" DataFormatString="{0:g}" ControlStyle-CssClass="form-control input-sm" />
            <asp:BoundField DataField="usageEnd" HeaderText="Usage end" DataFormatString="{0:g}" ControlStyle-CssClass="form-control input-sm" />
            <asp:BoundField DataField="comments" HeaderText="Comments" ControlStyle-CssClass="form-control input-sm" />
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlCurrentReservationsDS" runat="server" EnableViewState="false"
        UpdateCommand="UPDATE resourceUsage SET lastUpdated = GETDATE() WHERE event_id = @event_id" />

    <h4>Past reservations without recorded usage</h4>
    <asp:GridView ID="gvPastReservations" runat="server" DataSourceID="SqlPastReservationsDS" DataKeyNames="event_id"
        AutoGenerateColumns="false" CssClass="table table-condensed table-striped" GridLines="None"
        EmptyDataText="No past reservations need usage times." OnRowUpdated="gvReservations_RowUpdated">
        <Columns>
            <asp:CommandField ShowEditButton="true" />
            <asp:BoundField DataField="description" HeaderText="Equipment" ReadOnly="true" />
            <asp:BoundField DataField="Desc" HeaderText="Reservation" ReadOnly="true" />
            <asp:BoundField DataField="event_start" HeaderText="Start" ReadOnly="true" DataFormatString="{0:g}" />
            <asp:BoundField DataField="event_end" HeaderText="End" ReadOnly="true" DataFormatString="{0:g}" />
            <asp:BoundField DataField="usageStart" HeaderText="Usage start" DataFormatString="{0:g}" ControlStyle-CssClass="form-control input-sm" />
            <asp:BoundField DataField="usageEnd" HeaderText="Usage end" DataFormatString="{0:g}" ControlStyle-CssClass="form-control input-sm" />
            <asp:BoundField DataField="comments" HeaderText="Comments" ControlStyle-CssClass="form-control input-sm" />
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlPastReservationsDS" runat="server" EnableViewState="false"
        UpdateCommand="UPDATE resourceUsage SET lastUpdated = GETDATE() WHERE event_id = @event_id" />

    <h4>Future reservations</h4>
    <asp:GridView ID="gvFutureReservations" runat="server" DataSourceID="SqlFutureReservationsDS" DataKeyNames="event_id"
        AutoGenerateColumns="false" CssClass="table table-condensed table-striped" GridLines="None"
        EmptyDataText="No future reservations.">
        <Columns>
            <asp:BoundField DataField="description" HeaderText="Equipment" />
            <asp:BoundField DataField="Desc" HeaderText="Reservation" />
            <asp:BoundField DataField="event_start" HeaderText="Start" DataFormatString="{0:g}" />
            <asp:BoundField DataField="event_end" HeaderText="End" DataFormatString="{0:g}" />
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlFutureReservationsDS" runat="server" EnableViewState="false" />

    <h4>Lifetime usage</h4>
    <asp:GridView ID="gvLifetimeUsage" runat="server" DataSourceID="SqlLifetimeUsageDS" EnableViewState="false"
        AutoGenerateColumns="false" CssClass="table table-condensed table-striped" GridLines="None"
        EmptyDataText="No equipment used yet.">
        <Columns>
            <asp:BoundField DataField="equipmentDescription" HeaderText="Equipment" />
            <asp:BoundField DataField="HrsUsage" HeaderText="Hours" DataFormatString="{0:N2}" />
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlLifetimeUsageDS" runat="server" EnableViewState="false" />
</asp:Content>
