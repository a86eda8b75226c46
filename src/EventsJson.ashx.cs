using System;
using System.Collections.Generic;
using System.Web;
using System.Reflection;
using log4net;
using ThreeDLabManager.AppCode;
using ThreeDLabManager.Entity;
using ThreeDLabManager.Models;

namespace ThreeDLabManager
{
    /// <summary>
    /// The events feed of the calendar pages: FullCalendar's start and end set the session's calendar
    /// range; the answer holds the reservations of EventDAO.getEvents and, once a course is chosen, its
    /// closed room hours. The ids of the editable reservations go into Session["idList"], which the
    /// page methods of ReservationCalendar check.
    /// </summary>
    public class EventsJson : CalendarState, IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json";

            log.Debug("Entering EventsJson.ashx");

            DateTime dt = new DateTime();
            DateTime.TryParse(context.Request.QueryString["start"], out dt);
            CalendarStartDate = dt;
            DateTime.TryParse(context.Request.QueryString["end"], out dt);
            CalendarEndDate = dt;
            List<int> idList = new List<int>();

            string jsonString = "[";

            IEnumerable<CalendarEvent> items = EventDAO.getEvents(CalendarStartDate, CalendarEndDate, CourseId, ResourceId);
            foreach (CalendarEvent eachItem in items)
            {
                jsonString += eachItem.convertCalendarEventIntoJsonString(Uid);
                if (eachItem.editable)
                {
                    idList.Add(eachItem.eventKeyId);
                }
            }
            context.Session["idList"] = idList;

            if (!String.IsNullOrWhiteSpace(CrnCode) && !CrnCode.Equals("0"))
            {
                jsonString += RoomHours.GetRoomHoursJson(CalendarStartDate, CalendarEndDate, CrnCode);
            }
            //Check if string ends with a comma.
            if (jsonString.EndsWith(","))
            {
                jsonString = jsonString.Substring(0, jsonString.Length - 1);
            }
            jsonString += "]";
            context.Response.Write(jsonString);
        }
    }
}
