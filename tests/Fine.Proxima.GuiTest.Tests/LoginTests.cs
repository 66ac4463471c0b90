using System;
using System.Net;
using System.Threading.Tasks;
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.StandIn;
using Xunit;

namespace Fine.Proxima.GuiTest.Tests
{
    public class LoginTests
    {
        [Fact]
        public async Task LicenceApiThroughTheStandInRefusesPasswordAndTokenLogins()
        {
            int port = TestEnvironment.FreePort();
            var previousProxy = WebRequest.DefaultWebProxy;
            using (var standIn = new VendorStandIn(AppDomain.CurrentDomain.BaseDirectory, port))
            {
                standIn.Start();
                WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{port}/", true);
                try
                {
                    // A password login and a saved-token login both come back with Success false.
                    Assert.False((await LoginData.LicAPI_TryLogin("user@example.com", "secret")).Success);
                    Assert.False((await LoginData.LicAPI_TryPermanentLogin("saved-token")).Success);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = previousProxy;
                }
            }
        }

        [Fact]
        public void SavedLoginIsReadBackAndLogoutForgetsTheToken()
        {
            string previousUser = LoginData.TryLoadUserName();
            try
            {
                LoginData.SaveUserName("someone@example.com");
                LoginData.SaveRefreshToken("refresh-token-1");
                Assert.Equal("someone@example.com", LoginData.TryLoadUserName());
                Assert.Equal("refresh-token-1", LoginData.TryLoadRefreshToken());

                var login = new LoginData("someone@example.com", null, false, ProductGroup.Support);
                bool stateChanged = false;
                login.LoginStateChanged += (sender, e) => stateChanged = true;
                // Logout raises LoginStateChanged, clears IsLoggedIn and removes the saved refresh
                // token, but it keeps the saved user name.
                login.Logout();

                Assert.True(stateChanged);
                Assert.False(login.IsLoggedIn);
                Assert.Null(LoginData.TryLoadRefreshToken());
                Assert.Equal("someone@example.com", LoginData.TryLoadUserName());
            }
            finally
            {
                LoginData.SaveUserName(previousUser);
            }
        }
    }
}
