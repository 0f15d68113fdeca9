/*
 * Checks the login page, the administrator's login and redirect, a refused password and logout.
 */
using Xunit;

public class LoginTests
{
    [Fact]
    public void HomeLoginAnswersWithTheLoginPage()
    {
        var page = new App().GetText("");
        Assert.Contains("<h2>Log in</h2>", page);
        Assert.Contains("/Home/ValidateUser", page);
    }

    [Fact]
    public void AdministratorLogsInIsSentToUsersAndLogsOut()
    {
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        var after = admin.Page("Home/AfterLogin?role=1");
        // HttpClient follows redirects, so RequestMessage holds the final URI where AfterLogin
        // sent role 1.
        Assert.Equal("/Admin/User", after.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains("<h2>Users</h2>", after.Content.ReadAsStringAsync().Result);

        Assert.Equal("Invalid credential provided", new App().Post("Home/ValidateUser", ("userId", App.Admin), ("pass", "wrong")).GetProperty("msg").GetString());

        admin.Page("Home/Logout");
        // After logout the dashboard redirects to the login page.
        Assert.Equal("/Home/Login", admin.Page("Tickets/Dashboard").RequestMessage.RequestUri.AbsolutePath);
    }
}
