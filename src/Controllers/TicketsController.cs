/*
 * Serves the ticketing screens and their JSON calls. It builds a navigation tree of groups, users
 * and status counts, lists and searches tickets, and returns one ticket's detail. It also stores
 * uploaded attachments and creates or updates tickets before mailing an HTML notice. The queries
 * are keyed on Session["UserID"], and the list actions also read the sorting part of
 * Session["Settings"], which UserSettings_Save rewrites. Attachments take two steps: Upload saves
 * files to disk and returns name/id pairs, which the client sends back as attached_files to
 * SaveTicket or UpdateTicket so they can rebuild the disk paths. Multi-result procedures are read
 * through MultipleResults, whose With<T> calls follow the procedure's result-set order.
 */
using bralenia.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace bralenia.Controllers
{
    /// <summary>
    /// The actions read Session["UserID"], Session["UserName"], Session["Settings"] and
    /// Session["user_rowid"] with ToString, so any of them throws a NullReferenceException when its
    /// key is missing from the session.
    /// </summary>
    [SessionTimeout]
    public class TicketsController : Controller
    {
        /// <summary>
        /// Set only by connection(), which builds it from the DefaultConnection string; the actions
        /// below open DefaultContext instead.
        /// </summary>
        SqlConnection con;
        //To Handle connection related activities
        private void connection()
        {
            // ConnectionStrings returns null for an unknown name, so a missing DefaultConnection
            // entry ends in a NullReferenceException here.
            string constr = ConfigurationManager.ConnectionStrings["DefaultConnection"].ToString();
            con = new SqlConnection(constr);
        }
        // GET: Tickets    
        [HttpGet]
        public ActionResult New()
        {

            return View();
        }

        /// <summary>
        /// Builds a flat node list for a client tree: each node names its parent by id, and the two
        /// roots use "#" as parent. Four queries load the groups and users the session user may
        /// view (through tbl_TicketView_permissions), with counts of tickets whose last_status is
        /// 1, once by assignee and once by creator. Group id 1 is left out. The serialized list
        /// reaches the view through ViewBag.Json.
        /// </summary>
        [HttpGet]
        public ActionResult Dashboard(string ticketno = "")
        {

            List<TreeViewMyView> bindtree = new List<TreeViewMyView>();
            TicketView tree = new TicketView();
            using (DefaultContext dc = new DefaultContext())
            {
                // The left join on mst_ticket keeps a permitted group whose users hold no status-1
                // tickets, with Count 0. The inner join on the permissions table drops any group
                // with no user the session user may view.
                tree.grouplist_assigned = dc.Database.SqlQuery<tv_group_list>(@" select g.group_id, g.group_name, count(mt.assigned_to) as [Count] from mst_group g inner join mst_user u on g.group_id = u.group_id left join mst_ticket mt on mt.assigned_to = u.user_id and mt.last_status=1 inner join tbl_TicketView_permissions tp on tp.access_to=u.user_id where  g.group_id not in (1) and g.status_flag = 1 and tp.user_id=@user_id and tp.status_flag=1 group by g.group_id, g.group_name order by group_name asc ", new SqlParameter("@user_id", Session["UserID"].ToString())).ToList();
                tree.grouplist_created = dc.Database.SqlQuery<tv_group_list>(@"  select g.group_id, g.group_name, count(mt.generated_by) as [Count] from mst_group g inner join mst_user u on g.group_id = u.group_id left join mst_ticket mt on mt.generated_by = u.user_id and mt.last_status=1 inner join tbl_TicketView_permissions tp on tp.access_to=u.user_id where  g.group_id not in (1) and g.status_flag = 1 and tp.user_id=@user_id and tp.status_flag=1 group by g.group_id, g.group_name order by group_name asc ", new SqlParameter("@user_id", Session["UserID"].ToString())).ToList();
                tree.userlist_assigned = dc.Database.SqlQuery<tv_user_list_tree>(@" select u.row_id, u.user_name,u.group_id,u.user_id,count(mt.assigned_to) as [Count] from mst_user u left join mst_ticket mt on mt.assigned_to=u.user_id  and mt.last_status=1 inner join tbl_TicketView_permissions tp on tp.access_to=u.user_id where  u.status_flag=1 and tp.status_flag=1 and tp.user_id=@user_id and group_id not in(1) group by u.row_id, u.user_name, u.group_id, u.user_id order by u.user_name asc ", new SqlParameter("@user_id", Session["UserID"].ToString())).ToList();
                tree.userlist_created = dc.Database.SqlQuery<tv_user_list_tree>(@" select u.row_id, u.user_name,u.group_id,u.user_id,count(mt.generated_by) as [Count] from mst_user u left join mst_ticket mt on mt.generated_by=u.user_id  and mt.last_status=1  inner join tbl_TicketView_permissions tp on tp.access_to=u.user_id where  u.status_flag=1 and tp.status_flag=1 and tp.user_id=@user_id and group_id not in(1) group by u.row_id, u.user_name, u.group_id, u.user_id order by u.user_name asc ", new SqlParameter("@user_id", Session["UserID"].ToString())).ToList();

            }
             
            // The two roots "a1" (Assigned) and "c1" (Created) are added only when the assigned
            // group list has at least one row.
            if (tree.grouplist_assigned.Count > 0)
            {
                bindtree.Add(new TreeViewMyView()
                {
                    id = "a1",
                    status = "",
                    parent = "#",
                    text = "Assigned",
                    leveltext = "Assigned"
                });
                bindtree.Add(new TreeViewMyView()
                {
                    id = "c1",
                    status = "",
                    parent = "#",
                    text = "Created",
                    leveltext = "Created"
                });
            }
            // Group ids carry the branch suffix, so group 5 becomes "5|^|a1" under Assigned and
            // "5|^|c1" under Created and the two never clash. User nodes use exactly this string
            // as their parent, so the format must match the one built for users below.
            foreach (var gl in tree.grouplist_assigned)
            {
                bindtree.Add(new TreeViewMyView()
                {
                    id = gl.group_id + "|^|a1",
                    status = "",
                    parent = "a1",
                    text = gl.group_name + " (" + gl.count + ")",
                    leveltext = gl.group_name
                });
            }
            foreach (var cl in tree.grouplist_created)
            {
                bindtree.Add(new TreeViewMyView()
                {
                    id = cl.group_id + "|^|c1",
                    status = "",
                    parent = "c1",
                    text = cl.group_name + " (" + cl.count + ")",
                    leveltext = cl.group_name
                });
            }
            // Each user node is followed by one child node per status. The status query runs once
            // per user, each in its own DefaultContext.
            foreach (var ul in tree.userlist_assigned)
            {
                bindtree.Add(new TreeViewMyView()
                {
                    id = ul.user_id + "|^|a1",
                    status = "",
                    parent = ul.group_id + "|^|a1",
                    text = ul.user_name + " (" + ul.count + ")",
                    leveltext = ul.user_name
                });
                using (DefaultContext dc = new DefaultContext())
                {
                    // The status table drives the left join, so every status appears under each
                    // user, with Count 0 where they have no ticket in it. Unlike the user's own
                    // count, this one covers every status, not only status 1.
                    foreach (var ts in dc.Database.SqlQuery<TicketSummaryAdmin>(@" select ms.status_id, ms.status_name as [type], count(mt.last_status) as [Count] FROM mst_status ms  left join mst_ticket mt on ms.status_id=mt.last_status and mt.assigned_to=@assigned_to GROUP BY ms.status_name, ms.status_id", new SqlParameter("@assigned_to", ul.user_id)).ToList())
                    {
                        // A status node id joins user, status and branch: user "u7" with status 3
                        // under Assigned becomes "u7|$|3|^|a1". The status field carries the bare
                        // status id.
                        bindtree.Add(new TreeViewMyView()
                        {
                            id = ul.user_id + "|$|" + ts.status_id + "|^|a1",
                            status = Convert.ToString(ts.status_id),
                            parent = ul.user_id + "|^|a1",
                            text = ts.type + " (" + ts.count + ")",
                            leveltext = ts.type
                        });
                    }
                }
            }
            // Same build for the Created branch, matching tickets on generated_by instead of
            // assigned_to and using the "c1" suffix.
            foreach (var ul in tree.userlist_created)
            {
                bindtree.Add(new TreeViewMyView()
                {
                    id = ul.user_id + "|^|c1",
                    status = "",
                    parent = ul.group_id + "|^|c1",
                    text = ul.user_name + " (" + ul.count + ")",
                    leveltext = ul.user_name
                });
                using (DefaultContext dc = new DefaultContext())
                {
                    foreach (var ts in dc.Database.SqlQuery<TicketSummaryAdmin>(@" select ms.status_id, ms.status_name as [type], count(mt.last_status) as [Count] FROM mst_status ms  left join mst_ticket mt on ms.status_id=mt.last_status and mt.generated_by=@generated_by GROUP BY ms.status_name, ms.status_id", new SqlParameter("@generated_by", ul.user_id)).ToList())
                    {
                        bindtree.Add(new TreeViewMyView()
                        {
                            id = ul.user_id + "|$|" + ts.status_id + "|^|c1",
                            status = Convert.ToString(ts.status_id),
                            parent = ul.user_id + "|^|c1",
                            text = ts.type + " (" + ts.count + ")",
                            leveltext = ts.type
                        });
                    }
                }
            }
            // JavaScriptSerializer turns the list into a JSON array of objects with id, status,
            // parent, text and leveltext.
            ViewBag.Json = new JavaScriptSerializer().Serialize(bindtree);
            return View();
        }

        /// <summary>
        /// Runs _sp_select_dashboardTicket for the session user and returns all its result sets as
        /// one JSON array of lists, which the client reads by position.
        /// </summary>
        [HttpGet]
        public JsonResult AllTickets()
        {
            SqlCommand cmd = new SqlCommand();
            List<IEnumerable> results;
            cmd.CommandText = "[dbo].[_sp_select_dashboardTicket]";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@assigned_to", Session["UserID"].ToString());
            // Session["Settings"] holds "pagination$sorting", so index 1 is the sorting part;
            // "25$desc" passes "desc". A value with no '$' throws IndexOutOfRangeException here.
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            // Seven result sets are mapped, each With<T> taking the set in the same position of
            // the procedure's output, so adding or reordering sets there needs the same change
            // here.
            results = new DefaultContext()
                .MultipleResults(cmd)
                .With<AllTicket>()
                .With<TicketSummary>()
                .With<TicketSummary>()
                .With<AllTicket>()
                .With<TicketSummary>()
                .With<AllTicket>()                
                .With<DashboardInfo>()
                .Execute();
             
            // MaxJsonLength is raised to int.MaxValue so a large ticket list is not refused by the
            // serializer's default length limit.
            return new JsonResult { Data = results, MaxJsonLength = int.MaxValue, JsonRequestBehavior = JsonRequestBehavior.AllowGet };
        }

        /// <summary>
        /// Searches through _sp_search_Ticket with the free text, a search level and the user's
        /// sorting part. It returns two result sets, a ticket list and a summary, in that order.
        /// </summary>
        [HttpGet]
        public JsonResult AdvSearch(string search, string searchLevel)
        {
            SqlCommand cmd = new SqlCommand();
            List<IEnumerable> results;
            cmd.CommandText = "[dbo].[_sp_search_Ticket]";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@search", search);
            cmd.Parameters.AddWithValue("@assigned_to", Session["UserID"].ToString());
            cmd.Parameters.AddWithValue("@level", searchLevel);
            cmd.Parameters.AddWithValue("@sorting", Session["Settings"].ToString().Split('$')[1]);
            results = new DefaultContext()
                .MultipleResults(cmd)
                .With<AllTicket>()
                .With<TicketSummary>()
                .Execute();
            return Json(results, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public ActionResult ViewTicket(string ticketid)
        {
            ViewBag.ticketid = ticketid;
            return View();
        }

        [HttpGet]
        public JsonResult ViewTicketDetail(int ticketid)
        {
            // Loads one ticket through _sp_select_ticket_by_ticketid. The permission check runs on
            // its own DefaultContext, disposed before the procedure runs on a second one.
            SqlCommand cmd = new SqlCommand();
            List<IEnumerable> results;
            cmd.CommandText = "[dbo].[_sp_select_ticket_by_ticketid]";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            using (DefaultContext dc = new DefaultContext())
            {
                // A ticket the user may not view is answered as no ticket.
                cmd.Parameters.AddWithValue("@ticket_id", dc.CanViewTicket(ticketid, Session["UserID"].ToString()) ? ticketid : 0);
            }
            // Four result sets map in order to the main record, detail rows, files and replies.
            // For a refused ticket, id 0 is sent and the caller gets whatever the procedure
            // returns for 0.
            results = new DefaultContext()
                .MultipleResults(cmd)
                .With<TicketMain>()
                .With<TicketDetail>()
                .With<TicketFiles>()
                .With<TicketReply>()
                .Execute();
            return Json(results, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Saves every posted file under ~/Uploads/TicketFiles and returns a JSON list of
        /// {filename, fileuniqueid} for the client to send back later as attached_files. With no
        /// files it returns the string "No files selected." instead of a list.
        /// </summary>
        [HttpPost]
        public JsonResult Upload()
        {
            if (Request.Files.Count > 0)
            {
                var attachments = new List<files>();
                var file = Request.Files;
                for (int i = 0; i < file.Count; i++)
                {
                    var doc = file[i];
                    string attachments_name;
                    // The unique id is the user's row id followed by a 17-digit yyyyMMddHHmmssfff
                    // stamp. It is rebuilt for each file, so files in one request get different
                    // ids unless saved in the same millisecond, in which case they differ only by
                    // file name.
                    var sguid = Session["user_rowid"].ToString() + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    string attachments_gid;
                    // Internet Explorer can send the full client path as the file name, so the
                    // part after the last backslash is taken. The other branch relies on
                    // Path.GetFileName alone.
                    if ((Request.Browser.Browser.ToUpper() == "IE") || (Request.Browser.Browser.ToUpper() == "INTERNETEXPLORER"))
                    {
                        string[] testfiles = doc.FileName.Split(new char[] { '\\' });
                        attachments_name = Path.GetFileName(testfiles[testfiles.Length - 1]);
                        // On disk the file is named id + "$@$" + name, for example the id followed
                        // by "$@$report.pdf". SaveTicket and UpdateTicket rebuild exactly this
                        // pattern from the returned pair, so the separator must stay the same in
                        // all three places.
                        attachments_gid = sguid + "$@$" + attachments_name;
                    }
                    else
                    {
                        attachments_name = Path.GetFileName(doc.FileName);
                        attachments_gid = sguid + "$@$" + attachments_name;
                    }
                    // The folder is created on first use, so a fresh deployment needs no prepared
                    // directory.
                    DirectoryInfo folder = new DirectoryInfo(Server.MapPath("~/Uploads/TicketFiles/"));
                    if (!folder.Exists)
                    {
                        folder.Create();
                    }
                    var fileloc = Server.MapPath("~/Uploads/TicketFiles/") + attachments_gid;
                    doc.SaveAs(fileloc);
                    if (sguid != "")
                    {

                        attachments.Add(new files
                        {
                            filename = attachments_name,
                            fileuniqueid = sguid
                        });
                    }

                }
                return Json(attachments, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("No files selected.");
            }
        }
        /// <summary>
        /// Creates a ticket through _sp_InsertTicket and fills the HTML mail template from the row
        /// the procedure returns. When enabled, it mails creator, assignee and ccs with the
        /// attachments, then returns a redirect target for the dashboard. ValidateInput(false) lets
        /// the comment carry HTML markup past request validation, and that markup is placed into
        /// the mail body as given.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult SaveTicket(string ticket_id, string assignee, string comment, string laststatus, string subject, string brand, string attached_files, string ccs, string priority)
        {
            // attached_files is a JSON array of objects with filename and fileuniqueid. A leading
            // row whose first column is "0" is dropped. The array must hold at least one row,
            // because Rows[0] is read without a check.
            DataTable filelist = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(attached_files);
            if (filelist.Rows[0][0].ToString() == "0")
            {
                filelist.Rows.RemoveAt(0);
            }
            SqlCommand cmd = new SqlCommand();
            List<IEnumerable> results;
            cmd.CommandText = "[dbo].[_sp_InsertTicket]";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@ticket_id", ticket_id);
            cmd.Parameters.AddWithValue("@generated_by", Session["UserID"].ToString());
            cmd.Parameters.AddWithValue("@assigned_to", assignee);
            cmd.Parameters.AddWithValue("@last_status", laststatus);
            cmd.Parameters.AddWithValue("@comment", comment);
            cmd.Parameters.AddWithValue("@subject", subject);
            // The DataTable goes to the procedure as a table-valued parameter, so its columns must
            // line up with the table type the procedure declares.
            cmd.Parameters.AddWithValue("@filelist", filelist);
            cmd.Parameters.AddWithValue("@brand", brand);
            cmd.Parameters.AddWithValue("@ccs", ccs);
            cmd.Parameters.AddWithValue("@priority", priority);
            results = new DefaultContext()
                .MultipleResults(cmd)
                .With<TicketUpdateData>()
                .Execute();
            // Two templates are read: updateticket.html is the mail body with bracketed
            // placeholders, and updateticketrows.html is one comment block, repeated per comment
            // into [updateticketrows].
            string Prevdata = "";
            System.IO.StreamReader PrevReader = new System.IO.StreamReader(Server.MapPath("~/Template/updateticket.html"));
            Prevdata = PrevReader.ReadToEnd();
            PrevReader.Close();

            string data = "";
            System.IO.StreamReader myFile = new System.IO.StreamReader(Server.MapPath("~/Template/updateticketrows.html"));
            data = myFile.ReadToEnd();
            myFile.Close();
            // For a new ticket the only comment block is the creator's own, dated today in "MMM
            // dd, yyyy" form.
            StringBuilder bld = new StringBuilder();
            string dt = data;
            dt = dt.Replace("[user_id]", Session["UserID"].ToString());
            dt = dt.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
            dt = dt.Replace("[comment]", comment);
            dt = dt.Replace("[user_name]", Session["UserName"].ToString());
            bld.Append(dt);
            string ticketno = "";
            // results holds one list per mapped result set, so this loop runs once and reads the
            // first TicketUpdateData row; an empty set makes item[0] throw. The ticket number is
            // taken from that row, not from the ticket_id argument.
            foreach (System.Collections.Generic.List<TicketUpdateData> item in results)
            {
                Prevdata = Prevdata.Replace("[updateticketrows]", bld.ToString());
                Prevdata = Prevdata.Replace("[ticketno]", item[0].ticket_id.ToString());
                Prevdata = Prevdata.Replace("[laststatus]", item[0].last_status);
                Prevdata = Prevdata.Replace("[requester]", item[0].Requester);
                Prevdata = Prevdata.Replace("[ccs]", item[0].CCS);
                Prevdata = Prevdata.Replace("[Group]", item[0].Group);
                Prevdata = Prevdata.Replace("[Assignee]", item[0].Assignee);
                Prevdata = Prevdata.Replace("[requester_name]", Session["UserName"].ToString());
                Prevdata = Prevdata.Replace("[assignee_name]", item[0].assignee_name);
                ticketno = item[0].ticket_id.ToString();
            }

            // Each path is rebuilt as folder + id + "$@$" + name, the same pattern Upload saved.
            // GetFileName drops any directory part of the combined name before it is appended to
            // the folder.
            List<string> attachfiles = new List<string>();
            string folderpath = Server.MapPath("~/Uploads/TicketFiles/");

            foreach (DataRow row in filelist.Rows)
            {
                attachfiles.Add(folderpath + Path.GetFileName(row["fileuniqueid"].ToString() + "$@$" + row["filename"].ToString()));
            }
            // Mail goes out only when the mail_notification app setting is "1"; a missing setting
            // throws here. The recipients are the assignee alone when creator and assignee are the
            // same user, otherwise "creator,assignee".
            if (ConfigurationManager.AppSettings["mail_notification"].ToString() == "1")
            {
                string to = assignee;
                if (Session["UserID"].ToString() != assignee)
                {
                    to = Session["UserID"].ToString() + "," + assignee;
                }
                clsHelper.fnSendMail_Success(to, ccs, Prevdata, "New Ticket : " + subject, attachfiles);
            }
            // TempData carries the message across the redirect to Dashboard, where it is available
            // for the next request.
            TempData["UpdateMessage"] = "<strong>Ticket #" + ticketno + "</strong> has been created.";
            return Json(new { Redirect = Url.Action("Dashboard", "Tickets") });
        }

        /// <summary>
        /// Saves a reply through _sp_UpdateTicket and mails it with the comment history.
        /// arrPrevcomments lists earlier comments with user_id, created, comment, user_name and
        /// is_internalreply, and like attached_files it must hold at least one row. replytype "1"
        /// marks the new reply as internal.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult UpdateTicket(string ticket_id, string assignee, string comment, string laststatus, string subject, string attached_files, string arrPrevcomments, string ccs, string replytype, string priority)
        {
            DataTable filelist = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(attached_files);
            if (filelist.Rows[0][0].ToString() == "0")
            {
                filelist.Rows.RemoveAt(0);
            }
            DataTable prevcomments = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(arrPrevcomments);
            if (prevcomments.Rows[0][0].ToString() == "0")
            {
                prevcomments.Rows.RemoveAt(0);
            }
            SqlCommand cmd = new SqlCommand();
            List<IEnumerable> results;
            cmd.CommandText = "[dbo].[_sp_UpdateTicket]";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@ticket_id", ticket_id);
            cmd.Parameters.AddWithValue("@generated_by", Session["UserID"].ToString());
            cmd.Parameters.AddWithValue("@assigned_to", assignee);
            cmd.Parameters.AddWithValue("@last_status", laststatus);
            cmd.Parameters.AddWithValue("@comment", comment);
            cmd.Parameters.AddWithValue("@subject", subject);
            cmd.Parameters.AddWithValue("@filelist", filelist);
            cmd.Parameters.AddWithValue("@ccs", ccs);
            cmd.Parameters.AddWithValue("@is_internalreply", replytype);
            cmd.Parameters.AddWithValue("@priority", priority);
            results = new DefaultContext()
                .MultipleResults(cmd)
                .With<TicketUpdateData>()
                .Execute();
            // The thread counts as internal when the new reply is internal or any earlier comment
            // has is_internalreply "1". This flag decides which bodies are built and which mails
            // are sent.
            bool isinternal = false;
            if (replytype == "1")
            {
                isinternal = true;
            }
            if (isinternal == false)
            {
                foreach (DataRow row in prevcomments.Rows)
                {
                    if (row["is_internalreply"].ToString() == "1")
                    {
                        isinternal = true;
                    }

                }
            }


            string Prevdata = "";
            string Internaldata = "";
            System.IO.StreamReader PrevReader = new System.IO.StreamReader(Server.MapPath("~/Template/updateticket.html"));
            Prevdata = PrevReader.ReadToEnd();
            Internaldata = Prevdata;
            PrevReader.Close();

            string data = "";
            System.IO.StreamReader myFile = new System.IO.StreamReader(Server.MapPath("~/Template/updateticketrows.html"));
            data = myFile.ReadToEnd();
            myFile.Close();
            StringBuilder bld = new StringBuilder();
            StringBuilder bldinternal = new StringBuilder();
            string dt = "";




            // Public thread: one body with the new comment first, then every earlier comment in
            // the order it arrived.
            if (isinternal == false)
            {

                dt = data;
                dt = dt.Replace("[user_id]", Session["UserID"].ToString());
                dt = dt.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
                dt = dt.Replace("[comment]", comment);
                dt = dt.Replace("[user_name]", Session["UserName"].ToString());
                bld.Append(dt);
                foreach (DataRow row in prevcomments.Rows)
                {
                    dt = data;
                    dt = dt.Replace("[user_id]", row["user_id"].ToString());
                    dt = dt.Replace("[created]", row["created"].ToString());
                    dt = dt.Replace("[comment]", row["comment"].ToString());
                    dt = dt.Replace("[user_name]", row["user_name"].ToString());
                    bld.Append(dt);
                }
                foreach (List<TicketUpdateData> item in results)
                {
                    Prevdata = Prevdata.Replace("[updateticketrows]", bld.ToString());
                    // Here the ticket number is the posted ticket_id, while requester_name comes
                    // from the procedure's row rather than from the session as in SaveTicket.
                    Prevdata = Prevdata.Replace("[ticketno]", ticket_id);
                    Prevdata = Prevdata.Replace("[laststatus]", item[0].last_status);
                    Prevdata = Prevdata.Replace("[requester]", item[0].Requester);
                    Prevdata = Prevdata.Replace("[ccs]", item[0].CCS);
                    Prevdata = Prevdata.Replace("[Group]", item[0].Group);
                    Prevdata = Prevdata.Replace("[Assignee]", item[0].Assignee);
                    Prevdata = Prevdata.Replace("[requester_name]", item[0].requester_name);
                    Prevdata = Prevdata.Replace("[assignee_name]", item[0].assignee_name);
                }
            }
            else
            {
                // A public reply on a thread with internal history gets a second body,
                // Internaldata, holding the new comment and only earlier comments marked "0". For
                // an internal reply, Internaldata keeps its raw placeholders and is not sent.
                if (replytype == "0")
                {
                    dt = data;
                    dt = dt.Replace("[user_id]", Session["UserID"].ToString());
                    dt = dt.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
                    dt = dt.Replace("[comment]", comment);
                    dt = dt.Replace("[user_name]", Session["UserName"].ToString());
                    bldinternal.Append(dt);
                    foreach (DataRow row in prevcomments.Rows)
                    {
                        if (row["is_internalreply"].ToString() == "0")
                        {
                            dt = data;
                            dt = dt.Replace("[user_id]", row["user_id"].ToString());
                            dt = dt.Replace("[created]", row["created"].ToString());
                            dt = dt.Replace("[comment]", row["comment"].ToString());
                            dt = dt.Replace("[user_name]", row["user_name"].ToString());
                            bldinternal.Append(dt);
                        }

                    }
                    foreach (List<TicketUpdateData> item in results)
                    {
                        Internaldata = Internaldata.Replace("[updateticketrows]", bldinternal.ToString());
                        Internaldata = Internaldata.Replace("[ticketno]", ticket_id);
                        Internaldata = Internaldata.Replace("[laststatus]", item[0].last_status);
                        Internaldata = Internaldata.Replace("[requester]", item[0].Requester);
                        Internaldata = Internaldata.Replace("[ccs]", item[0].CCS);
                        Internaldata = Internaldata.Replace("[Group]", item[0].Group);
                        Internaldata = Internaldata.Replace("[Assignee]", item[0].Assignee);
                        Internaldata = Internaldata.Replace("[requester_name]", item[0].requester_name);
                        Internaldata = Internaldata.Replace("[assignee_name]", item[0].assignee_name);
                    }
                }
                // Whenever the thread is internal, Prevdata carries the full history, internal
                // comments included.
                dt = data;//common for both notification
                dt = dt.Replace("[user_id]", Session["UserID"].ToString());
                dt = dt.Replace("[created]", DateTime.Now.ToString("MMM dd, yyyy"));
                dt = dt.Replace("[comment]", comment);
                dt = dt.Replace("[user_name]", Session["UserName"].ToString());
                bld.Append(dt);
                foreach (DataRow row in prevcomments.Rows)
                {
                    dt = data;
                    dt = dt.Replace("[user_id]", row["user_id"].ToString());
                    dt = dt.Replace("[created]", row["created"].ToString());
                    dt = dt.Replace("[comment]", row["comment"].ToString());
                    dt = dt.Replace("[user_name]", row["user_name"].ToString());
                    bld.Append(dt);
                }
                foreach (List<TicketUpdateData> item in results)
                {
                    Prevdata = Prevdata.Replace("[updateticketrows]", bld.ToString());
                    Prevdata = Prevdata.Replace("[ticketno]", ticket_id);
                    Prevdata = Prevdata.Replace("[laststatus]", item[0].last_status);
                    Prevdata = Prevdata.Replace("[requester]", item[0].Requester);
                    Prevdata = Prevdata.Replace("[ccs]", item[0].CCS);
                    Prevdata = Prevdata.Replace("[Group]", item[0].Group);
                    Prevdata = Prevdata.Replace("[Assignee]", item[0].Assignee);
                    Prevdata = Prevdata.Replace("[requester_name]", item[0].requester_name);
                    Prevdata = Prevdata.Replace("[assignee_name]", item[0].assignee_name);
                }

            }
            List<string> attachfiles = new List<string>();
            string folderpath = Server.MapPath("~/Uploads/TicketFiles/");

            foreach (DataRow row in filelist.Rows)
            {
                attachfiles.Add(folderpath + Path.GetFileName(row["fileuniqueid"].ToString() + "$@$" + row["filename"].ToString()));
            }
            if (ConfigurationManager.AppSettings["mail_notification"].ToString() == "1")
            {
                string to = assignee;
                if (Session["UserID"].ToString() != assignee)
                {
                    to = Session["UserID"].ToString() + "," + assignee;
                }
                StringBuilder staffccs = new StringBuilder();
                StringBuilder otherccs = new StringBuilder();
                // Entries are split on commas without trimming, so a space after a comma stays
                // part of the next address and can stop it from matching the suffix test.
                var trimmed = ccs.Split(',').ToArray();


                string externalccs = "";
                string internalccs = "";
               
                // Only for an internal thread are the ccs divided: addresses ending in the staff
                // suffix go into externalccs and all others into internalccs, each comma-joined.
                // For example, one staff address and one outside address give one entry in each
                // list.
                if (isinternal != false)
                {
                  
                    foreach (var s in trimmed)
                    {
                        if (s.EndsWith("@staff-mail.example"))
                        {
                            if (staffccs.ToString() != "")
                            {
                                staffccs.Append(",");
                            }
                            staffccs.Append(s);
                        }
                        else
                        {
                            if (otherccs.ToString() != "")
                            {
                                otherccs.Append(",");
                            }
                            otherccs.Append(s);
                        }
                    }

                    externalccs = staffccs.ToString();
                    internalccs = otherccs.ToString();

                }
               

                // Internal reply: Prevdata goes to the recipients with only the staff-suffixed ccs
                // copied.
                if (replytype == "1")
                {
                    
                    clsHelper.fnSendMail_Success(to, externalccs, Prevdata, "Ticket Update : " + subject, attachfiles);
                }
                else if(replytype=="0" && isinternal!=false)
                {

                        clsHelper.fnSendMail_Success(to, externalccs, Prevdata, "Ticket Update : " + subject, attachfiles);
                        if (internalccs != "")
                        {
                            clsHelper.fnSendMail_Success(internalccs, "", Internaldata, "Ticket Update : " + subject, attachfiles);
                        }
                       
                   
                   
                   
                }

                else
                {
                    clsHelper.fnSendMail_Success(to, ccs, Prevdata, "Ticket Update : " + subject, attachfiles);
                }
            }
            // The message uses the posted ticket_id, since an update does not take the number from
            // the procedure.
            TempData["UpdateMessage"] = "<strong>Ticket #" + ticket_id + "</strong> has been updated.";
            return Json(new { Redirect = Url.Action("Dashboard", "Tickets") });
        }

        /// <summary>
        /// Runs _sp_select_TicketData for the session user and returns four result sets, mapped to
        /// Assignee, Priority, Brand and Buttons in that order.
        /// </summary>
        [HttpGet]
        public JsonResult ticketdata()
        {
            SqlCommand cmd = new SqlCommand();
            List<IEnumerable> results;
            cmd.CommandText = "[dbo].[_sp_select_TicketData]";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@user_id", Session["UserID"].ToString());
            results = new DefaultContext()
                .MultipleResults(cmd)
                .With<Assignee>()
                .With<Priority>()
                .With<Brand>()
                .With<Buttons>()
                .Execute();
            return Json(results, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public ActionResult UserSettings()
        {
            ViewBag.UserID = Session["UserID"];
            return View();
        }
        /// <summary>
        /// Confirms a mst_user row exists for the session user, stores pagination and sorting on
        /// it, and returns the status text. When no row matches, nothing is written and an empty
        /// string is returned.
        /// </summary>
        [HttpPost]
        public JsonResult UserSettings_Save(UserSettingsModel model)
        {
            string returnvalue = "";
            using (DefaultContext dc = new DefaultContext())
            {
                UserDetail usr = dc.Database.SqlQuery<UserDetail>(@" select u.user_id,u.password from mst_user u where u.user_id=@user_id", new SqlParameter("@user_id", Session["UserID"].ToString())).FirstOrDefault();
                if (usr != null)
                {
                    dc.Database.ExecuteSqlCommand(" update mst_user set pagination=@pagination, Sorting=@sorting where user_id=@user_id ", new SqlParameter("@pagination", model.pagination), new SqlParameter("@sorting", model.sorting), new SqlParameter("@user_id", usr.user_id));
                    // The session value is rebuilt in the "pagination$sorting" form that
                    // AllTickets and AdvSearch split on '$', so the next list call uses the new
                    // sorting at once.
                    Session["Settings"] = model.pagination + "$" + model.sorting;
                    returnvalue = "Settings updated successfully";
                }
            }
            return Json(returnvalue, JsonRequestBehavior.AllowGet);
        }
    }
}
