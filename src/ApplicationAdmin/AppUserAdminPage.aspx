<%@ Page Title="Roles" Language="C#" MasterPageFile="~/SiteMaster.Master" AutoEventWireup="true" Inherits="ThreeDLabManager.ApplicationAdmin.AppUserAdminPage" %>

<asp:Content ID="BodyContent" ContentPlaceHolderID="MainContent" runat="server">
    <h2><%: Title %></h2>
    <p class="text-muted">A role's value orders the roles: a higher value sees more of the site.</p>
    <asp:GridView ID="gvRoles" runat="server" CssClass="table table-condensed" GridLines="None" AutoGenerateColumns="false"
        DataSourceID="SqlRolesDS" DataKeyNames="Id" ShowFooter="true" ClientIDMode="AutoID" OnRowCommand="gvRoles_RowCommand">
        <Columns>
            <asp:TemplateField>
                <ItemTemplate><asp:LinkButton runat="server" CommandName="Edit" Text="Edit" CausesValidation="false" /></ItemTemplate>
                <EditItemTemplate>
                    <asp:LinkButton runat="server" CommandName="Update" Text="Update" ValidationGroup="EditRole" />
                    <asp:LinkButton runat="server" CommandName="Cancel" Text="Cancel" CausesValidation="false" />
                </EditItemTemplate>
                <FooterTemplate><asp:Button runat="server" CommandName="Insert" Text="Add Role" CssClass="btn btn-primary btn-sm" ValidationGroup="NewRole" /></FooterTemplate>
            </asp:TemplateField>
            <asp:TemplateField HeaderText="Role">
                <ItemTemplate><%# HttpUtility.HtmlEncode(Eval("Name")) %></ItemTemplate>
                <EditItemTemplate>
                    <asp:TextBox ID="txtRoleName" runat="server" CssClass="form-control" Text='<%# Bind("Name") %>' />
                    <asp:RequiredFieldValidator runat="server" ControlToValidate="txtRoleName" ValidationGroup="EditRole" CssClass="text-danger" Display="Dynamic" ErrorMessage="A name is required." />
                </EditItemTemplate>
                <FooterTemplate>
                    <asp:TextBox ID="txtNewRoleName" runat="server" CssClass="form-control" placeholder="New role name" />
                    <asp:RequiredFieldValidator runat="server" ControlToValidate="txtNewRoleName" ValidationGroup="NewRole" CssClass="text-danger" Display="Dynamic" ErrorMessage="A name is required." />
                </FooterTemplate>
            </asp:TemplateField>
            <asp:TemplateField HeaderText="Value">
                <ItemTemplate><%# Eval("RoleValue") %></ItemTemplate>
                <EditItemTemplate>
                    <asp:TextBox ID="txtRoleValue" runat="server" CssClass="form-control" Text='<%# Bind("RoleValue") %>' />
                    <asp:CompareValidator runat="server" ControlToValidate="txtRoleValue" Operator="DataTypeCheck" Type="Integer" ValidationGroup="EditRole" CssClass="text-danger" Display="Dynamic" ErrorMessage="The value must be a whole number." />
                </EditItemTemplate>
                <FooterTemplate>
                    <asp:TextBox ID="txtNewRoleValue" runat="server" CssClass="form-control" placeholder="Value" />
                    <asp:RequiredFieldValidator runat="server" ControlToValidate="txtNewRoleValue" ValidationGroup="NewRole" CssClass="text-danger" Display="Dynamic" ErrorMessage="A value is required." />
                    <asp:CompareValidator runat="server" ControlToValidate="txtNewRoleValue" Operator="DataTypeCheck" Type="Integer" ValidationGroup="NewRole" CssClass="text-danger" Display="Dynamic" ErrorMessage="The value must be a whole number." />
                </FooterTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlRolesDS" runat="server" ConnectionString="<%$ ConnectionStrings:MainConnectionString %>"
        SelectCommand="SELECT Id, Name, RoleValue FROM AspNetRoles ORDER BY RoleValue DESC, Name"
        UpdateCommand="UPDATE AspNetRoles SET Name = @Name, RoleValue = @RoleValue WHERE Id = @Id"
        InsertCommand="INSERT INTO AspNetRoles (Id, Name, RoleValue) VALUES (NEWID(), @NewName, @NewRoleValue)">
        <UpdateParameters>
            <asp:Parameter Name="Name" Type="String" />
            <asp:Parameter Name="RoleValue" Type="Int32" />
            <asp:Parameter Name="Id" Type="String" />
        </UpdateParameters>
        <InsertParameters>
            <asp:Parameter Name="NewName" Type="String" />
            <asp:Parameter Name="NewRoleValue" Type="String" />
        </InsertParameters>
    </asp:SqlDataSource>
</asp:Content>
