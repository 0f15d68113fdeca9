/*
 * These tests exercise user administration through App's HTTP calls. An admin adds or updates
 * users with unique emails, and App.Account reads back the password and verification link sent for
 * that email. Each check then goes through the login messages from Home/ValidateUser.
 */
using Xunit;

public class UserAdminTests
{
    /// <summary>
    /// Login posts from a fresh App and returns the response's "msg" if there is one, otherwise
    /// "ok", so success and each refusal compare as a single string.
    /// </summary>
    static string Login(string user, string password) =>
        new App().Post("Home/ValidateUser", ("userId", user), ("pass", password)).TryGetProperty("msg", out var msg) ? msg.GetString() : "ok";

    /// <summary>
    /// A rowid of "0" is used when adding and an existing row_id when updating; the group, mobile,
    /// group-head and brand fields stay fixed.
    /// </summary>
    static (string Name, string Value)[] Form(string row, string email, string name, string role) =>
        new[] { ("rowid", row), ("userid", email), ("username", name), ("roleid", role), ("groupid", "2"), ("mobileno", "1"), ("isgrouphead", "0"), ("brand_id", "0") };

    [Fact]
    public void AddedUserIsMailedAndLogsInOnlyWhenVerifiedAndActive()
    {
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        var email = App.Unique("added");
        Assert.True(admin.Post("Admin/User/AddUser", Form("0", email, "Added", "3")).GetProperty("Success").GetBoolean());
        // Adding the same email a second time must be refused with this message.
        Assert.Equal("Email already exist", admin.Post("Admin/User/AddUser", Form("0", email, "Added", "3")).GetProperty("Message").GetString());

        var (password, link) = App.Account(email);
        Assert.NotEmpty(password);
        Assert.StartsWith("Home/VerifyAccount/", link);
        // Login is refused for verification first, then for inactivity, so a role 3 user still
        // needs the admin's activation after verifying.
        Assert.Equal("Please verify your email first", Login(email, password));
        Assert.Contains("verified", new App().GetText(link));
        Assert.Equal("Account not active!!", Login(email, password));

        // row_id is read as an int and turned into a string because every form value is a string.
        var row = admin.UserRow(email).GetProperty("row_id").GetInt32().ToString();
        admin.Post("Admin/User/activateuser", ("rowid", row));
        Assert.Equal("ok", Login(email, password));
        admin.Post("Admin/User/deactivateuser", ("rowid", row));
        Assert.Equal("Account not active!!", Login(email, password));
    }

    [Fact]
    public void ResendVerificationMailsANewPasswordAndALinkThatWorksOnce()
    {
        var email = App.Unique("resend");
        var first = App.NewUser(email, 3);
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        admin.Post("Admin/User/ResendVerification", ("userid", email));
        var (password, link) = App.Account(email);
        // Resending must issue a password different from the one set at creation.
        Assert.NotEqual(first, password);
        Assert.Contains("verified", new App().GetText(link));
        // Opening the same link again reports the account as already verified.
        Assert.Contains("User does not exist or Already Verified.", new App().GetText(link));
        Assert.Equal("ok", Login(email, password));
    }

    [Fact]
    public void VerifyingAClientAlsoActivatesIt()
    {
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        var email = App.Unique("client");
        admin.Post("Admin/User/AddUser", Form("0", email, "Client", "4"));
        var (password, link) = App.Account(email);
        new App().GetText(link);
        // Unlike role 3, a role 4 user logs in right after verifying, without activation.
        Assert.Equal("ok", Login(email, password));
    }

    [Fact]
    public void UpdateUserChangesWhatGetUserLists()
    {
        var admin = App.LogIn(App.Admin, App.AdminPassword);
        var email = App.Unique("update");
        admin.Post("Admin/User/AddUser", Form("0", email, "Before", "3"));
        var row = admin.UserRow(email).GetProperty("row_id").GetInt32().ToString();
        Assert.True(admin.Post("Admin/User/UpdateUser", Form(row, email, "After", "5")).GetProperty("Success").GetBoolean());
        var user = admin.UserRow(email);
        Assert.Equal("After", user.GetProperty("user_name").GetString());
        // Role id 5 is listed as "Super User".
        Assert.Equal("Super User", user.GetProperty("role_name").GetString());
    }
}
