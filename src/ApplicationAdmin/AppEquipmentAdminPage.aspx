<%@ Page Title="Equipment Admin" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.ApplicationAdmin.AppEquipmentAdminPage" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><%: Title %></h2>

    <asp:UpdatePanel ID="updEquipmentInfo" runat="server">
        <ContentTemplate>
            <h3>Catalog equipment edit</h3>
            <div class="form-inline">
                <div class="form-group">
                    <label>Group</label>
                    <asp:DropDownList ID="ddlEqGroupSel" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlEqGroupSelDS"
                        DataTextField="resourceGroupName" DataValueField="resourceGroupsKeyId" OnSelectedIndexChanged="ddlEqGroupSel_SelectedIndexChanged" />
                    <asp:SqlDataSource ID="SqlEqGroupSelDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                        SelectCommand="SELECT resourceGroupsKeyId, resourceGroupName FROM (SELECT 0 AS resourceGroupsKeyId, '-- All groups --' AS resourceGroupName, 0 AS ord UNION ALL SELECT resourceGroupsKeyId, resourceGroupName, 1 FROM resourceGroups) g ORDER BY ord, resourceGroupName" />
                </div>
                <span id="lblAddGroup" runat="server" visible="false">Group name</span>
                <asp:TextBox ID="txtAddGroup" runat="server" CssClass="form-control" MaxLength="256" Visible="false" />
                <asp:Button ID="btnAddGroup" runat="server" Text="Add New Group" CssClass="btn btn-default" OnClick="btnAddGroup_Click" />
                <asp:Button ID="btnSaveGroup" runat="server" Text="Save" CssClass="btn btn-primary" Visible="false" OnClick="btnSaveGroup_Click" />
                <asp:HyperLink ID="hplInstructorsGuide" runat="server" NavigateUrl="~/SiteAdmin/CourseAdminPage" Text="Instructors: assign equipment to a course" />
            </div>
            <p><asp:Label ID="txtError" runat="server" CssClass="text-danger" Visible="false" /></p>

            <asp:Panel ID="pnlEditEquipment" runat="server" Visible="false" CssClass="well well-sm">
                <h4><asp:Label ID="lblEdit" runat="server" /></h4>
                <div class="row">
                    <div class="col-md-4 form-group"><label>Description</label><asp:TextBox ID="txtDescription" runat="server" CssClass="form-control" MaxLength="256" /></div>
                    <div class="col-md-3 form-group"><label>Model number</label><asp:TextBox ID="txtModelNumber" runat="server" CssClass="form-control" MaxLength="256" /></div>
                    <div class="col-md-5 form-group"><label>Web page</label><asp:TextBox ID="txtWebPage" runat="server" CssClass="form-control" MaxLength="512" /></div>
                </div>
                <div class="form-group"><label>Comments</label><asp:TextBox ID="txtComments" runat="server" CssClass="form-control" TextMode="MultiLine" Rows="2" /></div>
                <div class="row">
                    <div class="col-md-6 form-group">
                        <label>Image link</label>
                        <div class="input-group">
                            <asp:TextBox ID="txtImageLink" runat="server" CssClass="form-control" MaxLength="512" />
                            <span class="input-group-btn"><asp:Button ID="btnSelectImage" runat="server" Text="Choose" CssClass="btn btn-default" OnClick="btnSelectImage_Click" /></span>
                        </div>
                        <asp:Panel ID="pnlImages" runat="server" Visible="false">
                            <asp:ListBox ID="lbxImages" runat="server" CssClass="form-control" Rows="6" AutoPostBack="true" OnSelectedIndexChanged="lbxImages_SelectedIndexChanged" />
                        </asp:Panel>
                    </div>
                    <div class="col-md-6 form-group">
                        <label>Datasheet link</label>
                        <div class="input-group">
                            <asp:TextBox ID="txtDatasheetLink" runat="server" CssClass="form-control" MaxLength="512" />
                            <span class="input-group-btn"><asp:Button ID="btnSelectDataSheet" runat="server" Text="Choose" CssClass="btn btn-default" OnClick="btnSelectDataSheet_Click" /></span>
                        </div>
                        <asp:Panel ID="pnlDataSheets" runat="server" Visible="false">
                            <asp:ListBox ID="lbxDataSheets" runat="server" CssClass="form-control" Rows="6" AutoPostBack="true" OnSelectedIndexChanged="lbxDataSheets_SelectedIndexChanged" />
                        </asp:Panel>
                    </div>
                </div>
                <div class="form-inline">
                    <div class="form-group">
                        <label>Group</label>
                        <asp:DropDownList ID="ddlGroupsKeyId" runat="server" CssClass="form-control" DataSourceID="SqlEqGroupDS"
                            DataTextField="resourceGroupName" DataValueField="resourceGroupsKeyId" OnSelectedIndexChanged="ddlEqGroup_SelectedIndexChanged" />
                        <asp:SqlDataSource ID="SqlEqGroupDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                            SelectCommand="SELECT resourceGroupsKeyId, resourceGroupName FROM resourceGroups ORDER BY resourceGroupName" />
                    </div>
                    <div class="checkbox"><asp:CheckBox ID="chbInActive" runat="server" Text=" Inactive" /></div>
                </div>
            </asp:Panel>

            <div class="form-inline" style="margin-bottom:10px">
                <asp:Label ID="lblAdd" runat="server" Text="Catalog:" />
                <asp:Button ID="btnAdd" runat="server" Text="Add Equipment" CssClass="btn btn-primary" OnClick="btnAdd_Click" />
                <asp:Button ID="btnCancel" runat="server" Text="Edit" CssClass="btn btn-default" Visible="false" OnClick="btnCancel_Click" />
            </div>
            <asp:GridView ID="gvEquipmentInfo" runat="server" CssClass="table table-condensed" GridLines="None" AutoGenerateColumns="false"
                DataSourceID="SqlEquipmentInfoDS" DataKeyNames="equipmentCatalogKeyId" OnSelectedIndexChanged="gvEquipmentInfo_SelectedIndexChanged"
                EmptyDataText="No catalog equipment in this group.">
                <Columns>
                    <asp:CommandField ShowSelectButton="true" />
                    <asp:BoundField DataField="equipmentCatalogKeyId" HeaderText="Key" />
                    <asp:BoundField DataField="equipmentDescription" HeaderText="Description" />
                    <asp:BoundField DataField="equipmentModelNumber" HeaderText="Model" />
                    <asp:BoundField DataField="resourceGroupName" HeaderText="Group" />
                    <asp:CheckBoxField DataField="inActive" HeaderText="Inactive" />
                </Columns>
            </asp:GridView>
            <asp:SqlDataSource ID="SqlEquipmentInfoDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT ec.equipmentCatalogKeyId, ec.equipmentDescription, ec.equipmentModelNumber, rg.resourceGroupName, ec.inActive FROM equipmentCatalog ec LEFT OUTER JOIN resourceGroups rg ON rg.resourceGroupsKeyId = ec.resourceGroupsKeyId WHERE (@groupId = 0 OR ec.resourceGroupsKeyId = @groupId) ORDER BY ec.equipmentDescription, ec.equipmentCatalogKeyId">
                <SelectParameters>
                    <asp:ControlParameter Name="groupId" ControlID="ddlEqGroupSel" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
                </SelectParameters>
            </asp:SqlDataSource>
        </ContentTemplate>
    </asp:UpdatePanel>

    <asp:UpdatePanel ID="udpEquipmentAssignment" runat="server">
        <ContentTemplate>
            <h3>Site inventory <asp:Button ID="btnEquipmentAssignment" runat="server" Text="Hide" CssClass="btn btn-default btn-xs" OnClick="btnEquipmentAssignment_Click" /></h3>
            <asp:Panel ID="pnlEquipmentAssignment" runat="server">
                <div class="form-inline" style="margin-bottom:10px">
                    <div class="form-group">
                        <label>Term</label>
                        <asp:DropDownList ID="ddlTerm" runat="server" CssClass="form-control" AutoPostBack="true" AppendDataBoundItems="true" DataSourceID="SqlTermDS"
                            DataTextField="termText" DataValueField="termKeyId" OnSelectedIndexChanged="ddlTerm_SelectedIndexChanged">
                            <asp:ListItem Value="0" Text="-- Select a term --" />
                        </asp:DropDownList>
                        <asp:SqlDataSource ID="SqlTermDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                            SelectCommand="SELECT termKeyId, calvevanTermCode + ' - ' + ISNULL(termDescription, '') AS termText FROM term ORDER BY termStart DESC" />
                    </div>
                    <div class="form-group">
                        <label>Course</label>
                        <asp:DropDownList ID="ddlCourse" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlCourseDS"
                            DataTextField="courseName" DataValueField="crn" OnSelectedIndexChanged="ddlCourse_SelectedIndexChanged" />
                        <asp:SqlDataSource ID="SqlCourseDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                            SelectCommand="SELECT crn, courseName FROM (SELECT '0' AS crn, '-- Select a course --' AS courseName, 0 AS ord UNION ALL SELECT crn.crn, c.course + '-' + ISNULL(crn.courseSection, '') + ' (' + crn.crn + ')', 1 FROM crn INNER JOIN course c ON c.courseKeyId = crn.courseKeyId WHERE crn.termKeyId = @termKeyId) x ORDER BY ord, courseName">
                            <SelectParameters>
                                <asp:ControlParameter Name="termKeyId" ControlID="ddlTerm" PropertyName="SelectedValue" Type="Int32" DefaultValue="0" />
                            </SelectParameters>
                        </asp:SqlDataSource>
                    </div>
                </div>
                <p class="text-muted">With no catalog equipment selected above, the list shows the site equipment of the chosen course's equipment choices.</p>
                <div class="form-inline" style="margin-bottom:10px">
                    <asp:Label ID="lblSerialNum" runat="server" Text="Serial number" AssociatedControlID="txtSerialNum" Visible="false" />
                    <asp:TextBox ID="txtSerialNum" runat="server" CssClass="form-control" MaxLength="100" Visible="false" />
                    <asp:Label ID="lblRoom" runat="server" Text="Room" AssociatedControlID="ddlRoom" Visible="false" />
                    <asp:DropDownList ID="ddlRoom" runat="server" CssClass="form-control" DataSourceID="SqlRoomDS" DataTextField="roomName" DataValueField="LabKeyId" Visible="false" />
                    <asp:SqlDataSource ID="SqlRoomDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                        SelectCommand="SELECT l.LabKeyId, s.shortSiteName + ' ' + l.RoomNum AS roomName FROM Lab l INNER JOIN site s ON s.siteKeyId = l.siteKeyId ORDER BY s.shortSiteName, l.RoomNum" />
                    <asp:Button ID="btnAssignEq" runat="server" Text="Select from Above" ToolTip="Select a piece of equipment from Catalog Equipment Edit Above first."
                        CssClass="btn btn-primary" OnClick="btnAssignEq_Click" />
                    <asp:Button ID="btnAssignEqCancel" runat="server" Text="Cancel" CssClass="btn btn-default" Visible="false" OnClick="btnAssignEqCancel_Click" />
                </div>
                <p><asp:Label ID="lblAssignError" runat="server" CssClass="text-warning" Visible="false"
                    Text="Select a piece of equipment from &quot;Catalog Equipment Edit&quot; Above first." /></p>
                <asp:GridView ID="gvAssignedEquipment" runat="server" CssClass="table table-condensed" GridLines="None" AutoGenerateColumns="false"
                    DataSourceID="SqlAssignedEquipDS" DataKeyNames="siteEquipmentKeyId" OnSelectedIndexChanged="gvAssignedEquipment_SelectedIndexChanged"
                    EmptyDataText="No site equipment to show.">
                    <Columns>
                        <asp:CommandField ShowSelectButton="true" SelectText="Remove" />
                        <asp:BoundField DataField="siteEquipmentKeyId" HeaderText="Key" />
                        <asp:BoundField DataField="equipmentSerialNumber" HeaderText="Serial number" />
                        <asp:BoundField DataField="description" HeaderText="Description" />
                        <asp:BoundField DataField="roomName" HeaderText="Room" />
                    </Columns>
                </asp:GridView>
                <asp:SqlDataSource ID="SqlAssignedEquipDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT se.siteEquipmentKeyId, se.equipmentSerialNumber, se.description, s.shortSiteName + ' ' + l.RoomNum AS roomName FROM siteEquipment se LEFT OUTER JOIN Lab l ON l.LabKeyId = se.LabKeyId LEFT OUTER JOIN site s ON s.siteKeyId = l.siteKeyId WHERE se.inActive = 0 AND (se.equipmentCatalogKeyId = @equipmentCatalogKeyId OR (@equipmentCatalogKeyId = 0 AND se.equipmentCatalogKeyId IN (SELECT equipmentCatalogKeyId FROM courseEquipment WHERE crn = @crn))) ORDER BY se.siteEquipmentKeyId">
                    <SelectParameters>
                        <asp:Parameter Name="equipmentCatalogKeyId" Type="Int32" DefaultValue="0" />
                        <asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" DefaultValue="0" />
                    </SelectParameters>
                </asp:SqlDataSource>
                <asp:SqlDataSource ID="SqlLabDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT l.LabKeyId, l.RoomNum FROM crn INNER JOIN Lab l ON l.LabKeyId = crn.LabKeyId WHERE crn.crn = @crn">
                    <SelectParameters>
                        <asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" DefaultValue="0" />
                    </SelectParameters>
                </asp:SqlDataSource>
            </asp:Panel>
        </ContentTemplate>
    </asp:UpdatePanel>

    <asp:UpdatePanel ID="updUpload" runat="server">
        <Triggers>
            <asp:PostBackTrigger ControlID="btnUploadImage" />
            <asp:PostBackTrigger ControlID="btnUploadDatasheet" />
        </Triggers>
        <ContentTemplate>
            <h3>Images and datasheets <asp:Button ID="btnShowUpload" runat="server" Text="Hide" CssClass="btn btn-default btn-xs" OnClick="btnShowUpload_Click" /></h3>
            <asp:Panel ID="pnlUpload" runat="server" CssClass="row">
                <div class="col-md-6">
                    <label>Equipment images (.jpg, .png)</label>
                    <asp:FileUpload ID="fluEquipmentImage" runat="server" AllowMultiple="true" accept=".jpg,.png" />
                    <asp:Button ID="btnUploadImage" runat="server" Text="Upload Images" CssClass="btn btn-default" OnClick="btnUploadImage_Click" />
                </div>
                <div class="col-md-6">
                    <label>Datasheet (.pdf)</label>
                    <asp:FileUpload ID="fluEquipmentDatasheet" runat="server" accept=".pdf" />
                    <asp:Button ID="btnUploadDatasheet" runat="server" Text="Upload Datasheet" CssClass="btn btn-default" OnClick="btnUploadDatasheet_Click" />
                </div>
            </asp:Panel>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
