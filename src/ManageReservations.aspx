<%@ Page Title="Manage Reservations" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.ManageReservations" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><%: Title %></h2>

    <asp:Panel ID="pnlReservations" runat="server">
        <h4>Usage in the last two weeks</h4>
        <p class="text-muted">Edit a reservation to record when you used the equipment, add comments or request maintenance.</p>
        <asp:GridView ID="gvUsage" runat="server" DataSourceID="SqlUsageDS" DataKeyNames="event_id"
            AutoGenerateColumns="false" CssClass="table table-condensed table-striped" GridLines="None"
            EmptyDataText="No reservations in the last two weeks."
            OnRowDataBound="gvUsage_RowDataBound" OnRowUpdating="gvUsage_RowUpdating">
            <Columns>
                <asp:CommandField ShowEditButton="true" />
                <asp:BoundField DataField="equipmentName" HeaderText="Equipment" ReadOnly="true" />
                <asp:BoundField DataField="event_start" HeaderText="Reserved" ReadOnly="true" DataFormatString="{0:g}" />
                <asp:BoundField DataField="usageStart" HeaderText="Usage start" ReadOnly="true" DataFormatString="{0:g}" />
                <asp:TemplateField HeaderText="Date">
                    <EditItemTemplate>
                        <asp:TextBox ID="txtUsageDate" runat="server" CssClass="form-control input-sm" Columns="10" />
                        <ajaxToolkit:CalendarExtender ID="calUsageDate" runat="server" TargetControlID="txtUsageDate" />
                    </EditItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField HeaderText="Start">
                    <EditItemTemplate>
                        <asp:TextBox ID="txtUsageStart" runat="server" CssClass="form-control input-sm" Columns="8" placeholder="h:mm AM" />
                    </EditItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="usageEnd" HeaderText="Usage end" ReadOnly="true" DataFormatString="{0:g}" />
                <asp:TemplateField HeaderText="End">
                    <EditItemTemplate>
                        <asp:TextBox ID="txtUsageEnd" runat="server" CssClass="form-control input-sm" Columns="8" placeholder="h:mm PM" />
                    </EditItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField HeaderText="Comments">
                    <ItemTemplate>
                        <%# HttpUtility.HtmlEncode(Eval("comments")) %>
                        <asp:Label runat="server" CssClass="label label-warning" Text="Maintenance requested"
                            Visible='<%# Eval("maintenanceRequested") as bool? == true %>' />
                    </ItemTemplate>
                    <EditItemTemplate>
                        <asp:TextBox ID="txtComments" runat="server" TextMode="MultiLine" Rows="2" CssClass="form-control input-sm"
                            Text='<%# Eval("comments") %>' />
                        <div class="checkbox">
                            <asp:CheckBox ID="cbxMaintReq" runat="server" Text="Request maintenance"
                                Checked='<%# Eval("maintenanceRequested") as bool? == true %>' />
                        </div>
                    </EditItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <asp:SqlDataSource ID="SqlUsageDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
            SelectCommand="SELECT event_id, event_start, event_end, equipmentName, usageStart, usageEnd, comments, maintenanceRequested FROM equipmentUsage WHERE user_id = @uid AND event_start >= @twoWeeksAgo AND event_start < GETDATE() ORDER BY event_start DESC"
            UpdateCommand="UPDATE resourceUsage SET lastUpdated = GETDATE() WHERE event_id = @event_id">
            <SelectParameters>
                <asp:SessionParameter Name="uid" SessionField="uid" Type="String" />
                <asp:Parameter Name="twoWeeksAgo" Type="DateTime" />
            </SelectParameters>
        </asp:SqlDataSource>
    </asp:Panel>

    <h4>History</h4>
    <asp:UpdatePanel ID="updHistory" runat="server">
        <ContentTemplate>
            <asp:GridView ID="gvHistory" runat="server" DataSourceID="SqlHistoryDS" AllowPaging="true" PageSize="10"
                AutoGenerateColumns="false" CssClass="table table-condensed table-striped" GridLines="None"
                EmptyDataText="No earlier reservations.">
                <Columns>
                    <asp:BoundField DataField="equipmentName" HeaderText="Equipment" />
                    <asp:BoundField DataField="event_start" HeaderText="Reserved" DataFormatString="{0:g}" />
                    <asp:BoundField DataField="usageStart" HeaderText="Usage start" DataFormatString="{0:g}" />
                    <asp:BoundField DataField="usageEnd" HeaderText="Usage end" DataFormatString="{0:g}" />
                    <asp:BoundField DataField="comments" HeaderText="Comments" />
                </Columns>
            </asp:GridView>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:SqlDataSource ID="SqlHistoryDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT event_id, event_start, equipmentName, usageStart, usageEnd, comments FROM equipmentUsage WHERE user_id = @uid AND event_start < @twoWeeksAgo ORDER BY event_start DESC">
        <SelectParameters>
            <asp:SessionParameter Name="uid" SessionField="uid" Type="String" />
            <asp:Parameter Name="twoWeeksAgo" Type="DateTime" />
        </SelectParameters>
    </asp:SqlDataSource>
</asp:Content>
