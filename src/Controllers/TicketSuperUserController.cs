/*
 * Serves the ticket administration screens: view actions return pages, and JSON actions run stored
 * procedures through DefaultContext.MultipleResults and return the lists that Execute produces,
 * one list per With call. TicketDashboard builds a flat node list that links groups, users and
 * per-user status counts through parent ids, and passes it to its view as JSON. Upload saves
 * posted files under ~/Uploads/TicketFiles and returns each file's name and generated id.
 * SaveTicket and UpdateTicket receive those pairs back, pass them to the database as a table, join
 * them again to find the saved files, and attach the files to the mail built from the HTML
 * templates under ~/Template. Many actions read Session values (UserID, UserName, Settings) and
 * call ToString on them, so those values must be present or the call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;
using bralenia.Models;
using bralenia.Areas.Admin.Data;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Net.Mail;
using Newtonsoft.Json.Linq;

namespace bralenia.Controllers
{
    /// <summary>
    /// Every action in the class runs under the class-level SessionTimeout filter, and none of them
    /// checks the Session values it reads.
    /// </summary>
    [SessionTimeout]
    public class TicketSuperUserController : Controller
    {
        SqlConnection con;
        private void connection()
        {
            string constr = ConfigurationManager.ConnectionStrings["DefaultConnection"].ToString();
            con = new SqlConnection(constr);
        }
        [HttpGet]
        public ActionResult Home()
        {
            return View();
        }
        [HttpGet]
        public ActionResult AdminNewTicket()
        {
            return View();
        }
        /// <summary>
        /// Builds a three-level tree in one flat list: groups have parent "#", users have their
        /// group_id as parent, and each user gets one child node per status whose id is user_id,
        /// "|$|", status_id. For user "u7" and status 3 that gives id "u7|$|3", status "3", parent
        /// "u7". Group nodes use the numeric group_id as a string, which matches the parent value
        /// written on user nodes. The per-user status query opens a new context for each user, so a
        /// page with N users runs N+2 queries.
        /// </summary>
        [HttpGet]
        public ActionResult TicketDashboard(int? ID, string filtertype = "", string days = "", string VType = "", string ticketno = "")
        {
            List<TreeViewNode> model = new List<TreeViewNode>();
            admintreeview atv = new admintreeview();
            using (var db = new DefaultContext())
            {
                // The left joins keep groups that have no users or no tickets;
                // count(mt.assigned_to) counts only joined tickets with last_status 1. A group
                // whose two users hold 3 and 0 such tickets shows "(3)", and an empty group shows
                // "(0)". Group 1 and groups whose status_flag is not 1 are left out.
                atv.grouplist = db.Database.SqlQuery<group_list>(" select g.group_id, g.group_name, count(mt.assigned_to) as [Count] from mst_group g left join mst_user u on g.group_id = u.group_id left join mst_ticket mt on mt.assigned_to = u.user_id and mt.last_status=1  " +
                    "where g.group_id not in (1) and g.status_flag = 1 group by g.group_id, g.group_name order by group_name asc", "").ToList();

                // Each active user outside group 1 gets a count of the tickets assigned to them
                // with last_status 1, and users with none get 0 through the left join.
                atv.userlist = db.Database.SqlQuery<user_list_tree>("select u.row_id, u.user_name,u.group_id,u.user_id,count(mt.assigned_to) as [Count] from mst_user u " +
                    "left join mst_ticket mt on mt.assigned_to=u.user_id and mt.last_status=1 " +
                    "where  u.status_flag=1 and group_id not in(1) group by u.row_id, u.user_name, u.group_id, u.user_id order by u.user_name asc ", "").ToList();
            }

            // Group nodes sit at the root, and their text shows the count in brackets while
            // leveltext keeps the bare name.
            foreach (group_list group in atv.grouplist)
            {
                model.Add(new TreeViewNode
                {
                    id = group.group_id.ToString(),
                    status = "",
                    parent = "#",
                    text = group.group_name + " (" + group.count.ToString() + ")",
                    leveltext = group.group_name
                });
            }
            // User nodes hang under their group through parent = group_id, so a user whose group
            // is left out by the first query has no parent node in the list.
            foreach (user_list_tree user in atv.userlist)
            {
                model.Add(new TreeViewNode
                {
                    id = user.user_id,
                    status = "",
                    parent = user.group_id.ToString(),
                    text = user.user_name + " (" + user.count.ToString() + ")",
                    leveltext = user.user_name
                });
                using (var db = new DefaultContext())
                {
                    // Because mst_status is on the left side of the join, every status appears
                    // once for each user, with count 0 when the user has no ticket in that status.
                    List<TicketSummaryAdmin> status = db.Database.SqlQuery<TicketSummaryAdmin>(" select ms.status_id, ms.status_name as [type], count(mt.last_status) as [Count] FROM mst_status ms " +
                        " left join mst_ticket mt on ms.status_id=mt.last_status and mt.assigned_to=@assigned_to " +
                        " GROUP BY ms.status_name, ms.status_id", new SqlParameter("@assigned_to", user.user_id)).ToList();
                    foreach (TicketSummaryAdmin ts in status)
                    {
                        model.Add(new TreeViewNode
                        {
                            id = user.user_id + "|$|" + ts.status_id,
                            status = Convert.ToString(ts.status_id),
                            parent = user.user_id,
                            text = ts.type + " (" + ts.count.ToString() + ")",
                            leveltext = ts.type
                        });
                    }
                }
            }
            // The whole tree goes to the view as one JSON string, and the filter arguments are
            // passed through unchanged for the view to use.
            ViewBag.Json = new JavaScriptSerializer().Serialize(model);
            ViewBag.Type = VType;
            ViewBag.Days = days;
            ViewBag.filtertype = filtertype;
            // A missing ID becomes status 0.
            if (ID != null)
            {
                ViewBag.Status = ID;
            }
            else
            {
                ViewBag.Status = 0;
            }
            return View();
        }

        /// <summary>
        /// Passes only the ticket id to the page; ViewTicketDetail returns that ticket's data as
        /// JSON.
        /// </summary>
        [HttpGet]
        public ActionResult ViewTicket(string ticketid)
        {
            ViewBag.ticketid = ticketid;
            return View();
        }

        [HttpPost]
        public JsonResult ticketdata()
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_TicketData_admin]",
                CommandType = CommandType.StoredProcedure
            };
            // Session["UserID"] identifies the caller; if it is absent, ToString throws before the
            // procedure runs.
            cmd.Parameters.AddWithValue("@user_id", Session["UserID"].ToString());
            var results = new DefaultContext()
            .MultipleResults(cmd).With<Assignee>().With<Priority>().With<Brand>().With<Buttons>().Execute();
            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns the ticket header, its detail rows, its files and its replies as four lists, in
        /// that order.
        /// </summary>
        [HttpGet]
        public JsonResult ViewTicketDetail(int ticketid)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_ticket_by_ticketid]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@ticket_id", ticketid);
            var results = new DefaultContext()
            .MultipleResults(cmd).With<TicketMain>().With<TicketDetail>().With<TicketFiles>().With<TicketReply>().Execute();
            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns one AllTicket list and then two TicketSummary lists, because TicketSummary is
        /// registered twice, one for each summary result set.
        /// </summary>
        [HttpGet]
        public JsonResult AllTickets(string user_id)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@assigned_to", user_id);
            // The sort value is the second '$'-separated field of Session["Settings"]: "a$b$c"
            // gives "b". A Settings value with no '$' has no second field, and indexing [1] throws
            // IndexOutOfRangeException. The other list actions below read the sort value the same
            // way.
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            



            var results = new DefaultContext()
          .MultipleResults(cmd).With<AllTicket>().With<TicketSummary>().With<TicketSummary>().Execute();

            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Same as AllTickets, with a ticket-type filter, and returns only one summary list after
        /// the tickets.
        /// </summary>
        [HttpGet]
        public JsonResult AllTickets_myview(string user_id, string tickettype)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket_myview]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@assigned_to", user_id);
            cmd.Parameters.AddWithValue("@tickettype", tickettype);
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var results = new DefaultContext()
            .MultipleResults(cmd).With<AllTicket>().With<TicketSummary>().Execute();

            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns only the ticket list for a group, with no summary sets.
        /// </summary>
        [HttpGet]
        public JsonResult AllTicketsgroup(string group_id)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket_group]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@group_id", group_id);
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var results = new DefaultContext()
        .MultipleResults(cmd).With<AllTicket>().Execute();
            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Group view filtered by ticket type; unlike AllTicketsgroup, it also sends the session
        /// user id.
        /// </summary>
        [HttpGet]
        public JsonResult AllTicketsgroup_myview(string group_id, string tickettype)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket_group_myview]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@group_id", group_id);
            cmd.Parameters.AddWithValue("@tickettype", tickettype);
            cmd.Parameters.AddWithValue("@user_id", Session["UserID"].ToString());
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var results = new DefaultContext()
        .MultipleResults(cmd).With<AllTicket>().Execute();
            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The days and filtertype strings go to the procedure as text, without parsing; what they
        /// mean is up to the procedure.
        /// </summary>
        [HttpGet]
        public JsonResult Allticketswithdate(string days, string filtertype)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket_withdate]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@days", days);
            cmd.Parameters.AddWithValue("@filtertype", filtertype);
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var results = new DefaultContext()
        .MultipleResults(cmd).With<AllTicket>().Execute();
            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns tickets across all users together with a summary list.
        /// </summary>
        [HttpGet]
        public JsonResult AllUserTickets()
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket_all]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);            
            var results = new DefaultContext()
        .MultipleResults(cmd).With<AllTicket>().With<TicketSummary>().Execute();
            JsonResult j = Json(results, JsonRequestBehavior.AllowGet);
            // Raises the serializer's length limit so a large all-user ticket list does not fail
            // during JSON serialization; the other actions keep the default limit.
            j.MaxJsonLength = int.MaxValue;
            return j;
        }

        /// <summary>
        /// Creates a ticket through _sp_InsertTicket, reads back one TicketUpdateData row, fills
        /// the mail template with it and returns the ticket number taken from that row, not the
        /// ticket_id argument. ValidateInput(false) lets comment and subject carry HTML markup
        /// without request validation rejecting them, and the comment text is inserted into the
        /// mail body as it is.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult SaveTicket(string ticket_id, string assignee, string comment, string laststatus, string subject, string brand, string attached_files,string ccs, string priority)
        {
            // attached_files is a JSON array of objects turned into a DataTable whose columns
            // follow the property names. If the first column of the first row is "0", that row is
            // a placeholder and is removed, so
            // [{"fileuniqueid":"0","filename":""},{"fileuniqueid":"U1","filename":"a.pdf"}] leaves
            // only the U1 row. An empty array has no row 0, and indexing it throws.
            DataTable dtfilelist = JsonConvert.DeserializeObject<DataTable>(attached_files);
            if (dtfilelist.Rows[0][0].ToString() == "0")
            {
                dtfilelist.Rows.RemoveAt(0);
            }

            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_InsertTicket]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@ticket_id", ticket_id);
            cmd.Parameters.AddWithValue("@generated_by", Session["UserID"].ToString());
            cmd.Parameters.AddWithValue("@assigned_to", assignee);
            cmd.Parameters.AddWithValue("@last_status", laststatus);
            cmd.Parameters.AddWithValue("@comment", comment);
            cmd.Parameters.AddWithValue("@subject", subject);
            // SqlClient sends a DataTable as a table-valued parameter, so the column names and
            // order must match the table type the procedure expects.
            cmd.Parameters.AddWithValue("@filelist", dtfilelist);
            cmd.Parameters.AddWithValue("@brand", brand);
            cmd.Parameters.AddWithValue("@ccs", ccs);
            cmd.Parameters.AddWithValue("@priority", priority);
            List<System.Collections.IEnumerable> results = new DefaultContext()
        .MultipleResults(cmd).With<TicketUpdateData>().Execute();
            string htmlString = "";
            // Both templates are read from disk on every call; they carry square-bracket tokens
            // that are replaced below.
            using (StreamReader reader = new StreamReader(Server.MapPath("~/Template/updateticket.html")))
            {
                htmlString = reader.ReadToEnd();
            }

            string htmlrowtemplate = "";
            using (StreamReader reader = new StreamReader(Server.MapPath("~/Template/updateticketrows.html")))
            {
                htmlrowtemplate = reader.ReadToEnd();
            }

            // A new ticket has only one row in the mail, made from the current user, today's date
            // in "MMM dd, yyyy" form and the comment.
            StringBuilder htmlstr = new StringBuilder();
            string htmlrow = htmlrowtemplate;
            htmlrow = htmlrow.Replace("[user_id]", Session["UserID"].ToString());
            htmlrow = htmlrow.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
            htmlrow = htmlrow.Replace("[comment]", comment);
            htmlstr.Append(htmlrow);

            string ticketno = "";
            // Execute returns one list per With call, so this loop runs once and reads the first
            // returned row; if the procedure returns no rows, x[0] throws.
            foreach (List<TicketUpdateData> x in results)
            {
                htmlString = htmlString.Replace("[updateticketrows]", htmlstr.ToString());
                htmlString = htmlString.Replace("[ticketno]", x[0].ticket_id.ToString());
                htmlString = htmlString.Replace("[laststatus]", x[0].last_status);
                htmlString = htmlString.Replace("[requester]", x[0].Requester);
                htmlString = htmlString.Replace("[ccs]", x[0].CCS);
                htmlString = htmlString.Replace("[Group]", x[0].Group);
                htmlString = htmlString.Replace("[Assignee]", x[0].Assignee);
                ticketno = x[0].ticket_id.ToString();
            }

            List<string> attachments = new List<string>();

            string filepaths = Server.MapPath("~/Uploads/TicketFiles/");

            // Rebuilds each stored file name the same way Upload wrote it: folder, then id, "$@$"
            // and original name. With id "U1" and name "a.pdf" the path ends in
            // "TicketFiles\U1$@$a.pdf". Path.GetFileName keeps only the last segment of the joined
            // name, so a name containing a directory separator loses everything before it.
            foreach (DataRow dr in dtfilelist.Rows)
            {
                attachments.Add(filepaths + Path.GetFileName(dr["fileuniqueid"].ToString() + "$@$" + dr["filename"].ToString()));
            }
            
            // Mail goes out only when the mail_notification app setting is exactly "1". The To
            // list is the assignee, with the current user added in front when they differ: user
            // "u5" assigning to "u9" gives "u5,u9", and a self-assigned ticket gives "u9". The ccs
            // string is sent as given.
            if (System.Configuration.ConfigurationManager.AppSettings["mail_notification"].ToString() == "1")
            {
                string tocommavalues = assignee;

                if (Session["UserID"].ToString() != assignee)
                {
                    tocommavalues = Session["UserID"].ToString() + "," + assignee;
                }
                clsHelper.fnSendMail_Success(tocommavalues, ccs, htmlString, "New Ticket : " + subject, attachments);
            }

            // This response has no JsonRequestBehavior because the action only accepts POST.
            return Json(new { success = true, responseText = ticketno });
        }

        /// <summary>
        /// Saves a reply through _sp_UpdateTicket and then builds up to two mail bodies. htmlString
        /// lists the new comment followed by every previous comment. htmlString_internal is filled
        /// only when this reply is not internal but the thread has an internal reply, and it leaves
        /// out the previous comments flagged internal. The CC addresses are then split by domain to
        /// decide who gets which body.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult UpdateTicket(string ticket_id, string assignee, string comment, string laststatus, string subject, string attached_files,string arrPrevcomments, string ccs,string replytype,string priority)
        {
            DataTable dtfilelist = JsonConvert.DeserializeObject<DataTable>(attached_files);
            if (dtfilelist.Rows[0][0].ToString() == "0")
            {
                dtfilelist.Rows.RemoveAt(0);
            }

            // arrPrevcomments follows the same placeholder-row rule as attached_files, and its
            // rows must carry user_id, created, comment, user_name and is_internalreply columns.
            DataTable dtarrPrevcomments = JsonConvert.DeserializeObject<DataTable>(arrPrevcomments);
            if (dtarrPrevcomments.Rows[0][0].ToString() == "0")
            {
                dtarrPrevcomments.Rows.RemoveAt(0);
            }

            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_UpdateTicket]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@ticket_id", ticket_id);
            cmd.Parameters.AddWithValue("@generated_by", Session["UserID"].ToString());
            cmd.Parameters.AddWithValue("@assigned_to", assignee);
            cmd.Parameters.AddWithValue("@last_status", laststatus);
            cmd.Parameters.AddWithValue("@comment", comment);
            cmd.Parameters.AddWithValue("@subject", subject);
            cmd.Parameters.AddWithValue("@filelist", dtfilelist);
            cmd.Parameters.AddWithValue("@ccs", ccs);
            cmd.Parameters.AddWithValue("@is_internalreply", replytype);
            cmd.Parameters.AddWithValue("@priority", priority);
            List<System.Collections.IEnumerable> results = new DefaultContext()
            .MultipleResults(cmd).With<TicketUpdateData>().Execute();
            // The thread counts as internal when this reply has replytype "1", or when any
            // previous comment has is_internalreply "1". For example, previous flags [0,1,0] with
            // replytype "0" make it internal.
            Boolean isinternal = false;
            if (replytype == "1") //For generating the requestor mail
            {
                isinternal = true;
            }

            if (isinternal == false)
            {
                foreach (DataRow dr in dtarrPrevcomments.Rows)
                {
                    if (dr["is_internalreply"].ToString() == "1")
                    {
                        isinternal = true;
                    }
                }
            }
            string htmlString = "";
            string htmlString_internal = "";
            using (StreamReader reader = new StreamReader(Server.MapPath("~/Template/updateticket.html")))
            {
                htmlString = reader.ReadToEnd();
                htmlString_internal = htmlString;
            }

            string htmlrowtemplate = "";
            using (StreamReader reader = new StreamReader(Server.MapPath("~/Template/updateticketrows.html")))
            {
                htmlrowtemplate = reader.ReadToEnd();
            }

            StringBuilder htmlstr = new StringBuilder();
            StringBuilder htmlstr_internal = new StringBuilder();
            string htmlrow = "";
            // When nothing in the thread is internal, a single body is built: the new comment
            // first, then the previous comments in the order the client sent them.
            if (isinternal == false)
            {
                htmlrow = htmlrowtemplate;
                htmlrow = htmlrow.Replace("[user_id]", Session["UserID"].ToString());
                htmlrow = htmlrow.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
                htmlrow = htmlrow.Replace("[comment]", comment);
                htmlrow = htmlrow.Replace("[user_name]", Session["UserName"].ToString());
                htmlstr.Append(htmlrow);

                foreach (DataRow dr in dtarrPrevcomments.Rows)
                {
                    htmlrow = htmlrowtemplate;
                    htmlrow = htmlrow.Replace("[user_id]", dr["user_id"].ToString());
                    htmlrow = htmlrow.Replace("[created]", dr["created"].ToString());
                    htmlrow = htmlrow.Replace("[comment]", dr["comment"].ToString());
                    htmlrow = htmlrow.Replace("[user_name]", dr["user_name"].ToString());
                    htmlstr.Append(htmlrow);
                }
                foreach (List<TicketUpdateData> x in results)
                {
                    htmlString = htmlString.Replace("[updateticketrows]", htmlstr.ToString());
                    htmlString = htmlString.Replace("[ticketno]", ticket_id);
                    htmlString = htmlString.Replace("[laststatus]", x[0].last_status);
                    htmlString = htmlString.Replace("[requester]", x[0].Requester);
                    htmlString = htmlString.Replace("[ccs]", x[0].CCS);
                    htmlString = htmlString.Replace("[Group]", x[0].Group);
                    htmlString = htmlString.Replace("[Assignee]", x[0].Assignee);
                    htmlString = htmlString.Replace("[requester_name]", x[0].requester_name);
                    htmlString = htmlString.Replace("[assignee_name]", x[0].assignee_name);
                }
            }
            else
            {
                // A non-internal reply in an internal thread also gets a filtered body. With
                // replytype "0" and previous flags [0,1,0], htmlString_internal holds the new
                // comment and the two comments flagged 0. When replytype is "1", this branch is
                // skipped and htmlString_internal stays as the unfilled template.
                if (replytype == "0")
                {
                    htmlrow = htmlrowtemplate;
                    htmlrow = htmlrow.Replace("[user_id]", Session["UserID"].ToString());
                    htmlrow = htmlrow.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
                    htmlrow = htmlrow.Replace("[comment]", comment);
                    htmlrow = htmlrow.Replace("[user_name]", Session["UserName"].ToString());
                    htmlstr_internal.Append(htmlrow);

                    foreach (DataRow dr in dtarrPrevcomments.Rows)
                    {
                        if (dr["is_internalreply"].ToString() == "0")
                        {
                            htmlrow = htmlrowtemplate;
                            htmlrow = htmlrow.Replace("[user_id]", dr["user_id"].ToString());
                            htmlrow = htmlrow.Replace("[created]", dr["created"].ToString());
                            htmlrow = htmlrow.Replace("[comment]", dr["comment"].ToString());
                            htmlrow = htmlrow.Replace("[user_name]", dr["user_name"].ToString());
                            htmlstr_internal.Append(htmlrow);
                        }
                    }
                    foreach (List<TicketUpdateData> x in results)
                    {
                        htmlString_internal = htmlString_internal.Replace("[updateticketrows]", htmlstr_internal.ToString());
                        htmlString_internal = htmlString_internal.Replace("[ticketno]", ticket_id);
                        htmlString_internal = htmlString_internal.Replace("[laststatus]", x[0].last_status);
                        htmlString_internal = htmlString_internal.Replace("[requester]", x[0].Requester);
                        htmlString_internal = htmlString_internal.Replace("[ccs]", x[0].CCS);
                        htmlString_internal = htmlString_internal.Replace("[Group]", x[0].Group);
                        htmlString_internal = htmlString_internal.Replace("[Assignee]", x[0].Assignee);
                        htmlString_internal = htmlString_internal.Replace("[requester_name]", x[0].requester_name);
                        htmlString_internal = htmlString_internal.Replace("[assignee_name]", x[0].assignee_name);
                    }
                }
                // In an internal thread, the full body is always built as well, including comments
                // flagged internal, so suffix-matching recipients see the whole history.
                htmlrow = htmlrowtemplate;
                htmlrow = htmlrow.Replace("[user_id]", Session["UserID"].ToString());
                htmlrow = htmlrow.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
                htmlrow = htmlrow.Replace("[comment]", comment);
                htmlrow = htmlrow.Replace("[user_name]", Session["UserName"].ToString());
                htmlstr.Append(htmlrow);

                foreach (DataRow dr in dtarrPrevcomments.Rows)
                {
                    htmlrow = htmlrowtemplate;
                    htmlrow = htmlrow.Replace("[user_id]", dr["user_id"].ToString());
                    htmlrow = htmlrow.Replace("[created]", dr["created"].ToString());
                    htmlrow = htmlrow.Replace("[comment]", dr["comment"].ToString());
                    htmlrow = htmlrow.Replace("[user_name]", dr["user_name"].ToString());
                    htmlstr.Append(htmlrow);
                }
                foreach (List<TicketUpdateData> x in results)
                {
                    htmlString = htmlString.Replace("[updateticketrows]", htmlstr.ToString());
                    htmlString = htmlString.Replace("[ticketno]", ticket_id);
                    htmlString = htmlString.Replace("[laststatus]", x[0].last_status);
                    htmlString = htmlString.Replace("[requester]", x[0].Requester);
                    htmlString = htmlString.Replace("[ccs]", x[0].CCS);
                    htmlString = htmlString.Replace("[Group]", x[0].Group);
                    htmlString = htmlString.Replace("[Assignee]", x[0].Assignee);
                    htmlString = htmlString.Replace("[requester_name]", x[0].requester_name);
                    htmlString = htmlString.Replace("[assignee_name]", x[0].assignee_name);
                }
            }

            List<string> attachments = new List<string>();

            string filepaths = Server.MapPath("~/Uploads/TicketFiles/");

            // The attachments are rebuilt from the uploaded file pairs exactly as in SaveTicket.
            foreach (DataRow dr in dtfilelist.Rows)
            {
                attachments.Add(filepaths + Path.GetFileName(dr["fileuniqueid"].ToString() + "$@$" + dr["filename"].ToString()));
            }

            if (System.Configuration.ConfigurationManager.AppSettings["mail_notification"].ToString() == "1")
            {
                string tocommavalues = assignee;

                if (Session["UserID"].ToString() != assignee)
                {
                    tocommavalues = Session["UserID"].ToString() + "," + assignee;
                }

                string mailtosend_normal = "";
                string mailtosend_internal = "";
                if (isinternal == true)
                {
                    StringBuilder internals = new StringBuilder();
                    StringBuilder externals = new StringBuilder();
                    foreach (string email in ccs.Split(',').ToArray())
                    {
                        if (email.EndsWith("@corp.example"))
                        {
                            if (internals.ToString() != "")
                            {
                                internals.Append(",");
                            }
                            internals.Append(email);
                        }
                        else
                        {
                            if (externals.ToString() != "")
                            {
                                externals.Append(",");
                            }
                            externals.Append(email);
                        }
                    }
                    mailtosend_normal = internals.ToString();
                    mailtosend_internal = externals.ToString();
                }
                // replytype "1" sends the full body with only the suffix-matching CCs. A replytype
                // "0" reply in an internal thread sends that same mail and, when other addresses
                // exist, a second mail to them with the filtered body and no CC. Every other case
                // sends the full body with all the CCs.
                if (replytype == "1")
                {
                    clsHelper.fnSendMail_Success(tocommavalues, mailtosend_normal, htmlString, "Ticket Update : " + subject, attachments);
                }
                else if (replytype == "0" && isinternal == true)
                {
                    clsHelper.fnSendMail_Success(tocommavalues, mailtosend_normal, htmlString, "Ticket Update : " + subject, attachments);
                    if (mailtosend_internal != "")
                    {
                        clsHelper.fnSendMail_Success(mailtosend_internal, "", htmlString_internal, "Ticket Update : " + subject, attachments);
                    }
                }
                
                else
                {
                    clsHelper.fnSendMail_Success(tocommavalues, ccs, htmlString, "Ticket Update : " + subject, attachments);
                }
            }
            // TempData keeps this message for the next request. The JSON response does not
            // redirect; it carries "Redirect" and the dashboard URL for the client to follow.
            TempData["UpdateMessage"] = "<strong>Ticket #" + ticket_id + "</strong> has been updated.";

            return Json(new { success = "Redirect", responseText = Url.Action("TicketDashboard", "TicketSuperUser") });
        }

        /// <summary>
        /// Runs the summary procedure with no parameters and returns its single TicketSummary list.
        /// </summary>
        [HttpGet]
        public JsonResult Dashboardsummary()
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardsummary]",
                CommandType = CommandType.StoredProcedure
            };
            var results = new DefaultContext()
                          .MultipleResults(cmd).With<TicketSummary>().Execute();

            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// days is bound as a non-nullable int, so a request without a numeric days value fails in
        /// MVC parameter binding before the action body runs.
        /// </summary>
        [HttpGet]
        public JsonResult DashboardDet(int days)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardDet]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@days", days);
            var results = new DefaultContext()
                          .MultipleResults(cmd).With<TicketSummary>().Execute();

            return Json(results, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Saves each posted file as id + "$@$" + name, where the id is Session["user_rowid"]
        /// followed by the time down to milliseconds ("yyyyMMddHHmmssfff"). The action returns the
        /// filename and fileuniqueid pairs that SaveTicket and UpdateTicket later receive in
        /// attached_files. An error returns a plain message string instead of a list, and a request
        /// with no files returns "No files selected.".
        /// </summary>
        [HttpPost]
        public JsonResult Upload()
        {
            List<files> fs = new List<files>();
            if (Request.Files.Count > 0)
            {
                try
                {
                    //  Get all files from Request object  
                    HttpFileCollectionBase files = Request.Files;
                    for (int i = 0; i < files.Count; i++)
                    {
                        HttpPostedFileBase file = files[i];
                        string fname;
                        string fuid;
                        string fulid;
                        // Checking for Internet Explorer  
                        if (Request.Browser.Browser.ToUpper() == "IE" || Request.Browser.Browser.ToUpper() == "INTERNETEXPLORER")
                        {
                            // In the Internet Explorer branch, FileName can hold the full client
                            // path, so only the part after the last backslash is kept:
                            // "C:\docs\a.pdf" becomes "a.pdf".
                            string[] testfiles = file.FileName.Split(new char[] { '\\' });
                            fname = Path.GetFileName(testfiles[testfiles.Length - 1]);
                            // If user_rowid is absent, ?. yields null and concatenation treats it
                            // as empty, so the id is just the timestamp. Files saved in the same
                            // millisecond get the same id and differ only by name.
                            fuid = Session["user_rowid"]?.ToString() + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            fulid = fuid + "$@$" + fname;
                        }
                        else
                        {
                            fname = Path.GetFileName(file.FileName);
                            fuid = Session["user_rowid"]?.ToString() + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            fulid = fuid + "$@$" + fname;
                        }
                        string fullpath = Server.MapPath("~/Uploads/TicketFiles/") + fulid;
                        // The upload folder is created if it does not exist, so the first upload
                        // on a new deployment still succeeds.
                        DirectoryInfo directoryInfo = new DirectoryInfo(Server.MapPath("~/Uploads/TicketFiles/"));
                        if (!directoryInfo.Exists)
                        {
                            directoryInfo.Create();
                        }

                        file.SaveAs(fullpath);
                        fs.Add(new files { filename = fname, fileuniqueid = fuid });
                    }
                    // Returns message that successfully uploaded  
                    return Json(fs, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    return Json("Error occurred. Error details: " + ex.Message);
                }
            }
            else
            {
                return Json("No files selected.");
            }
        }

        //Analytics
        [HttpGet]
        public ActionResult TicketAnalytics()
        {
            // Returns the analytics page; its data comes from getTicketAnalytics.
            return View();
        }

        /// <summary>
        /// from and to default to empty strings and are passed to the procedure as text, without
        /// parsing, together with the analytics type.
        /// </summary>
        [HttpGet]
        public JsonResult getTicketAnalytics(string type, string from = "", string to = "")
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_TicketAnalytics]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@type", type);
            cmd.Parameters.AddWithValue("@from", from);
            cmd.Parameters.AddWithValue("@to", to);
            var results = new DefaultContext()
            .MultipleResults(cmd).With<TicketAnalytics>().Execute();

            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Passes the selected item and the date range to the detail page, which can send them back
        /// to getTicketAnalyticsDet.
        /// </summary>
        [HttpGet]
        public ActionResult TicketAnalyticsDet(string id, string Type, string from = "", string to = "")
        {
            ViewBag.Type = Type;
            ViewBag.ID = id;
            ViewBag.from = from;
            ViewBag.to = to;
            return View();
        }

        /// <summary>
        /// Returns the matching tickets, a summary list and the analytics type rows, in that order,
        /// for one analytics item and range.
        /// </summary>
        [HttpGet]
        public JsonResult getTicketAnalyticsDet(string type, string ID, string from = "", string to = "")
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_TicketAnalyticsDet]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@type", type);
            cmd.Parameters.AddWithValue("@ID", ID);
            cmd.Parameters.AddWithValue("@from", from);
            cmd.Parameters.AddWithValue("@to", to);
            var results = new DefaultContext()
            .MultipleResults(cmd).With<AllTicket>().With<TicketSummary>().With<TicketAnalyticsType>().Execute();

            return Json(results, JsonRequestBehavior.AllowGet);
        }
    }
}
