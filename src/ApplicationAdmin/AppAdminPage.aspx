<%@ Page Title="Application Admin" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.ApplicationAdmin.AppAdminPage" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <asp:ScriptManagerProxy ID="ScriptManagerProxy2" runat="server" />
    <h2><%: Title %></h2>

    <h3>Sites</h3>
    <div class="form-inline">
        <div class="form-group">
            <label>Site</label>
            <asp:DropDownList ID="ddlSite" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlSiteDS"
                DataTextField="siteName" DataValueField="siteKeyId" OnSelectedIndexChanged="ddlSite_SelectedIndexChanged" />
            <asp:SqlDataSource ID="SqlSiteDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT siteKeyId, siteKeyId + ' - ' + siteName AS siteName FROM site ORDER BY siteKeyId" />
        </div>
        <button type="button" class="btn btn-default" data-toggle="collapse" data-target="#addSiteForm">Add a Site</button>
    </div>
    <div id="addSiteForm" class="collapse well well-sm" style="margin-top:10px">
        <div class="row">
            <div class="col-md-2 form-group"><label for="siteKeyId">Key</label><input id="siteKeyId" class="form-control" maxlength="10" placeholder="next free" /></div>
            <div class="col-md-4 form-group"><label for="siteName">Name</label><input id="siteName" class="form-control" /></div>
            <div class="col-md-2 form-group"><label for="shortSiteName">Short name</label><input id="shortSiteName" class="form-control" /></div>
            <div class="col-md-4 form-group"><label for="siteAddress">Address</label><input id="siteAddress" class="form-control" /></div>
        </div>
        <div class="row">
            <div class="col-md-3 form-group"><label for="siteCity">City</label><input id="siteCity" class="form-control" /></div>
            <div class="col-md-1 form-group"><label for="siteStateProv">Prov.</label><input id="siteStateProv" class="form-control" /></div>
            <div class="col-md-2 form-group"><label for="sitePostalCode">Postal code</label><input id="sitePostalCode" class="form-control" /></div>
            <div class="col-md-2 form-group"><label for="siteContact">Contact</label><input id="siteContact" class="form-control" /></div>
            <div class="col-md-2 form-group"><label for="siteContactEmail">Contact email</label><input id="siteContactEmail" class="form-control" /></div>
            <div class="col-md-2 form-group"><label for="siteContactTelephone">Telephone</label><input id="siteContactTelephone" class="form-control" /></div>
        </div>
        <button type="button" class="btn btn-primary" onclick="addSite()">Save Site</button>
        <div id="jsonDiv" runat="server" class="text-danger" style="margin-top:6px"></div>
        <input type="hidden" id="hdClient" runat="server" />
    </div>

    <asp:Panel ID="pnlDefaultHours" runat="server">
        <h3>Terms and Hours</h3>
        <div class="form-inline">
            <div class="form-group">
                <label>Term</label>
                <asp:DropDownList ID="ddlTerm" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlTermDS"
                    DataTextField="termText" DataValueField="termKeyId" OnSelectedIndexChanged="ddlTerm_SelectedIndexChanged" />
                <asp:SqlDataSource ID="SqlTermDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT termKeyId, termText FROM (SELECT 0 AS termKeyId, '-- Add a new term --' AS termText, 0 AS ord UNION ALL SELECT termKeyId, calvevanTermCode + ' - ' + ISNULL(termDescription, ''), 1 FROM term) t ORDER BY ord, termKeyId" />
            </div>
        </div>
        <asp:Panel ID="pnlAddTerm" runat="server" Visible="false" CssClass="well well-sm" style="margin-top:10px">
            <div class="row">
                <div class="col-md-2 form-group"><label>Term code</label><asp:TextBox ID="txtTermCode" runat="server" CssClass="form-control" MaxLength="10" /></div>
                <div class="col-md-4 form-group"><label>Description</label><asp:TextBox ID="txtTermDescription" runat="server" CssClass="form-control" /></div>
                <div class="col-md-3 form-group"><label>Start (m/d/yyyy)</label><asp:TextBox ID="txtTermStart" runat="server" CssClass="form-control" /></div>
                <div class="col-md-3 form-group"><label>End (m/d/yyyy)</label><asp:TextBox ID="txtTermEnd" runat="server" CssClass="form-control" /></div>
            </div>
            <asp:Button ID="btnSaveTerm" runat="server" Text="Save Term" CssClass="btn btn-primary" OnClick="btnSaveTerm_Click" />
            <asp:Button ID="btnCancelTerm" runat="server" Text="Cancel" CssClass="btn btn-default" OnClick="btnCancelTerm_Click" />
        </asp:Panel>

        <h4>Default hours</h4>
        <asp:GridView ID="gvDefaultHours" runat="server" CssClass="table table-condensed" GridLines="None" AutoGenerateColumns="false"
            DataSourceID="SqlDefaultHoursDS" DataKeyNames="siteHoursKeyId" OnRowDataBound="gvDefaultHours_RowDataBound"
            EmptyDataText="No default hours for this site and term.">
            <Columns>
                <asp:CommandField ShowEditButton="true" />
                <asp:BoundField DataField="days" HeaderText="Day" ReadOnly="true" />
                <asp:BoundField DataField="hoursType" HeaderText="Type" />
                <asp:BoundField DataField="openTime" HeaderText="Open" />
                <asp:BoundField DataField="closeTime" HeaderText="Close" />
                <asp:BoundField DataField="comments" HeaderText="Comments" />
            </Columns>
        </asp:GridView>
        <asp:Button ID="btnGenerateHours" runat="server" Text="Generate Default Hours" CssClass="btn btn-primary" OnClick="btnGenerateHours_Click" />
        <asp:SqlDataSource ID="SqlDefaultHoursDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
            SelectCommand="SELECT siteHoursKeyId, days, hoursType, openTime, closeTime, comments FROM SiteHours WHERE days IS NOT NULL AND siteKeyId = @siteKeyId AND termKeyId = @termKeyId ORDER BY days"
            UpdateCommand="UPDATE SiteHours SET hoursType = @hoursType, openTime = @openTime, closeTime = @closeTime, comments = @comments, lastUpdated = GETDATE() WHERE siteHoursKeyId = @siteHoursKeyId">
            <SelectParameters>
                <asp:ControlParameter Name="siteKeyId" ControlID="ddlSite" PropertyName="SelectedValue" Type="String" />
                <asp:ControlParameter Name="termKeyId" ControlID="ddlTerm" PropertyName="SelectedValue" Type="Int32" />
            </SelectParameters>
            <UpdateParameters>
                <asp:Parameter Name="hoursType" Type="String" ConvertEmptyStringToNull="false" />
                <asp:Parameter Name="openTime" Type="String" ConvertEmptyStringToNull="false" />
                <asp:Parameter Name="closeTime" Type="String" ConvertEmptyStringToNull="false" />
                <asp:Parameter Name="comments" Type="String" ConvertEmptyStringToNull="false" />
                <asp:Parameter Name="siteHoursKeyId" Type="Int32" />
            </UpdateParameters>
        </asp:SqlDataSource>

        <h4><asp:Label ID="lblSpecialHours" runat="server" Text="Special hours" /></h4>
        <asp:GridView ID="gvSpecialHours" runat="server" CssClass="table table-condensed" GridLines="None" AutoGenerateColumns="false"
            DataSourceID="SqlSpecialHoursDS" DataKeyNames="siteHoursKeyId" EmptyDataText="No special hours in this term.">
            <Columns>
                <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
                <asp:BoundField DataField="dates" HeaderText="Date" ReadOnly="true" DataFormatString="{0:d}" />
                <asp:BoundField DataField="hoursType" HeaderText="Type" />
                <asp:BoundField DataField="openTime" HeaderText="Open" />
                <asp:BoundField DataField="closeTime" HeaderText="Close" />
                <asp:BoundField DataField="comments" HeaderText="Comments" />
            </Columns>
        </asp:GridView>
        <asp:SqlDataSource ID="SqlSpecialHoursDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
            SelectCommand="SELECT siteHoursKeyId, dates, hoursType, openTime, closeTime, comments FROM SiteHours WHERE days IS NULL AND siteKeyId = @siteKeyId AND termKeyId = @termKeyId ORDER BY dates"
            UpdateCommand="UPDATE SiteHours SET hoursType = @hoursType, openTime = @openTime, closeTime = @closeTime, comments = @comments, lastUpdated = GETDATE() WHERE siteHoursKeyId = @siteHoursKeyId"
            DeleteCommand="DELETE FROM SiteHours WHERE siteHoursKeyId = @siteHoursKeyId">
            <SelectParameters>
                <asp:ControlParameter Name="siteKeyId" ControlID="ddlSite" PropertyName="SelectedValue" Type="String" />
                <asp:ControlParameter Name="termKeyId" ControlID="ddlTerm" PropertyName="SelectedValue" Type="Int32" />
            </SelectParameters>
            <UpdateParameters>
                <asp:Parameter Name="hoursType" Type="String" ConvertEmptyStringToNull="false" />
                <asp:Parameter Name="openTime" Type="String" ConvertEmptyStringToNull="false" />
                <asp:Parameter Name="closeTime" Type="String" ConvertEmptyStringToNull="false" />
                <asp:Parameter Name="comments" Type="String" ConvertEmptyStringToNull="false" />
                <asp:Parameter Name="siteHoursKeyId" Type="Int32" />
            </UpdateParameters>
            <DeleteParameters><asp:Parameter Name="siteHoursKeyId" Type="Int32" /></DeleteParameters>
        </asp:SqlDataSource>
        <asp:Button ID="btnSpecialHours" runat="server" Text="Add Special Hours" CssClass="btn btn-default" OnClick="btnSpecialHours_Click" />
        <p><asp:Label ID="lblError" runat="server" CssClass="text-danger" Visible="false" /></p>
        <asp:Panel ID="pnlSpecialHours" runat="server" Visible="false" CssClass="well well-sm">
            <div class="row">
                <div class="col-md-2 form-group"><asp:Label ID="Label5" runat="server" Text="Type" AssociatedControlID="txtSpecialHoursType" /><asp:TextBox ID="txtSpecialHoursType" runat="server" CssClass="form-control" MaxLength="50" /></div>
                <div class="col-md-2 form-group"><asp:Label ID="Label6" runat="server" Text="Date (m/d/yyyy)" AssociatedControlID="txtSpecialHoursDate" /><asp:TextBox ID="txtSpecialHoursDate" runat="server" CssClass="form-control" /></div>
                <div class="col-md-2 form-group"><asp:Label ID="Label9" runat="server" Text="Open (HH:mm)" AssociatedControlID="txtSpecialHoursStart" /><asp:TextBox ID="txtSpecialHoursStart" runat="server" CssClass="form-control" Text="00:00" MaxLength="8" /></div>
                <div class="col-md-2 form-group"><asp:Label ID="Label7" runat="server" Text="Close (HH:mm)" AssociatedControlID="txtSpecialHoursEnd" /><asp:TextBox ID="txtSpecialHoursEnd" runat="server" CssClass="form-control" Text="00:00" MaxLength="8" /></div>
                <div class="col-md-4 form-group"><asp:Label ID="Label8" runat="server" Text="Comments" AssociatedControlID="txtSpecialHoursComments" /><asp:TextBox ID="txtSpecialHoursComments" runat="server" CssClass="form-control" MaxLength="250" /></div>
            </div>
            <asp:Button ID="btnSave" runat="server" Text="Save" CssClass="btn btn-primary" OnClick="btnSave_Click" />
            <asp:Button ID="btnCancel" runat="server" Text="Cancel" CssClass="btn btn-default" OnClick="btnCancel_Click" />
        </asp:Panel>
    </asp:Panel>

    <asp:Panel ID="pnlRoom" runat="server">
        <h3>Rooms</h3>
        <asp:GridView ID="gvRoom" runat="server" CssClass="table table-condensed" GridLines="None" AutoGenerateColumns="false"
            DataSourceID="SqlRoomDS" DataKeyNames="LabKeyId" EmptyDataText="No rooms at this site.">
            <Columns>
                <asp:CommandField ShowEditButton="true" />
                <asp:BoundField DataField="LabKeyId" HeaderText="Room key" ReadOnly="true" />
                <asp:BoundField DataField="RoomNum" HeaderText="Room" />
            </Columns>
        </asp:GridView>
        <asp:SqlDataSource ID="SqlRoomDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
            SelectCommand="SELECT LabKeyId, RoomNum FROM Lab WHERE siteKeyId = @siteKeyId ORDER BY RoomNum"
            InsertCommand="INSERT INTO Lab (siteKeyId, RoomNum, lastUpdated) VALUES (@siteKeyId, @RoomNum, GETDATE())"
            UpdateCommand="UPDATE Lab SET RoomNum = @RoomNum, lastUpdated = GETDATE() WHERE LabKeyId = @LabKeyId">
            <SelectParameters>
                <asp:ControlParameter Name="siteKeyId" ControlID="ddlSite" PropertyName="SelectedValue" Type="String" />
            </SelectParameters>
            <InsertParameters>
                <asp:Parameter Name="siteKeyId" Type="String" />
                <asp:Parameter Name="RoomNum" Type="String" />
            </InsertParameters>
            <UpdateParameters>
                <asp:Parameter Name="RoomNum" Type="String" />
                <asp:Parameter Name="LabKeyId" Type="Int32" />
            </UpdateParameters>
        </asp:SqlDataSource>
        <div class="form-inline">
            <asp:TextBox ID="txtRoomNumber" runat="server" CssClass="form-control" MaxLength="50" placeholder="Room number" />
            <asp:Button ID="btnAddRoom" runat="server" Text="Add a Room" CssClass="btn btn-default" OnClick="btnAddRoom_Click" />
            <asp:Button ID="btnCancelAddRoom" runat="server" Text="Cancel" CssClass="btn btn-default" Visible="false" OnClick="btnCancelAddRoom_Click" />
        </div>
    </asp:Panel>

    <h3>Site information</h3>
    <asp:GridView ID="gvAppSiteInfo" runat="server" CssClass="table table-condensed" GridLines="None" AutoGenerateColumns="false"
        DataSourceID="SqlAppSiteInfoDS" DataKeyNames="siteInformationKeyId" EmptyDataText="No site information for this site.">
        <Columns>
            <asp:CommandField ShowEditButton="true" />
            <asp:BoundField DataField="DescriptionKey" HeaderText="Name" ReadOnly="true" />
            <asp:BoundField DataField="Value" HeaderText="Value" />
            <asp:BoundField DataField="ApplicationLocationInfo" HeaderText="Used for" />
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlAppSiteInfoDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT siteInformationKeyId, DescriptionKey, Value, ApplicationLocationInfo FROM siteInformation WHERE siteKeyId = @siteKeyId ORDER BY DescriptionKey"
        UpdateCommand="UPDATE siteInformation SET Value = @Value, ApplicationLocationInfo = @ApplicationLocationInfo, lastUpdated = GETDATE() WHERE siteInformationKeyId = @siteInformationKeyId">
        <SelectParameters>
            <asp:ControlParameter Name="siteKeyId" ControlID="ddlSite" PropertyName="SelectedValue" Type="String" />
        </SelectParameters>
        <UpdateParameters>
            <asp:Parameter Name="Value" Type="String" />
            <asp:Parameter Name="ApplicationLocationInfo" Type="String" />
            <asp:Parameter Name="siteInformationKeyId" Type="Int32" />
        </UpdateParameters>
    </asp:SqlDataSource>

    <h3>Logo and icon</h3>
    <div class="row">
        <div class="col-md-6">
            <p><img alt="Site logo" style="max-height:80px" src="<%: ResolveUrl(System.IO.File.Exists(Server.MapPath("~/Images/siteMainLogo.jpg")) ? "~/Images/siteMainLogo.jpg?v=" + System.IO.File.GetLastWriteTime(Server.MapPath("~/Images/siteMainLogo.jpg")).Ticks : "~/Images/blank.png") %>" /></p>
            <asp:FileUpload ID="fluLogo" runat="server" accept=".jpg,.jpeg" />
            <asp:Button ID="btnUploadLogo" runat="server" Text="Upload Logo" CssClass="btn btn-default" OnClick="btnUploadLogo_Click" />
        </div>
        <div class="col-md-6">
            <p><img alt="Site icon" style="max-height:32px" src="<%: ResolveUrl(System.IO.File.Exists(Server.MapPath("~/Images/favicon.ico")) ? "~/Images/favicon.ico?v=" + System.IO.File.GetLastWriteTime(Server.MapPath("~/Images/favicon.ico")).Ticks : "~/Images/blank.png") %>" /></p>
            <asp:FileUpload ID="fluIcon" runat="server" accept=".ico" />
            <asp:Button ID="btnUploadIcon" runat="server" Text="Upload Icon" CssClass="btn btn-default" OnClick="btnUploadIcon_Click" />
        </div>
    </div>

    <script>
        function addSite() {
            var site = {};
            $.each(['siteKeyId', 'siteName', 'shortSiteName', 'siteAddress', 'siteCity', 'siteStateProv', 'sitePostalCode',
                    'siteContact', 'siteContactEmail', 'siteContactTelephone'], function (i, f) {
                site[f.charAt(0).toUpperCase() + f.slice(1)] = $.trim($('#' + f).val());
            });
            var msg = $('#<%= jsonDiv.ClientID %>');
            $.ajax({
                type: 'POST', url: '<%= ResolveUrl("~/ApplicationAdmin/AppAdminPage.aspx/AddSite") %>',
                data: JSON.stringify({ newSite: site }), contentType: 'application/json; charset=utf-8', dataType: 'json'
            }).done(function (r) {
                var answers = { '-1': 'A site with that key already exists.', '-2': 'The site name is required.',
                                '-3': 'The next site key could not be worked out; enter a key.' };
                if (r.d > 0) { window.location.href = window.location.href; }
                else { msg.text(answers[r.d] || 'The site could not be added.'); }
            }).fail(function () { msg.text('The site could not be added.'); });
        }
    </script>
</asp:Content>
