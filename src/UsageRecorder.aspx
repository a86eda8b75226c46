<%@ Page Title="Usage Recorder" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.UsageRecorder" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><%: Title %></h2>

    <asp:Panel ID="pnlEdit" runat="server" Visible="false" CssClass="panel panel-primary">
        <div class="panel-heading">Record usage for reservation <asp:Label ID="lblEid" runat="server" /></div>
        <div class="panel-body form-inline">
            <div class="form-group">
                <label>Date</label>
                <asp:Label ID="lblDate" runat="server" CssClass="form-control-static" />
                <asp:Label ID="lblEquip" runat="server" CssClass="form-control-static" />
            </div>
            <div class="form-group">
                <asp:Label runat="server" AssociatedControlID="txtStart">Start</asp:Label>
                <asp:TextBox ID="txtStart" runat="server" CssClass="form-control" Columns="8" placeholder="h:mm AM" />
            </div>
            <div class="form-group">
                <asp:Label runat="server" AssociatedControlID="txtEnd">End</asp:Label>
                <asp:TextBox ID="txtEnd" runat="server" CssClass="form-control" Columns="8" placeholder="h:mm PM" />
            </div>
            <asp:Button ID="btnOK" runat="server" Text="Save" CssClass="btn btn-primary" OnClick="btnOK_Click" />
            <asp:Button ID="btnCancel" runat="server" Text="Cancel" CssClass="btn btn-default" CausesValidation="false" OnClick="btnCancel_Click" />
        </div>
    </asp:Panel>

    <div class="form-inline">
        <div class="form-group">
            <asp:Label ID="lblUser" runat="server" AssociatedControlID="ddlUser">User</asp:Label>
            <asp:DropDownList ID="ddlUser" runat="server" CssClass="form-control" DataSourceID="SqlUserSelDS"
                DataTextField="Email" DataValueField="Id" AutoPostBack="true" OnSelectedIndexChanged="ddlUser_SelectedIndexChanged" />
            <asp:SqlDataSource ID="SqlUserSelDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT Id, Email FROM AspNetUsers ORDER BY Email" />
        </div>
        <div class="checkbox">
            <asp:CheckBox ID="cbxCompleted" runat="server" Text="Show completed" AutoPostBack="true" />
        </div>
    </div>

    <asp:ListView ID="lvReservations" runat="server" DataSourceID="SqlCurrentReservationsDS">
        <LayoutTemplate>
            <table class="table table-condensed table-striped">
                <tr><th>Date</th><th>Equipment</th><th>Reserved</th><th>Usage start</th><th>Usage end</th></tr>
                <asp:PlaceHolder ID="itemPlaceholder" runat="server" />
            </table>
        </LayoutTemplate>
        <ItemTemplate>
            <tr>
                <td><asp:Button ID="btnSelect" runat="server" CssClass="btn btn-default btn-sm" OnClick="btnSelect_Click"
                    CommandArgument='<%# Eval("event_id") %>' Text='<%# Eval("event_start", "{0:d}") %>' /></td>
                <td><%# HttpUtility.HtmlEncode(Eval("equipmentName")) %></td>
                <td><%# Eval("event_start", "{0:t}") %> - <%# Eval("event_end", "{0:t}") %></td>
                <td><%# Eval("usageStart", "{0:t}") %></td>
                <td><%# Eval("usageEnd", "{0:t}") %></td>
            </tr>
        </ItemTemplate>
        <EmptyDataTemplate>
            <p class="text-muted">No reservations to record.</p>
        </EmptyDataTemplate>
    </asp:ListView>
    <asp:SqlDataSource ID="SqlCurrentReservationsDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT event_id, event_start, event_end, equipmentName, usageStart, usageEnd FROM equipmentUsage WHERE user_id = @uid AND event_start >= GETDATE() - 14 AND event_start < GETDATE() + 1 AND (@completed = 1 OR usageStart IS NULL OR usageEnd IS NULL) ORDER BY event_start DESC">
        <SelectParameters>
            <asp:SessionParameter Name="uid" SessionField="calendarUid" Type="String" />
            <asp:ControlParameter Name="completed" ControlID="cbxCompleted" PropertyName="Checked" Type="Boolean" />
        </SelectParameters>
    </asp:SqlDataSource>
</asp:Content>
