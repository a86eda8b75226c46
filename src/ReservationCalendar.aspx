<%@ Page Title="Reserve Equipment" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.ReservationCalendar" %>

<asp:Content runat="server" ID="BodyContent" ContentPlaceHolderID="MainContent">
    <link href="<%: ResolveUrl("~/lib/fullcalendar/fullcalendar.min.css") %>" rel="stylesheet" />
    <script src="<%: ResolveUrl("~/lib/moment/moment.min.js") %>"></script>
    <script src="<%: ResolveUrl("~/lib/fullcalendar/fullcalendar.min.js") %>"></script>
    <asp:ScriptManagerProxy ID="ScriptManagerProxy1" runat="server" />
    <h2><%: Title %></h2>
    <asp:UpdatePanel ID="UpdatePanel3" runat="server">
        <ContentTemplate>
            <div class="form-inline">
                <div class="form-group">
                    <label>Term:&nbsp;</label>
                    <asp:DropDownList ID="ddlTerm" runat="server" CssClass="form-control input-sm" DataSourceID="SqlTermDS" DataTextField="termDescription" DataValueField="termKeyId" AutoPostBack="true" OnSelectedIndexChanged="ddlTerm_SelectedIndexChanged" />
                </div>
                <div class="form-group">
                    <asp:Label ID="lblEnrolledCourses" runat="server" Font-Bold="true" Text="Courses:&nbsp;" />
                    <asp:DropDownList ID="ddlEnrolledCourses" runat="server" CssClass="form-control input-sm" DataSourceID="SqlCourseDS" DataTextField="Description" DataValueField="crn" AutoPostBack="true" OnSelectedIndexChanged="ddlEnrolledCourses_SelectedIndexChanged" />
                </div>
                <div class="form-group">
                    <label>Resource:&nbsp;</label>
                    <asp:DropDownList ID="ddlAvailableResources" runat="server" CssClass="form-control input-sm" DataSourceID="SqlCourseEquipmentDS" DataTextField="equipmentDescription" DataValueField="equipmentCatalogKeyId" AutoPostBack="true" OnSelectedIndexChanged="ddlAvailableResources_SelectedIndexChanged" />
                </div>
                <asp:Panel ID="pnlUser" runat="server" CssClass="form-group">
                    <label>User:&nbsp;</label>
                    <asp:DropDownList ID="ddlUser" runat="server" CssClass="form-control input-sm" DataSourceID="SqlUserSelDS" DataTextField="Email" DataValueField="Id" AutoPostBack="true" OnSelectedIndexChanged="ddlUser_SelectedIndexChanged" />
                    <asp:Label ID="lblUser" runat="server" />
                </asp:Panel>
                <div class="form-group"><label>&nbsp;Room:&nbsp;</label><asp:Label ID="lblClassroom" runat="server" /></div>
            </div>
            <asp:SqlDataSource ID="SqlTermDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT 0 AS termKeyId, ' Select a Term' AS termDescription UNION SELECT termKeyId, termDescription FROM term ORDER BY termDescription" />
            <asp:SqlDataSource ID="SqlCourseDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT '0' AS crn, ' Select an Available Course' AS Description UNION SELECT ce.crn, CONCAT(course.course, '-', crn.courseSection) AS Description FROM courseEnrollment ce INNER JOIN crn ON ce.crn = crn.crn INNER JOIN course ON crn.courseKeyId = course.courseKeyId WHERE crn.termKeyId = @termKeyId AND ce.aspNetUsersId = @uid ORDER BY Description">
                <SelectParameters>
                    <asp:Parameter Name="uid" />
                    <asp:Parameter Name="termKeyId" />
                </SelectParameters>
            </asp:SqlDataSource>
            <asp:SqlDataSource ID="SqlCourseEquipmentDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT 0 AS equipmentCatalogKeyId, ' Select a Resource' AS equipmentDescription UNION SELECT ec.equipmentCatalogKeyId, ec.equipmentDescription FROM courseEquipment ce INNER JOIN equipmentCatalog ec ON ce.equipmentCatalogKeyId = ec.equipmentCatalogKeyId WHERE ce.crn = @crn ORDER BY equipmentDescription">
                <SelectParameters>
                    <asp:SessionParameter Name="crn" SessionField="crnCode" DefaultValue="0" />
                </SelectParameters>
            </asp:SqlDataSource>
            <asp:SqlDataSource ID="SqlUserSelDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
                SelectCommand="SELECT Id, Email FROM AspNetUsers WHERE Id = @uid">
                <SelectParameters>
                    <asp:SessionParameter Name="uid" SessionField="uid" />
                    <asp:Parameter Name="crn" DefaultValue="0" />
                </SelectParameters>
            </asp:SqlDataSource>
        </ContentTemplate>
        <%-- Full postbacks, so the legend below the panel is drawn for the new choices. --%>
        <Triggers>
            <asp:PostBackTrigger ControlID="ddlTerm" />
            <asp:PostBackTrigger ControlID="ddlEnrolledCourses" />
            <asp:PostBackTrigger ControlID="ddlAvailableResources" />
            <asp:PostBackTrigger ControlID="ddlUser" />
        </Triggers>
    </asp:UpdatePanel>
    <div class="row">
        <div class="col-md-10"><asp:Substitution ID="legend" runat="server" MethodName="GetLegend" /></div>
        <div class="col-md-2 text-right"><asp:HyperLink ID="hplUserGuide" runat="server" NavigateUrl="~/About" Text="User guide" /></div>
    </div>
    <div id="calMessage" class="alert alert-info" style="display: none; margin: 6px 0"></div>
    <div id="jsonDiv" runat="server"></div>
    <%-- hdClient keeps the week shown across postbacks. --%>
    <input type="hidden" id="hdClient" runat="server" />

    <div class="modal fade" id="eventDialog" tabindex="-1" role="dialog">
        <div class="modal-dialog modal-sm" role="document">
            <div class="modal-content">
                <div class="modal-header"><button type="button" class="close" data-dismiss="modal">&times;</button><h4 class="modal-title" id="eventTitle"></h4></div>
                <div class="modal-body">
                    <p id="eventWhen"></p>
                    <input type="text" id="eventDescription" class="form-control" maxlength="200" placeholder="Description (letters, digits, spaces)" />
                </div>
                <div class="modal-footer">
                    <button type="button" id="eventDelete" class="btn btn-danger pull-left">Delete</button>
                    <button type="button" class="btn btn-default" data-dismiss="modal">Close</button>
                    <button type="button" id="eventSave" class="btn btn-primary">Save</button>
                </div>
            </div>
        </div>
    </div>

    <script>
        $(function () {
            var page = '<%= ResolveUrl("~/ReservationCalendar.aspx") %>', cal = $('#<%= jsonDiv.ClientID %>'), hd = $('#<%= hdClient.ClientID %>');
            var dlg = $('#eventDialog'), desc = $('#eventDescription'), current = null, slot = null;
            var answers = { '-1': 'Choose a resource, and use only letters, digits and spaces in the description.', '-2': 'The room is closed then, or no unit of this resource is free.', '0': 'The reservation could not be saved.' };
            function say(text) { $('#calMessage').text(text).toggle(!!text); }
            function call(method, arg, done) {
                $.ajax({ type: 'POST', url: page + '/' + method, data: JSON.stringify(arg), contentType: 'application/json; charset=utf-8', dataType: 'json' })
                    .done(function (r) { done(r.d); }).fail(function (x) { say('The server refused ' + method + ' (' + x.status + ').'); });
            }
            function fmt(m) { return m.format('YYYY-MM-DD[T]HH:mm:ss'); }
            function refresh() { call('refreshCal', {}, function () { cal.fullCalendar('refetchEvents'); }); }
            function open(ev, start, end) {
                current = ev; slot = ev ? null : { start: start, end: end };
                $('#eventTitle').text(ev ? ev.title : 'New reservation');
                $('#eventWhen').text((ev ? ev.start : start).format('ddd MMM D, h:mm a') + ' - ' + (ev ? ev.end : end).format('h:mm a'));
                desc.val(ev ? $('<div>').html(ev.description).text() : '').prop('readonly', ev && !ev.editable);
                $('#eventSave').toggle(!ev || ev.editable); $('#eventDelete').toggle(!!ev && ev.editable);
                dlg.modal('show');
            }
            function moved(ev, delta, revert) {
                call('UpdateEventTime', { improperEvent: { eventKeyId: ev.eventKeyId, start: fmt(ev.start), end: fmt(ev.end) } }, function (d) {
                    if (d.indexOf('unable') === 0) { revert(); say(d); } else { say('Reservation moved.'); }
                });
            }
            $('#eventSave').click(function () {
                if (slot) {
                    call('addEvent', { improperEvent: { description: desc.val(), start: fmt(slot.start), end: fmt(slot.end), equipmentKeyId: parseInt($('#<%= ddlAvailableResources.ClientID %>').val(), 10) || 0 } }, function (id) {
                        say(id > 0 ? 'Reserved.' : answers[id < -2 ? '0' : String(id)]); refresh();
                    });
                } else {
                    call('UpdateEvent', { cevent: { eventKeyId: current.eventKeyId, title: current.title, description: desc.val() } }, function (d) { say(d.indexOf('unable') === 0 ? d : 'Reservation updated.'); refresh(); });
                }
                dlg.modal('hide');
            });
            $('#eventDelete').click(function () {
                call('deleteEvent', { improperEvent: { eventKeyId: current.eventKeyId, description: desc.val() } }, function (d) { say(d.indexOf('unable') === 0 ? d : 'Reservation deleted.'); refresh(); });
                dlg.modal('hide');
            });
            desc.keydown(function (e) { if (e.which === 13) { e.preventDefault(); $('#eventSave:visible').click(); } });
            // The choices shown are reported first, so the events feed reads the same course, resource, user and term.
            call('Ddl_SelectedIndexChanged', { sels: { title: $('#<%= ddlEnrolledCourses.ClientID %>').val(), equipmentKeyId: parseInt($('#<%= ddlAvailableResources.ClientID %>').val(), 10) || 0,
                userId: $('#<%= ddlUser.ClientID %>').val() || null, eventKeyId: parseInt($('#<%= ddlTerm.ClientID %>').val(), 10) || 0 } }, function () {
                cal.fullCalendar({
                    header: { left: 'prev,next today', center: 'title', right: 'month,agendaWeek,agendaDay' },
                    defaultView: 'agendaWeek', defaultDate: hd.val() || undefined, allDaySlot: false, nowIndicator: true, height: 'auto',
                    minTime: '07:00:00', maxTime: '23:00:00', selectable: true, selectHelper: true,
                    selectOverlap: function (ev) { return ev.rendering !== 'background'; },
                    events: { url: '<%= ResolveUrl("~/EventsJson.ashx") %>', cache: false },
                    select: function (start, end) { open(null, start, end); cal.fullCalendar('unselect'); },
                    eventClick: function (ev) { open(ev); },
                    eventRender: function (ev, el) { if (ev.description) el.find('.fc-title').append($('<div class="small">').html(ev.description)); },
                    eventDrop: moved, eventResize: moved,
                    viewRender: function (view) { hd.val(view.intervalStart.format('YYYY-MM-DD')); }
                });
            });
        });
    </script>
</asp:Content>
