/*
 * Checks a regular user's ticket work through the Tickets controller: raising a ticket with
 * attachments, replying, searching, an empty upload and the sorting setting. User gives each test
 * its own verified role 3 user, so the tests can find their tickets in AllTickets' fourth result
 * set by subject or position. Results are checked in the JSON answers and in the mail the SMTP
 * server stored.
 */
using System.Text.Json;
using Xunit;

public class TicketTests
{
    /// <summary>
    /// Returns the address together with the App, because the address is needed for mail lookups
    /// and as an assignee.
    /// </summary>
    static (string Email, App App) User()
    {
        var email = App.Unique("raiser");
        return (email, App.LogIn(email, App.NewUser(email, 3)));
    }

    [Fact]
    public void NewTicketWithTwoAttachmentsIsListedMailedAndShown()
    {
        var (email, user) = User();
        var subject = "Printer " + Guid.NewGuid().ToString("N");
        // Saving answers with the dashboard path to redirect to, in its Redirect property.
        Assert.Equal("/Tickets/Dashboard", user.SaveTicket("Tickets", subject, App.Admin, 1, "a.txt", "b.txt").GetProperty("Redirect").GetString());

        // The ticket is found by its GUID-bearing subject rather than by position.
        var created = user.Get("Tickets/AllTickets")[3].EnumerateArray().First(t => t.GetProperty("subject").GetString() == subject);
        var id = created.GetProperty("ticket_id").GetInt32();
        Assert.Contains($"Ticket #{id}</strong> has been created.", user.GetText("Tickets/Dashboard"));
        var mail = App.Mail(email, "New Ticket : " + subject);
        Assert.Contains("a.txt", mail);
        Assert.Contains("b.txt", mail);

        var ticket = user.Ticket("Tickets", id);
        Assert.Equal(App.Admin, ticket[0][0].GetProperty("assignee").GetString());
        Assert.Equal("Please help with " + subject, ticket[1][0].GetProperty("comment").GetString());
        // Attachments come back in upload order, a.txt before b.txt.
        Assert.Equal(new[] { "a.txt", "b.txt" }, ticket[2].EnumerateArray().Select(f => f.GetProperty("filename").GetString()));
        var file = ticket[2][0];
        // A stored file is served under its fileuniqueid joined to its name by "$@$" and escaped
        // as one path segment; its body is the content SaveTicket uploaded.
        Assert.Equal("content of a.txt", user.GetText("Uploads/TicketFiles/" + Uri.EscapeDataString(file.GetProperty("fileuniqueid").GetString() + "$@$a.txt")));
    }

    [Fact]
    public void PublicAndInternalRepliesChangeTheStatusAndJoinTheConversation()
    {
        var (email, user) = User();
        user.SaveTicket("Tickets", "Reply test", email, 1);
        // The fresh user has raised only this ticket, so the first id in its own list is this
        // ticket.
        var id = App.Ids(user.Get("Tickets/AllTickets")[3])[0];
        var previous = "[{\"user_id\":\"0\",\"created\":\"0\",\"comment\":\"0\",\"user_name\":\"0\",\"is_internalreply\":\"0\"}]";
        void Reply(string status, string type) => user.Post("Tickets/UpdateTicket", ("ticket_id", id.ToString()), ("assignee", email), ("comment", "reply " + type),
            ("laststatus", status), ("subject", "Reply test"), ("attached_files", "[{\"filename\":\"0\",\"fileuniqueid\":\"0\"}]"), ("arrPrevcomments", previous),
            ("ccs", "boss@staff-mail.example"), ("replytype", type), ("priority", "3"));

        // The first reply, with status 2 and reply type 0, must mail the cc address; the second,
        // with status 4 and type 1, must leave the ticket Resolved with the priority 3 that both
        // replies sent.
        Reply("2", "0");
        Assert.Contains("Ticket Update : Reply test", App.Mail("boss@staff-mail.example", "Reply test"));
        Reply("4", "1");
        var ticket = user.Ticket("Tickets", id);
        Assert.Equal("Resolved", ticket[0][0].GetProperty("status_name").GetString());
        Assert.Equal(3, ticket[0][0].GetProperty("priority").GetInt32());
        // Replies are listed newest first, and the is_internalreply flag matches the replytype
        // each reply was posted with.
        Assert.Equal(new[] { (1, "reply 1"), (0, "reply 0") }, ticket[3].EnumerateArray().Select(r => (r.GetProperty("is_internalreply").GetInt32(), r.GetProperty("comment").GetString())));
    }

    [Fact]
    public void SearchFindsBySubjectOnly()
    {
        var (email, user) = User();
        var word = Guid.NewGuid().ToString("N");
        user.SaveTicket("Tickets", "Scanner " + word, App.Admin, 1);
        // The GUID word is sent upper-cased, so a match shows that the subject search ignores
        // case.
        var found = user.Get($"Tickets/AdvSearch?search={word.ToUpperInvariant()}&searchLevel=");
        Assert.Single(found[0].EnumerateArray());
        // The second set carries the hit count, which must match the single row above.
        Assert.Equal(1, found[1][0].GetProperty("count").GetInt32());
        // With searchLevel a1, the same word must find nothing.
        Assert.Empty(user.Get($"Tickets/AdvSearch?search={word}&searchLevel=a1")[0].EnumerateArray());
        Assert.Empty(user.Get($"Tickets/AdvSearch?search=nothing{word}&searchLevel=")[0].EnumerateArray());
    }

    [Fact]
    public void UploadWithoutFilesIsRefused()
    {
        var (_, user) = User();
        // The refusal comes back as a JSON string, so the raw body keeps its quotes.
        Assert.Equal("\"No files selected.\"", user.PostText("Tickets/Upload", new MultipartFormDataContent()));
    }

    [Fact]
    public void SortingSettingReversesTheLists()
    {
        var (email, user) = User();
        user.SaveTicket("Tickets", "First", App.Admin, 1);
        user.SaveTicket("Tickets", "Second", App.Admin, 1);
        var newestFirst = App.Ids(user.Get("Tickets/AllTickets")[3]);
        // The settings saved are the poster's own, whatever user_id the form carries.
        Assert.Equal("Settings updated successfully", user.Post("Tickets/UserSettings_Save", ("user_id", App.Admin), ("pagination", "25"), ("sorting", "asc")).GetString());
        // Sorting asc reverses the earlier order; for example, ids [n+1, n] become [n, n+1].
        Assert.Equal(newestFirst.Reverse(), App.Ids(user.Get("Tickets/AllTickets")[3]));
        Assert.Equal(25, user.Get("Tickets/AllTickets")[6][0].GetProperty("pagination").GetInt32());
        // The administrator's Sorting stays desc, even though the form named its user_id.
        Assert.Equal("desc", App.LogIn(App.Admin, App.AdminPassword).Get("Tickets/AllTickets")[6][0].GetProperty("Sorting").GetString());
    }
}
