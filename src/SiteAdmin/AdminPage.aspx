<%@ Page Title="Site Admin" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.AdminPage" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <asp:ScriptManagerProxy ID="ScriptManagerProxy3" runat="server" />
    <link href="<%: ResolveUrl("~/lib/fullcalendar/fullcalendar.min.css") %>" rel="stylesheet" />
    <script src="<%: ResolveUrl("~/lib/moment/moment.min.js") %>"></script>
    <script src="<%: ResolveUrl("~/lib/fullcalendar/fullcalendar.min.js") %>"></script>
    <h2><asp:Label ID="lblCurrentSite" runat="server" /></h2>
    <div class="form-inline">
        <div class="form-group">
            <label>Site</label>
            <asp:DropDownList ID="ddlSite" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlSiteDS"
                DataTextField="siteName" DataValueField="siteKeyId" OnSelectedIndexChanged="ddlSite_SelectedIndexChanged" />
            <asp:SqlDataSource ID="SqlSiteDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT siteKeyId, siteName FROM site ORDER BY siteKeyId" />
        </div>
    </div>
    <asp:UpdatePanel ID="uplCrnSelect" runat="server">
        <ContentTemplate>
            <div class="form-inline" style="margin-top:10px">
                <div class="form-group">
                    <label>Course</label>
                    <asp:DropDownList ID="ddlCrn" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlCrnDS"
                        DataTextField="courseName" DataValueField="crn" OnSelectedIndexChanged="ddlCrn_SelectedIndexChanged" />
                    <asp:SqlDataSource ID="SqlCrnDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                        SelectCommand="SELECT '0' AS crn, 'Select a Course' AS courseName, 0 AS ord UNION ALL SELECT crn.crn, CONCAT(c.course, '-', crn.courseSection, ' (', crn.crn, ')'), 1 FROM crn INNER JOIN course c ON c.courseKeyId = crn.courseKeyId WHERE crn.termKeyId = @termKeyId ORDER BY ord, courseName">
                        <SelectParameters><asp:ControlParameter Name="termKeyId" ControlID="ddlTerm" PropertyName="SelectedValue" Type="Int32" /></SelectParameters>
                    </asp:SqlDataSource>
                </div>
                <div class="form-group">
                    <label>Term</label>
                    <asp:DropDownList ID="ddlTerm" runat="server" CssClass="form-control" AutoPostBack="true" DataSourceID="SqlTermDS"
                        DataTextField="termName" DataValueField="termKeyId" OnSelectedIndexChanged="ddlTerm_SelectedIndexChanged" />
                    <asp:SqlDataSource ID="SqlTermDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                        SelectCommand="SELECT termKeyId, CONCAT(calvevanTermCode, ' ', termDescription) AS termName FROM term ORDER BY termStart DESC" />
                </div>
            </div>
            <asp:Panel ID="pnlBusinessHours" runat="server">
                <h3><asp:Label ID="lblCalendarTitle" runat="server" /></h3>
                <p class="text-muted">Select a time to add an opening (optionally weekly through the term); drag or resize an opening to move it; click it to change its comment or delete it.</p>
            </asp:Panel>
        </ContentTemplate>
    </asp:UpdatePanel>
    <div id="jsonDiv" runat="server"></div>
    <input type="hidden" id="hdClient" runat="server" />
    <div class="modal fade" id="rhModal" tabindex="-1" role="dialog">
        <div class="modal-dialog" role="document"><div class="modal-content">
            <div class="modal-header"><button type="button" class="close" data-dismiss="modal">&times;</button><h4 class="modal-title" id="rhTitle">Room opening</h4></div>
            <div class="modal-body">
                <div class="form-group"><label for="rhComment">Comment (letters, numbers and spaces)</label><input type="text" id="rhComment" class="form-control" maxlength="250" /></div>
                <div class="checkbox" id="rhWeeklyBox"><label><input type="checkbox" id="rhWeekly" /> Repeat weekly through the term</label></div>
                <p class="text-danger" id="rhMsg"></p>
            </div>
            <div class="modal-footer">
                <button type="button" class="btn btn-danger" id="rhDelete">Delete</button>
                <button type="button" class="btn btn-primary" id="rhSave">Save</button>
            </div>
        </div></div>
    </div>
    <asp:UpdatePanel ID="uplSiteInfo" runat="server">
        <ContentTemplate>
            <h3>Site Information</h3>
            <asp:Button ID="btnGenerateSI" runat="server" Text="Generate Site Information" CssClass="btn btn-default" OnClick="btnGenerateSI_Click" />
            <asp:GridView ID="gvSiteInformation" runat="server" DataSourceID="SqlSiteInformationDS" DataKeyNames="siteInformationKeyId"
                AutoGenerateColumns="false" CssClass="table table-condensed table-striped" GridLines="None">
                <Columns>
                    <asp:BoundField DataField="DescriptionKey" HeaderText="Key" ReadOnly="true" />
                    <asp:BoundField DataField="Value" HeaderText="Value" ControlStyle-CssClass="form-control" />
                    <asp:BoundField DataField="ApplicationLocationInfo" HeaderText="Used for" ReadOnly="true" />
                    <asp:CommandField ShowEditButton="true" />
                </Columns>
            </asp:GridView>
            <asp:SqlDataSource ID="SqlSiteInformationDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT siteInformationKeyId, DescriptionKey, Value, ApplicationLocationInfo FROM siteInformation WHERE siteKeyId = @siteKeyId ORDER BY DescriptionKey"
                UpdateCommand="UPDATE siteInformation SET Value = @Value, lastUpdated = GETDATE() WHERE siteInformationKeyId = @siteInformationKeyId">
                <SelectParameters><asp:ControlParameter Name="siteKeyId" ControlID="ddlSite" PropertyName="SelectedValue" Type="String" /></SelectParameters>
                <UpdateParameters>
                    <asp:Parameter Name="Value" Type="String" ConvertEmptyStringToNull="false" />
                    <asp:Parameter Name="siteInformationKeyId" Type="Int32" />
                </UpdateParameters>
            </asp:SqlDataSource>
        </ContentTemplate>
    </asp:UpdatePanel>
    <p><asp:HyperLink ID="hplInstructorsGuide" runat="server" NavigateUrl="~/Account/Information/CalvevanLabSiteInstructorsManual.pdf" Target="_blank">Instructor's guide</asp:HyperLink></p>
    <script>
        $(function () {
            var page = '<%= ResolveUrl("~/SiteAdmin/AdminPage.aspx") %>/', cal = $('#<%= jsonDiv.ClientID %>'), hd = $('#<%= hdClient.ClientID %>'), sel = null;
            function pm(method, data, done) {
                $.ajax({ type: 'POST', url: page + method, data: JSON.stringify(data), contentType: 'application/json; charset=utf-8', dataType: 'json' })
                    .done(function (r) { if (done) done(r.d); cal.fullCalendar('refetchEvents'); })
                    .fail(function () { alert('The server could not save the change.'); cal.fullCalendar('refetchEvents'); });
            }
            function hours(ev) {
                return { RoomHoursKeyId: ev.id, Dates: ev.start.format('YYYY-MM-DD'), OpenTime: ev.start.format('HH:mm:ss'),
                    CloseTime: ev.end ? ev.end.format('HH:mm:ss') : ev.start.format('HH:mm:ss') };
            }
            function dialog(title, comment, isNew) {
                $('#rhTitle').text(title); $('#rhComment').val(comment); $('#rhWeekly').prop('checked', false);
                $('#rhWeeklyBox').toggle(isNew); $('#rhDelete').toggle(!isNew); $('#rhMsg').text(''); $('#rhModal').modal('show');
            }
            cal.fullCalendar({
                header: { left: 'prev,next today', center: 'title', right: 'month,agendaWeek,agendaDay' },
                defaultView: 'agendaWeek', allDaySlot: false, selectable: true, selectHelper: true, editable: true, height: 'auto',
                events: '<%= ResolveUrl("~/SiteAdmin/HoursJson.ashx") %>',
                select: function (start, end) {
                    sel = { start: start, end: end }; hd.val('');
                    dialog('New opening ' + start.format('ddd MMM D, HH:mm') + ' - ' + end.format('HH:mm'), 'Open Lab', true);
                },
                eventClick: function (ev) {
                    if (!ev.id) return;
                    sel = null; hd.val(ev.id);
                    dialog('Opening ' + ev.start.format('ddd MMM D, HH:mm') + (ev.end ? ' - ' + ev.end.format('HH:mm') : ''), $('<div/>').html(ev.title).text(), false);
                },
                eventDrop: function (ev) { pm('UpdateHours', { chours: hours(ev) }); },
                eventResize: function (ev) { pm('UpdateHours', { chours: hours(ev) }); }
            });
            $('#rhSave').click(function () {
                var comment = $('#rhComment').val();
                if (sel) {
                    pm('addHours', { improperEvent: { Dates: sel.start.format('YYYY-MM-DD'), OpenTime: sel.start.format('HH:mm:ss'), CloseTime: sel.end.format('HH:mm:ss'),
                        Comments: comment, Days: $('#rhWeekly').is(':checked') ? 1 : 0 } }, function (id) {
                        if (id == -2) $('#rhMsg').text('Choose a course first.');
                        else if (id < 0) $('#rhMsg').text('Not saved: the comment may hold only letters, numbers and spaces.');
                        else $('#rhModal').modal('hide');
                    });
                } else {
                    pm('UpdateRoomHoursComments', { chours: { RoomHoursKeyId: +hd.val(), Comments: comment } }, function (r) {
                        if (r.indexOf('updated') === 0) $('#rhModal').modal('hide'); else $('#rhMsg').text(r);
                    });
                }
            });
            $('#rhDelete').click(function () {
                pm('deleteRoomHoursEvent', { RoomHoursId: +hd.val() }, function () { $('#rhModal').modal('hide'); });
            });
            $(document).on('change', '#<%= ddlCrn.ClientID %>', function () {
                pm('Crn_SelectedIndexChanged', { sels: { HoursType: '0', Comments: $(this).val(), TermKeyId: +$('#<%= ddlTerm.ClientID %>').val() } });
            });
            if (window.Sys && Sys.WebForms) Sys.WebForms.PageRequestManager.getInstance().add_endRequest(function () { cal.fullCalendar('refetchEvents'); });
        });
    </script>
</asp:Content>
