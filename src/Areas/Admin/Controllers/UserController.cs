/*
 * Serves the admin area's user pages and the AJAX endpoints behind them: listing, creating and
 * editing users, switching activation, resending verification, and reading and saving three access
 * lists (user permissions, team ticket view, and client ticket access per brand). Simple queries
 * and single-row updates go through DefaultContext raw SQL, and multi-result reads go through
 * stored procedures whose result sets are returned as JSON. Writes with many parameters or a list
 * go through the con field, which connection() must recreate before each use because every such
 * writer disposes it. New and reset accounts get a generated password: its hash is stored, and the
 * plain text goes out by email with an activation link built in SendVerificationLinkEmail.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.IO;
using bralenia.Models;
using bralenia.Areas.Admin.Data;
using bralenia;

namespace bralenia.Areas.Admin.Controllers
{
    [SessionTimeout]
    public class UserController : Controller
    {
        /// <summary>
        /// Set only by connection() and used only by the stored-procedure writers. Each writer's
        /// using block disposes it, so every writer calls connection() again before building its
        /// command rather than reusing an earlier instance.
        /// </summary>
        SqlConnection con;

        [HttpGet]
        public ActionResult Dashboard()
        {
            return View();
        }


        #region Get Users Controllers

        [HttpGet]
        public ActionResult Index()
        {
            return View("User");
        }
        [HttpGet]
        public ActionResult Permissions()
        {
            return View("Permissions");
        }

        /// <summary>
        /// Runs _sp_select_PermissionData and registers one row type per result set, PermissionUser
        /// first and PermissionGroup second, then serializes the combined result as JSON.
        /// </summary>
        [HttpPost]
        public JsonResult permissiondata()
        {
            SqlCommand command = new SqlCommand();
            command.CommandText = "[dbo].[_sp_select_PermissionData]";
            command.CommandType = CommandType.StoredProcedure;

            var resultsList =
                MultipleResultSets.MultipleResults(new Models.DefaultContext(), command)
                    .With<PermissionUser>()
                    .With<PermissionGroup>()
                    .Execute();

            return Json(resultsList, JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Runs the same procedure with the same row types as permissiondata, so both return the
        /// same JSON for the same data.
        /// </summary>
        [HttpPost]
        public JsonResult TeamViewPermissionData()
        {
            SqlCommand command = new SqlCommand();
            command.CommandText = "[dbo].[_sp_select_PermissionData]";
            command.CommandType = CommandType.StoredProcedure;

            var resultsList =
                MultipleResultSets.MultipleResults(new Models.DefaultContext(), command)
                    .With<PermissionUser>()
                    .With<PermissionGroup>()
                    .Execute();

            return Json(resultsList, JsonRequestBehavior.AllowGet);

        }

        

        /// <summary>
        /// Fills the form's three lists in one response: groups and roles with status_flag 1,
        /// leaving out role_id 1, and every row of the brand view.
        /// </summary>
        [HttpPost]
        public JsonResult DropDownControl()
        {
            Dropdownlist dl = new Dropdownlist();
            using (var _ctx = new DefaultContext())
            {
                dl.grouplist = _ctx.Database.SqlQuery<group_list>("select group_id, group_name from mst_group where status_flag=1").ToList();
                dl.rolelist = _ctx.Database.SqlQuery<role_list>("select role_id, role_name from mst_role where status_flag=1 and role_id not in(1)").ToList();
                dl.brandlist = _ctx.Database.SqlQuery<brand_list>("select vw.brand_id, vw.brand_name from vw_Get_Brands vw").ToList();
            }
            return Json(dl, JsonRequestBehavior.AllowGet);
        }
        #endregion

        /// <summary>
        /// Resets an existing user's password and activation code together, then emails both, so a
        /// password or link sent earlier no longer matches the stored row. Unknown user ids and
        /// database errors come back as an error object.
        /// </summary>
        [HttpPost]
        public JsonResult ResendVerification(string userid)
        {
            string reason = "";
            try
            {
                using (var _ctx = new DefaultContext())
                {
                    var _user = _ctx.Database.SqlQuery<UserDetail>(" select u.user_id,u.user_name, u.password,u.role_id from mst_user u where u.user_id=@user_id",
                        new SqlParameter("@user_id", userid)).FirstOrDefault();
                    if (_user != null)
                    {
                        // Eight characters, with zero as the minimum count of non-alphanumeric
                        // characters. The plain value is kept only for the email; the database
                        // gets the Crypto.Hash result.
                        string password = Membership.GeneratePassword(8, 0);
                        Guid activationCode = Guid.NewGuid();
                        int a = _ctx.Database.ExecuteSqlCommand(" update mst_user set ActivationCode=@ActivationCode,password=@password where user_id=@user_id ",
                            new SqlParameter("@user_id", _user.user_id),
                            new SqlParameter("@password", Crypto.Hash(password)),
                            new SqlParameter("@ActivationCode", activationCode.ToString()));
                        // a is the number of rows updated. With zero, no email is sent and an
                        // error object is returned instead.
                        if (a > 0)
                        {
                            SendVerificationLinkEmail(userid, _user.user_name, password, activationCode.ToString(), "VerifyAccount");
                            reason = "Account activation link has been sent to your email id:" + userid;
                        }
                        else
                        {
                            return Json(new ErrorResultObject<string>("Error in server. Please try again"));
                        }
                    }
                    else
                    {
                        return Json(new ErrorResultObject<string>("User does not exist"));
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new ErrorResultObject<string>(ex.Message));
            }
            // Reached only after the update succeeded and the email call returned without
            // throwing.
            return Json(new SuccessResultObject<bool, string>(true, reason));
        }

        /// <summary>
        /// Sets IsActive to 1 for the row id. The select only checks that the row exists: for an
        /// unknown id nothing is updated, reason stays empty, and a success object with an empty
        /// message is still returned.
        /// </summary>
        [HttpPost]
        public JsonResult activateuser(string rowid)
        {
            string reason = "";
            try
            {
                using (var _ctx = new DefaultContext())
                {
                    var _user = _ctx.Database.SqlQuery<UserDetail>(" select u.user_id,u.password from mst_user u where u.row_id=@row_id",
                        new SqlParameter("@row_id", rowid)).FirstOrDefault();
                    if (_user != null)
                    {
                        _ctx.Database.ExecuteSqlCommand(" update mst_user set IsActive=1 where row_id=@row_id ",
                            new SqlParameter("@row_id", rowid));
                        reason = "User Activated Successfully";
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new ErrorResultObject<string>(ex.Message));
            }
            return Json(new SuccessResultObject<string>(reason), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Mirror of activateuser that sets IsActive to 0. An unknown row id likewise gives a
        /// success object with an empty message.
        /// </summary>
        [HttpPost]
        public JsonResult deactivateuser(string rowid)
        {
            string reason = "";
            try
            {
                using (var _ctx = new DefaultContext())
                {
                    var _user = _ctx.Database.SqlQuery<UserDetail>(" select u.user_id,u.password from mst_user u where u.row_id=@row_id",
                        new SqlParameter("@row_id", rowid)).FirstOrDefault();
                    if (_user != null)
                    {
                        _ctx.Database.ExecuteSqlCommand(" update mst_user set IsActive=0 where row_id=@row_id ",
                            new SqlParameter("@row_id", rowid));
                        reason = "User De-Activated Successfully";
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new ErrorResultObject<string>(ex.Message));
            }
            return Json(new SuccessResultObject<string>(reason), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Rejects an email that is already used as a user_id, inserts the user through
        /// _sp_InsertUser with a hashed generated password and a fresh activation code, then emails
        /// the plain password and the activation link. The success message names the email address.
        /// </summary>
        [HttpPost]
        public JsonResult AddUser(string rowid, string userid, string username, string roleid, string groupid, string mobileno, string isgrouphead, string brand_id)
        {
            try
            {
                // The duplicate check runs before anything is written, so a repeated email returns
                // an error without touching the database or sending mail.
                if (IsEmailExist(userid))
                {
                    return Json(new ErrorResultObject<string>("Email already exist"));
                }
                var password = Membership.GeneratePassword(8, 0);
                // Must run before the SqlCommand is built, because the command captures con as it
                // stands at that point.
                connection();
                SqlCommand cmd = new SqlCommand("_sp_InsertUser", con);
                cmd.CommandType = CommandType.StoredProcedure;
                Guid activationCode = Guid.NewGuid();
                cmd.Parameters.AddWithValue("@row_id", rowid);
                cmd.Parameters.AddWithValue("@user_id", userid);
                // Only the hash is passed to the procedure; the plain password survives only in
                // the local variable for the email below.
                cmd.Parameters.AddWithValue("@password", Crypto.Hash(password));
                cmd.Parameters.AddWithValue("@user_name", username);
                cmd.Parameters.AddWithValue("@role_id", roleid);
                cmd.Parameters.AddWithValue("@group_id", groupid);
                cmd.Parameters.AddWithValue("@mobileno", mobileno);
                cmd.Parameters.AddWithValue("@isgrouphead", isgrouphead);
                cmd.Parameters.AddWithValue("@ActivationCode", activationCode.ToString());
                cmd.Parameters.AddWithValue("@brand_id", brand_id);
                using (con)
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                }

                // Runs only after ExecuteNonQuery has returned. If sending throws, the catch still
                // returns an error object, although the row has already been inserted.
                SendVerificationLinkEmail(userid, username, password, activationCode.ToString(), "VerifyAccount");
            }
            catch (Exception ex)
            {
                return Json(new ErrorResultObject<string>(ex.Message));
            }
           
                
            return Json(new SuccessResultObject<bool, string>(true, "Registration successfully done. Account activation link has been sent to your email id:" + userid));
        }

        /// <summary>
        /// Updates the profile fields through _sp_UpdateUser. No password or activation code is
        /// passed, so those stored values are left to the procedure.
        /// </summary>
        [HttpPost]
        public JsonResult UpdateUser(string rowid, string userid, string username, string roleid, string groupid, string mobileno, string isgrouphead, string brand_id)
        {
            try
            {
                connection();
                SqlCommand cmd = new SqlCommand("_sp_UpdateUser", con);
                cmd.CommandType = CommandType.StoredProcedure;
                Guid activationCode = Guid.NewGuid();
                cmd.Parameters.AddWithValue("@row_id", rowid);
                cmd.Parameters.AddWithValue("@user_id", userid);
                cmd.Parameters.AddWithValue("@user_name", username);
                cmd.Parameters.AddWithValue("@role_id", roleid);
                cmd.Parameters.AddWithValue("@group_id", groupid);
                cmd.Parameters.AddWithValue("@mobileno", mobileno);
                cmd.Parameters.AddWithValue("@isgrouphead", isgrouphead);
                cmd.Parameters.AddWithValue("@brand_id", brand_id);
                using (con)
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                return Json(new ErrorResultObject<string>(ex.Message));
            }


            return Json(new SuccessResultObject<bool, string>(true, "Registration successfully done. Account activation link has been sent to your email id:" + userid));
        }

        /// <summary>
        /// Marked NonAction so routing never exposes it as an endpoint. It builds the link from the
        /// current request's URL and fills the HTML template.
        /// </summary>
        [NonAction]
        public void SendVerificationLinkEmail(string emailID, string full_name, string password, string activationCode, string emailFor = "VerifyAccount")
        {
            var verifyUrl = "/Home/" + emailFor + "/" + activationCode;
            // Keeps the scheme, host and port of the current request and swaps its path and query
            // for the verify path. For example, a call from /Admin/User/AddUser yields an absolute
            // URL ending in /Home/VerifyAccount/ followed by the activation code.
            var link = Request.Url.AbsoluteUri.Replace(Request.Url.PathAndQuery, verifyUrl);
            string subject = "";
            string body = "";
            // Only VerifyAccount fills in a subject and body. Any other emailFor value reaches
            // fnSendMail with both left empty.
            if (emailFor == "VerifyAccount")
            {
                subject = "Your Taldedex account is successfully created!";
                // The template is read from disk on every call. Each bracketed placeholder is then
                // replaced wherever it appears in the text.
                StreamReader sr = new StreamReader(Server.MapPath("~/Template/newaccount.html"));
                body = sr.ReadToEnd();
                sr.Close();

                body = body.Replace("[fullusername]", full_name);
                body = body.Replace("[useremail]", emailID);
                body = body.Replace("[userpassword]", password);
                body = body.Replace("[verifylink]", link);
            }

            // Passed as the last argument to fnSendMail and left empty.
            List<String> l = new List<string>();



            clsHelper.fnSendMail(emailID, "", body, subject, l);
        }
        /// <summary>
        /// True as soon as one mst_user row has user_id equal to the given address. FirstOrDefault
        /// stops at the first match, so duplicate rows do not change the result.
        /// </summary>
        [NonAction]
        public bool IsEmailExist(string emailID)
        {
            using (var _ctx = new DefaultContext())
            {
                UserDetail objUser = _ctx.Database.SqlQuery<UserDetail>(" select u.user_id, u.password,u.role_id from mst_user u where u.user_id=@user_id", new SqlParameter("@user_id", emailID)).FirstOrDefault();
                return objUser != null;
            }
        }

        /// <summary>
        /// Creates a new, still closed connection for the next writer. If the DefaultConnection
        /// entry is missing, the indexer yields null and ToString throws; each caller's catch turns
        /// that into an error object.
        /// </summary>
        private void connection()
        {
            string constr = ConfigurationManager.ConnectionStrings["DefaultConnection"].ToString();
            con = new SqlConnection(constr);
        }

        /// <summary>
        /// Lists every user except role_id 1 for the user grid. The inner joins leave out any user
        /// whose group_id or role_id has no matching row.
        /// </summary>
        [HttpGet]
        public JsonResult GetUser()
        {
            
            using (var _ctx = new DefaultContext())
            {
                // Style 106 renders created as "dd mon yyyy", and the replace turns the spaces
                // into hyphens, giving dd-mon-yyyy. A null mobileno comes back as an empty string.
                var model = _ctx.Database.SqlQuery<clsUser>(" select u.row_id, u.user_id, u.password,u.user_name,g.group_name,r.role_name,u.group_id,u.role_id, u.status_flag,u.IsEmailVerified,u.IsActive,replace(convert(varchar,u.created,106),' ','-') as created,isnull(u.mobileno,'') as mobileno,isgrouphead,brand_id "
                    + " from mst_user u inner join mst_group g on u.group_id=g.group_id inner join mst_role r on r.role_id=u.role_id and r.role_id not in(1)").ToList();
                return Json(model, JsonRequestBehavior.AllowGet); 
            }

        }

        /// <summary>
        /// Lists the other users in a group, excluding role_id 1 and the user themself, and marks
        /// which of them this user has been given access to. Convert.ToInt32 throws on a
        /// non-numeric groupid, and nothing here catches it.
        /// </summary>
        [HttpGet]
        public JsonResult GetPermissionUser(string groupid, string userid)
        {
            using (var _ctx = new DefaultContext())
            {
                // The left join keeps users that have no assignment row. Per is 0 when there is no
                // row or status_flag is 0, and 1 otherwise; for example, a row with status_flag 1
                // gives Per 1. A missing is_oneway becomes 0.
                var model = _ctx.Database.SqlQuery<assign_permission>(" select u.user_id,u.user_name, case when isnull(ap.status_flag,'0')='0' then 0 else 1 end as Per,isnull(ap.is_oneway,0) as is_oneway from mst_user u left join tbl_assigned_permissions ap on ap.access_to=u.user_id and ap.user_id=@userid where u.group_id=@group_id and u.user_id!=@userid  and u.role_id not in(1)  ",
                    new SqlParameter("@group_id", Convert.ToInt32(groupid)),new SqlParameter("@userid", userid)).ToList();
                return Json(model, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Returns the users this user has active (status_flag 1) access to, sorted by group name
        /// and then user name. The group name comes from a subquery per row.
        /// </summary>
        [HttpGet]
        public JsonResult GetViewPermissionUser(string user_id)
        {
            using (var _ctx = new DefaultContext())
            {
                var model = _ctx.Database.SqlQuery<PermissionUser>(" select mst_user.[user_id],mst_user.[user_name],(select group_name from mst_group where group_id=mst_user.group_id) as [group] from tbl_assigned_permissions ap inner join  mst_user on mst_user.[user_id]= ap.[access_to] where ap.[user_id]=@user_id and  ap.status_flag=1 order by [group],[user_name] asc  ",
                    new SqlParameter("@user_id", user_id)).ToList();
                return Json(model, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Same query as GetViewPermissionUser, but reads the ticket view table instead of the
        /// assigned permissions table.
        /// </summary>
        [HttpGet]
        public JsonResult GetTeamViewUser(string user_id)
        {
            using (var _ctx = new DefaultContext())
            {
                var model = _ctx.Database.SqlQuery<PermissionUser>(" select mst_user.[user_id],mst_user.[user_name],(select group_name from mst_group where group_id=mst_user.group_id) as [group] from tbl_ticketview_permissions ap inner join  mst_user on mst_user.[user_id]= ap.[access_to] where ap.[user_id]=@user_id and  ap.status_flag=1 order by [group],[user_name] asc  ",
                    new SqlParameter("@user_id", user_id)).ToList();
                return Json(model, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Team ticket view counterpart of GetPermissionUser, with the same Per rule and exclusions
        /// but no is_oneway column.
        /// </summary>
        [HttpGet]
        public JsonResult GetTeamViewPermissionUser(string groupid, string userid)
        {
            using (var _ctx = new DefaultContext())
            {
                var model = _ctx.Database.SqlQuery<permission>(" select u.user_id,u.user_name, case when isnull(ap.status_flag,'0')='0' then 0 else 1 end as Per from mst_user u left join tbl_TicketView_permissions ap on ap.access_to=u.user_id and ap.user_id=@userid where u.group_id=@group_id and u.user_id!=@userid  and u.role_id not in(1)  ",
                    new SqlParameter("@group_id", Convert.ToInt32(groupid)), new SqlParameter("@userid", userid)).ToList();
                return Json(model, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Replaces this user's permission list through sp_InsertPermission, then redirects back to
        /// Permissions. Any failure, including bad JSON, returns an error object instead of
        /// redirecting.
        /// </summary>
        [HttpPost]
        public ActionResult savepermission(string userid, string access_to)
        {
            try
            {
                // The columns are taken from the property names in the JSON array. Their order
                // must match what the procedure's table parameter expects.
                DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(access_to);
                // A first row whose first column is "0" is dropped before saving. An empty array
                // has no row 0, so the indexer throws and the catch returns the error.
                if (dt.Rows[0][0].ToString() == "0")
                {
                    dt.Rows.RemoveAt(0);
                }
                connection();
                SqlCommand cmd = new SqlCommand("sp_InsertPermission", con);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@user_id", userid);
                // A DataTable value makes SqlClient send this parameter as a table-valued
                // (structured) parameter.
                cmd.Parameters.AddWithValue("@userlist", dt);
                using (con)
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
            }

            catch (Exception ex)
            {
                return Json(new ErrorResultObject<string>(ex.Message));
            }
            return RedirectToAction("Permissions", "User", new { Area = "Admin" });
        }

        /// <summary>
        /// Same flow as savepermission, but saves through _sp_TeamViewInsertPermission and
        /// redirects to TeamViewPermissions.
        /// </summary>
        [HttpPost]
        public ActionResult TeamViewsavepermission(string userid, string access_to)
        {
            try
            {
                DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(access_to);
                if (dt.Rows[0][0].ToString() == "0")
                {
                    dt.Rows.RemoveAt(0);
                }
                connection();
                SqlCommand cmd = new SqlCommand("_sp_TeamViewInsertPermission", con);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@user_id", userid);
                cmd.Parameters.AddWithValue("@userlist", dt);
                using (con)
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
            }

            catch (Exception ex)
            {
                return Json(new ErrorResultObject<string>(ex.Message));
            }
            return RedirectToAction("TeamViewPermissions", "User", new { Area = "Admin" });
        }

        [HttpGet]
        public ActionResult TeamViewPermissions()
        {
            return View();
        }

        #region Ticket Access Permissions Client
        [HttpGet]
        public ActionResult TicketAccessPermissions_Client()
        {
            return View();
        }

        /// <summary>
        /// Runs _sp_select_TicketAccessPermissionsClientData and reads a single result set as
        /// brand_list rows.
        /// </summary>
        [HttpPost]
        public JsonResult TicketAccessPermissionsClientData()
        {
            SqlCommand command = new SqlCommand();
            command.CommandText = "[dbo].[_sp_select_TicketAccessPermissionsClientData]";
            command.CommandType = CommandType.StoredProcedure;

            var resultsList =
                MultipleResultSets.MultipleResults(new Models.DefaultContext(), command)
                    .With<brand_list>()
                    .Execute();

            return Json(resultsList, JsonRequestBehavior.AllowGet);

        }

        [HttpGet]
        public JsonResult GetTicketPermissionClient(string brandid)
        {
            using (var _ctx = new DefaultContext())
            {
                var model = _ctx.Database.SqlQuery<permission>(" select u.user_id,u.user_name, case when isnull(ap.status_flag,'0')='0' then 0 else 1 end as Per from mst_user u left join tbl_TicketAccess_Permissions_Client ap on ap.access_to = u.user_id and ap.brand_id = @group_id where u.brand_id = @group_id  and u.role_id in (4)  ",
                    new SqlParameter("@group_id", Convert.ToInt32(brandid))).ToList();
                return Json(model, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Saves the client ticket access list for a brand rather than for a user, with the same
        /// row-0 handling as savepermission, then redirects to the client permissions page.
        /// </summary>
        [HttpPost]
        public ActionResult SaveTicketAccessPermission(string brand_id, string access_to)
        {
            try
            {
                DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(access_to);
                if (dt.Rows[0][0].ToString() == "0")
                {
                    dt.Rows.RemoveAt(0);
                }
                connection();
                SqlCommand cmd = new SqlCommand("_sp_SaveTicketAccessPermission", con);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@brand_id", brand_id);
                cmd.Parameters.AddWithValue("@userlist", dt);
                using (con)
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
            }

            catch (Exception ex)
            {
                return Json(new ErrorResultObject<string>(ex.Message));
            }
            return RedirectToAction("TicketAccessPermissions_Client", "User", new { Area = "Admin" });
        }
        #endregion
    }
}
