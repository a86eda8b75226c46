/*
 * Builds the site's navigation bar as an HTML string from the menuItems table, filtered by the
 * numeric role stored in the session. BuildMenu fetches the top-level items. Each item that has
 * children becomes a dropdown holding those children, and every other item becomes a plain link.
 * GetMenuItems runs one query per call, so a menu with three dropdowns costs four queries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Configuration;
using System.Data.SqlClient;
using log4net;

namespace ThreeDLabManager.Entity
{
    public class MenuItems
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        #region public properties
        public int MenuItemsKeyId { get; set; }

        public string MenuText { get; set; }

        public string MenuTarget { get; set; }

        public int MenuItemOrder { get; set; }

        public string MenuItemDescription { get; set; }

        public int MenuItemParentId { get; set; }

        public int UserMinimumRole { get; set; }

        public int UserMaximumRole { get; set; }

        public bool InActive { get; set; }

        /// <summary>
        /// Number of rows in v_menuItems whose parent is this item. Any value above 0 makes
        /// BuildMenu render the item as a dropdown.
        /// </summary>
        public int HasChildren { get; set; }
        #endregion

        internal static string BuildMenu(HttpContext context)
        {
            // The session value userRole must be present. Text that does not parse as an integer
            // leaves role at 0.
            string roleText = context.Session["userRole"].ToString();
            int role = 0;
            int.TryParse(roleText, out role);

            // Parent id 0 selects the top-level items.
            List<MenuItems> level1 = GetMenuItems(0, role, context);
            string ret = "<ul class=\"nav navbar-nav\"> ";
            int itemsCount = 0;

            // Only two levels are rendered. Children inside a dropdown are written as plain links
            // even if they have children of their own.
            foreach (MenuItems item in level1)
            {
                if (item.HasChildren > 0)
                {
                    ret += "<li class=\"dropdown\"> " +
                           "<a href=\"#\" class=\"dropdown-toggle\" data-toggle=\"dropdown\" role=\"button\" aria-expanded=\"false\">" +
                           item.MenuText + " <span class=\"caret\"></span></a> " +
                           "<ul class=\"dropdown-menu\" role=\"menu\"> ";
                    List<MenuItems> level2 = GetMenuItems(item.MenuItemsKeyId, role, context);
                    foreach (MenuItems item2 in level2)
                    {
                        // ToAbsolute turns an app-relative target such as ~/Calendar.aspx into a
                        // path rooted at the application's virtual directory.
                        ret += "<li><a href=\"" + VirtualPathUtility.ToAbsolute(item2.MenuTarget) + "\">" + item2.MenuText + "</a></li>";
                        itemsCount++;
                    }
                    ret += "</ul></li>";
                }
                else
                {
                    ret += "<li><a href=\"" + VirtualPathUtility.ToAbsolute(item.MenuTarget) + "\">" + item.MenuText + "</a></li>";
                    itemsCount++;
                }

            }
            ret += "</ul>";
            return ret;
        }

        private static List<MenuItems> GetMenuItems(int parentId, int role, HttpContext context)
        {
            List<MenuItems> retVal = new List<MenuItems>();
            SqlConnection sqlConn = new SqlConnection(connectionString);
            SqlCommand sqlCmd;
            string sql = "SELECT m.menuItemsKeyId, m.menuText, m.menuTarget, m.menuItemOrder, m.menuItemDescription, m.menuItemParentId,m.userMinimumRole, ";
            // hasChildren is counted from the v_menuItems view, without the role and inActive
            // filters that are applied to this list.
            sql += "m.userMaximumRole, (SELECT COUNT(*) FROM [v_menuItems] v WHERE (v.[menuItemParentId] = m.[menuItemsKeyId])) AS hasChildren ";
            // An item is shown when the role lies within its inclusive range. With min 1 and max
            // 5, roles 1 through 5 see it and role 0 does not.
            sql += " FROM menuItems m WHERE m.menuItemParentId = @parentId AND m.userMinimumRole <= @role AND m.userMaximumRole >= @role ";
            // menuItemOrder sets each item's position. All rows share one parent, so the first
            // sort key does not change the order.
            sql += " AND (m.inActive = 0) ORDER BY m.menuItemParentId, m.menuItemOrder;";

            sqlCmd = new SqlCommand(sql, sqlConn);
            sqlCmd.Parameters.AddWithValue("@parentId", parentId);
            sqlCmd.Parameters.AddWithValue("@role", role);

            try
            {
                sqlConn.Open();
                SqlDataReader reader = sqlCmd.ExecuteReader();
                while (reader.Read())
                {
                    MenuItems item = new MenuItems();
                    item.MenuItemsKeyId = (int)reader["menuItemsKeyId"];
                    // The direct casts throw on NULL columns. The exception is caught below and
                    // logged, and the items read so far are returned.
                    item.MenuText = (string)reader["menuText"];
                    item.MenuTarget = (string)reader["menuTarget"];
                    item.MenuItemOrder = (int)reader["menuItemOrder"];
                    item.MenuItemDescription = (string)reader["menuItemDescription"];
                    item.MenuItemParentId = (int)reader["menuItemParentId"];
                    item.UserMinimumRole = (int)reader["userMinimumRole"];
                    item.UserMaximumRole = (int)reader["userMaximumRole"];
                    // Always false, because the query returns only rows with inActive = 0.
                    item.InActive = false;
                    item.HasChildren = (int)reader["hasChildren"];
                    retVal.Add(item);
                }
            }
            catch (Exception ex)
            {
                log.Fatal("SQL Error ", ex);
            }
            finally
            {
                if (sqlConn.State.ToString().Equals("Open"))
                {
                    sqlConn.Close();
                }
            }
            return retVal;
        }

    }
}
