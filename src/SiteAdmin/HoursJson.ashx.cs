/*
 * HTTP handler that returns, for the start and end query range, a JSON array of the room-hours
 * events for the CrnCode and TermId held in CalendarState, followed by the site open hours. It
 * stores the returned room-hours ids in Session "idList", which the AdminPage page methods check
 * before changing or deleting an event, so the handler needs session access.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using System.Reflection;
using log4net;
using ThreeDLabManager.Entity;
using ThreeDLabManager.Models;

namespace ThreeDLabManager.SiteAdmin
{
    public class HoursJson : CalendarState, IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            
            log.Debug("Entering HoursJson.ashx");
    
            CalendarState cs = new CalendarState();
            DateTime dt = new DateTime();
            // A missing or unparsable value leaves dt at DateTime.MinValue, and that becomes the
            // range bound.
            DateTime.TryParse(context.Request.QueryString["start"], out dt);
            DateTime CalStart = dt;
            cs.CalendarStartDate = dt;
            DateTime.TryParse(context.Request.QueryString["end"], out dt);
            DateTime CalEnd = dt;
            cs.CalendarEndDate = dt;
            List<int> idList = new List<int>();

            string jsonString = "[";

            IEnumerable<RoomHours> items = RoomHours.GetRoomHoursByStartEndDateCrn(CalStart, CalEnd, CrnCode, TermId);
            foreach (RoomHours eachItem in items)
            {
                jsonString += eachItem.convertCalendarEventIntoJsonString();
                idList.Add(eachItem.RoomHoursKeyId);

            }
            // The list is replaced on every request, so only events from the most recently fetched
            // range can be edited.
            context.Session["idList"] = idList;

            {
                IEnumerable<SiteHours> sitehours = SiteHours.GetSiteOpenHours(CalStart, CalEnd);

                foreach (SiteHours eachItem in sitehours)
                {
                    jsonString += eachItem.convertSiteHoursIntoJsonString(true);
                }
                //Check if string ends with a comma.
                if (jsonString.EndsWith(","))
                {
                    // Cuts the final comma, so "[a,b," becomes "[a,b" and the closing bracket
                    // below completes the array.
                    jsonString = jsonString.Substring(0, jsonString.Length - 1);
                }
                jsonString += "]";
                context.Response.Write(jsonString);
            }

        }
    }
}
