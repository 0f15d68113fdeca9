/*
 * Checks that a client user sees in the portal only the tickets of a brand it was granted, and
 * that it can open one of them but not another brand's. A second client of brand 1 raises one
 * ticket for brand 1 and one for brand 2, and the administrator grants brand 1 access to the first
 * client only.
 */
using System.Text.Json;
using Xunit;

public class ClientPortalTests
{
    [Fact]
    public void ClientSeesItsBrandsTicketsAndOpensOne()
    {
        string client = App.Unique("portal"), other = App.Unique("otherclient");
        var password = App.NewUser(client, 4, group: 4, brand: 1);
        var otherApp = App.LogIn(other, App.NewUser(other, 4, group: 4, brand: 1));
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        admin.PostText("Admin/User/SaveTicketAccessPermission", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["brand_id"] = "1",
            ["access_to"] = JsonSerializer.Serialize(new[] { new { access_to = "0", Per = "0", is_oneway = "0" }, new { access_to = client, Per = "1", is_oneway = "0" } })
        }));
        otherApp.SaveTicket("Tickets", "Brand one ticket", App.Admin, 1);
        otherApp.SaveTicket("Tickets", "Brand two ticket", App.Admin, 2);
        // Index 3 of AllTickets holds the raiser's own tickets; the asserts below rely on ids[1]
        // being the brand one ticket and ids[0] the brand two ticket.
        var ids = App.Ids(otherApp.Get("Tickets/AllTickets")[3]);

        var portal = App.LogIn(client, password);
        Assert.Contains("Tickets/AllTickets", portal.GetText("Ticketsmloyal/mloyaldashboard"));
        var brand = App.Ids(portal.Get("Tickets/AllTickets")[5]);
        Assert.Contains(ids[1], brand);
        Assert.DoesNotContain(ids[0], brand);

        Assert.Contains("Ticketsmloyal/ViewTicketDetail", portal.GetText($"Ticketsmloyal/brimetecViewTicket?ticketid={ids[1]}"));
        var ticket = portal.Ticket("Ticketsmloyal", ids[1]);
        Assert.Equal("Brand one ticket", ticket[0][0].GetProperty("subject").GetString());
        Assert.Equal("Please help with Brand one ticket", ticket[1][0].GetProperty("comment").GetString());
        // An ungranted ticket yields an empty first result set rather than an error.
        Assert.Empty(portal.Ticket("Ticketsmloyal", ids[0])[0].EnumerateArray());
    }
}
