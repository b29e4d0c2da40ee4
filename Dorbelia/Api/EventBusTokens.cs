/*
 * Message names for the app's event bus, which senders and subscribers must share. Several values
 * differ from their member names, such as FileUploaded being "FileAddedInComplaint", so match on
 * the value and not on the name.
 */
namespace Dorbelia.Utils
{
    public static class EventBusTokens
    {
        public const string PumpSelectedEvent = "PumpSelected";
        public const string TriggerCountRefresh = "RefreshCount";
        public const string FileUploaded = "FileAddedInComplaint";
        public const string ProfileUpdated = "ProfileUpdated";
        public const string LocationIconClicked = "LocationIconClicked";
        public const string ProductEditedAfterSearch = "ProductEditedAfterSearch";
        public const string RequestForwardedToDistributor = "RequestForwardedToDistributor";
        public const string FOCStatusChanged = "FOCStatusChanged";
        public const string FOCRevised = "FOCRevised";
        public const string RequestAMCPageEvent = "RequestAMC";
    }
}
