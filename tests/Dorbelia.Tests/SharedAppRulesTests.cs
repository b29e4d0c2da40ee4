using System;
using System.Linq;
using Dorbelia.Session;
using Dorbelia.Translations;
using Xunit;

namespace Dorbelia.Tests
{
    public class SharedAppRulesTests
    {
        // Each format string against the number of arguments its callers pass (TimeLineAPI, StatusChange, pages).
        static readonly (string Key, int Args)[] Formats =
        {
            ("ActionExpertiseSPReassigned", 2), ("ActionRequestTypeUpdated", 2), ("ActionUsageTypeUpdated", 2),
            ("Action_Dt_assign_xx", 1), ("Action_Dt_reassign_xx", 1), ("Action_RSE_assign_xx", 1), ("Action_created_xx", 2),
            ("Action_FOC_accpted", 3), ("Action_FOC_rejected", 3), ("FOCPromoted", 3), ("Action_FOC_raised", 2),
            ("Action_Priority_marked", 2), ("Action_Quote_accept_xx", 1), ("Action_Quote_reject_xx", 1), ("Action_Quote_sent", 1),
            ("Action_Quote_sent_xx", 2), ("AutoForwardComplaintTimelineMsg", 0), ("AutoReAssignedComplaintTimelineMsg", 1),
            ("UsageTypeAutoModifiedTimelineMsg", 2), ("AlertEmailAlreadyRegistered", 1), ("AlertMobileNumberAlreadyRegistered", 1),
            ("Dear_x", 1), ("MessageAPIVersionConflict", 2), ("Mobile_Length_Error", 1), ("Password_Length_Error", 1),
            ("ProximityLabelText", 1), ("RequestTypeRemarks", 2), ("UsageTypeRemarks", 2), ("SEVisit", 2), ("TeleClosureMessage", 2),
            ("TimLineChangedRSE", 2), ("ToastConfigFetchFailed", 1), ("ToastEnvironmentMessage", 1), ("FMT_Older", 1)
        };

        [Fact]
        public void Format_strings_take_exactly_the_arguments_their_callers_pass()
        {
            foreach (var (key, count) in Formats)
            {
                var text = (string)typeof(AppStrings).GetProperty(key).GetValue(null);
                var args = Enumerable.Range(0, count).Select(i => (object)("<" + i + ">")).ToArray();
                string formatted = null;
                var error = Record.Exception(() => formatted = string.Format(text, args));
                Assert.True(error == null, key + ": " + error?.Message);
                if (count > 0)
                {
                    Assert.True(formatted.Contains("<0>"), key + " drops its first argument: " + formatted);
                }
            }
        }

        [Fact]
        public void Management_list_role_text_maps_to_the_session_role_and_unknown_titles_to_management()
        {
            Assert.Equal(Role.Team_Support, SessionManager.GetManagementRole("Team Support"));
            Assert.Equal(Role.Regional_Service_Manager, SessionManager.GetManagementRole("Regional Service Manager"));
            Assert.Equal(Role.Management, SessionManager.GetManagementRole("Managing Director"));
        }
    }
}
