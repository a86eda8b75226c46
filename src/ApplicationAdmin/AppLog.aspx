<%@ Page Title="Application Log" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.ApplicationAdmin.AppLog" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><asp:Label ID="lblCurrentSite" runat="server" Text="Application Log" /></h2>
    <asp:Panel ID="Panel1" runat="server" CssClass="form-inline" style="margin-bottom:10px">
        <div class="form-group">
            <label>Level</label>
            <asp:DropDownList ID="ddlLevel" runat="server" CssClass="form-control" AutoPostBack="true" AppendDataBoundItems="true"
                DataSourceID="SqlLevelDS" DataTextField="Level" DataValueField="Level">
                <asp:ListItem Value="" Text="All levels" />
            </asp:DropDownList>
            <asp:SqlDataSource ID="SqlLevelDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT DISTINCT Level FROM Log ORDER BY Level" />
        </div>
        <div class="form-group">
            <label>Logger</label>
            <asp:DropDownList ID="ddlLogger" runat="server" CssClass="form-control" AutoPostBack="true" AppendDataBoundItems="true"
                DataSourceID="SqlLoggerDS" DataTextField="Logger" DataValueField="Logger">
                <asp:ListItem Value="" Text="All loggers" />
            </asp:DropDownList>
            <asp:SqlDataSource ID="SqlLoggerDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT DISTINCT Logger FROM Log ORDER BY Logger" />
        </div>
        <div class="form-group">
            <label>From</label>
            <asp:TextBox ID="txtStart" runat="server" CssClass="form-control" AutoPostBack="true" Columns="10" />
        </div>
        <div class="form-group">
            <label>To</label>
            <asp:TextBox ID="txtEnd" runat="server" CssClass="form-control" AutoPostBack="true" Columns="10" />
        </div>
    </asp:Panel>
    <div class="row">
        <div class="col-md-12">
            <p><strong>Message:</strong> <asp:Label ID="lblMessage" runat="server" /></p>
            <p><strong>Exception:</strong></p>
            <pre><asp:Label ID="lblException" runat="server" /></pre>
        </div>
    </div>
    <asp:GridView ID="gvLog" runat="server" CssClass="table table-condensed" GridLines="None" AutoGenerateColumns="false"
        DataSourceID="SqlLogDS" DataKeyNames="Id" AllowPaging="true" PageSize="50" SelectedRowStyle-CssClass="info"
        OnSelectedIndexChanged="gvLog_SelectedIndexChanged" EmptyDataText="No log entries match.">
        <Columns>
            <asp:CommandField ShowSelectButton="true" />
            <asp:BoundField DataField="Date" HeaderText="Date" DataFormatString="{0:yyyy-MM-dd HH:mm:ss}" ItemStyle-Wrap="false" />
            <asp:BoundField DataField="Level" HeaderText="Level" />
            <asp:BoundField DataField="Logger" HeaderText="Logger" />
            <asp:BoundField DataField="Message" HeaderText="Message" />
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlLogDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>" CancelSelectOnNullParameter="false"
        SelectCommand="SELECT Id, [Date], Level, Logger, Message FROM Log WHERE (@level IS NULL OR Level = @level) AND (@logger IS NULL OR Logger = @logger) AND [Date] >= @start AND [Date] < DATEADD(day, 1, @end) ORDER BY Id DESC">
        <SelectParameters>
            <asp:ControlParameter Name="level" ControlID="ddlLevel" PropertyName="SelectedValue" Type="String" />
            <asp:ControlParameter Name="logger" ControlID="ddlLogger" PropertyName="SelectedValue" Type="String" />
            <asp:ControlParameter Name="start" ControlID="txtStart" PropertyName="Text" Type="DateTime" />
            <asp:ControlParameter Name="end" ControlID="txtEnd" PropertyName="Text" Type="DateTime" />
        </SelectParameters>
    </asp:SqlDataSource>
</asp:Content>
