/*
 * Checks three kinds of grants that the administrator saves as JSON rows: who a user may assign
 * tickets to, whose tickets a user may view as a team, and which clients of a brand get ticket
 * access. Each test saves a row with Per 1 and checks both the administrator's read-back and the
 * granted user's own lists. It then saves the same row with Per 0 and checks that the grant is
 * gone. Rows builds the access_to value that all three save endpoints take.
 */
using System.Text.Json;
using Xunit;

public class PermissionTests
{
    /// <summary>
    /// Builds the access_to JSON from a leading row with access_to, Per and is_oneway all "0",
    /// followed by one row per tuple. For example, Rows((b, "1", "0")) gives two rows, the second
    /// naming b with Per 1.
    /// </summary>
    static string Rows(params (string User, string Per, string OneWay)[] rows) =>
        JsonSerializer.Serialize(new[] { new { access_to = "0", Per = "0", is_oneway = "0" } }.Concat(rows.Select(r => new { access_to = r.User, Per = r.Per, is_oneway = r.OneWay })));

    /// <summary>
    /// Projects the user_id of every row of a JSON array into a string array for Contains checks.
    /// </summary>
    static string[] Users(JsonElement list) => list.EnumerateArray().Select(u => u.GetProperty("user_id").GetString()).ToArray();

    [Fact]
    public void AssignPermissionsAreReadBackAndDriveTheAssigneeList()
    {
        string a = App.Unique("assigner"), b = App.Unique("assignee");
        var password = App.NewUser(a, 3);
        App.NewUser(b, 3);
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        // The first result set of permissiondata must already list the new assigner.
        Assert.Contains(a, Users(admin.Post("Admin/User/permissiondata")[0]));

        admin.PostText("Admin/User/savepermission", new FormUrlEncodedContent(new Dictionary<string, string> { ["userid"] = a, ["access_to"] = Rows((b, "1", "0")) }));
        Assert.Contains(b, Users(admin.Get($"Admin/User/GetViewPermissionUser?user_id={a}")));
        // Group 2 is the default group NewUser uses, so b's row appears in that group's read-back
        // and carries the saved Per.
        var row = admin.Get($"Admin/User/GetPermissionUser?groupid=2&userid={a}").EnumerateArray().First(u => u.GetProperty("user_id").GetString() == b);
        Assert.Equal(1, row.GetProperty("Per").GetInt32());
        // A fresh login by the assigner must see b in the first result set of ticketdata.
        Assert.Contains(b, Users(App.LogIn(a, password).Get("Tickets/ticketdata")[0]));

        // Saving Per 0 for the same user replaces the grant, so b must drop out of both the
        // read-back and the assigner's list.
        admin.PostText("Admin/User/savepermission", new FormUrlEncodedContent(new Dictionary<string, string> { ["userid"] = a, ["access_to"] = Rows((b, "0", "0")) }));
        Assert.DoesNotContain(b, Users(admin.Get($"Admin/User/GetViewPermissionUser?user_id={a}")));
        Assert.DoesNotContain(b, Users(App.LogIn(a, password).Get("Tickets/ticketdata")[0]));
    }

    [Fact]
    public void TeamViewGrantShowsTheOtherUserInTheDashboardTree()
    {
        string viewer = App.Unique("viewer"), seen = App.Unique("seen");
        var password = App.NewUser(viewer, 3);
        App.NewUser(seen, 3, group: 3);
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        Assert.Equal(3, admin.Post("Admin/User/TeamViewPermissionData")[1].GetArrayLength());

        admin.PostText("Admin/User/TeamViewsavepermission", new FormUrlEncodedContent(new Dictionary<string, string> { ["userid"] = viewer, ["access_to"] = Rows((seen, "1", "0")) }));
        Assert.Contains(seen, Users(admin.Get($"Admin/User/GetTeamViewUser?user_id={viewer}")));
        var viewerApp = App.LogIn(viewer, password);
        // The dashboard embeds each viewable user followed by "|^|a1", the same a1 that the myview
        // endpoints below take as tickettype.
        Assert.Contains(seen + "|^|a1", viewerApp.GetText("Tickets/Dashboard"));
        // The administrator raises this ticket for seen in group 3, so viewer is neither its
        // raiser nor its assignee and reaches it through the grant.
        var id = int.Parse(admin.SaveTicket("Admin/TicketsAdmin", "Seen ticket", seen, 1).GetProperty("ticketnoreply").GetString());
        Assert.Contains(id, App.Ids(viewerApp.Get($"TicketSuperUser/AllTickets_myview?user_id={seen}&tickettype=a1")[0]));
        Assert.Contains(id, App.Ids(viewerApp.Get("TicketSuperUser/AllTicketsgroup_myview?group_id=3&tickettype=a1")[0]));
        Assert.Equal(id, viewerApp.Ticket("Tickets", id)[0][0].GetProperty("ticket_id").GetInt32());

        admin.PostText("Admin/User/TeamViewsavepermission", new FormUrlEncodedContent(new Dictionary<string, string> { ["userid"] = viewer, ["access_to"] = Rows((seen, "0", "0")) }));
        // Revoking keeps seen's row in the per-group read-back, now with Per 0, rather than
        // removing it.
        Assert.Equal(0, admin.Get($"Admin/User/GetTeamViewPermissionUser?groupid=3&userid={viewer}").EnumerateArray().First(u => u.GetProperty("user_id").GetString() == seen).GetProperty("Per").GetInt32());
        Assert.DoesNotContain(seen + "|^|a1", viewerApp.GetText("Tickets/Dashboard"));
        Assert.DoesNotContain(id, App.Ids(viewerApp.Get("TicketSuperUser/AllTicketsgroup_myview?group_id=3&tickettype=a1")[0]));
        // Once the grant is revoked, opening the ticket gives an empty TicketMain set instead of
        // failing.
        Assert.Empty(viewerApp.Ticket("Tickets", id)[0].EnumerateArray());
    }

    [Fact]
    public void ClientTicketAccessIsSavedAndTakenBack()
    {
        var client = App.Unique("brandclient");
        App.NewUser(client, 4, group: 4, brand: 2);
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        Assert.Equal(2, admin.Post("Admin/User/TicketAccessPermissionsClientData")[0].GetArrayLength());
        // Reads the client's Per for brand 2 afresh on each call, so each check sees the state
        // after the preceding save; First throws if the client is missing from the brand's list.
        int Per() => admin.Get("Admin/User/GetTicketPermissionClient?brandid=2").EnumerateArray().First(u => u.GetProperty("user_id").GetString() == client).GetProperty("Per").GetInt32();

        admin.PostText("Admin/User/SaveTicketAccessPermission", new FormUrlEncodedContent(new Dictionary<string, string> { ["brand_id"] = "2", ["access_to"] = Rows((client, "1", "0")) }));
        Assert.Equal(1, Per());
        admin.PostText("Admin/User/SaveTicketAccessPermission", new FormUrlEncodedContent(new Dictionary<string, string> { ["brand_id"] = "2", ["access_to"] = Rows((client, "0", "0")) }));
        Assert.Equal(0, Per());
    }
}
