using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the started application over HTTP as a browser would (cookies, form posts, JSON answers),
// and reads the mail that the SMTP server stored.
public class App
{
    public const string Admin = "admin@bralenia.local", AdminPassword = "Admin@123";
    static readonly string MailFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.run/mail/new"));
    readonly HttpClient http = new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };

    public static App LogIn(string user, string password)
    {
        var app = new App();
        Assert.True(app.Post("Home/ValidateUser", ("userId", user), ("pass", password)).GetProperty("ValidCredential").GetBoolean());
        return app;
    }

    public HttpResponseMessage Page(string path) => http.GetAsync(path).Result;

    public string GetText(string path) => http.GetStringAsync(path).Result;

    public JsonElement Get(string path) => JsonDocument.Parse(GetText(path)).RootElement;

    public string PostText(string path, HttpContent content) => http.PostAsync(path, content).Result.Content.ReadAsStringAsync().Result;

    public JsonElement Post(string path, params (string Name, string Value)[] form) =>
        JsonDocument.Parse(PostText(path, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))))).RootElement;

    public static string Unique(string name) => $"{name}.{Guid.NewGuid():N}@example.com";

    // The newest mail to the address whose subject contains subject.
    public static string Mail(string to, string subject)
    {
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
        {
            var mail = Directory.Exists(MailFolder) ? Directory.GetFiles(MailFolder).OrderByDescending(File.GetLastWriteTimeUtc).Select(File.ReadAllText)
                .FirstOrDefault(m => Regex.IsMatch(m, @"^(To|Cc):.*" + Regex.Escape(to), RegexOptions.Multiline) && Regex.IsMatch(m, "^Subject:.*" + Regex.Escape(subject), RegexOptions.Multiline)) : null;
            if (mail != null) return mail;
        }
        throw new Exception($"no mail to {to} about {subject}");
    }

    public static string Link(string mail) => Regex.Match(mail, "href=\"http://[^/]+/([^\"]+)\"").Groups[1].Value;

    // The password and verify link of the newest account mail. ASP.NET's request validation refuses a posted password
    // with '<' before a letter or with "&#", and Membership.GeneratePassword makes such ones now and then: resend then.
    public static (string Password, string Link) Account(string email)
    {
        while (true)
        {
            var mail = Mail(email, "account");
            var password = Regex.Match(mail, "Password: (.*?)</p>").Groups[1].Value;
            if (!Regex.IsMatch(password, "<[a-zA-Z!/?]|&#")) return (password, Link(mail));
            LogIn(Admin, AdminPassword).Post("Admin/User/ResendVerification", ("userid", email));
        }
    }

    // A user added by the administrator, verified from the mailed link and activated; returns the first password.
    public static string NewUser(string email, int role, int group = 2, int brand = 0)
    {
        var admin = LogIn(Admin, AdminPassword);
        admin.Post("Admin/User/AddUser", ("rowid", "0"), ("userid", email), ("username", email.Split('.')[0]), ("roleid", role.ToString()),
            ("groupid", group.ToString()), ("mobileno", "555"), ("isgrouphead", "0"), ("brand_id", brand.ToString()));
        var account = Account(email);
        new App().GetText(account.Link);
        admin.Post("Admin/User/activateuser", ("rowid", admin.UserRow(email).GetProperty("row_id").GetInt32().ToString()));
        return account.Password;
    }

    public JsonElement UserRow(string email) => Get("Admin/User/GetUser").EnumerateArray().First(u => u.GetProperty("user_id").GetString() == email);

    // Saves a ticket through controller's Upload and SaveTicket, with the named files attached.
    public JsonElement SaveTicket(string controller, string subject, string assignee, int brand, params string[] files)
    {
        var attached = "[{\"filename\":\"0\",\"fileuniqueid\":\"0\"}]";
        if (files.Length > 0)
        {
            var upload = new MultipartFormDataContent();
            foreach (var f in files) upload.Add(new StringContent("content of " + f), "file", f);
            attached = "[{\"filename\":\"0\",\"fileuniqueid\":\"0\"}," + PostText(controller + "/Upload", upload).TrimStart('[');
        }
        return Post(controller + "/SaveTicket", ("ticket_id", "0"), ("assignee", assignee), ("comment", "Please help with " + subject), ("laststatus", "1"),
            ("subject", subject), ("brand", brand.ToString()), ("attached_files", attached), ("ccs", ""), ("priority", "2"));
    }

    // ViewTicketDetail's result sets: TicketMain, TicketDetail, TicketFiles, TicketReply.
    public JsonElement Ticket(string controller, int id) => Get($"{controller}/ViewTicketDetail?ticketid={id}");

    public static int[] Ids(JsonElement list) => list.EnumerateArray().Select(t => t.GetProperty("ticket_id").GetInt32()).ToArray();
}
