/*
 * Builds folder URLs for three SharePoint lists by appending a fixed relative path to the
 * configured SiteUrl on each read, so SiteUrl must end with a slash.
 */
using SharePointREST.Config;

namespace Dorbelia.Api
{
    public static class EndPoints
    {
        public static string ComplaintDocumentsRoot { get { return SharePointREST.Config.Configuration.SiteUrl + "Lists/ComplaintDocuments/"; } }
        public static string ProductImagesRoot { get { return SharePointREST.Config.Configuration.SiteUrl + "Lists/ProductImages/"; } }
        public static string ProfileImageRoot { get { return SharePointREST.Config.Configuration.SiteUrl + "Lists/UserProfilePictures/"; } }
    }
}
