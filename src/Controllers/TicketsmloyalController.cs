/*
 * Serves ticket pages for signed-in users and returns one ticket's data as JSON from a single
 * stored procedure. ViewTicketDetail checks access with CanViewTicket against the session UserID,
 * then reads the procedure's result sets into one object.
 */
using bralenia.Models;
using System;
using System.Data;
using System.Web;
using System.Web.Mvc;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Transactions;

namespace bralenia.Controllers
{
    [SessionTimeout]
    public class TicketsmloyalController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }



        [HttpGet]
        public ActionResult mloyaldashboard()
        {
            return View();
        }

        [HttpGet]
        public ActionResult brimetecViewTicket(int ticketid)
        {
            ViewBag.ticketid = ticketid;
            return View();
        }


        [HttpGet]
        public JsonResult ViewTicketDetail(int ticketid)
        {
            var cmd = new SqlCommand();
            cmd.CommandText = "[dbo].[_sp_select_ticket_by_ticketid]";
            cmd.CommandType = CommandType.StoredProcedure;
            using (var db = new DefaultContext())
            {
                // A ticket the user may not view is answered as no ticket.
                cmd.Parameters.AddWithValue("@ticket_id", db.CanViewTicket(ticketid, Session["UserID"].ToString()) ? ticketid : 0);
            }

            // The With types follow the order of the procedure's result sets: main record,
            // details, files, then replies.
            var results = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                .With<TicketMain>()
                .With<TicketDetail>()
                .With<TicketFiles>()
                .With<TicketReply>()
                .Execute();

            return Json(results, JsonRequestBehavior.AllowGet);
        }

    }
}
