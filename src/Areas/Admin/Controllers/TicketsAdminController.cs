/*
 * Serves the admin side of a ticket desk over ASP.NET MVC: a few actions return views, and the
 * rest call SQL Server stored procedures and return their result sets as JSON for the pages to
 * render. TicketDashboard builds a group, user and status tree from inline SQL queries. Upload
 * stores posted files under Uploads/TicketFiles with a unique prefix. SaveTicket and UpdateTicket
 * later get that prefix and file name back from the client, rebuild the same paths, and attach the
 * files to a notification mail built from two HTML templates. Many actions read UserID and a
 * '$'-separated Settings value from session state, so the session must hold them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using bralenia.Areas.Admin.Data;
using bralenia.Models;
using Newtonsoft.Json;
namespace bralenia.Areas.Admin.Controllers
{
    /// <summary>
    /// Placed on the class, so the filter applies to every action below.
    /// </summary>
    [SessionTimeout]
    public class TicketsAdminController : Controller
    {
        /// <summary>
        /// Set only by connection(); the actions in this controller open their own DefaultContext
        /// per query instead of using this field.
        /// </summary>
        private SqlConnection con;
        //To Handle connection related activities    
        private void connection()
        {
            // Reads the DefaultConnection entry from the configuration file; a missing entry makes
            // the indexer return null and ToString throw.
            string constr = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"].ToString();
            con = new SqlConnection(constr);
        }
        // GET: Admin/TicketsAdmin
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

        [HttpGet]
        public ActionResult TicketDashboard(int? ID, string filtertype = "", string days = "", string VType = "",string ticketno="")
        {
            // The flat node list describes a tree through each node's parent id, with "#" marking
            // a root. Groups are roots, users hang under their group id, and status nodes hang
            // under a user id.
            List<TreeViewNode> nodes = new List<TreeViewNode>();

            admintreeview tree = new admintreeview();
            using (DefaultContext dc = new DefaultContext())
            {
                // Counts only tickets whose last_status is 1, through users in each group. The
                // left joins keep groups with no users or tickets, which show a count of 0. Group
                // 1 and groups with status_flag other than 1 are left out.
                tree.grouplist = dc.Database.SqlQuery<group_list>(" select g.group_id, g.group_name, count(mt.assigned_to) as [Count] from mst_group g left join mst_user u on g.group_id = u.group_id left join mst_ticket mt on mt.assigned_to = u.user_id and mt.last_status=1  where g.group_id not in (1) and g.status_flag = 1 group by g.group_id, g.group_name order by group_name asc", "").ToList();
                // Uses the same last_status = 1 count per user. Users of group 1 are excluded,
                // which matches the group query, so every listed user's parent group id has a
                // node.
                tree.userlist = dc.Database.SqlQuery<user_list_tree>("select u.row_id, u.user_name,u.group_id,u.user_id,count(mt.assigned_to) as [Count] from mst_user u left join mst_ticket mt on mt.assigned_to=u.user_id and mt.last_status=1 where  u.status_flag=1 and group_id not in(1) group by u.row_id, u.user_name, u.group_id, u.user_id order by u.user_name asc ", "").ToList();
            }

            foreach (var item in tree.grouplist)
            {
                nodes.Add(new TreeViewNode
                {
                    id = item.group_id.ToString(),
                    status = "",
                    parent = "#",
                    text = item.group_name + " (" + item.count.ToString() + ")",
                    leveltext = item.group_name

                });


            }
            foreach (var item in tree.userlist)
            {
                nodes.Add(new TreeViewNode
                {
                    id = item.user_id,
                    status = "",
                    parent = item.group_id.ToString(),
                    text = item.user_name + " (" + item.count.ToString() + ")",
                    leveltext = item.user_name

                });
                // Opens a new context and runs one status query for each user, so the number of
                // queries grows with the user count.
                using (DefaultContext dc = new DefaultContext())
                {

                    // Starting from mst_status keeps every status, even one with no tickets for
                    // this user. Those statuses appear with count 0, so each user gets one child
                    // per status.
                    List<TicketSummaryAdmin> items =
                       dc.Database.SqlQuery<TicketSummaryAdmin>(" select ms.status_id, ms.status_name as [type], count(mt.last_status) as [Count] FROM mst_status ms  left join mst_ticket mt on ms.status_id=mt.last_status and mt.assigned_to=@assigned_to  GROUP BY ms.status_name, ms.status_id", new SqlParameter("@assigned_to", item.user_id)).ToList();
                    foreach (var sitem in items)
                    {
                        // The id joins the user and status with "|$|" so it stays unique across
                        // users. For user "u7" and status 3 the id is "u7|$|3".
                        nodes.Add(new TreeViewNode
                        {
                            id = item.user_id + "|$|" + sitem.status_id,
                            status = Convert.ToString(sitem.status_id),
                            parent = item.user_id,
                            text = sitem.type + " (" + sitem.count.ToString() + ")",
                            leveltext = sitem.type

                        });
                    }
                }

            }
            // The page reads the tree as a JSON string from ViewBag.Json rather than through a
            // model.
            ViewBag.Json = new JavaScriptSerializer().Serialize(nodes);


            ViewBag.Type = VType;
            ViewBag.Days = days;
            ViewBag.filtertype = filtertype;
            // A missing ID becomes status 0 so the view always gets a number.
            if (ID != null)
            {
                ViewBag.Status = ID;
            }
            else
            {
                ViewBag.Status = 0;
            }
            // ticketno must contain '$', or Split gives one element and index 1 throws. "N$123"
            // shows "Ticket #123 has been created", and any other prefix, such as "U$123", shows
            // the updated message. The message is raw HTML with strong tags.
            if (ticketno != "")
            {
                if (ticketno.Split('$')[0] == "N")
                {
                    ViewBag.UpdateMessage = ("<strong>Ticket #" + ticketno.Split('$')[1] + "</strong> has been created.");
                }
                else
                {
                    ViewBag.UpdateMessage = ("<strong>Ticket #" + ticketno.Split('$')[1] + "</strong> has been updated.");
                }

            }


            return View();
        }
        [HttpGet]
        public ActionResult AdminViewTicket(int ticketid, string user_id)
        {
            ViewBag.ticketid = ticketid;
            ViewBag.user_id = user_id;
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
            // The procedure receives the logged-in user, so the lists it returns can depend on
            // that user. Session["UserID"] must be set, or ToString throws.
            cmd.Parameters.AddWithValue("@user_id", Session["UserID"].ToString());
            // The result sets are read in the order the With<T> calls are chained: assignees,
            // priorities, brands, then buttons.
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<Assignee>()
                   .With<Priority>()
                   .With<Brand>().With<Buttons>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
        [HttpGet]
        public JsonResult ViewTicketDetail(int ticketid,string user_id)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_ticket_by_ticketid]",
                CommandType = CommandType.StoredProcedure
            };
            // Only the ticket id reaches the procedure; the user_id argument is accepted but not
            // passed on.
            cmd.Parameters.AddWithValue("@ticket_id",ticketid);
            // Four result sets are read in this order: ticket header, details, files and replies.
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<TicketMain>()
                   .With<TicketDetail>()
                   .With<TicketFiles>()
                   .With<TicketReply>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);
        }
        [HttpGet]
        public JsonResult AllTickets(string user_id)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket]",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@assigned_to", user_id);
           // Session["Settings"] holds '$'-separated values, and the second one is the sort
           // setting. For "a$b" the procedure receives "b". A value without '$' makes index 1
           // throw.
           cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            // The chain reads a ticket list followed by two summary sets of the same row type,
            // which stay apart by position in the returned collection.
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<AllTicket>().With<TicketSummary>().With<TicketSummary>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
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
            // Uses the same Settings split as AllTickets, so the same '$' rule applies.
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<AllTicket>().With<TicketSummary>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
        [HttpGet]
        public JsonResult AllTicketsgroup(string group_id)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket_group]",
                CommandType = CommandType.StoredProcedure
            };
            // Passes group_id as a string; whatever conversion it needs happens in the procedure.
            cmd.Parameters.AddWithValue("@group_id", group_id);
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<AllTicket>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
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
            // Unlike AllTicketsgroup, this view also passes the logged-in user, so the rows can
            // depend on both the group and that user.
            cmd.Parameters.AddWithValue("@user_id", Session["UserID"].ToString());
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<AllTicket>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
        [HttpGet]
        public JsonResult Allticketswithdate(string days, string filtertype)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket_withdate]",
                CommandType = CommandType.StoredProcedure
            };
            // days is passed as a string together with filtertype; both come from the dashboard
            // query string (TicketDashboard stores them in ViewBag).
            cmd.Parameters.AddWithValue("@days", days);
            cmd.Parameters.AddWithValue("@filtertype", filtertype);
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<AllTicket>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
        [HttpGet]
        public JsonResult AllUserTickets()
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardTicket_all]",
                CommandType = CommandType.StoredProcedure
            };
            // No user or group filter is sent, only the sort setting.
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<AllTicket>().With<TicketSummary>()
                     .Execute();



            // The whole ticket list can exceed the default JSON serializer length limit. Raising
            // MaxJsonLength to int.MaxValue lets large results serialize instead of failing.
            var obj = Json(resultSets, JsonRequestBehavior.AllowGet);
            obj.MaxJsonLength = int.MaxValue;
            return obj;

        }
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult SaveTicket(string ticket_id, string assignee, string comment, string laststatus, string subject, string brand, string attached_files, string ccs,string priority)
        {
            // attached_files is a JSON array of rows with fileuniqueid and filename columns. It
            // must hold at least one row, or the index below throws.
            DataTable dt = JsonConvert.DeserializeObject<DataTable>(attached_files);
            // A first row whose first cell is "0" is removed, so it reaches neither the @filelist
            // table parameter nor the mail attachment list.
            if (dt.Rows[0][0].ToString() == "0")
            {
                
                dt.Rows.RemoveAt(0);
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
            // The DataTable is sent as a table-valued parameter, so its columns must match the
            // table type the procedure expects.
            cmd.Parameters.AddWithValue("@filelist", dt);
            cmd.Parameters.AddWithValue("@brand", brand);
            cmd.Parameters.AddWithValue("@ccs", ccs);
            cmd.Parameters.AddWithValue("@priority", priority);
            // The procedure returns one result set with the saved ticket's number, status and the
            // names used to fill the mail template.
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                .With<TicketUpdateData>()
                .Execute();

            string TemplateContent = "";
            // The outer template holds placeholders such as [ticketno] and [updateticketrows]. The
            // rows template is one comment entry, filled once here with the current user, today's
            // date and the new comment.
            StreamReader templateReader = new StreamReader(Server.MapPath("~/Template/updateticket.html"));
            TemplateContent = templateReader.ReadToEnd();
            templateReader.Close();
            string TemplateContentRows = "";
            StreamReader templateReaderrows = new StreamReader(Server.MapPath("~/Template/updateticketrows.html"));
            TemplateContentRows = templateReaderrows.ReadToEnd();
            templateReaderrows.Close();
            StringBuilder s = new StringBuilder();
            string TemplateContentRow = TemplateContentRows;
            TemplateContentRow = TemplateContentRow.Replace("[user_id]", System.Web.HttpContext.Current.Session["UserID"].ToString());
            TemplateContentRow = TemplateContentRow.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
            // The comment is inserted as raw HTML; ValidateInput(false) on the action lets markup
            // through request validation.
            TemplateContentRow = TemplateContentRow.Replace("[comment]", comment);
            s.Append(TemplateContentRow);
            string ticketnoreply = "";
            // Only the first row of each result set fills the template. Replace leaves nothing to
            // change after the first pass, so extra result sets change nothing, but they would
            // overwrite ticketnoreply. An empty set makes obj[0] throw.
            foreach (List<TicketUpdateData> obj in resultSets)
            {
                TemplateContent = TemplateContent.Replace("[updateticketrows]", s.ToString());
                TemplateContent = TemplateContent.Replace("[ticketno]", obj[0].ticket_id.ToString());
                TemplateContent = TemplateContent.Replace("[laststatus]", obj[0].last_status);
                TemplateContent = TemplateContent.Replace("[requester]", obj[0].Requester);
                TemplateContent = TemplateContent.Replace("[ccs]", obj[0].CCS);
                TemplateContent = TemplateContent.Replace("[Group]", obj[0].Group);
                TemplateContent = TemplateContent.Replace("[Assignee]", obj[0].Assignee);
                ticketnoreply = obj[0].ticket_id.ToString();
            }
            List<string> filelist = new List<string>();
            string Fulllocation = Server.MapPath("~/Uploads/TicketFiles/");
            // Rebuilds each saved path the same way Upload named the file: the upload folder, then
            // fileuniqueid, then "$@$", then the original name.
            foreach (DataRow row in dt.Rows) // Loop over the rows.
            {
                filelist.Add(Fulllocation + row["fileuniqueid"].ToString() + "$@$" + row["filename"].ToString());
            }



            // Mail goes out only when the mail_notification app setting is exactly "1". A missing
            // setting makes ToString throw.
            if (System.Configuration.ConfigurationManager.AppSettings["mail_notification"].ToString() == "1")
            {

                string toemails = assignee;
                // The sender is added only when the sender and assignee differ, so one person is
                // not listed twice. User "u1" assigning to "u2" gives "u1,u2", while "u2"
                // assigning to themselves gives "u2".
                if (Session["UserID"].ToString() != assignee)
                {
                    toemails = Session["UserID"].ToString() + "," + assignee;
                }
                clsHelper.fnSendMail_Success(toemails, ccs, TemplateContent, "New Ticket : " + subject, filelist);
            }

            // ticketnoreply is the ticket number from the procedure, which the client can use to
            // build a value such as "N$123" for TicketDashboard.
            return Json(new { success = true, ticketnoreply = ticketnoreply });

        }
        /// <summary>
        /// Has no HttpGet or HttpPost attribute, so MVC accepts either verb here.
        /// </summary>
        [ValidateInput(false)]
        public JsonResult UpdateTicket(string ticket_id, string assignee, string comment, string laststatus, string subject, string attached_files, string arrPrevcomments, string ccs)
        {
            DataTable dt = JsonConvert.DeserializeObject<DataTable>(attached_files);
            if (dt.Rows[0][0].ToString() == "0")
            {
                dt.Rows.RemoveAt(0);
            }
            // arrPrevcomments follows the same rule as attached_files: at least one row, and a
            // leading row whose first cell is "0" is dropped. Its remaining rows need user_id,
            // created and comment columns.
            DataTable dtcom = JsonConvert.DeserializeObject<DataTable>(arrPrevcomments);
            if (dtcom.Rows[0][0].ToString() == "0")
            {
                dtcom.Rows.RemoveAt(0);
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
            cmd.Parameters.AddWithValue("@filelist", dt);
            // Unlike SaveTicket, no brand or priority is sent, and the previous comments go only
            // into the mail, not to the procedure.
            cmd.Parameters.AddWithValue("@ccs", ccs);
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                .With<TicketUpdateData>()
                .Execute();
            string TemplateContent = "";
            StreamReader templateReader = new StreamReader(Server.MapPath("~/Template/updateticket.html"));
            TemplateContent = templateReader.ReadToEnd();
            templateReader.Close();
            string TemplateContentRows = "";
            StreamReader templateReaderrows = new StreamReader(Server.MapPath("~/Template/updateticketrows.html"));
            TemplateContentRows = templateReaderrows.ReadToEnd();
            templateReaderrows.Close();
            StringBuilder s = new StringBuilder();
            string TemplateContentRow = TemplateContentRows;
            TemplateContentRow = TemplateContentRow.Replace("[user_id]", System.Web.HttpContext.Current.Session["UserID"].ToString());
            TemplateContentRow = TemplateContentRow.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
            TemplateContentRow = TemplateContentRow.Replace("[comment]", comment);
            s.Append(TemplateContentRow);
            // Earlier comments are appended after the new one, in the order the client sent them,
            // so the mail lists the newest entry first.
            foreach (DataRow row in dtcom.Rows) // Loop over the rows.
            {
                TemplateContentRow = TemplateContentRows;
                TemplateContentRow = TemplateContentRow.Replace("[user_id]", row["user_id"].ToString());
                TemplateContentRow = TemplateContentRow.Replace("[created]", row["created"].ToString());
                TemplateContentRow = TemplateContentRow.Replace("[comment]", row["comment"].ToString());
                s.Append(TemplateContentRow);
            }
            foreach (List<TicketUpdateData> obj in resultSets)
            {
                TemplateContent = TemplateContent.Replace("[updateticketrows]", s.ToString());
                // The ticket number comes from the request parameter rather than from the
                // procedure's result.
                TemplateContent = TemplateContent.Replace("[ticketno]", ticket_id);
                TemplateContent = TemplateContent.Replace("[laststatus]", obj[0].last_status);
                TemplateContent = TemplateContent.Replace("[requester]", obj[0].Requester);
                TemplateContent = TemplateContent.Replace("[ccs]", obj[0].CCS);
                TemplateContent = TemplateContent.Replace("[Group]", obj[0].Group);
                TemplateContent = TemplateContent.Replace("[Assignee]", obj[0].Assignee);
            }

            List<string> filelist = new List<string>();
            string Fulllocation = Server.MapPath("~/Uploads/TicketFiles/");
            foreach (DataRow row in dt.Rows) // Loop over the rows.
            {
                filelist.Add(Fulllocation + row["fileuniqueid"].ToString() + "$@$" + row["filename"].ToString());
            }


            if (System.Configuration.ConfigurationManager.AppSettings["mail_notification"].ToString() == "1")
            {

                string toemails = assignee;
                if (Session["UserID"].ToString() != assignee)
                {
                    toemails = Session["UserID"].ToString() + "," + assignee;
                }
                // Uses the same recipient rule as SaveTicket, with an "Update Ticket" subject.
                clsHelper.fnSendMail_Success(toemails, ccs, TemplateContent, "Update Ticket : " + subject, filelist);
            }
          

            // Returns the procedure's result sets themselves, not a success flag like SaveTicket.
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
        [HttpGet]
        public JsonResult Dashboardsummary()
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardsummary]",
                CommandType = CommandType.StoredProcedure
            };
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<TicketSummary>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
        [HttpGet]
        public JsonResult DashboardDet(int days)
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_dashboardDet]",
                CommandType = CommandType.StoredProcedure
            };
            // days is sent as an int here, unlike the string days in Allticketswithdate.
            cmd.Parameters.AddWithValue("@days", days);
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<TicketSummary>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);

        }
        [HttpPost]
        public JsonResult Upload()
        {
            // Zero posted files returns a plain message string instead of a file list, so callers
            // must tell the two JSON shapes apart.
            if (Request.Files.Count > 0)
            {
                try
                {
                    List<files> filelist = new List<files>();
                    HttpFileCollectionBase postedFiles = Request.Files;
                    for (int i = 0; i < postedFiles.Count; i++)
                    {

                        HttpPostedFileBase file = postedFiles[i];


                        

                        string fname, name;
                        // The prefix is the session's row id followed by a 17-digit
                        // yyyyMMddHHmmssfff timestamp. If user_rowid is missing, ?. gives null and
                        // the concatenation adds nothing, which leaves only the timestamp.
                        string fileuniqueid = Session["user_rowid"]?.ToString() + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // Checking for Internet Explorer
                        
                            if (Request.Browser.Browser.ToUpper() == "IE" || Request.Browser.Browser.ToUpper() == "INTERNETEXPLORER")
                            {
                                // Older IE reports the full client path, so only the part after
                                // the last backslash is kept as the name.
                                string[] testfiles = file.FileName.Split(new char[] { '\\' });
                                name = Path.GetFileName(testfiles[testfiles.Length - 1]);
                            // "$@$" separates the prefix from the original name on disk.
                            // SaveTicket and UpdateTicket rebuild the same name from the
                            // fileuniqueid and filename values returned below.
                            fname = fileuniqueid + "$@$" + name;
                            }
                            else
                            {
                            name = Path.GetFileName(file.FileName);
                            fname = fileuniqueid + "$@$" + name;

                        }
                        // Get the complete folder path and store the file inside it.  
                        string filepath = Server.MapPath("~/Uploads/TicketFiles/") + fname;

                        // Creates the upload folder on first use so SaveAs does not fail on a
                        // missing directory.
                        var directoryInfo = new System.IO.DirectoryInfo(Server.MapPath("~/Uploads/TicketFiles/"));
                        if (!directoryInfo.Exists)
                            directoryInfo.Create();

                        file.SaveAs(filepath);
                        filelist.Add(new files
                        {
                            filename = name,
                            fileuniqueid = fileuniqueid
                        });
                    }

                    // Each entry gives back the original name and the prefix, which the client
                    // later sends as attached_files.
                    return Json(filelist, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    // Any failure returns the message as a JSON string. Files saved before the
                    // failure stay on disk.
                    return Json("Error occurred. Error details: " + ex.Message);
                }
            }
            else
            {
                return Json("No files selected.");
            }

        }

        [HttpGet]
        public ActionResult TicketAnalytics()
        {
            return View();
        }

        [HttpGet]
        public JsonResult getTicketAnalytics(string type, string from = "", string to = "")
        {
            SqlCommand cmd = new SqlCommand
            {
                CommandText = "[dbo].[_sp_select_TicketAnalytics]",
                CommandType = CommandType.StoredProcedure
            };
            // from and to default to empty strings, so the procedure must handle "" when no date
            // range is given.
            cmd.Parameters.AddWithValue("@type", type);
            cmd.Parameters.AddWithValue("@from", from);
            cmd.Parameters.AddWithValue("@to", to);

            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<TicketAnalytics>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public ActionResult TicketAnalyticsDet(string id, string Type, string from = "", string to="")
        {
            ViewBag.Type = Type;
            ViewBag.ID = id;
            ViewBag.from = from;
            ViewBag.to = to;
            return View();
        }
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
            // Three result sets are read in order: the matching tickets, a summary, and analytics
            // type rows.
            var resultSets = MultipleResultSets.MultipleResults(new DefaultContext(), cmd)
                   .With<AllTicket>()
                   .With<TicketSummary>()
                   .With<TicketAnalyticsType>()
                     .Execute();
            return Json(resultSets, JsonRequestBehavior.AllowGet);
        }

    }
}
