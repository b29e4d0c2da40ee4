/*
 * Checks two app rules that need no server. Management role titles map to session roles, with
 * unknown titles falling back to Management, and a country name maps to its dialing code.
 */
using Dorbelia.Session;
using Dorbelia.Utils;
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

        [Fact]
        public void The_Maldives_dial_with_their_own_country_code()
        {
            Assert.Equal("960", CountryUtil.GetCountryCode("Maldives"));
        }
    }
}
