/*
 * Claims-based sign-in to SharePoint Online. Envelope builds a WS-Trust issue request that carries
 * the user name and password. SignIn posts it to the STS, takes the BinarySecurityToken out of the
 * reply, posts that token to CookieUrl, and reads FedAuth and rtFa from the Set-Cookie headers.
 * Both posts go through SharePointClient.Shared. Authenticate only reports success: it does not
 * store the cookies in Settings, which SharePointClient.InitializeCookie does.
 */
using Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

using SharePointREST.Client;
using SharePointREST.Config;

namespace SharePointREST.Auth
{
    public static class CookieAuthHelper
    {
        /// <summary>
        /// The XML namespaces used: SOAP 1.2 envelope, WS-Addressing, WS-Security, WS-Trust and
        /// WS-Policy.
        /// </summary>
        static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace A = "http://www.w3.org/2005/08/addressing";
        static readonly XNamespace O = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        static readonly XNamespace T = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        static readonly XNamespace P = "http://schemas.xmlsoap.org/ws/2004/09/policy";

        /// <summary>
        /// True when the account signs in and both cookies come back; the shared client then holds them.
        /// </summary>
        public static async Task<bool> Authenticate(string user, string password)
        {
            return await SignIn(user, password) != null;
        }

        /// <summary>
        /// Claims sign-in: a SAML token from the STS, posted to CookieUrl for FedAuth and rtFa.
        /// Returns { FedAuth, rtFa }, or null when refused or unreachable.
        /// </summary>
        internal static async Task<string[]> SignIn(string user, string password)
        {
            try
            {
                var client = SharePointClient.Shared;
                // application/soap+xml is the SOAP 1.2 media type, which matches the envelope
                // namespace.
                var sts = await client.PostAsync(Configuration.StsUrl, new StringContent(Envelope(user, password), Encoding.UTF8, "application/soap+xml"));
                // The token is searched for anywhere in the reply. A fault with no token gives
                // null. A body that is not XML makes Parse throw, and the catch below turns that
                // into null too.
                var token = XDocument.Parse(await sts.Content.ReadAsStringAsync()).Descendants(O + "BinarySecurityToken").FirstOrDefault()?.Value;
                if (String.IsNullOrEmpty(token))
                {
                    return null;
                }

                // The raw token text is the form body. Shared does not follow redirects, so the
                // Set-Cookie headers read below belong to this response itself.
                var res = await client.PostAsync(Configuration.CookieUrl, new StringContent(token, Encoding.UTF8, "application/x-www-form-urlencoded"));
                IEnumerable<string> setCookies;
                if (!res.Headers.TryGetValues("Set-Cookie", out setCookies))
                {
                    return null;
                }
                // Only the name=value part before the first ';' is kept, split at the first '=' so
                // values ending in '=' stay whole. For "FedAuth=abc=; path=/" this gives key
                // FedAuth and value "abc=". Parts without '=' are dropped, and a repeated cookie
                // name keeps its last value.
                var cookies = setCookies.Select(c => c.Split(';')[0].Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.Last()[1].Trim());
                string fedAuth, rtfa;
                cookies.TryGetValue("FedAuth", out fedAuth);
                cookies.TryGetValue("rtFa", out rtfa);
                // Both cookies are required; having one without the other counts as a failed
                // sign-in.
                return String.IsNullOrEmpty(fedAuth) || String.IsNullOrEmpty(rtfa) ? null : new[] { fedAuth, rtfa };
            }
            catch (Exception e)
            {
                // Any failure on the way (network, parsing, a missing header value) is logged and
                // gives null rather than throwing.
                Logger.WriteLine("Sign-in failed: " + e.Message);
                return null;
            }
        }

        static string Envelope(string user, string password)
        {
            // Null credentials become empty elements, and XElement escapes characters such as '<'
            // or '&' in them. AppliesTo names TenantUrl, so the token is issued for the tenant,
            // not for the STS.
            var envelope = new XElement(S + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "a", A),
                new XElement(S + "Header",
                    new XElement(A + "Action", new XAttribute(S + "mustUnderstand", "1"), "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue"),
                    new XElement(A + "ReplyTo", new XElement(A + "Address", "http://www.w3.org/2005/08/addressing/anonymous")),
                    new XElement(A + "To", new XAttribute(S + "mustUnderstand", "1"), Configuration.StsUrl),
                    new XElement(O + "Security", new XAttribute(XNamespace.Xmlns + "o", O), new XAttribute(S + "mustUnderstand", "1"),
                        new XElement(O + "UsernameToken",
                            new XElement(O + "Username", user ?? ""),
                            new XElement(O + "Password", password ?? "")))),
                new XElement(S + "Body",
                    new XElement(T + "RequestSecurityToken", new XAttribute(XNamespace.Xmlns + "t", T),
                        new XElement(P + "AppliesTo", new XAttribute(XNamespace.Xmlns + "wsp", P),
                            new XElement(A + "EndpointReference", new XElement(A + "Address", Configuration.TenantUrl))),
                        new XElement(T + "KeyType", "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey"),
                        new XElement(T + "RequestType", "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue"),
                        new XElement(T + "TokenType", "urn:oasis:names:tc:SAML:1.0:assertion"))));
            // Sent unformatted, so no whitespace is added between elements.
            return envelope.ToString(SaveOptions.DisableFormatting);
        }
    }
}
