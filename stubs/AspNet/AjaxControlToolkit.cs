// Stand-in for AjaxControlToolkit (not served by any registry here): only the CalendarExtender
// that the usage grid declares. It keeps its target and selected date; it renders no popup, so
// the date is typed into the target TextBox.
using System;
using System.Web.UI;

namespace AjaxControlToolkit
{
    public class CalendarExtender : Control
    {
        public string TargetControlID { get; set; }
        public string Format { get; set; }

        public DateTime? SelectedDate
        {
            get { return (DateTime?)ViewState["SelectedDate"]; }
            set { ViewState["SelectedDate"] = value; }
        }
    }
}
