<%@ Page Title="Site Equipment" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.SiteEquipment" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><%: Title %></h2>

    <asp:ListView ID="lvSiteEq" runat="server" DataSourceID="SqlEqListDS">
        <LayoutTemplate>
            <table class="table table-condensed table-striped">
                <tr><th>Site</th><th>Room</th><th>Name</th><th>Equipment</th><th>Model</th><th>Serial number</th><th>Notes</th></tr>
                <asp:PlaceHolder ID="itemPlaceholder" runat="server" />
            </table>
        </LayoutTemplate>
        <ItemTemplate>
            <tr>
                <td><%# HttpUtility.HtmlEncode(Eval("shortSiteName")) %></td>
                <td><%# HttpUtility.HtmlEncode(Eval("RoomNum")) %></td>
                <td><%# HttpUtility.HtmlEncode(Eval("localName")) %></td>
                <td><%# HttpUtility.HtmlEncode(Eval("equipmentDescription")) %></td>
                <td><%# HttpUtility.HtmlEncode(Eval("equipmentModelNumber")) %></td>
                <td><%# HttpUtility.HtmlEncode(Eval("equipmentSerialNumber")) %></td>
                <td><%# HttpUtility.HtmlEncode(Eval("equipmentComments")) %></td>
            </tr>
        </ItemTemplate>
        <EmptyDataTemplate>
            <p class="text-muted">No equipment at this site yet.</p>
        </EmptyDataTemplate>
    </asp:ListView>
    <asp:SqlDataSource ID="SqlEqListDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT se.siteEquipmentKeyId, se.localName, se.equipmentSerialNumber, ec.equipmentDescription, ec.equipmentModelNumber, ec.equipmentComments, l.RoomNum, s.shortSiteName FROM siteEquipment se INNER JOIN equipmentCatalog ec ON ec.equipmentCatalogKeyId = se.equipmentCatalogKeyId LEFT OUTER JOIN Lab l ON l.LabKeyId = se.LabKeyId LEFT OUTER JOIN site s ON s.siteKeyId = l.siteKeyId WHERE se.inActive = 0 ORDER BY s.shortSiteName, l.RoomNum, se.localName" />
</asp:Content>
