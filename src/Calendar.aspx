<%@ Page Title="Calendar" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.Calendar" %>

<asp:Content runat="server" ID="BodyContent" ContentPlaceHolderID="MainContent">
    <link href="<%: ResolveUrl("~/lib/fullcalendar/fullcalendar.min.css") %>" rel="stylesheet" />
    <script src="<%: ResolveUrl("~/lib/moment/moment.min.js") %>"></script>
    <script src="<%: ResolveUrl("~/lib/fullcalendar/fullcalendar.min.js") %>"></script>
    <asp:ScriptManagerProxy ID="ScriptManagerProxy1" runat="server" />
    <h2><%: Title %></h2>
    <div class="form-inline">
        <div class="form-group">
            <label>Term:&nbsp;</label>
            <asp:DropDownList ID="ddlTerm" runat="server" CssClass="form-control input-sm" DataSourceID="SqlTermDS" DataTextField="termDescription" DataValueField="termKeyId" AutoPostBack="true" />
        </div>
        <div class="form-group">
            <asp:Label ID="lblEnrolledCourses" runat="server" Font-Bold="true" Text="Courses:&nbsp;" />
            <asp:DropDownList ID="ddlEnrolledCourses" runat="server" CssClass="form-control input-sm" DataSourceID="SqlCourseDS" DataTextField="Descr" DataValueField="crn" AutoPostBack="true" OnSelectedIndexChanged="ddlEnrolledCourses_SelectedIndexChanged" />
        </div>
        <div class="form-group">
            <label>Course equipment:&nbsp;</label>
            <asp:DropDownList ID="ddlAvailableResources" runat="server" CssClass="form-control input-sm" DataSourceID="SqlCourseEquipmentDS" DataTextField="equipmentDescription" DataValueField="equipmentCatalogKeyId" />
        </div>
        <asp:Panel ID="pnlUser" runat="server" CssClass="form-group" Visible="false">
            <asp:DropDownList ID="ddlUser" runat="server" CssClass="form-control input-sm" DataSourceID="SqlUserSelDS" DataTextField="Email" DataValueField="Id" />
        </asp:Panel>
    </div>
    <asp:SqlDataSource ID="SqlTermDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT 0 AS termKeyId, ' All Terms' AS termDescription UNION SELECT termKeyId, termDescription FROM term ORDER BY termDescription" />
    <asp:SqlDataSource ID="SqlCourseDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT '0' AS crn, 'No Available Courses' AS Descr">
        <SelectParameters>
            <asp:Parameter Name="uid" />
            <asp:Parameter Name="termKeyId" DefaultValue="0" />
        </SelectParameters>
    </asp:SqlDataSource>
    <asp:SqlDataSource ID="SqlCourseEquipmentDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT ec.equipmentCatalogKeyId, ec.equipmentDescription FROM courseEquipment ce INNER JOIN equipmentCatalog ec ON ce.equipmentCatalogKeyId = ec.equipmentCatalogKeyId WHERE ce.crn = @crn ORDER BY ec.equipmentDescription">
        <SelectParameters>
            <asp:SessionParameter Name="crn" SessionField="crnCode" DefaultValue="0" />
        </SelectParameters>
    </asp:SqlDataSource>
    <asp:SqlDataSource ID="SqlUserSelDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT u.Id, u.Email FROM courseEnrollment ce INNER JOIN AspNetUsers u ON u.Id = ce.AspNetUsersId WHERE ce.crn = @crn ORDER BY u.Email">
        <SelectParameters>
            <asp:SessionParameter Name="crn" SessionField="crnCode" DefaultValue="0" />
        </SelectParameters>
    </asp:SqlDataSource>
    <div id="jsonDiv" runat="server" style="margin-top: 8px"></div>
    <%-- hdClient keeps the week shown across postbacks. --%>
    <input type="hidden" id="hdClient" runat="server" />

    <script>
        $(function () {
            var hd = $('#<%= hdClient.ClientID %>');
            $('#<%= jsonDiv.ClientID %>').fullCalendar({
                header: { left: 'prev,next today', center: 'title', right: 'month,agendaWeek,agendaDay' },
                defaultView: 'agendaWeek', defaultDate: hd.val() || undefined, allDaySlot: false, nowIndicator: true, height: 'auto',
                minTime: '07:00:00', maxTime: '23:00:00', editable: false,
                events: { url: '<%= ResolveUrl("~/EventsJson.ashx") %>', cache: false },
                eventDataTransform: function (ev) { ev.editable = false; return ev; },
                eventRender: function (ev, el) { if (ev.description) el.find('.fc-title').append($('<div class="small">').html(ev.description)); },
                viewRender: function (view) { hd.val(view.intervalStart.format('YYYY-MM-DD')); }
            });
        });
    </script>
</asp:Content>
