/*
 * Holds tenant, site and default credential settings as static fields and derives the service
 * endpoints from them on every read, so TenantUrl and SiteName must be set before any URL is used.
 */
using System;
using System.Collections.Concurrent;

using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace SharePointREST.Config
{
    public class Configuration
    {
        public static String TenantUrl;
        public static String SiteName;
        public static String SPDefaultUserName;
        public static String SPDefaultPassword;

        public static string CountApiUrl
        {
            get => $"{SiteUrl}_vti_bin/ListData.svc/";
        }
        public static string ListApiUrl
        {
            get => $"{SiteUrl}_api/web/lists/";
        }
        public static string SiteUrl
        {
            // SiteUrl ends with a slash, which CountApiUrl and ListApiUrl rely on when appending
            // their paths.
            get => $"{Configuration.TenantUrl}/sites/{Configuration.SiteName}/";
        }
        public static string CookieUrl
        {
            get => $"{Configuration.TenantUrl}/_forms/default.aspx?wa=wsignin1.0";
        }
        public static string StsUrl
        {
            get => $"{Configuration.TenantUrl}/extSTS.srf";
        }

        public static void PrintConfiguration()
        {
        }
    }
}
