/*
 * Sends HTML mail through SmtpClient, hashes text to lowercase SHA-256 hex, and supplies an MVC
 * action filter that sends requests whose session has no UserID to the login page.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace bralenia.Models
{
    public static class clsHelper
    {
        public static void fnSendMail(string to, string cc, string body, string subject, List<string> ccmail)
        {
            // Joins cc and ccmail into one comma list and sends with no attachments: cc "a@x" with
            // ccmail ["b@x","c@x"] gives "a@x,b@x,c@x", and an empty cc leaves a leading comma
            // that the split in fnSendMail_Success drops.
            fnSendMail_Success(to, cc + "," + string.Join(",", ccmail), body, subject, new List<string>());
        }

        // An HTML mail to comma-separated addresses through the SMTP server of Web.config's mailSettings.
        public static void fnSendMail_Success(string to, string cc, string body, string subject, List<string> attachments)
        {
            using (var mail = new MailMessage())
            using (var smtp = new SmtpClient())
            {
                foreach (var address in (to ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    mail.To.Add(address.Trim());
                foreach (var address in (cc ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    mail.CC.Add(address.Trim());
                mail.Subject = subject;
                mail.Body = body;
                mail.IsBodyHtml = true;
                foreach (var file in attachments)
                    mail.Attachments.Add(new Attachment(file) { Name = file.Substring(file.IndexOf("$@$") + 3) });
                smtp.Send(mail);
            }
        }
    }

    public static class Crypto
    {
        public static string Hash(string value)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
                // BitConverter gives pairs like "AB-CD"; dropping the dashes and lowercasing
                // yields 64 hex characters, and null hashes the same as an empty string.
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    public class SessionTimeoutAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (HttpContext.Current.Session["UserID"] == null)
            {
                // Setting Result here stops the action from running and redirects instead.
                filterContext.Result = new RedirectResult("~/Home/Login");
                return;
            }
            base.OnActionExecuting(filterContext);
        }
    }
}
