<%@ Page Title="Course Admin" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.SiteAdmin.CourseAdminPage" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><%: Title %></h2>
    <div class="form-inline">
        <div class="form-group">
            <label>Term</label>
            <asp:DropDownList ID="ddlTerm" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlTermDS"
                DataTextField="termName" DataValueField="termKeyId" OnSelectedIndexChanged="ddlTerm_SelectedIndexChanged" />
            <asp:SqlDataSource ID="SqlTermDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT termKeyId, CONCAT(calvevanTermCode, ' ', termDescription) AS termName FROM term ORDER BY termStart DESC" />
        </div>
        <div class="form-group">
            <label>Course</label>
            <asp:DropDownList ID="ddlCourse" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlCourseDS"
                DataTextField="courseName" DataValueField="crn" OnSelectedIndexChanged="ddlCourse_SelectedIndexChanged" />
            <asp:SqlDataSource ID="SqlCourseDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT crn.crn, CONCAT(c.course, '-', crn.courseSection, ' (', crn.crn, ')') AS courseName FROM crn INNER JOIN course c ON c.courseKeyId = crn.courseKeyId WHERE crn.termKeyId = @termKeyId ORDER BY courseName">
                <SelectParameters><asp:ControlParameter Name="termKeyId" ControlID="ddlTerm" PropertyName="SelectedValue" Type="Int32" /></SelectParameters>
            </asp:SqlDataSource>
        </div>
        <div class="form-group">
            <label>Lab room</label>
            <asp:DropDownList ID="ddlLab" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlLabDS"
                DataTextField="labName" DataValueField="LabKeyId" OnSelectedIndexChanged="ddlLab_SelectedIndexChanged" />
            <asp:SqlDataSource ID="SqlLabDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT l.LabKeyId, CONCAT(s.shortSiteName, ' Room ', l.RoomNum) AS labName, CASE WHEN l.LabKeyId = (SELECT LabKeyId FROM crn WHERE crn = @crn) THEN 0 ELSE 1 END AS ord FROM Lab l INNER JOIN site s ON s.siteKeyId = l.siteKeyId ORDER BY ord, labName">
                <SelectParameters><asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" /></SelectParameters>
            </asp:SqlDataSource>
            <asp:CheckBox ID="cbxEditRoom" runat="server" Text=" Edit room" AutoPostBack="true" OnCheckedChanged="cbxEditRoom_CheckedChanged" />
        </div>
    </div>
    <p class="text-muted">The course's room is listed first; to move the course, tick Edit room, then choose the new room.</p>

    <asp:Panel ID="pnlEquipmentAssignment" runat="server" CssClass="panel panel-default">
        <div class="panel-heading"><asp:Label ID="lblEquipmentAssigment" runat="server" /></div>
        <div class="panel-body row">
            <div class="col-sm-5"><label>Unassigned equipment</label>
                <asp:ListBox ID="lsbUnassignedEquipment" runat="server" SelectionMode="Multiple" Rows="8" CssClass="form-control" DataSourceID="SqlUnassignedEquipmentDS"
                    DataTextField="equipmentDescription" DataValueField="equipmentCatalogKeyId" />
                <asp:SqlDataSource ID="SqlUnassignedEquipmentDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT equipmentCatalogKeyId, equipmentDescription FROM equipmentCatalog WHERE inActive = 0 AND equipmentCatalogKeyId NOT IN (SELECT equipmentCatalogKeyId FROM courseEquipment WHERE crn = @crn) ORDER BY equipmentDescription">
                    <SelectParameters><asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" /></SelectParameters>
                </asp:SqlDataSource>
            </div>
            <div class="col-sm-2 text-center" style="padding-top:25px">
                <asp:Button ID="btnAssignAllEq" runat="server" Text="&gt;&gt;" ToolTip="Assign all" CssClass="btn btn-default btn-block" OnClick="btnAssignAllEq_Click" />
                <asp:Button ID="btnAssignEq" runat="server" Text="&gt;" ToolTip="Assign selected" CssClass="btn btn-default btn-block" OnClick="btnAssignEq_Click" />
                <asp:Button ID="btnUnassignEq" runat="server" Text="&lt;" ToolTip="Unassign selected" CssClass="btn btn-default btn-block" OnClick="btnUnassignEq_Click" />
                <asp:Button ID="btnUnassignAllEq" runat="server" Text="&lt;&lt;" ToolTip="Unassign all" CssClass="btn btn-default btn-block" OnClick="btnUnassignAllEq_Click" />
            </div>
            <div class="col-sm-5"><label>Assigned equipment</label>
                <asp:ListBox ID="lsbAssignedEquipment" runat="server" SelectionMode="Multiple" Rows="8" CssClass="form-control" DataSourceID="SqlAssignedEquipmentDS"
                    DataTextField="equipmentDescription" DataValueField="equipmentCatalogKeyId" />
                <asp:SqlDataSource ID="SqlAssignedEquipmentDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT DISTINCT ec.equipmentCatalogKeyId, ec.equipmentDescription FROM courseEquipment ce INNER JOIN equipmentCatalog ec ON ec.equipmentCatalogKeyId = ce.equipmentCatalogKeyId WHERE ce.crn = @crn ORDER BY ec.equipmentDescription">
                    <SelectParameters><asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" /></SelectParameters>
                </asp:SqlDataSource>
            </div>
            <div class="col-sm-12"><asp:CheckBox ID="cbxThisSectionOnly" runat="server" Text=" This section only (otherwise every section of the course this term)" /></div>
        </div>
    </asp:Panel>

    <asp:Panel ID="pnlInstructorAssignment" runat="server" CssClass="panel panel-default">
        <div class="panel-heading"><asp:Label ID="lblCourseInstructorAssigment" runat="server" /></div>
        <div class="panel-body row">
            <div class="col-sm-5"><label>Instructors</label>
                <asp:ListBox ID="lsbUnassignedInstructors" runat="server" SelectionMode="Multiple" Rows="6" CssClass="form-control" DataSourceID="SqlUnassignedInstructorsDS"
                    DataTextField="Email" DataValueField="Id" />
                <asp:SqlDataSource ID="SqlUnassignedInstructorsDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT DISTINCT u.Id, u.Email FROM AspNetUsers u INNER JOIN AspNetUserRoles ur ON ur.UserId = u.Id INNER JOIN AspNetRoles r ON r.Id = ur.RoleId WHERE r.Name = 'instructor' AND u.Id NOT IN (SELECT AspNetUsersId FROM courseInstructor WHERE crn = @crn) ORDER BY u.Email">
                    <SelectParameters><asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" /></SelectParameters>
                </asp:SqlDataSource>
            </div>
            <div class="col-sm-2 text-center" style="padding-top:25px">
                <asp:Button ID="btnAssignAll" runat="server" Text="&gt;&gt;" ToolTip="Assign all" CssClass="btn btn-default btn-block" OnClick="btnAssignAll_Click" />
                <asp:Button ID="btnAssign" runat="server" Text="&gt;" ToolTip="Assign selected" CssClass="btn btn-default btn-block" OnClick="btnAssign_Click" />
                <asp:Button ID="btnUnassign" runat="server" Text="&lt;" ToolTip="Unassign selected" CssClass="btn btn-default btn-block" OnClick="btnUnassign_Click" />
                <asp:Button ID="btnUnassignAll" runat="server" Text="&lt;&lt;" ToolTip="Unassign all" CssClass="btn btn-default btn-block" OnClick="btnUnassignAll_Click" />
            </div>
            <div class="col-sm-5"><label>Course instructors</label>
                <asp:ListBox ID="lsbAssignedInstructors" runat="server" SelectionMode="Multiple" Rows="6" CssClass="form-control" DataSourceID="SqlAssignedInstructorsDS"
                    DataTextField="Email" DataValueField="Id" />
                <asp:SqlDataSource ID="SqlAssignedInstructorsDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT DISTINCT u.Id, u.Email FROM courseInstructor ci INNER JOIN AspNetUsers u ON u.Id = ci.AspNetUsersId WHERE ci.crn = @crn ORDER BY u.Email">
                    <SelectParameters><asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" /></SelectParameters>
                </asp:SqlDataSource>
            </div>
        </div>
    </asp:Panel>

    <div class="panel panel-default">
        <div class="panel-heading"><asp:Label ID="lblCourseEnrollment" runat="server" /></div>
        <div class="panel-body row">
            <div class="col-sm-12 form-inline" style="margin-bottom:10px">
                <asp:TextBox ID="txtFilter" runat="server" CssClass="form-control" placeholder="Email starts with" OnTextChanged="txtFilter_TextChanged" />
                <asp:Button ID="btnApplyFilter" runat="server" Text="Filter" CssClass="btn btn-default" OnClick="btnApplyFilter_Click" />
            </div>
            <div class="col-sm-5"><label>Not enrolled</label>
                <asp:ListBox ID="lsbUnenrolled" runat="server" SelectionMode="Multiple" Rows="10" CssClass="form-control" DataSourceID="SqlUnenrolledStudentsDS"
                    DataTextField="Email" DataValueField="Id" />
                <asp:SqlDataSource ID="SqlUnenrolledStudentsDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT Id, Email FROM AspNetUsers WHERE Id NOT IN (SELECT AspNetUsersId FROM [courseEnrollment] WHERE crn = @crn)">
                    <SelectParameters><asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" /></SelectParameters>
                </asp:SqlDataSource>
            </div>
            <div class="col-sm-2 text-center" style="padding-top:25px">
                <asp:Button ID="btnAddAll" runat="server" Text="&gt;&gt;" ToolTip="Enroll all" CssClass="btn btn-default btn-block" OnClick="btnAddAll_Click" />
                <asp:Button ID="btnAdd" runat="server" Text="&gt;" ToolTip="Enroll selected" CssClass="btn btn-default btn-block" OnClick="btnAdd_Click" />
                <asp:Button ID="btnRemove" runat="server" Text="&lt;" ToolTip="Remove selected" CssClass="btn btn-default btn-block" OnClick="btnRemove_Click" />
                <asp:Button ID="btnRemoveAll" runat="server" Text="&lt;&lt;" ToolTip="Remove all" CssClass="btn btn-default btn-block" OnClick="btnRemoveAll_Click" />
            </div>
            <div class="col-sm-5"><label>Enrolled</label>
                <asp:ListBox ID="lsbEnrolled" runat="server" SelectionMode="Multiple" Rows="10" CssClass="form-control" DataSourceID="SqlEnrolledStudentsDS"
                    DataTextField="Email" DataValueField="Id" />
                <asp:SqlDataSource ID="SqlEnrolledStudentsDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                    SelectCommand="SELECT DISTINCT u.Id, u.Email FROM courseEnrollment ce INNER JOIN AspNetUsers u ON u.Id = ce.AspNetUsersId WHERE ce.crn = @crn ORDER BY u.Email">
                    <SelectParameters><asp:ControlParameter Name="crn" ControlID="ddlCourse" PropertyName="SelectedValue" Type="String" /></SelectParameters>
                </asp:SqlDataSource>
            </div>
        </div>
    </div>

    <asp:UpdatePanel ID="udpLab" runat="server">
        <ContentTemplate>
            <div class="panel panel-default">
                <div class="panel-heading"><asp:Label ID="lblRoom" runat="server" Text="Sections and lab rooms" /></div>
                <div class="panel-body row">
                    <div class="col-sm-5"><label>Sections this term</label>
                        <asp:ListBox ID="lsbCrn" runat="server" Rows="6" CssClass="form-control" DataSourceID="SqlCourseDS" DataTextField="courseName" DataValueField="crn" />
                    </div>
                    <div class="col-sm-2 text-center" style="padding-top:25px">
                        <asp:Button ID="Button1" runat="server" Text="&gt;&gt;" Enabled="false" CssClass="btn btn-default btn-block" />
                        <asp:Button ID="Button2" runat="server" Text="&gt;" Enabled="false" CssClass="btn btn-default btn-block" />
                        <asp:Button ID="Button3" runat="server" Text="&lt;" Enabled="false" CssClass="btn btn-default btn-block" />
                        <asp:Button ID="Button4" runat="server" Text="&lt;&lt;" Enabled="false" CssClass="btn btn-default btn-block" />
                    </div>
                    <div class="col-sm-5"><label>Lab rooms</label>
                        <asp:ListBox ID="lsbLab" runat="server" Rows="6" CssClass="form-control" DataSourceID="SqlLabRoomDS" DataTextField="labName" DataValueField="LabKeyId" />
                        <asp:SqlDataSource ID="SqlLabRoomDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                            SelectCommand="SELECT l.LabKeyId, CONCAT(s.shortSiteName, ' Room ', l.RoomNum) AS labName FROM Lab l INNER JOIN site s ON s.siteKeyId = l.siteKeyId ORDER BY labName" />
                    </div>
                    <div class="col-sm-12"><asp:CheckBox ID="cbxRoomThisSectionOnly" runat="server" Text=" This section only" Enabled="false" /></div>
                </div>
            </div>
        </ContentTemplate>
    </asp:UpdatePanel>

    <asp:Panel ID="pnlExcel" runat="server" CssClass="panel panel-default">
        <div class="panel-heading">Import an Argos export (.xlsx)</div>
        <div class="panel-body form-inline">
            <asp:FileUpload ID="fupBanner" runat="server" CssClass="form-control" accept=".xlsx,.xls" />
            <asp:Button ID="btnImportBanner" runat="server" Text="Import" CssClass="btn btn-primary" OnClick="btnImportBanner_Click" />
            <asp:HyperLink ID="hplImportTemplate" runat="server" NavigateUrl="~/Account/Information/ArgosImportTemplate.xlsx">Import template</asp:HyperLink>
            <p><asp:Label ID="lblUploadStatus" runat="server" /></p>
        </div>
    </asp:Panel>
    <p><asp:HyperLink ID="hplInstructorsGuide" runat="server" NavigateUrl="~/Account/Information/CalvevanLabSiteInstructorsManual.pdf" Target="_blank">Instructor's guide</asp:HyperLink></p>
</asp:Content>
