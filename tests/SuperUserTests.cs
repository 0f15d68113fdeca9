/*
 * Checks the ticket-administration views of the Admin/TicketsAdmin and TicketSuperUser
 * controllers: dashboard counts, group and filtered lists, updates through each controller, and
 * analytics. Tickets saved through one controller are read back through the other, so both must
 * work on the same data. Each test acts as a new role 2 user from TicketAdmin, and the summary
 * test compares counts taken before and after its own ticket because earlier tests leave tickets
 * behind.
 */
using System.Text.Json;
using Xunit;

public class SuperUserTests
{
    /// <summary>
    /// Creates, verifies and activates a role 2 user through NewUser and returns an App logged in
    /// as it.
    /// </summary>
    static App TicketAdmin() { var email = App.Unique("ticketadmin"); return App.LogIn(email, App.NewUser(email, 2)); }

    /// <summary>
    /// Picks the count of the row whose type equals status; First throws if that status is absent.
    /// </summary>
    static int Count(JsonElement counts, string status) => counts.EnumerateArray().First(c => c.GetProperty("type").GetString() == status).GetProperty("count").GetInt32();

    [Fact]
    public void SummaryCountsByStatusAndOnlyRecentDaysInDetail()
    {
        var admin = TicketAdmin();
        var before = Count(admin.Get("Admin/TicketsAdmin/Dashboardsummary")[0], "Open");
        // Both baselines are read before saving, and test parallelization is off, so no other
        // ticket appears in between; for example, 7 open before must become 8 after.
        var recent = Count(admin.Get("Admin/TicketsAdmin/DashboardDet?days=1")[0], "Open");
        admin.SaveTicket("Admin/TicketsAdmin", "Summary", App.Admin, 1);
        // The before counts came from Admin/TicketsAdmin and the after counts from
        // TicketSuperUser, so both controllers must report the same figures.
        Assert.Equal(before + 1, Count(admin.Get("TicketSuperUser/Dashboardsummary")[0], "Open"));
        Assert.Equal(recent + 1, Count(admin.Get("TicketSuperUser/DashboardDet?days=1")[0], "Open"));
        // With days=0, every status count in the detail is expected to be zero.
        Assert.All(admin.Get("Admin/TicketsAdmin/DashboardDet?days=0")[0].EnumerateArray(), c => Assert.Equal(0, c.GetProperty("count").GetInt32()));
    }

    [Fact]
    public void GroupAndFilteredListsSelectTheirTickets()
    {
        string support = App.Unique("support"), sales = App.Unique("sales");
        App.NewUser(support, 3, group: 2);
        App.NewUser(sales, 3, group: 3);
        var admin = TicketAdmin();
        // Admin/TicketsAdmin returns the new ticket number in ticketnoreply, while TicketSuperUser
        // returns it in responseText.
        var a = admin.SaveTicket("Admin/TicketsAdmin", "Support ticket", support, 1).GetProperty("ticketnoreply").GetString();
        var b = admin.SaveTicket("TicketSuperUser", "Sales ticket", sales, 1).GetProperty("responseText").GetString();
        Assert.Contains("\"id\":\"2\"", admin.GetText("Admin/TicketsAdmin/TicketDashboard"));

        var group = App.Ids(admin.Get("TicketSuperUser/AllTicketsgroup?group_id=2")[0]);
        Assert.Contains(int.Parse(a), group);
        Assert.DoesNotContain(int.Parse(b), group);
        // The per-user list for the fresh support user must hold exactly the one ticket.
        Assert.Equal(new[] { int.Parse(a) }, App.Ids(admin.Get($"Admin/TicketsAdmin/AllTickets?user_id={support}")[0]));
        Assert.Contains(int.Parse(b), App.Ids(admin.Get("Admin/TicketsAdmin/AllUserTickets")[0]));
        // With days 1, filter type 1 must include the fresh ticket, while filter type 4, or days
        // 0, must leave it out.
        Assert.Contains(int.Parse(b), App.Ids(admin.Get("TicketSuperUser/Allticketswithdate?days=1&filtertype=1")[0]));
        Assert.DoesNotContain(int.Parse(b), App.Ids(admin.Get("TicketSuperUser/Allticketswithdate?days=1&filtertype=4")[0]));
        Assert.DoesNotContain(int.Parse(b), App.Ids(admin.Get("TicketSuperUser/Allticketswithdate?days=0&filtertype=0")[0]));
    }

