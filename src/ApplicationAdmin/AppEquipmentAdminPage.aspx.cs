/*
 * Runs an equipment admin page where signed-in users with one of four roles edit a catalog of
 * equipment sorted into resource groups, add catalog items to site inventory, and mark inventory
 * items inactive. Most UI state is kept in the Text of buttons. Each click handler branches on its
 * button's current text and then rewrites it, so those strings work as a state machine across
 * postbacks. Handlers call one another to reset the UI. For example, btnCancel_Click calls
 * ResetGvEquipmentInfoSelection, which reruns gvEquipmentInfo_SelectedIndexChanged. The selected
 * catalog key is read from cell 1 of the selected grid row and copied into SqlAssignedEquipDS's
 * equipmentCatalogKeyId parameter, so the assigned-equipment grid follows the catalog selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;

using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

using ThreeDLabManager.Models;
using ThreeDLabManager.Entity;
using Utility = ThreeDLabManager.Entity.Utility;
using log4net;
using ThreeDLabManager.AppCode;

namespace ThreeDLabManager.ApplicationAdmin
{
    public partial class AppEquipmentAdminPage : CalendarState
    {
        /// <summary>
        /// Catalog key of the selected row, or 0 after unselect. As an auto-property on the page
        /// object it is not kept between postbacks, so handlers read the key from the grid row
        /// again instead of from here.
        /// </summary>
        public int EqCatId { get; set; }
        
        /// <summary>
        /// Runs on every request: checks sign-in and role before anything else, and binds the lists
        /// and the term dropdown only on the first load, when there is no view state yet.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Make sure that the user is logged in
            if (!Context.User.Identity.IsAuthenticated)
            {
                // Redirect with the default endResponse stops this request, so an anonymous user
                // never reaches the lookup below, which needs a signed-in name.
                Response.Redirect("~/Account/Login?ReturnUrl=ApplicationAdmin/AppEquipmentAdminPage.aspx");
            }

            var userContext = new ApplicationDbContext();
            var userStore = new UserStore<ApplicationUser>(userContext);
            var manager = new UserManager<ApplicationUser>(userStore);
            // The identity name is looked up as an email address; the user record must exist or
            // reading Id fails.
            Uid = manager.FindByEmail(Context.User.Identity.Name).Id;
            UserRoles = (List<string>)manager.GetRoles(Uid);
            // Role names are compared exactly as stored; holding any one of the four is enough to
            // stay on the page.
            if (!UserRoles.Contains("appAdmin") && !UserRoles.Contains("admin") &&
                !UserRoles.Contains("maintenance") && !UserRoles.Contains("instructor"))
            {
                log.Warn(Context.User.Identity.Name + " attempted to access ApplicationAdmin/AppEquipmentAdminPage.aspx.  Not authorized.");
                Response.Redirect("~/SiteAdmin/AdminPage.aspx");
            }

            if (!Page.IsPostBack)
            {
                FillImageListBox();
                FillDataSheetListBox();
                LoadCourseList();

                // The term list must be bound before SelectedValue is set, so the value has an
                // item to match.
                ddlTerm.DataBind();
                if (TermId > 0)
                {
                    ddlTerm.SelectedValue = TermId.ToString();
                }
                else
                {
                    ddlTerm.SelectedValue = TermId.ToString();
                }
            }
        }

        /// <summary>
        /// Binds the course dropdown, the assigned-equipment grid and the group dropdown used by
        /// the edit form from their data sources.
        /// </summary>
        private void LoadCourseList()
        {
            ddlCourse.DataBind();
            gvAssignedEquipment.DataBind();
            ddlGroupsKeyId.DataBind();
        }

        /// <summary>
        /// Toggles catalog selection. Clicking a row whose link reads Unselect clears the selection
        /// and sets the assignment filter to 0. Any other click loads that row's record into the
        /// edit fields. It is also called with SelectedIndex already -1, only to refresh row
        /// highlighting and the assign-button state.
        /// </summary>
        protected void gvEquipmentInfo_SelectedIndexChanged(object sender, EventArgs e)
        {
            txtError.Visible = false;
            // Add stays hidden only while the group dropdown is on its first entry and no row is
            // selected.
            if (ddlEqGroupSel.SelectedIndex == 0 && gvEquipmentInfo.SelectedIndex < 0)
            {
                btnAdd.Visible = false;
            }

            if (gvEquipmentInfo.SelectedRow != null)
            {
                GridViewRow gvr = gvEquipmentInfo.SelectedRow;
                // Relies on column 0 being a command column whose first control is a LinkButton;
                // the same cast is made for every row below.
                LinkButton buttonEdit = (LinkButton)gvr.Controls[0].Controls[0];

                if (buttonEdit.Text.Equals("Unselect"))
                {
                    buttonEdit.Text = "Select";
                    gvEquipmentInfo.SelectedIndex = -1;
                    btnCancel.Text = "Cancel";
                    btnCancel.Visible = false;
                    EqCatId = 0;
                    // Pointing the filter at key 0 empties the assigned-equipment query's match on
                    // a real catalog item.
                    SqlAssignedEquipDS.SelectParameters["equipmentCatalogKeyId"].DefaultValue = EqCatId.ToString();

                }
                else
                {
                    buttonEdit.Text = "Unselect";

                    // load the appropriate values into the edit section's data entry fields
                    int intEquipmentCatalogKeyId;
                    // Cell 1 holds the catalog key; non-numeric text leaves the key at 0.
                    int.TryParse(gvr.Cells[1].Text, out intEquipmentCatalogKeyId);
                    EqCatId = intEquipmentCatalogKeyId;
                    SqlAssignedEquipDS.SelectParameters["equipmentCatalogKeyId"].DefaultValue = EqCatId.ToString();
                    // open the connection
                    EquipmentCatalogDB equip = EquipmentCatalogDB.GetByKeyId(intEquipmentCatalogKeyId, connectionString);
                    lblEdit.Text = "Update the information for " + equip.EquipmentDescription + ":";
                    txtDescription.Text = equip.EquipmentDescription;
                    txtModelNumber.Text = equip.EquipmentModelNumber;
                    txtComments.Text = equip.EquipmentComments;
                    txtWebPage.Text = equip.EquipmentWebPage;
                    txtImageLink.Text = equip.EquipmentImageLink;
                    txtDatasheetLink.Text = equip.EquipmentDatasheetLink;
                    // The stored group key must match an item already bound into ddlGroupsKeyId by
                    // LoadCourseList.
                    ddlGroupsKeyId.SelectedValue = equip.resourceGroupsKeyId.ToString();
                    chbInActive.Checked = equip.InActive;

                    // btnCancel doubles as the Edit Selected button; btnCancel_Click branches on
                    // this exact text.
                    btnCancel.Text = "Edit Selected";
                    btnCancel.Visible = true;
                }
                // Rebinding reruns the assigned-equipment query with the filter value just set.
                gvAssignedEquipment.DataBind();
            }


            // highlight selected row
            foreach (GridViewRow gvr in gvEquipmentInfo.Rows)
            {
                // Only the selected row keeps its Unselect text and info style; every other row is
                // reset to Select.
                if (gvr.RowIndex == gvEquipmentInfo.SelectedIndex)
                {
                    gvr.CssClass = "info";
                }
                else
                {
                    gvr.CssClass = "";
                    LinkButton buttonEdit = (LinkButton)gvr.Controls[0].Controls[0];
                    buttonEdit.Text = "Select";
                }
            }

            lblAssignError.Visible = false;
            // btnAssignEq_Click reads this text to decide its next step, so Select from Above
            // means no catalog item is available to add.
            if (gvEquipmentInfo.SelectedIndex < 0)
            {
                btnAssignEq.Text = "Select from Above";
                btnAssignEq.ToolTip = "Select a piece of equipment from Catalog Equipment Edit Above first.";
                btnAssignEqCancel.Visible = false;
            }
            else
            {
                btnAssignEq.Text = "Add to Inventory";
                btnAssignEq.ToolTip = "Click to add to CALVEVAN inventory.";
                btnAssignEqCancel.Visible = true;
            }
        }

        /// <summary>
        /// Three states share one button. Add Equipment opens a blank form for the group chosen in
        /// ddlEqGroupSel. Save Changes updates the selected catalog row. Save New inserts a row.
        /// Both saves then call btnCancel_Click, whose text is Cancel at that point, so the reset
        /// branch runs.
        /// </summary>
        protected void btnAdd_Click(object sender, EventArgs e)
        {
            if (btnAdd.Text.Equals("Add Equipment"))
            {
                // Value 0 is the dropdown's no-group entry; a new item must belong to a real
                // group.
                if (ddlEqGroupSel.SelectedValue.Equals("0"))
                {
                    txtError.Text = "Select a group above to add the equipment to.";
                    txtError.Visible = true;
                    return;
                }
                lblEdit.Text = "Add a new piece of equipment for the " + ddlEqGroupSel.SelectedItem.Text + " group:";
                txtDescription.Text = "";
                txtModelNumber.Text = "";
                txtComments.Text = "";
                txtWebPage.Text = "";
                txtImageLink.Text = "";
                txtDatasheetLink.Text = "";
                // Presets the edit form's group to the group chosen above, so the new item lands
                // there unless the user changes it.
                ddlGroupsKeyId.SelectedValue = ddlEqGroupSel.SelectedValue;
                chbInActive.Checked = false;


                btnAdd.Text = "Save New";
                btnCancel.Text = "Cancel";
                btnCancel.Visible = true;
                // Disabling the grid keeps the selection fixed while the form is open.
                gvEquipmentInfo.Enabled = false;
                pnlEditEquipment.Visible = true;
            }
            else if (btnAdd.Text.Equals("Save Changes"))
            {
                EquipmentCatalogDB equipDb = new EquipmentCatalogDB();
                int intEquipCatKeyId;
                // Save Changes relies on the row that was selected when Edit Selected was clicked
                // still being selected.
                int.TryParse(gvEquipmentInfo.SelectedRow.Cells[1].Text, out intEquipCatKeyId);

                // lastUpdated is taken from the web server's local clock, not the database clock.
                var updateData = new
                {
                    EquipmentDescription = txtDescription.Text,
                    EquipmentModelNumber = txtModelNumber.Text,
                    EquipmentComments = txtComments.Text,
                    EquipmentWebPage = txtWebPage.Text,
                    EquipmentDatasheetLink = txtDatasheetLink.Text,
                    EquipmentImageLink = txtImageLink.Text,
                    resourceGroupsKeyId = ddlGroupsKeyId.SelectedValue,
                    lastUpdated = DateTime.Now,
                    inActive = chbInActive.Checked
                };

                equipDb.Update(updateData, intEquipCatKeyId);
                gvEquipmentInfo.DataBind();
                // btnCancel.Text was set to Cancel when editing started, so this returns the page
                // to the idle Add Equipment state.
                btnCancel_Click(sender, e);
            }
            else if (btnAdd.Text.Equals("Save New"))
            {
                EquipmentCatalogDB equipDb = new EquipmentCatalogDB();
                var insertData = new
                {
                    EquipmentDescription = txtDescription.Text,
                    EquipmentModelNumber = txtModelNumber.Text,
                    EquipmentComments = txtComments.Text,
                    EquipmentWebPage = txtWebPage.Text,
                    EquipmentDatasheetLink = txtDatasheetLink.Text,
                    EquipmentImageLink = txtImageLink.Text,
                    resourceGroupsKeyId = ddlGroupsKeyId.SelectedValue,
                    lastUpdated = DateTime.Now
                };
                // This property set has no inActive value, unlike the update above.
                equipDb.Insert(insertData);
                gvEquipmentInfo.DataBind();
                btnCancel_Click(sender, e);
            }
        }

        /// <summary>
        /// With the text Edit Selected, switches btnAdd to Save Changes and opens the form for the
        /// selected row. Any other text, including the empty string set by
        /// ddlEqGroupSel_SelectedIndexChanged, closes the form and clears the selection.
        /// </summary>
        protected void btnCancel_Click(object sender, EventArgs e)
        {
            if (btnCancel.Text.Equals("Edit Selected"))
            {
                btnAdd.Text = "Save Changes";
                btnAdd.Visible = true;
                btnCancel.Text = "Cancel";
                gvEquipmentInfo.Enabled = false;
                pnlEditEquipment.Visible = true;
            }
            else
            {
                btnAdd.Text = "Add Equipment";
                btnCancel.Text = "Edit";
                btnCancel.Visible = false;
                gvEquipmentInfo.Enabled = true;
                pnlEditEquipment.Visible = false;

                ResetGvEquipmentInfoSelection(sender, e);
            }
        }

        /// <summary>
        /// Setting SelectedIndex in code does not raise SelectedIndexChanged, so the handler is
        /// called directly to restore row styles and the assign-button text.
        /// </summary>
        protected void ResetGvEquipmentInfoSelection(object sender, EventArgs e)
        {
            gvEquipmentInfo.SelectedIndex = -1;
            gvEquipmentInfo_SelectedIndexChanged(sender, e);
        }

        /// <summary>
        /// Builds the image picker from .jpg and .png files in ~/EquipmentImages, each turned into
        /// an absolute URL under a fixed host. If the folder cannot be enumerated, the error is
        /// logged and the list box is left unbound.
        /// </summary>
        private void FillImageListBox()
        {
            string imageFolder = Server.MapPath("~/EquipmentImages");
            List<string> imgs = null;
            try
            {
                imgs = Directory.EnumerateFiles(imageFolder).ToList();
            }
            catch (Exception ex)
            {
                log.Fatal("Tried load images to a site other than demo.", ex);
                return;
            }

            List<string> webSiteImages = new List<string>();
            foreach (String img in imgs)
            {
                // Takes the name after the last backslash, or else the last forward slash. For
                // example, C:\site\EquipmentImages\Printer.PNG gives Printer.PNG, which passes
                // because the extension check ignores case.
                int separatorPos = img.LastIndexOf("\\");
                if (separatorPos < 0)
                {
                    separatorPos = img.LastIndexOf("/");
                }
                if (separatorPos > -1)
                {
                    string fileName = img.Substring(separatorPos + 1);
                    if (HasExtension(fileName, ".jpg", ".png"))
                    {
                        webSiteImages.Add("http://demo.labsite.example/EquipmentImages/" + fileName);
                    }
                }
            }
            // Binding a list of strings makes each URL both text and value, so
            // lbxImages_SelectedIndexChanged copies the full URL into txtImageLink.
            lbxImages.DataSource = webSiteImages;
            lbxImages.DataBind();
        }

        protected void btnSelectImage_Click(object sender, EventArgs e)
        {
            pnlImages.Visible = true;
        }

        protected void lbxImages_SelectedIndexChanged(object sender, EventArgs e)
        {
            txtImageLink.Text = lbxImages.SelectedValue;
            pnlImages.Visible = false;
        }

        /// <summary>
        /// Same as FillImageListBox, but for .pdf files in ~/Datasheets. Each URL becomes the value
        /// that lbxDataSheets_SelectedIndexChanged copies into txtDatasheetLink.
        /// </summary>
        private void FillDataSheetListBox()
        {
            string datasheetFolder = Server.MapPath("~/Datasheets");
            List<string> sheets = null;
            try
            {
                sheets = Directory.EnumerateFiles(datasheetFolder).ToList();
            }
            catch (Exception ex)
            {
                log.Fatal("Tried load datasheets to a site other than demo.", ex);
                return;
            }

            List<string> dataSheets = new List<string>();
            foreach (String sheet in sheets)
            {
                int separatorPos = sheet.LastIndexOf("\\");
                if (separatorPos < 0)
                {
                    separatorPos = sheet.LastIndexOf("/");
                }
                if (separatorPos > -1)
                {
                    string fileName = sheet.Substring(separatorPos + 1);
                    if (HasExtension(fileName, ".pdf"))
                    {
                        dataSheets.Add("http://demo.labsite.example/Datasheets/" + fileName);
                    }
                }
            }
            lbxDataSheets.DataSource = dataSheets;
            lbxDataSheets.DataBind();
        }

        protected void btnSelectDataSheet_Click(object sender, EventArgs e)
        {
            pnlDataSheets.Visible = true;
        }

        protected void lbxDataSheets_SelectedIndexChanged(object sender, EventArgs e)
        {
            txtDatasheetLink.Text = lbxDataSheets.SelectedValue;
            pnlDataSheets.Visible = false;
        }


        /// <summary>
        /// Rebinding refreshes the assigned-equipment grid after the course changes.
        /// </summary>
        protected void ddlCourse_SelectedIndexChanged(object sender, EventArgs e)
        {
            gvAssignedEquipment.DataBind();
        }

        /// <summary>
        /// Four states. Add to Inventory reveals the serial and room inputs and becomes Save. Save
        /// inserts a siteEquipment row for the selected catalog item. Cancel Removal abandons a
        /// pending removal in gvAssignedEquipment. Any other text, such as Select from Above, only
        /// shows the error label.
        /// </summary>
        protected void btnAssignEq_Click(object sender, EventArgs e)
        {
            if (btnAssignEq.Text.Equals("Add to Inventory"))
            {
                lblAssignError.Visible = false;
                btnAssignEq.Text = "Save";
                lblSerialNum.Visible = true;
                txtSerialNum.Text = "";
                txtSerialNum.Visible = true;
                lblRoom.Visible = true;
                ddlRoom.Visible = true;
                txtSerialNum.Focus();
                btnAssignEqCancel.Visible = true;
            }
            else if (btnAssignEq.Text.Equals("Save"))
            {
                // add equipment to site inventory
                GridViewRow gvr = gvEquipmentInfo.SelectedRow;
                int intEquipCatKeyId;
                // The catalog item still has to be selected in gvEquipmentInfo; its key comes from
                // cell 1 and its description from cell 2.
                int.TryParse(gvr.Cells[1].Text, out intEquipCatKeyId);

                // insert into siteEquipment
                string strInsert = "INSERT INTO siteEquipment (equipmentSerialNumber, hourlyRate, description, equipmentCatalogKeyId,";
                strInsert += " comments, LabKeyId, lastUpdated, inActive) ";
                // Hourly rate 0.0, empty comments, database time for lastUpdated and inActive 0
                // are fixed here; only serial, description, catalog key and room come from the
                // page.
                strInsert += "VALUES (@serialNumber, 0.0, @description, @equipmentCatalogKeyId, '', @labKeyId, GETDATE(), 0)";
                ExecuteParameterizedNonQuery(strInsert,
                    new SqlParameter("@serialNumber", txtSerialNum.Text),
                    new SqlParameter("@description", gvr.Cells[2].Text),
                    new SqlParameter("@equipmentCatalogKeyId", intEquipCatKeyId),
                    new SqlParameter("@labKeyId", ddlRoom.SelectedItem.Value));

                // Reads the catalog item's group key. The catalog record and the resourceGroups
                // table are consulted only when that value is null or empty.
                string strSel = "SELECT TOP 1 resourceGroupsKeyId FROM dbo.equipmentCatalog WHERE (equipmentCatalogKeyId = " + intEquipCatKeyId + ")";
                object resourceGroupsKeyId = Utility.ExecuteScalar(strSel);
                if (resourceGroupsKeyId == null || string.IsNullOrEmpty(resourceGroupsKeyId.ToString()))
                {
                    EquipmentCatalogDB equip = EquipmentCatalogDB.GetByKeyId(intEquipCatKeyId, connectionString);
                    strSel = "SELECT TOP 1 resourceGroupsKeyId FROM dbo.resourceGroups WHERE (resourceGroupsKeyId = " +
                             equip.resourceGroupsKeyId + ")";
                    object existingGroupKeyId = Utility.ExecuteScalar(strSel);
                    if (existingGroupKeyId == null || string.IsNullOrEmpty(existingGroupKeyId.ToString()))
                    {
                        resourceGroupsDB.GetByKeyId(equip.resourceGroupsKeyId, connectionString);
                    }
                }
                gvAssignedEquipment.DataBind();
                // Hides the serial and room inputs, clears the catalog selection and resets the
                // filter to 0.
                btnAssignEqCancel_Click(sender, e);
            }
            else if (btnAssignEq.Text.Equals("Cancel Removal"))
            {
                lblAssignError.Visible = false;

                // Rebinding restores every row's Remove text before the selection is cleared.
                gvAssignedEquipment.DataBind();
                gvAssignedEquipment.SelectedIndex = -1;
                // Rerunning the handler with no selected row refreshes the highlight and hides the
                // removal prompt.
                gvAssignedEquipment_SelectedIndexChanged(sender, e);
                btnAssignEq.Text = "Select from Above";
                btnAssignEq.ToolTip = "Select a piece of equipment from Catalog Equipment Edit Above first.";
                btnAssignEqCancel.Visible = false;
            }
            else
            {
                lblAssignError.Visible = true;
                btnAssignEq.Text = "Select from Above";
                btnAssignEq.ToolTip = "Select a piece of equipment from Catalog Equipment Edit Above first.";
                btnAssignEqCancel.Visible = false;

            }
        }

        /// <summary>
        /// Removal takes two clicks on the same row. The first changes the row's link to Confirm
        /// Removal and turns btnAssignEq into Cancel Removal. The second marks the item inactive
        /// and then calls btnAssignEq_Click, which takes its Cancel Removal branch to rebind and
        /// clear the selection.
        /// </summary>
        protected void gvAssignedEquipment_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (gvAssignedEquipment.SelectedRow != null)
            {
                GridViewRow gvr = gvAssignedEquipment.SelectedRow;
                LinkButton buttonEdit = (LinkButton)gvr.Controls[0].Controls[0];

                if (buttonEdit.Text.Equals("Confirm Removal"))
                {
                    string siteEquipmentKeyIdText = gvr.Cells[1].Text;
                    int intSiteEquipmentKeyId;
                    int.TryParse(siteEquipmentKeyIdText, out intSiteEquipmentKeyId);
                    // The row is not deleted; it is flagged inactive with the current database
                    // time.
                    string strDelete = "UPDATE siteEquipment SET lastUpdated = GETDATE(), inActive = 1 WHERE siteEquipmentKeyId = " + intSiteEquipmentKeyId;

                    // open the connection
                    Utility.ExecuteNonQuery(strDelete);

                    buttonEdit.Text = "Remove";
                    gvAssignedEquipment.SelectedIndex = -1;
                    // btnAssignEq.Text is Cancel Removal here, so this call rebinds, sets
                    // SelectedIndex to -1 and reruns this handler, which then sees no selected row
                    // and does not recurse again.
                    btnAssignEq_Click(sender, e);
                }
                else
                {
                    buttonEdit.Text = "Confirm Removal";
                }
            }

            // highlight selected row
            foreach (GridViewRow gvr in gvAssignedEquipment.Rows)
            {
                // Non-selected rows go back to Remove, so a half-confirmed removal on another row
                // is cancelled by selecting a different row.
                if (gvr.RowIndex == gvAssignedEquipment.SelectedIndex)
                {
                    gvr.CssClass = "info";
                }
                else
                {
                    gvr.CssClass = "";
                    LinkButton buttonEdit = (LinkButton)gvr.Controls[0].Controls[0];
                    buttonEdit.Text = "Remove";
                }
            }

            // With no selection the prompt is hidden; with one, the assign button becomes the way
            // to back out of the removal.
            if (gvAssignedEquipment.SelectedIndex < 0)
            {
                lblAssignError.Text = "Select a piece of equipment from &quot;Catalog Equipment Edit&quot; Above first.";
                lblAssignError.Visible = false;
            }
            else
            {
                btnAssignEq.Text = "Cancel Removal";
                btnAssignEq.ToolTip = "Do not remove the selected equipment from the site.";
                lblAssignError.Text = "Do you want to remove the selected equipment from the site?";
                lblAssignError.Visible = true;
            }

        }

        /// <summary>
        /// Toggles the assignment panel; the button's own text records whether it is shown.
        /// </summary>
        protected void btnEquipmentAssignment_Click(object sender, EventArgs e)
        {
            if (btnEquipmentAssignment.Text.Equals("Hide"))
            {
                btnEquipmentAssignment.Text = "Show";
                pnlEquipmentAssignment.Visible = false;
            }
            else
            {
                btnEquipmentAssignment.Text = "Hide";
                pnlEquipmentAssignment.Visible = true;
            }
        }

        /// <summary>
        /// Resets the whole assignment area: hides the inputs, clears the catalog selection, and
        /// forces the filter to 0 before rebinding so the assigned grid no longer shows the old
        /// item.
        /// </summary>
        protected void btnAssignEqCancel_Click(object sender, EventArgs e)
        {
            btnAssignEqCancel.Visible = false;
            lblSerialNum.Visible = false;
            txtSerialNum.Visible = false;
            lblRoom.Visible = false;
            ddlRoom.Visible = false;
            lblAssignError.Visible = false;

            btnAssignEq.Text = "Select from Above";
            btnAssignEq.ToolTip = "Select a piece of equipment from Catalog Equipment Edit Above first.";
            ResetGvEquipmentInfoSelection(sender, e);
            SqlAssignedEquipDS.SelectParameters["equipmentCatalogKeyId"].DefaultValue = "0";
            gvAssignedEquipment.DataBind();
        }

        /// <summary>
        /// Setting btnCancel.Text to the empty string makes btnCancel_Click take its reset branch,
        /// which also sets btnAdd back to Add Equipment. Setting btnAddGroup.Text to Cancel makes
        /// btnAddGroup_Click hide the group editor. SetButtonText then labels the group buttons for
        /// the new choice.
        /// </summary>
        protected void ddlEqGroupSel_SelectedIndexChanged(object sender, EventArgs e)
        {
            txtError.Visible = false;
            if (ddlEqGroupSel.SelectedIndex == 0 && gvEquipmentInfo.SelectedIndex < 0)
            {
                btnAdd.Visible = false;
                lblEdit.Visible = true;
            }
            else
            {
                btnAdd.Visible = true;
                lblEdit.Visible = false;
            }

            btnAdd.Text = "Cancel";
            btnCancel.Text = "";
            btnCancel_Click(sender, e);

            btnAddGroup.Text = "Cancel";
            btnAddGroup_Click(sender, e);
            SetButtonText();
        }

        /// <summary>
        /// Closes any open group editor and relabels the group buttons; it does not touch the
        /// catalog edit form.
        /// </summary>
        protected void ddlEqGroup_SelectedIndexChanged(object sender, EventArgs e)
        {

            btnAddGroup.Text = "Cancel";
            btnAddGroup_Click(sender, e);
            SetButtonText();
        }

        /// <summary>
        /// Index 0 is the no-group entry, so only a real group offers rename and delete.
        /// </summary>
        private void SetButtonText()
        {
            if (ddlEqGroupSel.SelectedIndex > 0)
            {
                btnAddGroup.Text = "Edit Group Name";
                btnSaveGroup.Text = "Delete Group";
                btnSaveGroup.Visible = true;
            }
            else
            {
                btnAddGroup.Text = "Add New Group";
                btnSaveGroup.Visible = false;
            }
        }

        /// <summary>
        /// Four states. Edit Group Name opens the editor with the current name. Add New Group opens
        /// it empty. Confirm Delete deletes the selected group. Any other text closes the editor
        /// and relabels the buttons through SetButtonText.
        /// </summary>
        protected void btnAddGroup_Click(object sender, EventArgs e)
        {
            if (btnAddGroup.Text.Equals("Edit Group Name"))
            {
                btnSaveGroup.Text = "Save Changes";
                btnSaveGroup.Visible = true;
                txtAddGroup.Text = ddlEqGroupSel.SelectedItem.Text;
                txtAddGroup.Visible = true;
                txtAddGroup.Focus();
                lblAddGroup.Visible = true;
                btnAddGroup.Text = "Cancel";
            }
            else if (btnAddGroup.Text.Equals("Add New Group"))
            {
                btnSaveGroup.Text = "Add Group";
                btnSaveGroup.Visible = true;
                txtAddGroup.Text = "";
                txtAddGroup.Visible = true;
                txtAddGroup.Focus();
                lblAddGroup.Visible = true;
                btnAddGroup.Text = "Cancel";
            }
            else if (btnAddGroup.Text.Equals("Confirm Delete"))
            {
                int groupKeyId;
                int.TryParse(ddlEqGroupSel.SelectedValue, out groupKeyId);
                // A key of 0 or an unparsable value deletes nothing.
                if (groupKeyId > 0)
                {
                    resourceGroupsDB groupDb = new resourceGroupsDB();
                    groupDb.Delete(groupKeyId);
                }
                btnAddGroup.Text = "Cancel";
                // Cancel matches no branch above, so this recursive call closes the editor.
                btnAddGroup_Click(sender, e);
                // Rebinding first lets SetButtonText see the list without the deleted group.
                ddlEqGroupSel.DataBind();
                SetButtonText();
            }
            else
            {
                btnSaveGroup.Visible = false;
                txtAddGroup.Text = "";
                txtAddGroup.Visible = false;
                lblAddGroup.Visible = false;
                SetButtonText();
            }
        }

        /// <summary>
        /// Save Changes renames the selected group, and Add Group inserts one. Cancel and Delete
        /// Group drive the delete confirmation. Every path except Delete Group ends by closing the
        /// editor through btnAddGroup_Click.
        /// </summary>
        protected void btnSaveGroup_Click(object sender, EventArgs e)
        {
            if (btnSaveGroup.Text.Equals("Save Changes"))
            {
                int groupKeyId;
                int.TryParse(ddlEqGroupSel.SelectedValue, out groupKeyId);
                resourceGroupsDB groupDb = new resourceGroupsDB();

                var updateData = new { resourceGroupName = txtAddGroup.Text };

                groupDb.Update(updateData, groupKeyId);

                // Both group dropdowns are rebound so the edit form's group list matches the
                // selector.
                ddlEqGroupSel.DataBind();
                ddlGroupsKeyId.DataBind();
            }
            else if (btnSaveGroup.Text.Equals("Add Group"))
            {
                resourceGroupsDB groupDb = new resourceGroupsDB();
                var insertData = new { resourceGroupName = txtAddGroup.Text };
                groupDb.Insert(insertData);
                ddlEqGroupSel.DataBind();
                ddlGroupsKeyId.DataBind();
            }
            else if (btnSaveGroup.Text.Equals("Cancel"))
            {
                btnAddGroup.Text = "Cancel";
                btnAddGroup_Click(sender, e);
            }
            else if (btnSaveGroup.Text.Equals("Delete Group"))
            {
                // Starts delete confirmation: btnAddGroup becomes the confirm button and this
                // button becomes the way out.
                btnSaveGroup.Text = "Cancel";
                btnAddGroup.Text = "Confirm Delete";
                // Returning early keeps the confirmation labels from being overwritten by the
                // reset below.
                return;
            }
            else
            {
                btnSaveGroup.Text = "Save";
            }
            // Reset matches no branch in btnAddGroup_Click, so the call below closes the editor
            // and SetButtonText restores the labels.
            btnAddGroup.Text = "Reset";
            txtAddGroup.Visible = false;
            lblAddGroup.Visible = false;
            btnSaveGroup.Visible = false;

            btnAddGroup_Click(sender, e);
        }

        protected void btnShowUpload_Click(object sender, EventArgs e)
        {
            pnlUpload.Visible = false;
        }

        /// <summary>
        /// Saves each posted .jpg or .png file under ~/EquipmentImages using only its file name.
        /// Other files are skipped, and an existing file with the same name is replaced.
        /// </summary>
        protected void btnUploadImage_Click(object sender, EventArgs e)
        {
            if (fluEquipmentImage.PostedFiles.Count < 1)
            {
                return;
            }
            foreach (HttpPostedFile uploadedFile in fluEquipmentImage.PostedFiles)
            {
                string fileName = Path.GetFileName(uploadedFile.FileName);
                if (!HasExtension(fileName, ".jpg", ".png"))
                {
                    continue;
                }
                uploadedFile.SaveAs(Server.MapPath("~/EquipmentImages/") + fileName);
            }
        }

        /// <summary>
        /// Handles only the first posted file, and only a .pdf. Before overwriting a file of the
        /// same name, it copies the old one aside: for Spec.pdf the copy is Spec.pdf followed by a
        /// yyyyMMdd_HHmmss timestamp and .bak. It then refills the datasheet list.
        /// </summary>
        protected void btnUploadDatasheet_Click(object sender, EventArgs e)
        {
            if (fluEquipmentDatasheet.PostedFiles.Count < 1)
            {
                return;
            }

            string fileName = Path.GetFileName(fluEquipmentDatasheet.FileName);
            if (!HasExtension(fileName, ".pdf"))
            {
                return;
            }
            HttpPostedFile uploadedFile = fluEquipmentDatasheet.PostedFile;
            string datasheetFilepath = Server.MapPath("~/Datasheets/");
            if (System.IO.File.Exists(datasheetFilepath + fileName))
            {
                string backup = datasheetFilepath + fileName + (DateTime.Now.ToString("yyyyMMdd_HHmmss.bak", CultureInfo.InvariantCulture));
                System.IO.File.Copy(datasheetFilepath + fileName, backup);
            }
            uploadedFile.SaveAs(datasheetFilepath + fileName);
            FillDataSheetListBox();

        }

        /// <summary>
        /// Maps each configured connection string name to its connection string; two entries with
        /// the same name would make Add throw.
        /// </summary>
        private Dictionary<string, string> GetDbConnections()
        {
            Dictionary<string, string> retValue = new Dictionary<string, string>();
            foreach (ConnectionStringSettings cs in ConfigurationManager.ConnectionStrings)
            {
                string tst = cs.Name;
                retValue.Add(tst, cs.ConnectionString);
            }
            return retValue;
        }

        protected void ddlTerm_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Path.GetExtension returns the last extension with its dot, so callers pass extensions
        /// with the dot. Photo.JPG matches .jpg, while photo.jpg.zip yields .zip and fails. Null or
        /// empty names return false.
        /// </summary>
        private static bool HasExtension(string fileName, params string[] extensions)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            string extension = Path.GetExtension(fileName);
            return extensions.Any(x => string.Equals(x, extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Opens a new connection for each call; the using blocks dispose the command and
        /// connection even if execution throws.
        /// </summary>
        private static void ExecuteParameterizedNonQuery(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

    }
}
