using Dorbelia.Session;
using Xunit;

namespace Dorbelia.Tests
{
    public class SharedAppRulesTests
    {
        [Fact]
        public void Management_list_role_text_maps_to_the_session_role_and_unknown_titles_to_management()
        {
            Assert.Equal(Role.Team_Support, SessionManager.GetManagementRole("Team Support"));
            Assert.Equal(Role.Regional_Service_Manager, SessionManager.GetManagementRole("Regional Service Manager"));
            Assert.Equal(Role.Management, SessionManager.GetManagementRole("Managing Director"));
        }
    }
}
