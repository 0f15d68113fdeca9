/*
 * Handles sign-in, sign-out, password reset, password change and email verification against the
 * mst_user table, using raw SQL through DefaultContext. ValidateUser hashes the submitted password
 * with Crypto.Hash, looks for a row with that user id and hash, and on success fills Session with
 * identity, role, brand and list settings; AfterLogin then routes by role. ForgotPassword makes a
 * GUID reset code, emails a link to it through SendVerificationLinkEmail and stores the code on
 * the user. Both ResetPassword actions find the user by that code, and the POST clears it once the
 * new hash is written. VerifyAccount consumes ActivationCode in the same way.
 */
using bralenia.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace bralenia.Controllers
{
    public class HomeController : Controller
    {
        [HttpGet]
        public ActionResult Login()
        {
            return View();
        }
        [HttpGet]
        public ActionResult Logout()
        {
            // Drops the Session values that ValidateUser set, such as UserID, Role and Brand_id.
            Session.Abandon(); //Abandon session
            // The cache headers below keep the browser from showing pages cached before logout.
            Response.Cache.SetCacheability(HttpCacheability.NoCache); //HTTPCache disable  
            Response.Cache.SetExpires(DateTime.UtcNow.AddHours(-1)); //Set Cache Expired   
            Response.Cache.SetNoStore(); //Stop Storing Events
            return RedirectToAction("Login");
        }


        [HttpPost]
        public ActionResult ValidateUser(string userId, string pass)
        {
            using (DefaultContext _db = new DefaultContext())
            {
                try
                {
                    // The stored password column holds Crypto.Hash output, so ResetPassword and
                    // ChangePassword must use the same hash when writing or comparing.
                    var hashPass = Crypto.Hash(pass);
                    // The row must match on both user id and hash; FirstOrDefault gives null when
                    // nothing matches, which leads to "Invalid credential provided".
                    var UserDetail = _db.Database.SqlQuery<UserDetail>(@" select u.row_id,u.user_id,u.user_name,u.password,u.role_id,u.IsEmailVerified,u.ChangePassword,u.IsActive,u.pagination,u.brand_id,u.Sorting from mst_user u where u.user_id=@user_id and password=@password ",
                            new SqlParameter("@password", hashPass),
                            new SqlParameter("@user_id", userId)).FirstOrDefault();

                    if (UserDetail != null)
                    {
                        // An unverified email is reported before an inactive account, and neither
                        // case writes anything to Session.
                        if (!UserDetail.IsEmailVerified)
                        {
                            return Json(new { Status = false, msg = "Please verify your email first" }, JsonRequestBehavior.AllowGet);
                        }
                        if (!UserDetail.IsActive)
                        {
                            return Json(new { Status = false, msg = "Account not active!!" }, JsonRequestBehavior.AllowGet);
                        }

                        Session["UserID"] = UserDetail.user_id;
                        Session["user_rowid"] = UserDetail.row_id;
                        Session["UserName"] = UserDetail.user_name;
                        // Pagination and Sorting are joined with '$', so 10 and "asc" become
                        // "10$asc", and readers must split on '$'.
                        Session["Settings"] = UserDetail.Pagination + "$" + UserDetail.Sorting;
                        Session["Role"] = UserDetail.role_id;
                        Session["Brand_id"] = UserDetail.brand_id;
                        // A success reply carries ValidCredential instead of Status and passes
                        // ChangePassword through so the caller can act on it.
                        return Json(new { ValidCredential = true, userRole = UserDetail.role_id, userId = UserDetail.user_id, changepassword = UserDetail.ChangePassword }, JsonRequestBehavior.AllowGet);
                    }
                    else
                    {
                        return Json(new { Status = false, msg = "Invalid credential provided" }, JsonRequestBehavior.AllowGet);
                    }
                }
                catch (Exception ex)
                {
                    // Failures in hashing or in the query come back as Status false with the
                    // exception message rather than an error page.
                    return Json(new { Status = false, msg = ex.Message });
                }
            }


        }

        [HttpGet]
        public ActionResult AfterLogin(int role)
        {
            // Role 1 goes to the Admin User index and role 2 to the TicketsAdmin home. Any other
            // number, such as 4, goes to the Tickets dashboard with an empty id.
            if (role == 1)
                return RedirectToAction("Index", "User", new { area = "Admin" });
            else if (role == 2)
                return RedirectToAction("Home", "TicketsAdmin", new { area = "Admin" });
            else
                return RedirectToAction("Dashboard", "Tickets", new { id = "" });
        }
        [HttpGet]
        public ActionResult ForgotPassword()
        {
            return View();
        }
        /// <summary>
        /// NonAction stops this public method from being reachable as a URL.
        /// </summary>
        [NonAction]
        public void SendVerificationLinkEmail(string emailID, string activationCode, string emailFor = "VerifyAccount")
        {
            var url = "/Home/" + emailFor + "/" + activationCode;
            var path = Request.Url.AbsoluteUri.Replace(Request.Url.PathAndQuery, url);

            string subject = "";
            string body = "";

            // Only ResetPassword loads a template. For any other emailFor, subject and body stay
            // empty strings.
            if (emailFor == "ResetPassword")
            {
                subject = "Reset Password";
                using (var str = new System.IO.StreamReader(Server.MapPath("~/Template/resetpassword.html")))
                {
                    body = str.ReadToEnd();
                }
                // The template's [verifylink] placeholder receives the full link built above.
                body = body.Replace("[verifylink]", path);
            }
            List<string> ccmail = new List<string>();
            clsHelper.fnSendMail(emailID, "", body, subject, ccmail);
        }

        [HttpPost]
        public ActionResult ForgotPassword(string EmailID)
        {
            string message = "";
            using (DefaultContext _db = new DefaultContext())
            {
                // The submitted email address is matched against user_id, and account.user_id is
                // later used as the recipient address.
                var account = _db.Database.SqlQuery<UserDetail>(@" select u.user_id, u.password,u.role_id from mst_user u where u.user_id=@user_id",
                    new SqlParameter("@user_id", EmailID)).FirstOrDefault();
                if (account != null)
                {
                    //Send email for reset password
                    string resetCode = Guid.NewGuid().ToString();
                    // The same resetCode goes into the email and then into ResetPasswordCode,
                    // where both ResetPassword actions look it up.
                    SendVerificationLinkEmail(account.user_id, resetCode, "ResetPassword");

                    // ExecuteSqlCommand returns the count of affected rows, so 0 means no row took
                    // the code.
                    if (_db.Database.ExecuteSqlCommand("update mst_user set ResetPasswordCode=@ResetPasswordCode where user_id=@user_id ",
                            new SqlParameter("@ResetPasswordCode", resetCode),
                            new SqlParameter("@user_id", EmailID)) == 0)
                    {
                        message = "Error in server. Please try again";
                    }
                    else
                    {
                        message = "Reset password link has been sent to your email id.";
                    }
                }
                else
                {
                    message = "Account not found";
                }
            }
            ViewBag.Message = message;
            return View();
        }

        public ActionResult ResetPassword(string id)
        {
            bool Status = false;
            // A blank or missing code gives 404 without touching the database.
            if (string.IsNullOrWhiteSpace(id))
            {
                return HttpNotFound();
            }

            using (DefaultContext _db = new DefaultContext())
            {
                var user = _db.Database.SqlQuery<UserResetCode>(@" select u.user_id, u.ResetPasswordCode from mst_user u where u.ResetPasswordCode=@ResetCode",
                    new SqlParameter("@ResetCode", id)).FirstOrDefault();
                if (user != null)
                {
                    // The code goes back to the view so the POST can send it as model.ResetCode.
                    ViewBag.ResetCode = id;
                    Status = true;
                }
                else
                {
                    ViewBag.Message = "You are using wrong reset password link. Please Try Again.";
                }
                ViewBag.Status = Status;
                return View();
            }
        }

        [HttpPost]
        public JsonResult ResetPassword(ResetPasswordModel model)
        {
            var message = "";
            if (string.IsNullOrWhiteSpace(model.ResetCode))
            {
                // A blank code returns an empty message, the same reply as an unknown code.
                return Json(message, JsonRequestBehavior.AllowGet);
            }
            using (DefaultContext _db = new DefaultContext())
            {
                var user = _db.Database.SqlQuery<UserResetCode>(@" select u.user_id, u.ResetPasswordCode from mst_user u where u.ResetPasswordCode=@ResetCode",
                    new SqlParameter("@ResetCode", model.ResetCode)).FirstOrDefault();
                if (user != null)
                {
                    // Both statements run in one batch. The first finds the row by the code and
                    // writes the new hash; the second blanks the code by user_id, which makes the
                    // link single-use. The order matters, because clearing the code first would
                    // leave the first statement matching nothing.
                    _db.Database.ExecuteSqlCommand(@" update mst_user set Password=@Password where ResetPasswordCode=@ResetCode " +
                        " update mst_user set ResetPasswordCode='' where user_id=@user_id",
                        new SqlParameter("@ResetCode", model.ResetCode),
                        new SqlParameter("@Password", Crypto.Hash(model.NewPassword)),
                        new SqlParameter("@user_id", user.user_id));

                    message = "New password updated successfully";
                }
            }
            return Json(message, JsonRequestBehavior.AllowGet);
        }

        [SessionTimeout]
        [HttpGet]
        public ActionResult ChangePassword()
        {
            ViewBag.UserID = Session["UserID"];
            return View();
        }
        [HttpPost]
        public JsonResult ChangePassword(ChangePasswordModel model)
        {
            var message = "";
            using (DefaultContext _db = new DefaultContext())
            {
                var user = _db.Database.SqlQuery<UserDetail>(@" select u.user_id,u.password from mst_user u where u.user_id=@user_id",
                    new SqlParameter("@user_id", model.user_id)).FirstOrDefault();
                if (user != null)
                {
                    // Compares the stored hash with the hash of the entered old password.
                    if (user.Password == Crypto.Hash(model.OldPassword))
                    {
                        // ChangePassword=0 clears the flag that ValidateUser returns as
                        // changepassword.
                        _db.Database.ExecuteSqlCommand(@" update mst_user set Password=@Password,ChangePassword=0 where user_id=@user_id ",
                            new SqlParameter("@Password", Crypto.Hash(model.NewPassword)),
                            new SqlParameter("@user_id", user.user_id));

                        message = "New password updated successfully";
                    }
                    else
                    {
                        message = "Old password not match !!! Please check entered old password";
                    }


                }
            }
            // The message stays empty when no user has model.user_id.
            return Json(message, JsonRequestBehavior.AllowGet);
        }



        [HttpGet]
        public ActionResult VerifyAccount(string id)
        {
            bool Status = false;
            Guid code;
            using (DefaultContext _db = new DefaultContext())
            {
                // An id that is not a GUID skips the query and yields null, which shows the "does
                // not exist" message. A valid one is passed to the query as a Guid.
                var user = !Guid.TryParse(id, out code) ? null : _db.Database.SqlQuery<UserDetail>(@" select u.user_id, u.password,u.role_id from mst_user u where u.ActivationCode=@ActivationCode",
                    new SqlParameter("@ActivationCode", code)).FirstOrDefault();
                if (user != null)
                {

                    // Role 4 accounts are also made active here. Other roles only get
                    // IsEmailVerified and still face the IsActive check in ValidateUser.
                    if (user.role_id == 4)
                    {
                        _db.Database.ExecuteSqlCommand("update mst_user set IsEmailVerified=1,IsActive=1,ActivationCode=null where ActivationCode=@ActivationCode ",
                        new SqlParameter("@ActivationCode", code));
                    }
                    else
                    {
                        // Nulling ActivationCode makes the link single-use, because a second visit
                        // finds no row.
                        _db.Database.ExecuteSqlCommand("update mst_user set IsEmailVerified=1,ActivationCode=null where ActivationCode=@ActivationCode ",
                        new SqlParameter("@ActivationCode", code));
                    }

                    Status = true;
                }
                else
                {
                    ViewBag.Message = "User does not exist or Already Verified.";
                }
            }
            ViewBag.Status = Status;
            return View();
        }
    }
}
