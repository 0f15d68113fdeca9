/*
 * Exercises password recovery and password change end to end, each test on its own freshly
 * verified user. The recovery test takes the reset link out of the stored mail and posts the code
 * from that link. It then checks that the new password logs in and the old one is refused.
 */
using Xunit;

public class AccountTests
{
    [Fact]
    public void ForgotPasswordMailsALinkWhoseFormSetsANewPassword()
    {
        var email = App.Unique("forgot");
        var old = App.NewUser(email, 3);
        // An address from Unique that was never registered must be reported as unknown before the
        // real address is tried.
        Assert.Contains("Account not found", new App().PostText("Home/ForgotPassword", new FormUrlEncodedContent(new Dictionary<string, string> { ["EmailID"] = App.Unique("nobody") })));
        Assert.Contains("Reset password link has been sent", new App().PostText("Home/ForgotPassword", new FormUrlEncodedContent(new Dictionary<string, string> { ["EmailID"] = email })));

        var link = App.Link(App.Mail(email, "Reset Password"));
        Assert.Contains("name=\"NewPassword\"", new App().GetText(link));
        Assert.Contains("wrong reset password link", new App().GetText("Home/ResetPassword/nosuchcode"));
        // The reset code is the last path segment of the mailed link.
        Assert.Equal("New password updated successfully", new App().Post("Home/ResetPassword", ("ResetCode", link.Split('/').Last()), ("NewPassword", "Fresh#1")).GetString());
        App.LogIn(email, "Fresh#1");
        // A refused login answers without a ValidCredential property, so its absence shows the old
        // password stopped working.
        Assert.False(new App().Post("Home/ValidateUser", ("userId", email), ("pass", old)).TryGetProperty("ValidCredential", out _));
    }

    [Fact]
    public void ChangePasswordNeedsTheOldPassword()
    {
        var email = App.Unique("change");
        var old = App.NewUser(email, 3);
        var user = App.LogIn(email, old);
        Assert.Equal("Old password not match !!! Please check entered old password",
            user.Post("Home/ChangePassword", ("user_id", email), ("OldPassword", "wrong"), ("NewPassword", "Next#1")).GetString());
        Assert.Equal("New password updated successfully", user.Post("Home/ChangePassword", ("user_id", email), ("OldPassword", old), ("NewPassword", "Next#1")).GetString());
        App.LogIn(email, "Next#1");
    }
}
