using System.Web;

namespace ThreeDLabManager.AppCode
{
    //this variation is simply because our JSON isn't coming in correctly,
    //the Start and End are only coming in with date information.
    public class ImproperCalendarEvent
    {
        public int id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string start { get; set; }
        public string end { get; set; }
        public string userId { get; set; }
        public string color { get; set; }
        public string textColor { get; set; }
        public bool editable { get; set; } //editable by current user
        public int equipmentKeyId { get; set; }
        /// <summary>
        /// deleteEvent reads only eventKeyId and description from this class; start and end stay
        /// raw strings.
        /// </summary>
        public int eventKeyId { get; set; }
        public string crn { get; set; }
    }
}