    [Fact]
    public void TicketRaisedForSomeoneIsUpdatedThroughEachController()
    {
        var admin = TicketAdmin();
        var id = admin.SaveTicket("Admin/TicketsAdmin", "Raised for", App.Admin, 2).GetProperty("ticketnoreply").GetString();
        // Passing ticketno as N$ followed by the id must bring up the creation notice for that
        // ticket.
        Assert.Contains($"Ticket #{id}</strong> has been created.", admin.GetText($"Admin/TicketsAdmin/TicketDashboard?ticketno=N${id}"));
        // These single rows of "0" values have the same shape SaveTicket posts when nothing is
        // attached.
        var noFiles = "[{\"filename\":\"0\",\"fileuniqueid\":\"0\"}]";
        var noComments = "[{\"user_id\":\"0\",\"created\":\"0\",\"comment\":\"0\",\"user_name\":\"0\",\"is_internalreply\":\"0\"}]";

        var cc = App.Unique("cc");
        // Status 2 must read back as In Progress, and the cc address must receive an update mail
        // that names it.
        var updated = admin.Post("Admin/TicketsAdmin/UpdateTicket", ("ticket_id", id), ("assignee", App.Admin), ("comment", "working"), ("laststatus", "2"),
            ("subject", "Raised for"), ("attached_files", noFiles), ("arrPrevcomments", noComments), ("ccs", cc));
        Assert.Equal("In Progress", updated[0][0].GetProperty("last_status").GetString());
        Assert.Contains($"Ticket #{id} - In Progress", App.Mail(cc, "Update Ticket : Raised for"));
        Assert.Equal("In Progress", admin.Ticket("Admin/TicketsAdmin", int.Parse(id))[0][0].GetProperty("status_name").GetString());

        // TicketSuperUser's UpdateTicket also takes replytype and priority and answers with a
        // redirect path instead of ticket rows; status 5 must read back as Closed.
        var answer = admin.Post("TicketSuperUser/UpdateTicket", ("ticket_id", id), ("assignee", App.Admin), ("comment", "done"), ("laststatus", "5"),
            ("subject", "Raised for"), ("attached_files", noFiles), ("arrPrevcomments", noComments), ("ccs", ""), ("replytype", "0"), ("priority", "1"));
        Assert.Equal("/TicketSuperUser/TicketDashboard", answer.GetProperty("responseText").GetString());
        Assert.Equal("Closed", admin.Ticket("TicketSuperUser", int.Parse(id))[0][0].GetProperty("status_name").GetString());
    }

    [Fact]
    public void AnalyticsCountsMatchTheirDetails()
    {
        var admin = TicketAdmin();
        admin.SaveTicket("TicketSuperUser", "Analytics", App.Admin, 2);
        // Both the from and to bounds use today's local date in the format the endpoints are
        // queried with.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        foreach (var type in new[] { "status", "brand", "assignee" })
        {
            var counts = admin.Get($"TicketSuperUser/getTicketAnalytics?type={type}&from={today}&to={today}")[0];
            Assert.NotEmpty(counts.EnumerateArray());
            foreach (var c in counts.EnumerateArray())
            {
                // IDs returned by the server are escaped so any special characters in them survive
                // the query string.
                var det = admin.Get($"Admin/TicketsAdmin/getTicketAnalyticsDet?type={type}&ID={Uri.EscapeDataString(c.GetProperty("ID").GetString())}&from={today}&to={today}");
                // For each group, the detail's first set must hold as many tickets as the summary
                // count, and the counts in its second set must add up to that number; for example,
                // a count of 3 needs three rows, with counts such as 2 and 1.
                Assert.Equal(c.GetProperty("count").GetInt32(), det[0].GetArrayLength());
                Assert.Equal(det[0].GetArrayLength(), det[1].EnumerateArray().Sum(s => s.GetProperty("count").GetInt32()));
            }
        }
        // A from date far in the future, with no to bound, must give no rows.
        Assert.Empty(admin.Get("TicketSuperUser/getTicketAnalytics?type=status&from=2999-01-01")[0].EnumerateArray());
        // The third result set of the detail names the grouping, here Brand for type=brand.
        Assert.Equal("Brand", admin.Get("TicketSuperUser/getTicketAnalyticsDet?type=brand&ID=1")[2][0].GetProperty("type_name").GetString());
    }
}
