using System.Linq;
using Xunit;

namespace LanmeTor.Tests;

public class SignInTests {
    // The test config has the sign-in page on port 8911, login_check on 8912 and getUserInfo on 8913; a
    // stand-in started on port P serves all three on P to P+2, so two stand-ins split them, and the second
    // refuses the code or token that the first issued.
    [Fact]
    public void RefusedUserIsToldAndTheWindowClosesWithoutDownload() {
        Assert.Equal(new[] { "invalid code" }, SignIn(new StandIn(8909), new StandIn(8912)));
        Assert.Equal(new[] { "userId is Null" }, SignIn(new StandIn(8910), new StandIn(8913)));
        Assert.Equal(new[] { "未成年或者身份信息不完善", "userId is Null" }, SignIn(new StandIn("fcm=true")));
        Assert.Equal(new[] { "未实名认证", "userId is Null" }, SignIn(new StandIn("cardState=0")));
    }

    private static string[] SignIn(params StandIn[] standIns) {
        try {
            string[] messages = Launcher.Run(_ => false).ToArray();
            Assert.DoesNotContain(standIns.SelectMany(standIn => standIn.Requests), request => request.Contains("/static/md5/"));
            return messages;
        } finally {
            foreach (var standIn in standIns)
                standIn.Dispose();
        }
    }
}
